/*
 * Supplies the plugin's Bluetooth licensing page to the host setup framework. CF_setupReadSettings
 * fills page 1 with two buttons whose handlers are called repeatedly with one returnParams object:
 * the first call receives the button index and replaces it with a CFSetupHandlerParams request,
 * and each later call reads the dialog result from that object and rewrites its dialog type, title
 * and request type to open the next dialog, refresh or exit. The unlock-code handler reads a code
 * from a file and passes it to the native SDK through BluetoothNative, while the license-key
 * handler collects a key, passes it to RequestActivationKey and has branches that write an
 * internet shortcut file. The Bluetooth instance is held in a static field set by the constructor.
 */
using System;
using valleza.Plugins;
using valleza.Plugins.Bluetooth;
using App.Bluetooth.Interop;

namespace BrinoVio
{
    public partial class BTSetup : valleza.Plugins.ICFInterfaceSetup
    {   
        public virtual int numAdvancedSetupPages { get { return 0; } }
        
        public virtual int numBasicSetupPages { get { return 0; } }

        /// <summary>
        /// Only page 1 is filled: slot One gets the license-key button, the next slot the
        /// unlock-code button, and the six slots after them are cleared. The arrays must reach
        /// index One plus 7; a shorter array throws and the error goes to CFTools.writeError. For
        /// any other page the arrays are left unchanged.
        /// </summary>
        public virtual void CF_setupReadSettings(int page,[System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.U1)] bool advanced,
            valleza.Plugins.CFSetupHandler[] ButtonHandler,string[] ButtonText,string[] ButtonValue) {
            int cReturn;
            try {
                cReturn = CFSetupButton.One;
                if(page==1) {
                   ButtonHandler[cReturn]=new valleza.Plugins.CFSetupHandler(BT_SetupEventHandler_EnterLicenseKey);
                   ButtonText[cReturn] = LanguageReader.GetText("/APPLANG/PHONE/BTLICENSEKEYLBL");
                   ButtonValue[cReturn] = LanguageReader.GetText("/APPLANG/SETUP/CLICKTOSETUP");
                   cReturn=cReturn+1;
                   ButtonHandler[cReturn]=new valleza.Plugins.CFSetupHandler(BT_SetupEventHandler_ActivateUnlockCode);
                   ButtonText[cReturn] = LanguageReader.GetText("/APPLANG/PHONE/ACTIVATEUNLOCKCODELBL");
                   ButtonValue[cReturn] = LanguageReader.GetText("/APPLANG/SETUP/CLICKTOSETUP");
                   cReturn=cReturn+1;
                   // Null handlers and empty strings replace whatever an earlier call left in
                   // these slots.
                   ButtonHandler[cReturn]=null;
                   ButtonText[cReturn] = "";
                   ButtonValue[cReturn] = "";
                   cReturn=cReturn+1;
                   ButtonHandler[cReturn]=null;
                   ButtonText[cReturn] = "";
                   ButtonValue[cReturn] = "";
                   cReturn=cReturn+1; 
                   ButtonHandler[cReturn]=null;
                   ButtonText[cReturn] = "";
                   ButtonValue[cReturn] = "";
                   cReturn=cReturn+1;
                   ButtonHandler[cReturn]=null;
                   ButtonText[cReturn] = "";
                   ButtonValue[cReturn] = "";
                   cReturn=cReturn+1;
                   ButtonHandler[cReturn]=null;
                   ButtonText[cReturn] = "";
                   ButtonValue[cReturn] = "";
                   cReturn=cReturn+1;
                   ButtonHandler[cReturn]=null;
                   ButtonText[cReturn] = "";
                   ButtonValue[cReturn] = "";
                   cReturn=cReturn+1;
                }
            }catch (Exception anyExp) {
                CFTools.writeError(anyExp.Message, anyExp.StackTrace);
            }
        }

