/*
 * Builds the plugin's setup page and edits its settings. The constructor stores the main form and
 * the shared config and language readers, then sets up the page and its title.
 * CF_setupReadSettings then fills the ButtonHandler, ButtonText and ButtonValue arrays row by row.
 * Each row's handler later gets the row as a boxed index, asks for a new value through the
 * keyboard dialog, and writes it back both to config or language data and to the row. Every method
 * catches any exception and passes it to CFTools.writeError instead of throwing.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using valleza.Plugins;

namespace market
{
    /// <summary>
    /// MainForm, pluginConfig, pluginLang and the three Button arrays are not declared here, so
    /// they come from CFSetup.
    /// </summary>
    public class setup : CFSetup
    {
        #region INIT

        /// <summary>
        /// The readers are stored before CF_updateText because the title is read from pluginLang.
        /// Any exception here is only logged, so construction still completes.
        /// </summary>
        public setup(valleza.Plugins.ICFMain mForm, ConfigReader config, LanguageReader lang)
        {
            try
            {
                //Set the main form
                MainForm = mForm;

                //Set the shared pluginConfig object
                pluginConfig = config;
                pluginLang = lang;

                CF_initSetup(1, 1);
                CF_updateText("TITLE", pluginLang.ReadField("/APPLANG/SETUP/TITLE"));

            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

        }
        #endregion

        #region SETUP
        /// <summary>
        /// setupButton starts at CFSetupButton.One, and each post-increment on ButtonValue moves to
        /// the next row, so the blocks' order is the rows' order. Only page 1 is filled; any other
        /// page number leaves the arrays as they were.
        /// </summary>
        public override void CF_setupReadSettings(int currentpage, bool advanced)
        {
            try
            {
                int setupButton = CFSetupButton.One;

                // Both branches write eight rows. The advanced page puts a log-events row fifth
                // with separators around it. The basic page has no such row and fills rows four to
                // eight with separators.
                if (advanced)
                {
                    switch (currentpage)
                    {
                        case 1:
                            ButtonHandler[setupButton] = SetDisplayName;
                            // The display name's shown value is read from the language data, the
                            // same place SetDisplayName writes it.
                            ButtonText[setupButton] = pluginLang.ReadField("APPLANG/SETUP/DISPLAYNAME");
                            ButtonValue[setupButton++] = pluginLang.ReadField("APPLANG/MARKET/DISPLAYNAME");

                            ButtonHandler[setupButton] = SetUsername;
                            ButtonText[setupButton] = pluginLang.ReadField("APPLANG/SETUP/USERNAME");
                            ButtonValue[setupButton++] = pluginConfig.ReadField("APPCONFIG/USERNAME");

                            ButtonHandler[setupButton] = SetPassword;
                            ButtonText[setupButton] = pluginLang.ReadField("APPLANG/SETUP/PASSWORD");

                            // The row shows one asterisk per stored character rather than the
                            // value itself. A 28-character hash stored by SetPassword shows as 28
                            // asterisks.
                            String password = pluginConfig.ReadField("APPCONFIG/PASSWORD");  //Hide the Password
                            String showpass = "";

                            for (int i = 0; i < password.Length; i++)
                            {
                                showpass += "*";
                            }
                            ButtonValue[setupButton++] = showpass;

                            ButtonHandler[setupButton] = null;     //Separator
                            ButtonText[setupButton] = "";
                            ButtonValue[setupButton++] = "";

                            ButtonHandler[setupButton] = SetLogEvents;
                            ButtonText[setupButton] = pluginLang.ReadField("/APPLANG/SETUP/LOGEVENTS");
                            ButtonValue[setupButton++] = pluginConfig.ReadField("/APPCONFIG/LOGEVENTS");

                            ButtonHandler[setupButton] = null;     //Separator
                            ButtonText[setupButton] = "";
                            ButtonValue[setupButton++] = "";

                            ButtonHandler[setupButton] = null;     //Separator
                            ButtonText[setupButton] = "";
                            ButtonValue[setupButton++] = "";

                            ButtonHandler[setupButton] = null;     //Separator
                            ButtonText[setupButton] = "";
                            ButtonValue[setupButton++] = "";


                            break;
                    }
                }
                else
                {
                    switch (currentpage)
                    {
                        case 1:
                            ButtonHandler[setupButton] = SetDisplayName;
                            ButtonText[setupButton] = pluginLang.ReadField("APPLANG/SETUP/DISPLAYNAME");
                            ButtonValue[setupButton++] = pluginLang.ReadField("APPLANG/MARKET/DISPLAYNAME");

                            ButtonHandler[setupButton] = SetUsername;
                            ButtonText[setupButton] = pluginLang.ReadField("APPLANG/SETUP/USERNAME");
                            ButtonValue[setupButton++] = pluginConfig.ReadField("APPCONFIG/USERNAME");

                            ButtonHandler[setupButton] = SetPassword;
                            ButtonText[setupButton] = pluginLang.ReadField("APPLANG/SETUP/PASSWORD");

                            String password = pluginConfig.ReadField("APPCONFIG/PASSWORD");  //Hide the Password
                            String showpass = "";

                            for (int i = 0; i < password.Length; i++)
                            {
                                showpass += "*";
                            }
                            ButtonValue[setupButton++] = showpass;

                            ButtonHandler[setupButton] = null;     //Separator
                            ButtonText[setupButton] = "";
                            ButtonValue[setupButton++] = "";

                            ButtonHandler[setupButton] = null;     //Separator
                            ButtonText[setupButton] = "";
                            ButtonValue[setupButton++] = "";

                            ButtonHandler[setupButton] = null;     //Separator
                            ButtonText[setupButton] = "";
                            ButtonValue[setupButton++] = "";

                            ButtonHandler[setupButton] = null;     //Separator
                            ButtonText[setupButton] = "";
                            ButtonValue[setupButton++] = "";

                            ButtonHandler[setupButton] = null;     //Separator
                            ButtonText[setupButton] = "";
                            ButtonValue[setupButton++] = "";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        #region SETTINGS

        /// <summary>
        /// setupButton is the boxed row index, hence the int casts. The dialog opens with the row's
        /// current value, and only on OK is the typed text written to the language data and to the
        /// row, so Cancel changes nothing.
        /// </summary>
        private void SetDisplayName(ref object setupButton)
        {
            try
            {
                object objReturn;
                String txt;
                String txt2;
                if (CF_systemDisplayDialog(CF_Dialogs.KeyboardDialog, pluginLang.ReadField("/APPLANG/SETUP/DISPLAYNAME"), ButtonValue[(int)setupButton], null, out txt, out txt2, out objReturn, null,true,true,true,true,false,false,1) == DialogResult.OK)
                {

                    pluginLang.WriteField("/APPLANG/MARKET/DISPLAYNAME", txt);
                    ButtonValue[(int)setupButton] = txt;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Same flow as SetDisplayName, but the name is written to config instead of the language
        /// data.
        /// </summary>
        private void SetUsername(ref object setupButton)
        {
            try
            {
                object objReturn;
                String txt;
                String txt2;
                if (CF_systemDisplayDialog(CF_Dialogs.KeyboardDialog, pluginLang.ReadField("/APPLANG/SETUP/USERNAME"), ButtonValue[(int)setupButton], null, out txt, out txt2, out objReturn, null, true, true, true, true, false, false, 1) == DialogResult.OK)
                {
                    pluginConfig.WriteField("/APPCONFIG/USERNAME", txt);
                    ButtonValue[(int)setupButton] = txt;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void SetPassword(ref object setupButton)
        {
            try
            {
                object objReturn;
                String txt;
                String txt2;
                // The row shows the stored password as a mask; confirmed unchanged, it keeps it.
                if (CF_systemDisplayDialog(CF_Dialogs.KeyboardDialog, pluginLang.ReadField("/APPLANG/SETUP/PASSWORD"), ButtonValue[(int)setupButton], "PASSWORD", out txt, out txt2, out objReturn, null, true, true, true, true, false, false, 1) == DialogResult.OK
                    && txt != ButtonValue[(int)setupButton])
                {
                    // The ASCII bytes of the typed text are hashed. SHA-1 gives 20 bytes, which
                    // Base64 turns into a 28-character string, and only that string is stored.
                    SHA1 hash = new SHA1CryptoServiceProvider();
                    String frhash = Convert.ToBase64String(hash.ComputeHash(Encoding.ASCII.GetBytes(txt)));

                    pluginConfig.WriteField("/APPCONFIG/PASSWORD", frhash);
                    // The row is refilled with one asterisk per hash character, 28 in all,
                    // matching how CF_setupReadSettings masks the stored value. A later OK with
                    // this mask untouched then fails the inequality check and writes nothing.
                    txt = "";
                    for (int i = 0; i < frhash.Length; i++)
                    {
                        txt += "*";
                    }
                    ButtonValue[(int)setupButton] = txt;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void SetLogEvents(ref object setupButton)
        {
            try
            {
                // Unlike the other handlers, this opens no dialog and leaves ButtonValue alone. It
                // stores the passed object's text directly in config.
                pluginConfig.WriteField("/APPCONFIG/LOGEVENTS", setupButton.ToString());
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        #endregion
        #endregion
        
    }
}
