using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using valleza.Plugins;
using valleza.Plugins.CFControls;
using SpeechLib;

namespace CFVoice
{
    public class MSSAPI : ICFTts, ICFInterfaceSetup
    {
        public MSSAPI()
        {
            try
            {
                _Voice = new SpeechLib.SpVoice();
                _DefaultVoice = _Voice.Voice;
                _Voice.StartStream += new _ISpeechVoiceEvents_StartStreamEventHandler(_Voice_StartStream);
                _Voice.EndStream += new _ISpeechVoiceEvents_EndStreamEventHandler(_Voice_EndStream);
                LoadConfig();
                speechInitialized = true;
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }
        
        #region Properties 

        #region Private Properties
        
        #region TTS Options
        private class ttsparams
        {
            //ability to disable tts engine
            public bool enabled = false;

            // selected tts voice
            public int ttsvoice = -1;

            // selected tts profile
            public int profile = -1;
        }
        /// <summary>
        /// ttsvoice holds the list index read from the config file. -1 means no voice was picked.
        /// </summary>
        private ttsparams voice = new ttsparams();
        #endregion
        
        #region XML Variables...
        System.Xml.XmlDocument configxml = new System.Xml.XmlDocument();
        private string appDataXmlFileName = CFTools.AppDataPath + @"\TtsModules\MSSAPI\config.xml";

        #endregion

        #region _MSSAPI Voice
            
        /// <summary>
        /// speech initialized flag
        /// </summary>
        private bool speechInitialized = false;
        
        /// <summary>
        /// voice engine
        /// </summary>
        private SpeechLib.SpVoice _Voice;

        /// <summary>
        /// the voice the engine had when it was created
        /// </summary>
        private SpeechLib.ISpeechObjectToken _DefaultVoice;

        #endregion
        
        #endregion

        #region Internal Properties

        /// <summary>
        /// Returns if the _Voice is currently speaking or not
        /// </summary>
        public bool speaking = false;

        #endregion
        
        #region External Properties

        ///  <summary>
        /// Returns if the _Voice is currently speaking or not for plugin interaction
        /// </summary>
        public bool isActive { get { return speaking; } }

        #endregion

        #region Interface Setup Properties

        /// <summary>
        /// Number of advanced setup pages that this plugin implements
        /// </summary>
        public int numAdvancedSetupPages { get { return 1; } }

        /// <summary>
        /// Number of basic setup pages that this plugin implements
        /// </summary>
        public int numBasicSetupPages { get { return 1; } }

        #endregion

        #endregion

        #region Events (External)

        /// <summary>
        /// Event is raised when TTS is complete. 
        /// </summary>
        public event CFTtsCompleteHandler TtsComplete;

        #endregion

        #region Methods 

        #region Internal Methods
        
        /// <summary>
        /// Cleanup Process on plugin halt
        /// </summary>
        public void Cleanup()
        {
            // Only the reference is dropped. Speech already queued is not stopped here.
            _Voice = null;
        }

        /// <summary>
        /// Starts the speaking process for plugin interaction.
        /// </summary>
        /// <param name="text">text to speak</param>
        public bool Start(string text, bool synchronous)
        {
            CFTools.writeLog("TTS", "SpeakText", "");
            try
            {
                if (_Voice != null)
                {
                    // When synchronous is true, Speak blocks until the text is finished. Otherwise
                    // it queues the text and returns at once. Either way true is returned once
                    // Speak succeeds. When there is no engine, or Speak throws, the method returns
                    // false.
                    int rc = _Voice.Speak(text, synchronous ? SpeechVoiceSpeakFlags.SVSFDefault : SpeechVoiceSpeakFlags.SVSFlagsAsync);
                    CFTools.writeLog("MAIN", "SpeakText", "rc = " + rc);
                    return true;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Stops the speaking process for plugin interaction
        /// </summary>
        public void Stop()
        {
            CFTools.writeLog("TTS", "StopSpeakText", "");
            try
            {
                if (_Voice != null)
                {
                    // Skip goes forward at most 10000 sentences per call. The loop repeats until
                    // the engine leaves the speaking state, so a longer queue still gets cleared.
                    // An exception from the engine is caught and logged, and the loop ends there.
                    while (_Voice.Status.RunningState == SpeechRunState.SRSEIsSpeaking)
                        _Voice.Skip("SENTENCE", 10000);
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }
       
        /// <summary>
        /// Reads the plugin's settings from the config file.
        /// </summary>
        public void CF_setupReadSettings(int page, bool advanced, CFSetupHandler[] ButtonHandler, string[] ButtonText, string[] ButtonValue)
        {
            // start at the first setup button
            int csetup = CFSetupButton.One;

            if (advanced)
            {
                // Advanced page 1 and basic page 1 fill the same single voice button.
                if (page == 1)  //Set page number - in this case it is Advanced 1  (Page 2 in config gui)
                {
                    ButtonHandler[csetup] = new CFSetupHandler(SetTtsVoice);
                    ButtonText[csetup] = LanguageReader.GetText("APPLANG/SETUP/TTSVOICELBL");
                    // The button's value text comes from the in-memory document. It needs a
                    // TTSVOICE node, which LoadConfig creates if it is missing.
                    ButtonValue[csetup++] = TtsVoiceText(readConfig("/APPCONFIG/TTSVOICE"));

                    // The rest of the page's button slots are cleared, so no handler or text stays
                    // on the page.
                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";
                }
            }
            else
            {
                if (page == 1)  //Set page number - in this case it is Basic 1  (Page 1 in config gui)
                {
                    ButtonHandler[csetup] = new CFSetupHandler(SetTtsVoice);
                    ButtonText[csetup] = LanguageReader.GetText("APPLANG/SETUP/TTSVOICELBL");
                    ButtonValue[csetup++] = TtsVoiceText(readConfig("/APPCONFIG/TTSVOICE"));

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";

                    ButtonHandler[csetup] = null;
                    ButtonText[csetup] = "";
                    ButtonValue[csetup++] = "";
                }
            }
        }
        
        /// <summary>
        /// takes actions to save and exit settings.
        /// </summary>
        public void CF_setupExitSettings(bool save)
        {
            // save stuff
            if (!save)
            {
                // Reloading from disk throws away edits that updateConfig made in memory during
                // this setup session.
                configxml.Load(appDataXmlFileName);
            }
            else
            {
                // Saving first means LoadConfig reads the values that were just written.
                configxml.Save(appDataXmlFileName);
                LoadConfig(); // reload the settings variables (for MSSAPI module and CF Shared)
            }
        }

        public void CF_setupReloadSharedSettings()
        {
            // not used
        }

        #endregion

        #region External Methods

        /// <summary>
        /// TTS Stream Start Event
        /// </summary>
        private void _Voice_StartStream(int StreamNumber, object StreamPosition)
        {
            CFTools.writeLog("TTS", "_Voice_StartStream", "");
            // speaking, and so isActive, follow the engine's stream events rather than the Start
            // and Stop calls. They change only when the engine raises those events.
            speaking = true;
        }

        /// <summary>
        /// TTS Stream End Event
        /// </summary>
        private void _Voice_EndStream(int StreamNumber, object StreamPosition)
        {
            CFTools.writeLog("TTS", "_Voice_EndStream", "");
            // speaking is cleared before the TtsComplete subscribers run, so a subscriber that
            // checks isActive sees false.
            speaking = false;
            if (TtsComplete != null)
                TtsComplete();
        }
        
        #endregion

        #region Private Methods

        /// <summary>
        /// reads latest settings from xml config file
        /// </summary>
        private void LoadConfig()
        {
            // set xml config file if it doesn't exist
            try
            {
                // The directory and an empty APPCONFIG root are created before Load, so a first
                // run starts from a valid document. An IO or parse failure is logged, and
                // configxml keeps whatever it held before, or starts from an empty APPCONFIG
                // root when a corrupt file left it empty.
                if (!Directory.Exists(Path.GetDirectoryName(appDataXmlFileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(appDataXmlFileName));
                }
                if (!File.Exists(appDataXmlFileName))
                {
                    File.WriteAllText(appDataXmlFileName, "<APPCONFIG></APPCONFIG>");
                }
                configxml.Load(appDataXmlFileName);
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
                if (configxml.DocumentElement == null)
                {
                    configxml.LoadXml("<APPCONFIG></APPCONFIG>");
                }
            }

            #region TTS Options

            // get tts voice
            try
            {
                // A missing TTSVOICE node makes SelectSingleNode return null, and the InnerText
                // access then throws. A non-numeric value makes int.Parse throw. Both cases fall
                // into the catch, which repairs the file.
                voice.ttsvoice = int.Parse(CFTools.HtmlDecode(configxml.SelectSingleNode("/APPCONFIG/TTSVOICE").InnerText));
            }
            catch 
            {
                // This adds a TTSVOICE node with -1 under APPCONFIG and saves it straight away, so
                // later readConfig("/APPCONFIG/TTSVOICE") calls find the node. If the root is
                // missing too, SelectSingleNode returns null and this line throws out of
                // LoadConfig.
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml("<TTSVOICE>-1</TTSVOICE>");
                System.Xml.XmlNode node = configxml.ImportNode(doc.FirstChild, true);
                configxml.SelectSingleNode("/APPCONFIG").AppendChild(node);
                configxml.Save(appDataXmlFileName);
                voice.ttsvoice = -1; // protect
            }

            // give the engine the stored voice: list entry i + 1 is engine voice i, and -1 and 0
            // give it back its default
            try
            {
                if (_Voice != null)
                {
                    _Voice.Voice = voice.ttsvoice > 0 ? GetTtsVoices().Item(voice.ttsvoice - 1) : _DefaultVoice;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        /// <summary>
        /// reads value from xpath node
        /// </summary>
        private string readConfig(string xpath)
        {
            // SelectSingleNode returns null for an absent path, so a missing node throws here.
            return CFTools.HtmlDecode(configxml.SelectSingleNode(xpath).InnerText);
        }                

        /// <summary>
        /// writes value into xpath node
        /// </summary>
        private void updateConfig(string xpath, string xvalue)
        {
            // The value is stored HTML-encoded, and readConfig decodes it. Both helpers need the
            // node to exist already.
            configxml.SelectSingleNode(xpath).InnerText = CFTools.HtmlEncode(xvalue);
        }

        #region Config TTS VOICE methods

        /// <summary>
        /// retrieves the names of the available ms voices on the machine.
        /// </summary>
        private string[] VoiceList()
        {
            ISpeechObjectTokens voiceObjectTokens = GetTtsVoices();
            // Slot 0 is always the "none" entry, so the voice token at engine index i is at list
            // index i + 1. With three installed voices the array has 4 entries. When _Voice is
            // null or GetVoices throws, only the "none" entry is returned.
            string[] voices = new string[1 + (voiceObjectTokens != null ? voiceObjectTokens.Count : 0)];
            voices[0] = LanguageReader.GetText("APPLANG/GENERIC/NONE");

            if (voiceObjectTokens != null)
            {
                for (int i = 0; i < voiceObjectTokens.Count; i++)
                {
                    voices[i + 1] = voiceObjectTokens.Item(i).GetDescription(System.Globalization.CultureInfo.CurrentCulture.LCID);
                }
            }
            return voices;
        }

        /// <summary>
        /// converts xml value string to full string name
        /// </summary>
        private string TtsVoiceText(string xmlValue)
        {
            string text = LanguageReader.GetText("APPLANG/GENERIC/NONE");
            try
            {
                if (xmlValue != "-1")
                {
                    int xId = Convert.ToInt32(xmlValue);
                    string[] voices = VoiceList();
                    // The stored value is a list index, so 0 shows the "none" text and 2 shows the
                    // second installed voice. A value past the end of the list leaves the "none"
                    // text in place, and a non-numeric value is caught below and logged.
                    if (voices != null && xId < voices.Length && xId != -1)
                    {
                        text = voices[xId];
                    }
                }
            }
            catch(Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            return text;
        }

        /// <summary>
        /// sets new selected ttsvoice value
        /// </summary>
        private void SetTtsVoice(ref object value)
        {
            try
            {
                #region Requests Dialog Handler result

                // The handler is called twice. The first call passes the button number as a boxed
                // int and gets back a dialog request. The second call passes the
                // CFSetupHandlerParams holding the user's choice.
                if (value.GetType().Equals(typeof(CFSetupHandlerParams)))
                {
                    CFSetupHandlerParams cfsetupparams = (CFSetupHandlerParams)value;

                    if (cfsetupparams.result.ok)
                    {
                        // write config for selected voice
                        updateConfig("/APPCONFIG/TTSVOICE", cfsetupparams.result.value);
                        // The written value is the list index from the dialog item, not a voice
                        // name. It is turned back into display text for the button.
                        cfsetupparams.result.text = TtsVoiceText(cfsetupparams.result.value);
                    }
                    cfsetupparams.requesttype = CFSetupHandlerRequest.DisplayRequestComplete;
                    return;
                }

                #endregion

                #region Initialize Dialog Request

                CFListViewItem[] listviewitems = null;
                CFTools.writeLog("VOICESETUP", "config.voice.ttsvoice = " + voice.ttsvoice.ToString());

                string[] voices = VoiceList();

                listviewitems = new CFListViewItem[voices.Length];

                // VoiceList never returns null, so this check never skips the loop.
                if (voices != null)
                {
                    for (int i = 0; i < voices.Length; i++)
                    {
                        // Each item's value is its list index as a string. Index 0 is the "none"
                        // entry, which TtsVoiceText shows as "none".
                        listviewitems[i] = new CFListViewItem(voices[i], i.ToString(), -1, false);
                    }
                }
                CFSetupHandlerParams setupdialog = new CFSetupHandlerParams
                {
                    requesttype = CFSetupHandlerRequest.SetupRequestComplete,
                    button = (int)value,
                    dialogtype = CF_Dialogs.ListSelect,
                    listviewitems = listviewitems,
                    writebutton = true,
                    writebuttonwithvalue = false,
                    title = LanguageReader.GetText("/APPLANG/SETUP/SELECTTTSVOICELBL"),
                    listheader = LanguageReader.GetText("APPLANG/SETUP/TTSVOICESLBL")
                };
                // Replacing the ref argument is how the dialog request reaches the caller. The
                // cast of value to int above needs the first call to box an int.
                value = setupdialog;

                #endregion
            }
            catch(Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }
        #endregion
        
        #region CF interface object methods

        /// <summary>
        /// retrieves the voice tokens of the voice engine
        /// </summary>
        private ISpeechObjectTokens GetTtsVoices()
        {
            ISpeechObjectTokens VoiceObjectTokens = null;
            try
            {
                if (_Voice != null)
                {
                    VoiceObjectTokens = _Voice.GetVoices(null, null);
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            return VoiceObjectTokens;
        }

        #endregion

        #endregion 

        #endregion
        
    }
}
