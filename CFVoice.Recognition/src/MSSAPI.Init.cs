using System;
using System.Timers;

using valleza.Plugins;

using SpeechLib;

namespace CFVoice
{
	public partial class MSSAPI
	{
		/// <summary>
		/// The silence watchdog ticks this often; 35 ticks without speech end a session.
		/// </summary>
		private const int MainTimerInterval = 200;

		public MSSAPI()
		{
			Init();
		}

		/// <summary>
		/// Starts the engine: the in-process recognizer on the configured input and profile, its
		/// recognition context and events, the silence watchdog and the main command grammar. A
		/// failure is counted, and Enable retries until there have been 3.
		/// </summary>
		private void Init()
		{
			try
			{
				CFTools.writeLog("VOICEREC", "Init", "");
				LoadConfig();

				recogclass = new SpInprocRecognizerClass();

				ISpeechObjectTokens inputs = recogclass.GetAudioInputs(null, null);
				recogclass.AudioInput = inputs.Item(voice.device != -1 && voice.device < inputs.Count ? voice.device : 0);

				// The stored profile is a ProfileList index: entry 0 is "none", engine profile i is i + 1.
				ISpeechObjectTokens profiles = recogclass.GetProfiles(null, null);
				recogclass.Profile = profiles.Item(voice.profile > 0 && voice.profile <= profiles.Count ? voice.profile - 1 : 0);
				CFTools.writeLog("VOICEREC", "Init", "input = " + InputDeviceName(voice.device) + ", profile = " + VoiceProfileText(voice.profile.ToString()));

				objRecoContext = (SpInProcRecoContext)recogclass.CreateRecoContext();
				objRecoContext.Recognition += new _ISpeechRecoContextEvents_RecognitionEventHandler(PhraseRecognized);
				objRecoContext.FalseRecognition += new _ISpeechRecoContextEvents_FalseRecognitionEventHandler(PhraseNotRecognized);
				objRecoContext.PhraseStart += new _ISpeechRecoContextEvents_PhraseStartEventHandler(PhraseStart);
				objRecoContext.SoundStart += new _ISpeechRecoContextEvents_SoundStartEventHandler(SoundStart);
				objRecoContext.State = SpeechRecoContextState.SRCS_Disabled;

				mainTimer = new Timer(MainTimerInterval);
				mainTimer.Elapsed += new ElapsedEventHandler(MainTimerTick);

				speechInitialized = CreateGrammar(CFVrGrammarType.Clear, null);
				if (!speechInitialized)
					speechinitfailures++;
			}
			catch (Exception ex)
			{
				speechinitfailures++;
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
		}
	}
}
