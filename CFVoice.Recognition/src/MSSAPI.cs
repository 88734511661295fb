/*
 * Wraps the in-process SAPI recognizer as a voice plugin: callers build grammars, call Start or
 * StartSTT, and receive one outcome per listen through VrComplete. Each list grammar gets a fixed
 * id (command file 0, phonebook 1, albums 2, artists 3, genres 4, songs 5, custom commands 6,
 * dictation 87), and PhraseRecognized maps that id back to an action and query text. The flags
 * speechStarted, sttactive and enumactive are shared by the public calls, the recognition
 * callbacks and MainTimerTick, which ends a listen after 35 ticks without sound. Setup pages edit
 * config.xml through configxml and apply the chosen input device and profile on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

using System.Timers;

using valleza.Plugins;
using valleza.Plugins.CFControls;

using SpeechLib;

using System.Globalization;

namespace CFVoice
{
	public partial class MSSAPI : ICFVoice, ICFInterfaceSetup
	{
		#region "Private Variables"
		/// <summary>
		/// Holds the dictated text of the last reply while GetEnumResponse waits. PhraseRecognized
		/// fills it, and GetEnumResponse compares it in lower case.
		/// </summary>
		private string enumcommand = "";
		/// <summary>
		/// Locale id that is written in hex into the command grammar file's LANGID attribute when
		/// that file fails to load. For en-US this is 1033, which is written as 409.
		/// </summary>
		private int currentLangId = CultureInfo.CreateSpecificCulture("en-US").LCID;

		/// <summary>
		/// In-memory copy of config.xml. Setup handlers edit it, and CF_setupExitSettings either
		/// saves it or reloads it from disk to drop those edits.
		/// </summary>
		private XmlDocument configxml = new XmlDocument();
		/// <summary>
		/// Settings that LoadConfig reads from config.xml, where -1 means nothing chosen.
		/// </summary>
		private class vrparams
		{
			public bool enabled;
			public int ttsvoice = -1;
			/// <summary>
			/// Index into ProfileList, so 0 is the none entry and 1 is the first engine profile.
			/// </summary>
			public int profile = -1;
			/// <summary>
			/// Index into the recognizer's audio inputs, taken from the part before '|' in
			/// CUSTOMVOICEDEVICE.
			/// </summary>
			public int device = -1;
			/// <summary>
			/// Part after '|' in CUSTOMVOICEDEVICE. SetRecordLineIn writes 0 here for every listed
			/// device.
			/// </summary>
			public int deviceline = -1;
			public string language = "English";
		}


		private vrparams voice = new vrparams();
		
		/// <summary>
		/// Created once by StartSTT with id 87, then swapped with the command rule while dictating.
		/// </summary>
		private ISpeechRecoGrammar dictationgrammar;
		/// <summary>
		/// Grammar id 0, loaded from mssapi.xml. Its rule 0 is the main command set, which StartSTT
		/// and the callbacks switch off and on.
		/// </summary>
		private ISpeechRecoGrammar cfcmdgrammar;
		/// <summary>
		/// Grammars for list lookups with ids 1 to 5. Each is built by CreateGrammar, and its id
		/// tells PhraseRecognized which action to raise.
		/// </summary>
		private ISpeechRecoGrammar pbgrammar;
		private ISpeechRecoGrammar albumgrammar;
		private ISpeechRecoGrammar artistgrammar;
		private ISpeechRecoGrammar genregrammar;
		private ISpeechRecoGrammar songgrammar;
		/// <summary>
		/// Grammar id 6 for custom spoken commands. Its recognized property value is the command
		/// string rather than the spoken words.
		/// </summary>
		private ISpeechRecoGrammar cmlcmdgrammar;
		/// <summary>
		/// Recognition context that owns every grammar. Enable switches it on and Stop switches it
		/// off, so nothing is heard between a result and the next Start.
		/// </summary>
		private SpInProcRecoContext objRecoContext;
		/// <summary>
		/// Engine used for audio input, profile selection and the training dialogs. It may be null,
		/// which the getters and the dialog handlers check.
		/// </summary>
		private SpInprocRecognizerClass recogclass;
		private SpObjectTokenCategory recogcat;
		/// <summary>
		/// Start, StartSTT and GetEnumResponse refuse to run while this is false, and Cleanup
		/// clears it.
		/// </summary>
		private bool speechInitialized;
		private bool phonecallactive;
		/// <summary>
		/// True while a dictation listen runs. It tells the callbacks and the timer to swap the
		/// dictation grammar back for the command rule.
		/// </summary>
		private bool sttactive;
		/// <summary>
		/// True while GetEnumResponse waits, so that a dictated result is stored in enumcommand
		/// instead of being raised through VrComplete.
		/// </summary>
		private bool enumactive;
		private System.Timers.Timer mainTimer;
		/// <summary>
		/// Ticks counted by MainTimerTick since the last sound or phrase start. Start, Stop,
		/// PhraseStart and SoundStart reset it.
		/// </summary>
		private int speechCounter;
		/// <summary>
		/// True from a successful Start until a result, a timeout or Stop. isActive exposes it, and
		/// GetEnumResponse polls it.
		/// </summary>
		private bool speechStarted;
		/// <summary>
		/// Static, so the count is shared by all instances. Enable stops calling Init once it
		/// reaches 3.
		/// </summary>
		private static int speechinitfailures;
		/// <summary>
		/// The rule that AddCMLGrammar appends to. It is kept across calls so that append adds to
		/// the same rule instead of creating a new grammar.
		/// </summary>
		private ISpeechGrammarRule cmlcmdRule;

		/// <summary>
		/// config.xml lives under VoiceModules\MSSAPI in the application data path. LoadConfig
		/// creates the folder and a default file when the folder is missing.
		/// </summary>
		private string appDataXmlFileName = CFTools.AppDataPath + "\\VoiceModules\\MSSAPI\\config.xml";
        #endregion

		#region "Events"
		/// <summary>
		/// Raised once per listen with the success flag, the action and the text. A failed or
		/// timed-out listen passes false, CF_Actions.NULL and an empty string.
		/// </summary>
		public event CFVrCompleteHandler VrComplete;
		public event CFVrPluginCommandHandler VrPluginCmd;
		#endregion

		#region "CFVR_Interface Properties"
		/// <summary>
		/// Reports the listening flag, not whether the engine is initialized.
		/// </summary>
		public bool isActive { get { return speechStarted; } }

		public int numAdvancedSetupPages { get { return 1; } }
		public int numBasicSetupPages { get { return 1; } }
		#endregion

		#region "CFVR_Interface Methods"
		/// <summary>
		/// Builds or rebuilds one grammar and activates it, returning false if the context is
		/// missing or a step fails. Clear reloads the command grammar from mssapi.xml. Every other
		/// type makes a one-rule grammar shaped as a fixed prefix word followed by exactly one list
		/// entry. Exceptions that the per-entry catches do not handle are logged and yield false.
		/// </summary>
		public bool CreateGrammar(CFVrGrammarType type, string[] strings)
		{
			try
			{
				CFTools.writeLog("VOICEREC", "CreateGrammar", "type = " + type + "");

				// Without a context no grammar can be made, which is the case before
				// initialization and after Cleanup.
				if (objRecoContext == null)
					return false;

				// For list types, a null or empty array returns true without touching the existing
				// grammar, so the previous list stays active.
				if (type != CFVrGrammarType.Clear)
				{
					if (strings == null || strings.Length == 0)
						return true;
				}

				switch (type)
				{
					case CFVrGrammarType.Clear:
						// The first Clear creates grammar id 0. Later calls deactivate and empty
						// the maincommand rule before the file is loaded again.
						if (cfcmdgrammar == null)
						{
							cfcmdgrammar = objRecoContext.CreateGrammar(0);
						}
						else
						{
							try
							{
								cfcmdgrammar.CmdSetRuleState("maincommand", SpeechRuleState.SGDSInactive);
								cfcmdgrammar.Rules.FindRule("maincommand").Clear();
							}
							catch (Exception ex)
							{
								CFTools.writeLog("VOICEREC", "CreateGrammar", "ERROR: " + ex.Message);
							}
						}

						// If the load throws, the LANGID attribute is rewritten to currentLangId
						// in hex and the load is tried once more. A second failure reaches the
						// outer catch and returns false.
						try
						{
							cfcmdgrammar.CmdLoadFromFile(CFTools.AppDataPath + "\\System\\mssapi.xml", SpeechLoadOption.SLODynamic);
						}
						catch
						{
							XmlDocument doc = new XmlDocument();
							doc.Load(CFTools.AppDataPath + "\\System\\mssapi.xml");
							// For example, 1033 is written as "409". The file on disk is changed,
							// so later loads read the new value.
							doc.SelectSingleNode("/GRAMMAR/@LANGID").InnerText = currentLangId.ToString("X");
							doc.Save(CFTools.AppDataPath + "\\System\\mssapi.xml");

							cfcmdgrammar.CmdLoadFromFile(CFTools.AppDataPath + "\\System\\mssapi.xml", SpeechLoadOption.SLODynamic);
						}

						// Rule id 0 is the one that StartSTT and the callbacks toggle, so
						// activating it makes the command set live.
						cfcmdgrammar.CmdSetRuleIdState(0, SpeechRuleState.SGDSActive);

						return true;

					case CFVrGrammarType.PhoneBook:
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Create phonebook grammar, adding " + strings.Length + " contacts");
						// An existing phonebook grammar is reused: its rule is deactivated and
						// cleared, then added again below.
						if (pbgrammar != null)
						{
							pbgrammar.CmdSetRuleState("PhoneCall", SpeechRuleState.SGDSInactive);
							pbgrammar.Rules.FindRule("PhoneCall").Clear();
						}
						else
						{
							// Id 1 is the value PhraseRecognized matches to raise the phonebook
							// action.
							pbgrammar = objRecoContext.CreateGrammar(1);
						}

						if (pbgrammar == null)
							return false;

						// Passed by ref to every AddWordTransition for this rule, giving each
						// transition an empty property value.
						object gramproperty = "";

						// The rule is top-level and dynamic, so it can be recognized on its own
						// and rebuilt at run time. Its rule id is 1.
						ISpeechGrammarRule PhoneCall = pbgrammar.Rules.Add("PhoneCall", SpeechRuleAttributes.SRATopLevel | SpeechRuleAttributes.SRADynamic, 1);
						if (PhoneCall == null)
							return false;

						// The middle state splits the phrase: the prefix word leads here, and each
						// name leads from here to the end.
						ISpeechGrammarRuleState Call = PhoneCall.AddState();
						if (Call == null)
							return false;

						// The prefix comes from the language file and carries property id 1.
						// PhraseRecognized later strips this same text plus one space from the
						// result.
						PhoneCall.InitialState.AddWordTransition(Call, LanguageReader.GetText("/APPLANG/VOICEREC/CALL"), " ", SpeechGrammarWordType.SGLexical, null, 1, ref gramproperty, 1.0F);

						for (var i = 0; i < strings.Length; i++)
						{
							// Entries are skipped when null, blank, or when the first non-space
							// character is not a letter or digit. Each accepted name gets property
							// id i + 2, keeping ids 0 and 1 free. Ids therefore follow the array
							// position, including skipped slots.
							if (strings[i] != null && strings[i].Trim() != "" && Char.IsLetterOrDigit(strings[i].Trim()[0]))
							{
								CFTools.writeLog("VOICEREC", "CreateGrammar", "Adding to PB: " + strings[i]);
								try
								{
									// A null destination ends the phrase after one name. The raw
									// entry is the property name, and the cleaned entry is what is
									// spoken, with " -.:;" as the word separators. A failing entry
									// is logged, and the loop continues with the next one.
									Call.AddWordTransition(null, CleanTransitionString(strings[i]), " -.:;", SpeechGrammarWordType.SGLexical, strings[i], i + 2, ref gramproperty, 1.0F);
								}
								catch (Exception ex)
								{
									CFTools.writeLog("VOICEREC", "CreateGrammar", "ERROR: " + ex.Message);
								}
							}
						}

						// Commit compiles the new transitions, and only then is the rule switched
						// back on.
						pbgrammar.Rules.Commit();
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Committed phonebook ruleset");

						pbgrammar.CmdSetRuleState("PhoneCall", SpeechRuleState.SGDSActive);
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Phonebook ruleset now active");

						return true;

					case CFVrGrammarType.Albums:
						// Follows the same rebuild pattern as the phonebook, with grammar id 2 and
						// the rule AlbumsRule.
						if (albumgrammar != null)
						{
							albumgrammar.CmdSetRuleState("AlbumsRule", SpeechRuleState.SGDSInactive);
							albumgrammar.Rules.FindRule("AlbumsRule").Clear();
						}
						else
						{
							albumgrammar = objRecoContext.CreateGrammar(2);
						}

						if (albumgrammar == null)
							return false;

						object gramalbum = "";

						ISpeechGrammarRule alblist = albumgrammar.Rules.Add("AlbumsRule", SpeechRuleAttributes.SRATopLevel | SpeechRuleAttributes.SRADynamic, 1);
						if (alblist == null)
							return false;

						ISpeechGrammarRuleState selectalbum = alblist.AddState();
						if (selectalbum == null)
							return false;

						// Entries use the same filtering and property ids as the phonebook list, i
						// + 2 per array position.
						alblist.InitialState.AddWordTransition(selectalbum, LanguageReader.GetText("/APPLANG/VOICEREC/PLAYALBUM"), " ", SpeechGrammarWordType.SGLexical, null, 1, ref gramalbum, 1.0F);

						for (var i = 0; i < strings.Length; i++)
						{
							if (strings[i] != null && strings[i].Trim() != "" && Char.IsLetterOrDigit(strings[i].Trim()[0]))
							{
								CFTools.writeLog("VOICEREC", "CreateGrammar", "Adding to Album List: " + strings[i]);
								try
								{
									selectalbum.AddWordTransition(null, CleanTransitionString(strings[i]), " -.:;", SpeechGrammarWordType.SGLexical, strings[i], i + 2, ref gramalbum, 1.0F);
								}
								catch (Exception ex)
								{
									CFTools.writeLog("VOICEREC", "CreateGrammar", "ERROR: " + ex.Message);
								}
							}
						}

						albumgrammar.Rules.Commit();
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Committed album rules");

						albumgrammar.CmdSetRuleState("AlbumsRule", SpeechRuleState.SGDSActive);
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Album ruleset now active");

						return true;

					case CFVrGrammarType.Artists:
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Create artists grammar");
						// Grammar id 3, built exactly like the album list.
						if (artistgrammar != null)
						{
							artistgrammar.CmdSetRuleState("ArtistsRule", SpeechRuleState.SGDSInactive);
							artistgrammar.Rules.FindRule("ArtistsRule").Clear();
						}
						else
						{
							artistgrammar = objRecoContext.CreateGrammar(3);
						}

						if (artistgrammar == null)
							return false;

						object gramartist = "";

						ISpeechGrammarRule artistlist = artistgrammar.Rules.Add("ArtistsRule", SpeechRuleAttributes.SRATopLevel | SpeechRuleAttributes.SRADynamic, 1);
						if (artistlist == null)
							return false;

						ISpeechGrammarRuleState selectartist = artistlist.AddState();
						if (selectartist == null)
							return false;

						artistlist.InitialState.AddWordTransition(selectartist, LanguageReader.GetText("/APPLANG/VOICEREC/PLAYARTIST"), " ", SpeechGrammarWordType.SGLexical, null, 1, ref gramartist, 1.0F);

						for (var i = 0; i < strings.Length; i++)
						{
							if (strings[i] != null && strings[i].Trim() != "" && Char.IsLetterOrDigit(strings[i].Trim()[0]))
							{
								CFTools.writeLog("VOICEREC", "CreateGrammar", "Adding to Artist List: " + strings[i]);
								try
								{
									selectartist.AddWordTransition(null, CleanTransitionString(strings[i]), " -.:;", SpeechGrammarWordType.SGLexical, strings[i], i + 2, ref gramartist, 1.0F);
								}
								catch (Exception ex)
								{
									CFTools.writeLog("VOICEREC", "CreateGrammar", "ERROR: " + ex.Message);
								}
							}
						}

						artistgrammar.Rules.Commit();
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Committed artist ruleset");

						artistgrammar.CmdSetRuleState("ArtistsRule", SpeechRuleState.SGDSActive);
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Artist ruleset now active");

						return true;

					case CFVrGrammarType.Genres:
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Create genre grammar");
						// Grammar id 4 for genres, following the same pattern.
						if (genregrammar != null)
						{
							genregrammar.CmdSetRuleState("GenreRule", SpeechRuleState.SGDSInactive);
							genregrammar.Rules.FindRule("GenreRule").Clear();
						}
						else
						{
							genregrammar = objRecoContext.CreateGrammar(4);
						}

						if (genregrammar == null)
							return false;

						object gramgenre = "";

						ISpeechGrammarRule genrelist = genregrammar.Rules.Add("GenreRule", SpeechRuleAttributes.SRATopLevel | SpeechRuleAttributes.SRADynamic, 1);
						if (genrelist == null)
							return false;

						ISpeechGrammarRuleState selectgenre = genrelist.AddState();
						if (selectgenre == null)
							return false;

						genrelist.InitialState.AddWordTransition(selectgenre, LanguageReader.GetText("/APPLANG/VOICEREC/PLAYGENRE"), " ", SpeechGrammarWordType.SGLexical, null, 1, ref gramgenre, 1.0F);

						for (var i = 0; i < strings.Length; i++)
						{
							if (strings[i] != null && strings[i].Trim() != "" && Char.IsLetterOrDigit(strings[i].Trim()[0]))
							{
								CFTools.writeLog("VOICEREC", "CreateGrammar", "Adding to Genre List: " + strings[i]);
								try
								{
									selectgenre.AddWordTransition(null, CleanTransitionString(strings[i]), " -.:;", SpeechGrammarWordType.SGLexical, strings[i], i + 2, ref gramgenre, 1.0F);
								}
								catch (Exception ex)
								{
									CFTools.writeLog("VOICEREC", "CreateGrammar", "ERROR: " + ex.Message);
								}
							}
						}

						genregrammar.Rules.Commit();
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Committed genre ruleset");

						genregrammar.CmdSetRuleState("GenreRule", SpeechRuleState.SGDSActive);
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Genre ruleset now active");

						return true;

					case CFVrGrammarType.Songs:
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Create songs grammar");
						// Unlike the other lists, a new songs grammar is created on every call
						// instead of clearing the previous one, which stops listening.
						if (songgrammar != null)
							songgrammar.CmdSetRuleState("SongsRule", SpeechRuleState.SGDSInactive);
						// Id 5 is used for each new grammar, so PhraseRecognized still maps its
						// results to the song action.
						songgrammar = objRecoContext.CreateGrammar(5);

						if (songgrammar == null)
							return false;

						ISpeechGrammarRule songlist = songgrammar.Rules.Add("SongsRule", SpeechRuleAttributes.SRATopLevel | SpeechRuleAttributes.SRADynamic, 1);
						if (songlist == null)
							return false;

						object gramsong = "";

						ISpeechGrammarRuleState selectsong = songlist.AddState();
						if (selectsong == null)
							return false;

						songlist.InitialState.AddWordTransition(selectsong, LanguageReader.GetText("/APPLANG/VOICEREC/PLAYSONG"), " ", SpeechGrammarWordType.SGLexical, null, 1, ref gramsong, 1.0F);

						for (var i = 0; i < strings.Length; i++)
						{
							if (strings[i] != null && strings[i].Trim() != "" && Char.IsLetterOrDigit(strings[i].Trim()[0]))
							{
								// Each song is logged at CFTools.DebugLevel.High, which the other
								// lists do not do.
								CFTools.writeLog("VOICEREC", "CreateGrammar", "Adding to Song List: " + strings[i], CFTools.DebugLevel.High);
								try
								{
									selectsong.AddWordTransition(null, CleanTransitionString(strings[i]), " -.:;", SpeechGrammarWordType.SGLexical, strings[i], i + 2, ref gramsong, 1.0F);
								}
								catch (Exception ex)
								{
									CFTools.writeLog("VOICEREC", "CreateGrammar", "ERROR: " + ex.Message);
								}
							}
						}

						songgrammar.Rules.Commit();
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Committed songs ruleset");

						songgrammar.CmdSetRuleState("SongsRule", SpeechRuleState.SGDSActive);
						CFTools.writeLog("VOICEREC", "CreateGrammar", "Songs ruleset now active");

						return true;
				}
			}
			catch (Exception ex)
			{
				// Failures outside the per-entry catches, such as a second file load error, end
				// here, and the method returns false.
				CFTools.writeLog("VOICEREC", "CreateGrammar", "ERROR2: " + ex.Message);
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			return false;
		}
		public void InitialLoadingFinished() { }

		/// <summary>
		/// Adds one spoken phrase to the custom command grammar (id 6), or starts that grammar
		/// fresh. When append is false or no grammar exists yet, a new grammar is created and the
		/// old one deactivated. When append is true, the existing rule is only paused while the
		/// phrase is added. A null or empty speechcommand adds nothing, just reactivates the rule
		/// and returns true.
		/// </summary>
		public bool AddCMLGrammar(string speechcommand, string cmlcommand, bool append)
		{
			try
			{
				CFTools.writeLog("VOICEREC", "AddCMLGrammar", speechcommand + ", " + cmlcommand);
				if (objRecoContext == null)
					return false;

				if (!append || cmlcmdgrammar == null)
				{
					CFTools.writeLog("VOICEREC", "AddCMLGrammar", "Create cmlcommands grammar");
					if (cmlcmdgrammar != null)
						cmlcmdgrammar.CmdSetRuleState("CMLCommandRule", SpeechRuleState.SGDSInactive);
					cmlcmdgrammar = objRecoContext.CreateGrammar(6);
					if (cmlcmdgrammar == null)
						return false;

					cmlcmdRule = cmlcmdgrammar.Rules.Add("CMLCommandRule", SpeechRuleAttributes.SRATopLevel | SpeechRuleAttributes.SRADynamic, 1);
				}
				else
				{
					cmlcmdgrammar.CmdSetRuleState("CMLCommandRule", SpeechRuleState.SGDSInactive);
				}

				// cmlcmdRule is null if rule creation failed, in which case nothing is added.
				if (cmlcmdRule == null)
					return false;

				var cmlproperty = (object)cmlcommand;
				var added = true;
				if (speechcommand != null && speechcommand.Length != 0)
				{
					try
					{
						// The command string is stored as the property value, which
						// PhraseRecognized returns for grammar 6. The property id is taken from
						// the current transition count, so it grows with each added phrase. A
						// failed add or commit returns false, and the rule is still reactivated.
						cmlcmdRule.InitialState.AddWordTransition(null, CleanTransitionString(speechcommand), " -.:;", SpeechGrammarWordType.SGLexical, cmlcommand, cmlcmdRule.InitialState.Transitions.Count + 1, ref cmlproperty, 1.0F);
						cmlcmdgrammar.Rules.Commit();
					}
					catch { added = false; }
				}

				// Reactivated whether or not the add succeeded, so earlier commands stay usable.
				cmlcmdgrammar.CmdSetRuleState("CMLCommandRule", SpeechRuleState.SGDSActive);

				return added;
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			return false;
		}

		public void ExecCustomCommand(string command, string param) { }

		/// <summary>
		/// Stops listening and drops the engine objects. With speechInitialized false, Start and
		/// StartSTT return false until the engine is set up again.
		/// </summary>
		public void Cleanup()
		{
			Stop();
			speechInitialized = false;
			cfcmdgrammar = null;
			pbgrammar = null;
			albumgrammar = null;
			artistgrammar = null;
			genregrammar = null;
			songgrammar = null;
			objRecoContext = null;
			recogcat = null;
			recogclass = null;
		}

		/// <summary>
		/// Begins one listen. It resets the silence counter, enables the context through Enable,
		/// and runs the timer only if that worked. Returns false when the engine is not initialized
		/// or is already listening.
		/// </summary>
		public bool Start()
		{
			if (!speechInitialized || speechStarted)
				return false;

			try
			{
				CFTools.writeLog("VOICEREC", "Start", "speechStarted = " + speechStarted);
				if (!speechStarted)
				{
					speechCounter = 0;
					speechStarted = Enable();
					// The timeout runs only for an enabled context. On failure, speechStarted
					// stays false.
					mainTimer.Enabled = speechStarted;
					return speechStarted;
				}
				else if (speechStarted && !phonecallactive)
				{
					Stop();
				}
				return true;
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}

			return false;
		}
		/// <summary>
		/// Switches to free dictation. The command rule is switched off and the dictation grammar
		/// on, and the dictation grammar is made only once and reused. This assumes initialization
		/// has created cfcmdgrammar and objRecoContext. PhraseRecognized, PhraseNotRecognized and
		/// the timeout switch back.
		/// </summary>
		public bool StartSTT()
		{
			if (!speechInitialized || speechStarted)
				return false;

			// Id 87 keeps dictation results apart from ids 0 to 6. The grammar loads dictation
			// once and is reused afterward.
			if (dictationgrammar == null)
			{
				dictationgrammar = objRecoContext.CreateGrammar(87);
				dictationgrammar.DictationLoad(null, SpeechLoadOption.SLOStatic);
			}

			// The command rule is switched off first so that a dictated phrase is not matched as a
			// command.
			cfcmdgrammar.CmdSetRuleIdState(0, SpeechRuleState.SGDSInactive);
			dictationgrammar.DictationSetState(SpeechRuleState.SGDSActive);

			sttactive = true;

			return Start();
		}
		/// <summary>
		/// Blocks the calling thread until one dictated reply arrives, then maps it to a fixed set
		/// of words. It sets enumactive so that PhraseRecognized stores the text in enumcommand
		/// instead of raising VrComplete. For example, a reply "Yes" becomes "yes" and returns Yes.
		/// Any other text, an empty result or a timeout returns Invalid.
		/// </summary>
		public CFVrEnumResponse GetEnumResponse()
		{
			if (!speechInitialized)
				return CFVrEnumResponse.Invalid;

			CFTools.writeLog("VOICEREC", "GetEnumResponse", "");

			enumactive = true;
			enumcommand = "";
			// If the listen cannot be enabled, speechStarted stays false, the loop below ends at
			// once, and the empty enumcommand yields Invalid.
			StartSTT();

			// speechStarted is cleared by PhraseRecognized, PhraseNotRecognized, MainTimerTick or
			// Stop, so one of them must run for this loop to end. The loop checks every 300 ms.
			while (speechStarted)
			{
				System.Threading.Thread.Sleep(300);
			}

			enumactive = false;

			CFTools.writeLog("VOICEREC", "GetEnumResponse", "enumcommand = " + enumcommand);
			switch (enumcommand.ToLower())
			{
				case "yes":
					return CFVrEnumResponse.Yes;
				case "no":
					return CFVrEnumResponse.No;
				case "work":
					return CFVrEnumResponse.Work;
				case "mobile":
					return CFVrEnumResponse.Mobile;
				case "home":
					return CFVrEnumResponse.Home;
				case "cancel":
					return CFVrEnumResponse.Cancel;
				default:
					return CFVrEnumResponse.Invalid;
			}
		}

		/// <summary>
		/// Disables the timer and the context and clears the listening state. It returns early when
		/// the engine is not initialized, leaving the timer untouched. It does not restore the
		/// command rule after dictation; the callbacks and the timer do that themselves.
		/// </summary>
		public void Stop()
		{
			try
			{
				CFTools.writeLog("VOICEREC", "Stop", "");

				if (!speechInitialized)
					return;

				mainTimer.Enabled = false;
				speechCounter = 0;
				speechStarted = false;
				if (speechInitialized && objRecoContext != null)
				{
					objRecoContext.State = SpeechRecoContextState.SRCS_Disabled;
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
		}
		#endregion

		#region "CFSettingsInterface Methods"
		/// <summary>
		/// Fills the setup page buttons from CFSetupButton.One onward, eight slots per page, with
		/// unused slots set to a null handler and empty text. Only page 1 of each mode is filled;
		/// other pages leave the arrays as passed.
		/// </summary>
		public void CF_setupReadSettings(int page, bool advanced, CFSetupHandler[] ButtonHandler, string[] ButtonText, string[] ButtonValue)
		{
			try
			{
				var x = CFSetupButton.One;
				if (advanced) //ADVANCED Configuration
				{
					if (page == 1)
					{
						ButtonHandler[x] = new CFSetupHandler(SetVoiceProfile);
						ButtonText[x] = LanguageReader.GetText("APPLANG/SETUP/VOICEPROFILE");
						// Shows the profile name for the stored ProfileList index. readConfig
						// throws if VOICEPROFILE is missing, and the outer catch then logs the
						// error and leaves the later slots unset.
						ButtonValue[x++] = VoiceProfileText(readConfig("/APPCONFIG/VOICEPROFILE"));

						ButtonHandler[x] = new CFSetupHandler(SetRecordLineIn);
						ButtonText[x] = LanguageReader.GetText("/APPLANG/SETUP/RADIOLINELBL");
						// The stored value has the form device|line, for example 1|0.
						ButtonValue[x++] = RecordLineDeviceText(readConfig("/APPCONFIG/CUSTOMVOICEDEVICE"));

						ButtonHandler[x] = new CFSetupHandler(TrainVoiceProfile);
						ButtonText[x] = LanguageReader.GetText("APPLANG/SETUP/SAPITRAINPROFILE");
						ButtonValue[x++] = LanguageReader.GetText("APPLANG/SETUP/CLICKTOSETUP");

						ButtonHandler[x] = null;
						ButtonText[x] = "";
						ButtonValue[x++] = "";

						ButtonHandler[x] = null;
						ButtonText[x] = "";
						ButtonValue[x++] = "";

						ButtonHandler[x] = null;
						ButtonText[x] = "";
						ButtonValue[x++] = "";

						ButtonHandler[x] = null;
						ButtonText[x] = "";
						ButtonValue[x++] = "";

						ButtonHandler[x] = null;
						ButtonText[x] = "";
						ButtonValue[x++] = "";
					}
				} //BASIC Configuration
				else if (page == 1)
				{
					ButtonHandler[x] = new CFSetupHandler(TrainVoiceProfile);
					ButtonText[x] = LanguageReader.GetText("APPLANG/SETUP/SAPITRAINPROFILE");
					ButtonValue[x++] = LanguageReader.GetText("APPLANG/SETUP/CLICKTOSETUP");

					ButtonHandler[x] = new CFSetupHandler(ConfigureMic);
					ButtonText[x] = LanguageReader.GetText("APPLANG/SETUP/SAPICONFIGMIC");
					ButtonValue[x++] = LanguageReader.GetText("APPLANG/SETUP/CLICKTOSETUP");

					ButtonHandler[x] = null;
					ButtonText[x] = "";
					ButtonValue[x++] = "";

					ButtonHandler[x] = null;
					ButtonText[x] = "";
					ButtonValue[x++] = "";

					ButtonHandler[x] = null;
					ButtonText[x] = "";
					ButtonValue[x++] = "";

					ButtonHandler[x] = null;
					ButtonText[x] = "";
					ButtonValue[x++] = "";

					ButtonHandler[x] = null;
					ButtonText[x] = "";
					ButtonValue[x++] = "";

					ButtonHandler[x] = null;
					ButtonText[x] = "";
					ButtonValue[x++] = "";
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
		}
		/// <summary>
		/// Ends a settings session. Without save, configxml is reloaded from disk and unsaved edits
		/// are dropped. With save, the file is written, LoadConfig re-reads voice.device and
		/// voice.profile, and whichever value changed is applied to the recognizer. Every error is
		/// swallowed.
		/// </summary>
		public void CF_setupExitSettings(bool save)
		{
			try
			{
				if (!save)
				{
					configxml.Load(appDataXmlFileName);
				}
				else
				{
					//Save the config
					int currentradiolinedevice = voice.device;
					int currentvoiceprofile = voice.profile;

					configxml.Save(appDataXmlFileName);
					// LoadConfig parses the values just saved, so the comparisons below see the
					// new choice.
					LoadConfig(); //To get the deviceline

					if (currentradiolinedevice != voice.device)
					{
						// An index that is out of range, or -1, falls back to the first audio
						// input. For example, device 3 with two inputs uses input 0.
						ISpeechObjectTokens inputs = recogclass.GetAudioInputs(null, null);
						if (voice.device != -1 && voice.device < inputs.Count)
						{
							recogclass.AudioInput = inputs.Item(voice.device);
						}
						else
						{
							recogclass.AudioInput = inputs.Item(0);
						}
					}

					if (currentvoiceprofile != voice.profile)
					{
						// A stored 2 selects profiles.Item(1). A stored 0, -1 or a value above the
						// count selects the first engine profile.
						ISpeechObjectTokens profiles = recogclass.GetProfiles(null, null);
						// The stored value is a ProfileList index: entry 0 is "none", so engine profile i
						// is stored as i + 1.
						if (voice.profile > 0 && voice.profile <= profiles.Count)
						{
							recogclass.Profile = profiles.Item(voice.profile - 1);
						}
						else
						{
							recogclass.Profile = profiles.Item(0);
						}
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Lists the built-in spoken commands for the setup screen, reading each phrase from
		/// mssapi.xml by its VAL id. Each item's label is the localized name plus the phrase in
		/// quotes with '+' removed, and its value is the id that CF_setupSaveVoiceCommand later
		/// uses. If the file cannot be loaded, an empty array is returned. If one lookup fails, the
		/// error is logged, and that entry and all later ones stay null.
		/// </summary>
		public CFListViewItem[] CF_setupLoadVoiceCommandsList()
		{
			CFListViewItem[] commands = new CFListViewItem[0];

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(CFTools.AppDataPath + "\\System\\mssapi.xml");

				// 39 entries, one for each assignment below. The ids are not contiguous.
				commands = new CFListViewItem[39];

				try
				{
					// For example, a node text of "+go +home" is shown as ("go home").
					commands[0] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/MAINMENU") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='1']").InnerText.Replace("+", "") + "\")", "1", -1, true);
					commands[1] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/MEDIA") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='2']").InnerText.Replace("+", "") + "\")", "2", -1, true);
					commands[2] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/RADIO") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='3']").InnerText.Replace("+", "") + "\")", "3", -1, true);
					commands[3] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/DVD") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='5']").InnerText.Replace("+", "") + "\")", "5", -1, true);
					commands[4] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/TOOLS") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='7']").InnerText.Replace("+", "") + "\")", "7", -1, true);
					commands[5] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/MIXER") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='8']").InnerText.Replace("+", "") + "\")", "8", -1, true);
					commands[6] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/VISUALIZATION") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='9']").InnerText.Replace("+", "") + "\")", "9", -1, true);
					commands[7] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/INCREASEVOLUME") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='10']").InnerText.Replace("+", "") + "\")", "10", -1, true);
					commands[8] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/DECREASEVOLUME") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='11']").InnerText.Replace("+", "") + "\")", "11", -1, true);
					commands[9] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/MUTE") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='12']").InnerText.Replace("+", "") + "\")", "12", -1, true);
					commands[10] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/UNMUTE") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='13']").InnerText.Replace("+", "") + "\")", "13", -1, true);
					commands[11] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/SHUFFLE") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='14']").InnerText.Replace("+", "") + "\")", "14", -1, true);
					commands[12] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PREVIOUSTRACK") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='15']").InnerText.Replace("+", "") + "\")", "15", -1, true);
					commands[13] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PLAY") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='16']").InnerText.Replace("+", "") + "\")", "16", -1, true);
					commands[14] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PAUSE") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='17']").InnerText.Replace("+", "") + "\")", "17", -1, true);
					commands[15] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/NEXTTRACK") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='18']").InnerText.Replace("+", "") + "\")", "18", -1, true);
					commands[16] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/CONNECT") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='19']").InnerText.Replace("+", "") + "\")", "19", -1, true);
					commands[17] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/DISCONNECT") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='20']").InnerText.Replace("+", "") + "\")", "20", -1, true);
					commands[18] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PRESET1") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='22']").InnerText.Replace("+", "") + "\")", "22", -1, true);
					commands[19] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PRESET2") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='23']").InnerText.Replace("+", "") + "\")", "23", -1, true);
					commands[20] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PRESET3") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='24']").InnerText.Replace("+", "") + "\")", "24", -1, true);
					commands[21] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PRESET4") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='25']").InnerText.Replace("+", "") + "\")", "25", -1, true);
					commands[22] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PRESET5") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='26']").InnerText.Replace("+", "") + "\")", "26", -1, true);
					commands[23] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PRESET6") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='111']").InnerText.Replace("+", "") + "\")", "111", -1, true);
					commands[24] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PRESET7") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='112']").InnerText.Replace("+", "") + "\")", "112", -1, true);
					commands[25] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/PRESET8") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='113']").InnerText.Replace("+", "") + "\")", "113", -1, true);
					commands[26] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/ENTERTEXT") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='27']").InnerText.Replace("+", "") + "\")", "27", -1, true);
					commands[27] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/SETTINGS") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='108']").InnerText.Replace("+", "") + "\")", "108", -1, true);
					commands[28] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/DIM") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='109']").InnerText.Replace("+", "") + "\")", "109", -1, true);
					commands[29] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/LOADAPP") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='997']").InnerText.Replace("+", "") + "\")", "997", -1, true);
					commands[30] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/LOADPLUGIN") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='998']").InnerText.Replace("+", "") + "\")", "998", -1, true);
					commands[31] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/LOADNAVIGATION") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='114']").InnerText.Replace("+", "") + "\")", "114", -1, true);
					commands[32] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/LOADPHONE") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='115']").InnerText.Replace("+", "") + "\")", "115", -1, true);
					commands[33] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/TOGGLEFULLSCREEN") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='119']").InnerText.Replace("+", "") + "\")", "119", -1, true);
					commands[34] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/CANCELROUTE") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='120']").InnerText.Replace("+", "") + "\")", "120", -1, true);
					commands[35] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/ZOOMIN") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='121']").InnerText.Replace("+", "") + "\")", "121", -1, true);
					commands[36] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/ZOOMOUT") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='122']").InnerText.Replace("+", "") + "\")", "122", -1, true);
					commands[37] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/NAVMENU") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='123']").InnerText.Replace("+", "") + "\")", "123", -1, true);
					commands[38] = new CFListViewItem(LanguageReader.GetText("/APPLANG/TOOLS/VIEWMENU") + " (\"" + doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='124']").InnerText.Replace("+", "") + "\")", "124", -1, true);
				}
				catch (Exception ex)
				{
					CFTools.writeError(ex.Message, ex.StackTrace);
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			return commands;
		}

		/// <summary>
		/// Writes a new phrase into the subcommands rule of mssapi.xml under the given VAL id,
		/// HTML-encoded. CreateGrammar with Clear loads this file, so the change is heard after the
		/// next such call. An unknown id throws on the null node, and the error is only logged.
		/// </summary>
		public void CF_setupSaveVoiceCommand(string id, string command)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(CFTools.AppDataPath + "\\System\\mssapi.xml");

				doc.SelectSingleNode("/GRAMMAR/RULE[@NAME='subcommands']/L/P[@VAL='" + id + "']").InnerText = CFTools.HtmlEncode(command);

				doc.Save(CFTools.AppDataPath + "\\System\\mssapi.xml");
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
		}

		public void CF_setupReloadSharedSettings() { }
		#endregion

		#region "Internal Methods"
		/// <summary>
		/// Turns the context on if initialization succeeded. When the engine is not initialized and
		/// fewer than three failures are counted, it tries Init first. It needs both the context
		/// and the command grammar; otherwise it logs and returns false.
		/// </summary>
		private bool Enable()
		{
			bool retVal = false;
			try
			{
				CFTools.writeLog("VOICEREC", "");
				if (!speechInitialized && speechinitfailures < 3) Init();
				if (speechInitialized && objRecoContext != null && cfcmdgrammar != null)
				{
					objRecoContext.State = SpeechRecoContextState.SRCS_Enabled;
					retVal = true;
				}
				else
				{
					CFTools.writeLog("VOICEREC", "ERROR: Could not enable recognition engine");
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			return retVal;
		}

		/// <summary>
		/// Handles one recognized phrase, stopping the context first so that one listen yields one
		/// result. Dictation and enum replies return early. Otherwise the grammar id picks the
		/// action and text passed to VrComplete. An unknown id or any exception falls through to a
		/// failed VrComplete.
		/// </summary>
		private void PhraseRecognized(int StreamNumber, object StreamPosition, SpeechRecognitionType RecognitionType, ISpeechRecoResult Result)
		{
			CFTools.writeLog("VOICEREC", "PhraseRecognized", "");
			try
			{
				string querytext = "";
				string phrase = "";
				int numquerytext = 0;

				bool stop1 = false;

				Stop();
				
				// Full display text of the phrase, used for dictation and enum replies.
				phrase = Result.PhraseInfo.GetText(0, -1, false);
				CFTools.writeLog("VOICEREC", "PhraseRecognized", "GrammarID = " + Result.PhraseInfo.GrammarId + ", Phrase = " + phrase);

				if (sttactive)
				{
					CFTools.writeLog("VOICEREC", "PhraseRecognized", "STT active");
					// Restores the command rule and turns dictation off, undoing StartSTT.
					cfcmdgrammar.CmdSetRuleIdState(0, SpeechRuleState.SGDSActive);
					dictationgrammar.DictationSetState(SpeechRuleState.SGDSInactive);

					// During GetEnumResponse the text is kept for that method instead of being
					// raised.
					if (!enumactive)
					{
						if (VrComplete != null)
							VrComplete(true, CF_Actions.NULL, phrase);
					}

					sttactive = false;

					stop1 = true;
				}

				// Both flags are set together because GetEnumResponse starts dictation. The
				// dictation block above then skips VrComplete, and this block stores the text.
				if (enumactive)
				{
					CFTools.writeLog("VOICEREC", "PhraseRecognized", "Enum command active");
					enumcommand = Result.PhraseInfo.GetText(0, -1, false);
					enumactive = false;
					stop1 = true;
				}

				if (stop1)
				{
					CFTools.writeLog("VOICEREC", "PhraseRecognized", "STT/Enum, exiting");
					speechStarted = false;
					return;
				}

				//Main Ruleset
				if (Result.PhraseInfo.GrammarId.ToString() == "0")
				{
					// The count of querytext properties is used as the number of trailing elements
					// to read. For example, with 5 elements and 2 such properties, GetText(3, 2,
					// true) returns the last two words.
					for (int i = 0; i < Result.PhraseInfo.Properties.Count; i++)
					{
						if (Result.PhraseInfo.Properties.Item(i).Name == "querytext")
						{
							numquerytext++;
						}
					}
					
					if (numquerytext > 0)
					{
						querytext = Result.PhraseInfo.GetText(Result.PhraseInfo.Elements.Count - numquerytext, numquerytext, true);
					}


					//Just in case :)
					querytext = Regex.Replace(querytext, Regex.Escape("number zero"), "0", RegexOptions.IgnoreCase);
					// These replacements, starting with the line above, turn spoken digits in the
					// query into numerals without regard to case. For example, "number five"
					// becomes "5". Regex.Escape makes each phrase match literally.
					querytext = Regex.Replace(querytext, Regex.Escape("number one"), "1", RegexOptions.IgnoreCase);
					querytext = Regex.Replace(querytext, Regex.Escape("number two"), "2", RegexOptions.IgnoreCase);
					querytext = Regex.Replace(querytext, Regex.Escape("number three"), "3", RegexOptions.IgnoreCase);
					querytext = Regex.Replace(querytext, Regex.Escape("number four"), "4", RegexOptions.IgnoreCase);
					querytext = Regex.Replace(querytext, Regex.Escape("number five"), "5", RegexOptions.IgnoreCase);
					querytext = Regex.Replace(querytext, Regex.Escape("number six"), "6", RegexOptions.IgnoreCase);
					querytext = Regex.Replace(querytext, Regex.Escape("number seven"), "7", RegexOptions.IgnoreCase);
					querytext = Regex.Replace(querytext, Regex.Escape("number eight"), "8", RegexOptions.IgnoreCase);
					querytext = Regex.Replace(querytext, Regex.Escape("number nine"), "9", RegexOptions.IgnoreCase);

					// Property 0 holds the action number of the matched command, which is cast
					// straight to CF_Actions. Its EngineConfidence is only logged.
					var intAction = Convert.ToInt32(Result.PhraseInfo.Properties.Item(0).Value);
					var confidence = Result.PhraseInfo.Properties.Item(0).EngineConfidence;
					var action = (CF_Actions)intAction;

					CFTools.writeLog("VOICEREC", "PhraseRecognized", "General Grammar, querytext=" + querytext + ", intAction=" + intAction + ", action=" + action + ", confidence=" + confidence);

					speechStarted = false;

					if (VrComplete != null)
						VrComplete(true, action, querytext);
					return;

				} //Other Rulesets
				else if (Result.PhraseInfo.GrammarId.ToString() == "1")
				{
					// Grammar 1 removes the call prefix and one space from the text. Replace
					// removes every occurrence, so with a prefix of "Call", "Call Office" becomes
					// "Office".
					querytext = Result.PhraseInfo.GetText(0, -1, false).Replace(LanguageReader.GetText("/APPLANG/VOICEREC/CALL") + " ", "");
					var confidence = Result.PhraseInfo.Properties.Item(0).EngineConfidence;

					CFTools.writeLog("VOICEREC", "PhraseRecognized", "Phonebook Grammar, querytext=" + querytext + ", confidence=" + confidence);

					speechStarted = false;

					if (VrComplete != null)
						VrComplete(true, (CF_Actions)132, querytext);
					return;

				}
				else if (Result.PhraseInfo.GrammarId.ToString() == "2")
				{
					// Grammars 2 to 5 follow the same pattern, each with its own prefix and action
					// number.
					querytext = Result.PhraseInfo.GetText(0, -1, false).Replace(LanguageReader.GetText("/APPLANG/VOICEREC/PLAYALBUM") + " ", "");
					var confidence = Result.PhraseInfo.Properties.Item(0).EngineConfidence;

					CFTools.writeLog("VOICEREC", "PhraseRecognized", "Album Grammar, querytext=" + querytext + ", confidence=" + confidence);

					speechStarted = false;

					if (VrComplete != null)
						VrComplete(true, (CF_Actions)28, querytext);
					return;

				}
				else if (Result.PhraseInfo.GrammarId.ToString() == "3")
				{
					querytext = Result.PhraseInfo.GetText(0, -1, false).Replace(LanguageReader.GetText("/APPLANG/VOICEREC/PLAYARTIST") + " ", "");
					var confidence = Result.PhraseInfo.Properties.Item(0).EngineConfidence;

					CFTools.writeLog("VOICEREC", "PhraseRecognized", "Artist Grammar, querytext=" + querytext + ", confidence=" + confidence);

					speechStarted = false;

					if (VrComplete != null)
						VrComplete(true, (CF_Actions)29, querytext);
					return;

				}
				else if (Result.PhraseInfo.GrammarId.ToString() == "4")
				{
					querytext = Result.PhraseInfo.GetText(0, -1, false).Replace(LanguageReader.GetText("/APPLANG/VOICEREC/PLAYGENRE") + " ", "");
					var confidence = Result.PhraseInfo.Properties.Item(0).EngineConfidence;

					CFTools.writeLog("VOICEREC", "PhraseRecognized", "Genre Grammar, querytext=" + querytext + ", confidence=" + confidence);

					speechStarted = false;

					if (VrComplete != null)
						VrComplete(true, (CF_Actions)30, querytext);
					return;

				}
				else if (Result.PhraseInfo.GrammarId.ToString() == "5")
				{
					querytext = Result.PhraseInfo.GetText(0, -1, false).Replace(LanguageReader.GetText("/APPLANG/VOICEREC/PLAYSONG") + " ", "");
					var confidence = Result.PhraseInfo.Properties.Item(0).EngineConfidence;

					CFTools.writeLog("VOICEREC", "PhraseRecognized", "Song Grammar, querytext=" + querytext + ", confidence=" + confidence);

					speechStarted = false;

					if (VrComplete != null)
						VrComplete(true, (CF_Actions)32, querytext);
					return;

				}
				else if (Result.PhraseInfo.GrammarId.ToString() == "6")
				{
					// Grammar 6 returns the command string that AddCMLGrammar stored as property
					// 0, not the spoken text.
					querytext = (string)Result.PhraseInfo.Properties.Item(0).Value;
					var confidence = Result.PhraseInfo.Properties.Item(0).EngineConfidence;

					CFTools.writeLog("VOICEREC", "PhraseRecognized", "CML Grammar, querytext=" + querytext + ", confidence=" + confidence);

					speechStarted = false;

					if (VrComplete != null)
						VrComplete(true, (CF_Actions)182, querytext);
					return;
				}

			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			// Reached only for an unmatched grammar id or after an exception, and both count as a
			// failed listen.
			speechStarted = false;
			if (VrComplete != null)
				VrComplete(false, CF_Actions.NULL, "");
		}
		/// <summary>
		/// Runs when audio was heard but matched nothing. It restores the command rule if dictation
		/// was active, clears every listening flag, and reports a failure through VrComplete.
		/// </summary>
		private void PhraseNotRecognized(int StreamNumber, object StreamPosition, ISpeechRecoResult Result)
		{
			try
			{
				CFTools.writeLog("VOICEREC", "PhraseNotRecognized", "");
				Stop();
				if (sttactive)
				{
					cfcmdgrammar.CmdSetRuleIdState(0, SpeechRuleState.SGDSActive);
					dictationgrammar.DictationSetState(SpeechRuleState.SGDSInactive);
				}
				speechStarted = false;
				sttactive = false;
				enumactive = false;
				if (VrComplete != null)
					VrComplete(false, CF_Actions.NULL, "");
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
		}

		/// <summary>
		/// Resetting the counter here and in SoundStart makes the timeout count silence from the
		/// last sound, not from Start.
		/// </summary>
		private void PhraseStart(int StreamNumber, object StreamPosition)
		{
			CFTools.writeLog("VOICEREC", "PhraseStart", "");
			speechCounter = 0;
		}

		private void SoundStart(int StreamNumber, object StreamPosition)
		{
			CFTools.writeLog("VOICEREC", "SoundStart", "");
			speechCounter = 0;
		}

		/// <summary>
		/// Reads voice.profile, voice.device and voice.deviceline from config.xml. A default file
		/// is written only when the folder is missing. A missing or unreadable value gets a default
		/// node appended and saved, with -1 used in memory. Any other error is swallowed and leaves
		/// the fields as they were.
		/// </summary>
		private void LoadConfig()
		{
			try
			{
				if (!Directory.Exists(Path.GetDirectoryName(appDataXmlFileName)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(appDataXmlFileName));

					File.WriteAllText(appDataXmlFileName, @"<APPCONFIG><VOICELANG>English</VOICELANG><VOICEPROFILE>-1</VOICEPROFILE></APPCONFIG>");
				}

				configxml.Load(appDataXmlFileName);

				try { voice.profile = int.Parse(CFTools.HtmlDecode(configxml.SelectSingleNode("/APPCONFIG/VOICEPROFILE").InnerText)); }
				catch
				{
					XmlDocument temp = new XmlDocument();
					temp.LoadXml("<VOICEPROFILE>-1</VOICEPROFILE>");
					XmlNode newnode = configxml.ImportNode(temp.FirstChild, true);

					configxml.SelectSingleNode("/APPCONFIG").AppendChild(newnode);
					configxml.Save(appDataXmlFileName);

					voice.profile = -1;
				}

				try
				{
					voice.device = int.Parse(configxml.SelectSingleNode("/APPCONFIG/CUSTOMVOICEDEVICE").InnerText.Split('|')[0]);
					voice.deviceline = int.Parse(configxml.SelectSingleNode("/APPCONFIG/CUSTOMVOICEDEVICE").InnerText.Split('|')[1]);
				}
				catch
				{
					XmlDocument temp = new XmlDocument();
					temp.LoadXml("<CUSTOMVOICEDEVICE>-1|-1</CUSTOMVOICEDEVICE>");
					XmlNode newnode = configxml.ImportNode(temp.FirstChild, true);

					configxml.SelectSingleNode("/APPCONFIG").AppendChild(newnode);
					configxml.Save(appDataXmlFileName);

					voice.device = -1;
					voice.deviceline = -1;
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns the HTML-decoded text of the node. A missing node throws, and the callers catch
		/// that.
		/// </summary>
		private string readConfig(string xpath)
		{
			return CFTools.HtmlDecode(configxml.SelectSingleNode(xpath).InnerText);
		}
		/// <summary>
		/// Changes are written into configxml through CFTools.writeXMLField. The file is saved or
		/// reloaded in CF_setupExitSettings.
		/// </summary>
		private void updateConfig(string xpath, string xvalue)
		{
			CFTools.writeXMLField(configxml, xpath, xvalue);
		}

		/// <summary>
		/// Removes the spaces around slashes before the text becomes a spoken transition. For
		/// example, "Rock / Pop" becomes "Rock/Pop".
		/// </summary>
		private string CleanTransitionString(string cmdtext)
		{
			string newtext = cmdtext;

			newtext = newtext.Replace(" /", "/").Replace("/ ", "/");

			return newtext;
		}
		/// <summary>
		/// Returns null when there is no recognizer or the query throws, and every caller checks
		/// for null.
		/// </summary>
		private ISpeechObjectTokens GetSpeechInputs()
		{
			ISpeechObjectTokens inputs = null;

			try
			{
				if (recogclass != null)
				{
					inputs = recogclass.GetAudioInputs(null, null);
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			return inputs;
		}
		/// <summary>
		/// Follows the same null rules as GetSpeechInputs, for recognition profiles.
		/// </summary>
		private ISpeechObjectTokens GetSpeechProfiles()
		{
			ISpeechObjectTokens profiles = null;

			try
			{
				if (recogclass != null)
				{
					profiles = recogclass.GetProfiles(null, null);
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}

			return profiles;
		}

		/// <summary>
		/// Builds the list that profile indices refer to: entry 0 is the localized none text, and
		/// entry i + 1 is engine profile i. With two engine profiles the array has three entries.
		/// </summary>
		private string[] ProfileList()
		{
			ISpeechObjectTokens profiles = GetSpeechProfiles();
			string[] intvoices = new string[1 + (profiles != null ? profiles.Count : 0)];
			
			intvoices[0] = LanguageReader.GetText("APPLANG/GENERIC/NONE");

			if (profiles != null)
			{
				for (int i = 0; i < profiles.Count; i++)
				{
					intvoices[i + 1] = ((ISpeechObjectToken)profiles.Item(i)).GetDescription(CultureInfo.CurrentCulture.LCID);
				}
			}

			return intvoices;
		}
		/// <summary>
		/// Turns a stored ProfileList index into display text. "-1" or an index out of range shows
		/// none, "0" shows none through entry 0, and "2" shows the second engine profile. A
		/// non-numeric value throws, is logged, and none is returned.
		/// </summary>
		private string VoiceProfileText(string xmlValue)
		{
			var retVal = LanguageReader.GetText("APPLANG/GENERIC/NONE");
			try
			{
				if (xmlValue != "-1")
				{
					int voiceselect = Convert.ToInt32(xmlValue);
					string[] voices = ProfileList();
					if (voices != null && voiceselect < voices.Length && voiceselect != -1)
					{
						retVal = voices[voiceselect];
					}
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			return retVal;
		}
		/// <summary>
		/// Shows the input description for the device part of a device|line value, so "1|0" shows
		/// input 1. "-1|-1" or an index out of range shows none.
		/// </summary>
		private string RecordLineDeviceText(string xmlValue)
		{
			var retVal = LanguageReader.GetText("APPLANG/GENERIC/NONE");
			try
			{
				if (xmlValue != "-1|-1")
				{
					int audioselect = Convert.ToInt32(xmlValue.Split('|')[0]);
					ISpeechObjectTokens inputs = GetSpeechInputs();
					if (inputs != null && audioselect < inputs.Count && audioselect != -1)
					{
						retVal = ((ISpeechObjectToken)inputs.Item(audioselect)).GetDescription(CultureInfo.CurrentCulture.LCID);
					}
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}

			return retVal;
		}
		#endregion

		#region "MSSAPI Setup Handlers"
		/// <summary>
		/// Setup handlers work in two steps. Called with a button number, they return dialog
		/// parameters in value. Called with the dialog's CFSetupHandlerParams, they store the
		/// chosen value and request unlock. Here the list offers three fixed language values, which
		/// are written to VOICELANG.
		/// </summary>
		private void SetLanguage(ref object value) //String value
		{
			try
			{
				if (value.GetType().Equals(typeof(CFSetupHandlerParams)))
				{
					if (((CFSetupHandlerParams)value).result.ok)
					{
						updateConfig("/APPCONFIG/VOICELANG", ((CFSetupHandlerParams)value).result.value);
					}

					((CFSetupHandlerParams)value).requesttype = CFSetupHandlerRequest.Unlock;
				}
				else //Open the setup dialog
				{

					CFListViewItem[] languages = new CFListViewItem[3];
					languages[0] = new CFListViewItem("English", "English", -1, false);
					languages[1] = new CFListViewItem("English UK", "EnglishUK", -1, false);
					languages[2] = new CFListViewItem("German", "German", -1, false);

					CFSetupHandlerParams result = new CFSetupHandlerParams();
					result.requesttype = CFSetupHandlerRequest.SetupDialog;
					// value is not a CFSetupHandlerParams here, so it is taken as the button
					// number.
					result.button = (int)value;
					result.dialogtype = CF_Dialogs.ListView;
					result.listviewitems = languages;
					result.writebutton = true;
					result.writebuttonwithvalue = false;
					result.title = LanguageReader.GetText("APPLANG/SETUP/LANGUAGETEXT");
					result.listheader = LanguageReader.GetText("APPLANG/GENERIC/LANGUAGES");
					value = result;
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
		}

		/// <summary>
		/// Offers none plus every audio input. The chosen value is written to CUSTOMVOICEDEVICE and
		/// applied to the recognizer in CF_setupExitSettings.
		/// </summary>
		private void SetRecordLineIn(ref object value) //String value
		{
			try
			{
				if (value.GetType().Equals(typeof(CFSetupHandlerParams)))
				{
					if (((CFSetupHandlerParams)value).result.ok)
					{
						updateConfig("/APPCONFIG/CUSTOMVOICEDEVICE", ((CFSetupHandlerParams)value).result.value);
						(((CFSetupHandlerParams)value).result.text) = (((CFSetupHandlerParams)value).result.text);
					}

					((CFSetupHandlerParams)value).requesttype = CFSetupHandlerRequest.Unlock;
				}
				else //Open the setup dialog
				{
					CFListViewItem[] inputdevices = null;
					CFTools.writeLog("MSSAPISETUP", "config.voicedevice = " + voice.device);

					ISpeechObjectTokens inputs = GetSpeechInputs();
					inputdevices = new CFListViewItem[1 + (inputs != null ? inputs.Count : 0)];
					// The none entry stores "-1|-1", which RecordLineDeviceText and LoadConfig
					// treat as no device. Input i stores "i|0".
					inputdevices[0] = new CFListViewItem(LanguageReader.GetText("APPLANG/GENERIC/NONE"), "-1|-1", -1, false);

					if (inputs != null)
					{
						for (int i = 0; i < inputs.Count; i++)
						{
							inputdevices[i + 1] = new CFListViewItem(((ISpeechObjectToken)inputs.Item(i)).GetDescription(CultureInfo.CurrentCulture.LCID), i.ToString() + "|0", -1, false);
						}
					}

					CFSetupHandlerParams result = new CFSetupHandlerParams();
					result.requesttype = CFSetupHandlerRequest.SetupDialog;
					result.button = (int)value;
					result.dialogtype = CF_Dialogs.ListView;
					result.listviewitems = inputdevices;
					result.writebutton = true;
					result.writebuttonwithvalue = false;
					result.title = LanguageReader.GetText("/APPLANG/SETUP/RADIOLINETEXT");
					result.listheader = LanguageReader.GetText("APPLANG/SETUP/INPUTS");
					value = result;
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
		}

		/// <summary>
		/// Opens the engine's training wizard if the engine supports one. A hidden form supplies
		/// the owner window handle and is disposed after DisplayUI returns. Without a recognizer
		/// nothing happens.
		/// </summary>
		private void TrainVoiceProfile(ref object value)
		{
			try
			{
				object Unk = null;
				if (recogclass == null)
					return; 
				if (recogclass.IsUISupported("UserTraining", ref Unk))
				{
					System.Windows.Forms.Form onclass = new System.Windows.Forms.Form();
					onclass.Visible = false;
					recogclass.DisplayUI((int)onclass.Handle, LanguageReader.GetText("APPLANG/SETUP/SAPITRAININGWIZARD"), "UserTraining", ref Unk);
					onclass.Dispose();
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			
		}

		/// <summary>
		/// Works as the same two-step handler as SetRecordLineIn. List values are ProfileList
		/// indices as text, so the stored value matches VoiceProfileText and the profile mapping in
		/// CF_setupExitSettings.
		/// </summary>
		private void SetVoiceProfile(ref object value) //Int 
		{
			try
			{
				if (value.GetType().Equals(typeof(CFSetupHandlerParams)))
				{
					if (((CFSetupHandlerParams)value).result.ok)
					{
						// After the index is written, the button text is set to that profile's
						// name.
						updateConfig("/APPCONFIG/VOICEPROFILE", ((CFSetupHandlerParams)value).result.value);
						(((CFSetupHandlerParams)value).result.text) = VoiceProfileText(((CFSetupHandlerParams)value).result.value);
					}

					((CFSetupHandlerParams)value).requesttype = CFSetupHandlerRequest.Unlock;
				}
				else //Open the setup dialog
				{
					CFListViewItem[] profiles = null;
					CFTools.writeLog("VOICESETUP", "voice.device = " + voice.profile);

					string[] intprofiles = ProfileList();
					profiles = new CFListViewItem[intprofiles.Length];

					if (intprofiles != null)
					{
						for (int i = 0; i < intprofiles.Length; i++)
						{
							profiles[i] = new CFListViewItem(intprofiles[i], i.ToString(), -1, false);
						}
					}

					CFSetupHandlerParams result = new CFSetupHandlerParams();
					result.requesttype = CFSetupHandlerRequest.SetupDialog;
					result.button = (int)value;
					result.dialogtype = CF_Dialogs.ListView;
					result.listviewitems = profiles;
					result.writebutton = true;
					result.writebuttonwithvalue = false;
					result.title = LanguageReader.GetText("/APPLANG/SETUP/SELECTVOICEPROFILELBL");
					result.listheader = LanguageReader.GetText("APPLANG/SETUP/VOICEPROFILESLBL");
					value = result;
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
		}

		/// <summary>
		/// Opens the engine's microphone setup dialog, using the same hidden form approach as
		/// TrainVoiceProfile.
		/// </summary>
		private void ConfigureMic(ref object value)
		{
			try
			{
				object Unk = null;
				if (recogclass == null)
					return;
				if (recogclass.IsUISupported("MicTraining", ref Unk))
				{
					System.Windows.Forms.Form onclass = new System.Windows.Forms.Form();
					onclass.Visible = false;
					recogclass.DisplayUI((int)onclass.Handle, LanguageReader.GetText("APPLANG/SETUP/SAPITMICPROPERTIES"), "MicTraining", ref Unk);
					onclass.Dispose();
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}

			
		}
		#endregion

		#region "MSSAPI Extra Methods"
		/// <summary>
		/// Looks up an input description by its raw engine index, without the offset that
		/// ProfileList uses. -1 or an index out of range gives none.
		/// </summary>
		private string InputDeviceName(int inputdevice)
		{
			var retVal = LanguageReader.GetText("APPLANG/GENERIC/NONE");

			try
			{
				if (inputdevice != -1)
				{
					ISpeechObjectTokens inputs = GetSpeechInputs();
					if (inputs != null && inputdevice < inputs.Count && inputdevice != -1)
					{
						retVal = ((ISpeechObjectToken)inputs.Item(inputdevice)).GetDescription(CultureInfo.CurrentCulture.LCID);
					}
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			return retVal;
		}
		/// <summary>
		/// Works like InputDeviceName but for profiles. profilenum is an engine index starting at
		/// 0, not a ProfileList index.
		/// </summary>
		private string ProfileName(int profilenum)
		{
			var retVal = LanguageReader.GetText("APPLANG/GENERIC/NONE");
			try
			{
				if (profilenum != -1)
				{
					ISpeechObjectTokens profiles = GetSpeechProfiles();
					if (profiles != null && profilenum < profiles.Count && profilenum != -1)
					{
						retVal = ((ISpeechObjectToken)profiles.Item(profilenum)).GetDescription(CultureInfo.CurrentCulture.LCID);
					}
				}
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
			return retVal;
		}

		/// <summary>
		/// Returns true when the OS major version is 6 or higher.
		/// </summary>
		private static bool IsVista()
		{
			OperatingSystem OS = Environment.OSVersion;
			Version VS = OS.Version;
			if (VS.Major >= 6)
			{
				return true;
			}
			return false;
		}
		#endregion

		/// <summary>
		/// Ends a listen that heard nothing. After 35 ticks without a reset of speechCounter, it
		/// stops the context, restores the command rule if dictation was running, clears the flags
		/// and reports failure. Otherwise each tick while listening adds one.
		/// </summary>
		private void MainTimerTick(object sender, EventArgs e)
		{
			// The check runs before the increment, so the timeout fires on the tick after the
			// counter reaches 35, which is the 36th tick since the last reset.
			if (speechStarted && speechCounter == 35)
			{
				mainTimer.Enabled = false;
				Stop();
				if (sttactive)
				{
					cfcmdgrammar.CmdSetRuleIdState(0, SpeechRuleState.SGDSActive);
					dictationgrammar.DictationSetState(SpeechRuleState.SGDSInactive);
				}
				speechStarted = false;
				sttactive = false;
				enumactive = false;
				if (VrComplete != null)
					VrComplete(false, CF_Actions.NULL, "");
			}
			else if (speechStarted)
			{
				speechCounter++;
			}
		}
	}
}