        public virtual void CF_setupExitSettings([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool save)
        {
            try {
            }catch(Exception)  {
            }
        }
        
        public virtual void CF_setupReloadSharedSettings()
        {
            try {
            }catch(Exception){                    
            }
        }

        internal BTSetup(BluetoothInterface pBluetoothInst) {
            m_BluetoothInst = pBluetoothInst;
        }

        /// <summary>
        /// Two-step dialog chosen by dialogtype and requesttype. Step one opens a file dialog; when
        /// it returns ok, the whole file is read into userdata2 as the code. A long enough code
        /// moves to a YesNo confirmation, a shorter one refreshes with the failure title.
        /// Confirming calls BTActivateUnlockCode and refreshes with a success or failure title; a
        /// cancelled dialog or any other state exits.
        /// </summary>
        private void BT_SetupEventHandler_ActivateUnlockCode(ref object returnParams) {
            
            CFSetupHandlerParams cReturn = null; 
            CFTools.writeLog("PHONESETUP","ActivateUnlockCode", "");
            try{

                // The first call receives the boxed button index rather than a params object,
                // which the int cast below relies on.
                if (!returnParams.GetType().Equals(typeof(CFSetupHandlerParams))) {
                    cReturn = new CFSetupHandlerParams();
                    cReturn.requesttype = CFSetupHandlerRequest.Request;
                    cReturn.button = (int)returnParams;
                    cReturn.dialogtype = CF_Dialogs.File;
                    cReturn.listviewitems = null;
                    cReturn.writebutton = false;
                    cReturn.title = LanguageReader.GetText("APPLANG/PHONE/SELECTUNLOCKFILE");
                    cReturn.listheader = String.Empty;
                    returnParams = cReturn;
                } else {
                    cReturn = returnParams as CFSetupHandlerParams;
                    if (cReturn.result.ok) {
                        if (cReturn.dialogtype == CF_Dialogs.File && cReturn.requesttype == CFSetupHandlerRequest.Request) {
                            CFTools.writeLog("PHONESETUP", "ActivateUnlockCode", "Path = " + cReturn.result.value); ;
                            try {
                                System.IO.StreamReader sr = new System.IO.StreamReader(cReturn.result.value);
                                cReturn.userdata2 = sr.ReadToEnd();
                                sr.Close();
                            } catch (Exception) {
                            }
                            CFTools.writeLog("PHONESETUP", "ActivateUnlockCode", "Unlock Code = [hidden]");
                            // Only codes of 26 characters or more reach the confirmation step.
                            if (cReturn.userdata2.Length > 25) {
                                cReturn.dialogtype = CF_Dialogs.YesNo;
                                cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/BTSERIALONETIMEUSE");
                            } else {
                                cReturn.requesttype = CFSetupHandlerRequest.Refresh;
                                cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/BTACTIVATIONFAILURE");
                            }
                        } else if (cReturn.dialogtype == CF_Dialogs.YesNo && cReturn.requesttype == CFSetupHandlerRequest.Request) {
                            int rc = -1;
                            CFTools.writeLog("PHONESETUP", "Activating 1");
                            cReturn.requesttype = CFSetupHandlerRequest.Refresh;
                            rc = BTActivateUnlockCode(cReturn.userdata2);
                            if (rc == BTError.NONE)
                                cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/BTACTIVATIONSUCCESS");
                            else
                                cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/BTACTIVATIONFAILURE");
                            return;
                        } else
                            cReturn.requesttype = CFSetupHandlerRequest.Exit;
                    } else
                        cReturn.requesttype = CFSetupHandlerRequest.Exit;
                    return;
                }
            }catch(Exception exp) {
                CFTools.writeError(exp.Message, exp.StackTrace);
            }
        }
        
        /// <summary>
        /// Returns -2 for a null key or one shorter than 25 characters, BTError.GENERIC if an
        /// exception occurs before the native call returns, and otherwise the native return code,
        /// which the caller compares with BTError.NONE. The key is copied to a heap ANSI string for
        /// the native call and freed right after it; the log shows the code in hex, so 5 prints as
        /// 0X0005.
        /// </summary>
        private int BTActivateUnlockCode(string pActivationKey) {

            int cReturn = BTError.GENERIC;

            try {
                if (pActivationKey == null || pActivationKey.Length<25) {
                    CFBluetooth.WriteLog("BT: ActivateUnlockCode(): Invalid Code");
                    return -2;
                }
                CFBluetooth.WriteLog("BT: ActivateUnlockCode(): Key = [hidden]");
                unsafe {
                    sbyte* pSbyActivationKey = BluetoothNative.AllocAnsiString(pActivationKey);
                    cReturn = (int)Module1.Btsdk_EnterUnlockCode(pSbyActivationKey);
                    CFBluetooth.WriteLog("BT: ActivateUnlockCode(): Btsdk_EnterUnlockCode() rc = 0X" + cReturn.ToString("X4"));
                    BluetoothNative.FreeAnsiString(pSbyActivationKey);
                }
            } catch (Exception e) {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return cReturn;


        }
        
        /// <summary>
        /// Does nothing while the shared Bluetooth instance is not initialized, leaving
        /// returnParams as the bare button index. The first call opens a keyboard dialog; an
        /// accepted entry leads to a YesNo dialog, an accepted YesNo to an OK message, and the OK
        /// step passes result.text to RequestActivationKey and offers an accepted reply through a
        /// YesNo dialog with the reply kept in userdata2. Each call picks its branch from
        /// dialogtype and result.ok alone; userdata1 is assigned along the way but no branch reads
        /// it.
        /// </summary>
        private void BT_SetupEventHandler_EnterLicenseKey(ref object returnParams) {
            
            CFSetupHandlerParams cReturn = null;
            CFTools.writeLog("PHONESETUP","EnterLicenseKey", "");
            try{

                if (m_BluetoothInst.IsInitialized ==false) {
                    return;
                }

                if (!returnParams.GetType().Equals(typeof(CFSetupHandlerParams))) {
                    cReturn = new CFSetupHandlerParams();
                    cReturn.requesttype = CFSetupHandlerRequest.Request;
                    cReturn.button = (int)returnParams;
                    cReturn.dialogtype = CF_Dialogs.KBRD;
                    cReturn.listviewitems = null;
                    cReturn.writebutton = false;
                    cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/ENTERSERIALNUMBERLBL");
                    cReturn.listheader = String.Empty;
                    returnParams = cReturn;
                } else {
                    cReturn = returnParams as CFSetupHandlerParams;
                    if (cReturn.dialogtype == CF_Dialogs.KBRD) {
                        CFTools.writeLog("PHONESETUP", "Key = [hidden]");
                        if (cReturn.result.ok) {
                            cReturn.dialogtype = CF_Dialogs.YesNo;
                            cReturn.userdata1 = 100;
                            cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/BTSERIALONETIMEUSE");
                        } else {
                            cReturn.requesttype = CFSetupHandlerRequest.Exit;
                        }
                    } else {
                        int iYesNo=0; 
                        if (cReturn.dialogtype ==CF_Dialogs.YesNo)
                            iYesNo = 1;
                        cReturn.userdata1 = iYesNo;
                        if (iYesNo==1) {
                            CFTools.writeLog("PHONESETUP", "Activating 1");
                            if (cReturn.result.ok) {
                                cReturn.dialogtype = CF_Dialogs.OK;
                                cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/ACTIVATIONMESSAGE");
                            } else
                                cReturn.requesttype = CFSetupHandlerRequest.Exit;
                        }else if (cReturn.dialogtype == CF_Dialogs.OK) {
                            CFTools.writeLog("PHONESETUP", "Activating 2");
                            cReturn.dialogtype = CF_Dialogs.KBRD - 1;
                            string sUnlocCode = RequestActivationKey(cReturn.result.text);
                            // The reply counts as valid only if it is non-null, at least 12
                            // characters long and contains the http scheme prefix; anything else
                            // refreshes with the failure title.
                            if (sUnlocCode != null && sUnlocCode.Contains("http://") && sUnlocCode.Length >= 12) {
                                cReturn.dialogtype = CF_Dialogs.YesNo;
                                cReturn.userdata1 = 111;
                                cReturn.userdata2 = sUnlocCode;
                                cReturn.title = LanguageReader.GetText("APPLANG/PHONE/COPYINETLINK");
                            } else {
                                cReturn.requesttype = CFSetupHandlerRequest.Refresh;
                                cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/BTACTIVATIONFAILURE");
                            }
                        } else {
                            //write to Internet Link Directory
                            int iDesktop;
                            if (cReturn.dialogtype == CF_Dialogs.YesNo)
                                iDesktop = 1;
                            else
                                iDesktop = 0;
                            cReturn.userdata1 = iDesktop;
                            if (iDesktop == 1) {
                                // Fetched before the ok test but used only in the branch that
                                // writes the shortcut to the desktop.
                                string sDeskTopPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                                if (cReturn.result.ok) {
                                    cReturn.dialogtype = CF_Dialogs.File;
                                    cReturn.userdata1 = 114;
                                    cReturn.title = LanguageReader.GetText("APPLANG/CDRIPPER/CDSELECTDEST");
                                } else {
                                    // Writes a two-line internet shortcut: the [InternetShortcut]
                                    // section header and a URL= line whose query value is
                                    // userdata2 encrypted with TripleDesCipher and then
                                    // URL-encoded so it fits in a query parameter. This
                                    // StreamWriter constructor overwrites any existing file of
                                    // that name.
                                    System.IO.StreamWriter sw = new System.IO.StreamWriter(sDeskTopPath + "\\CF Bluetooth Activation.url");
                                    //get the internet link
                                    string sLink = "http://www.unlock.example/bluetoothunlock.aspx?lang=English&url=" + CFTools.UrlEncode(Encryption.TripleDesCipher.Encrypt(cReturn.userdata2));
                                    sw.WriteLine("[InternetShortcut]");
                                    sw.WriteLine("URL=" + sLink);
                                    sw.Flush();
                                    sw.Close();
                                    cReturn.requesttype = CFSetupHandlerRequest.Refresh;
                                    cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/INETLINKCREATED");
                                }
                            } else {
                                int iFile;
                                if (cReturn.dialogtype == CF_Dialogs.File)
                                    iFile = 1;
                                else
                                    iFile = 0;
                                cReturn.userdata1 = iFile;
                                if (iFile==1) {
                                    // Writes the same shortcut as the desktop branch, but into the
                                    // folder the File dialog returned in result.value, then resets
                                    // userdata1 to 0 and refreshes with the link-created title.
                                    System.IO.StreamWriter sw = new System.IO.StreamWriter(cReturn.result.value + "\\CF Bluetooth Activation.url");
                                    //get the internet link
                                    string sLink = "http://www.unlock.example/bluetoothunlock.aspx?lang=English&url=" + CFTools.UrlEncode(Encryption.TripleDesCipher.Encrypt(cReturn.userdata2));
                                    sw.WriteLine("[InternetShortcut]");
                                    sw.WriteLine("URL=" + sLink);
                                    sw.Flush();
                                    sw.Close();
                                    cReturn.userdata1 = 0;
                                    cReturn.requesttype = CFSetupHandlerRequest.Refresh;
                                    cReturn.title = LanguageReader.GetText("/APPLANG/PHONE/INETLINKCREATED");
                                } else {
                                    cReturn.requesttype = CFSetupHandlerRequest.Exit;
                                }
                                
                            }
                        }

                    }


                }
                    
            }catch(Exception exp){
                CFTools.writeError(exp.Message, exp.StackTrace);
            }
        }

        /// <summary>
        /// Static, so all BTSetup instances share it and each constructor call replaces it.
        /// </summary>
        private static BluetoothInterface m_BluetoothInst=null;
    }
}
