/*
 * Builds the advanced setup pages of a WiFi plugin and applies what the user picks there. The
 * constructor makes sure the wireless service is running and reads config.xml: adapter name,
 * adapter GUID, refresh interval and the list of allowed intervals. It then matches the saved GUID
 * against the wireless adapters, which sets currentAdapterId, the index every adapter option call
 * uses. CF_setupReadSettings fills the button rows from live adapter and firewall state. The
 * button handlers store choices in pluginConfig, in pluginLang, or in pending fields with change
 * flags, and OK saves them and pushes the pending adapter options. The firewall handler acts at
 * once instead, so Cancel compares against the state captured when the page was read and switches
 * the firewall back.
 */
using System;
using System.Collections;
using System.Web;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Principal;

using valleza.Plugins;
using valleza.Plugins.CFControls;
using System.Xml;
using WiFiManLib;

namespace WiFi
{
    public class setup : CFSetup
    {
        /// <summary>
        /// Native calls return either a result (a count, a state or a success value) or an error
        /// code. Any value above this threshold is treated as an error and passed to
        /// WifiAux.HandleResult for the log.
        /// </summary>
        const int ERROR_OFFSET = 0x70000000;

        /// <summary>
        /// Native helper that owns every adapter, service and firewall call. It is created in the
        /// constructor before anything else uses it.
        /// </summary>
        private WiFiManLib.WiFiClass wf;
        /// <summary>
        /// True only when the GUID saved in config matched a wireless adapter at construction. It
        /// decides which rows page 1 offers and whether OK pushes adapter options at all.
        /// </summary>
        private bool IsAdapterEnabled;
        /// <summary>
        /// Firewall state as last set through this setup. Cancel compares it with initFirewallState
        /// to decide whether to switch the firewall back.
        /// </summary>
        private bool IsFirewallOn = false;
        /// <summary>
        /// Firewall state read from the system by FirewallValue when page 1 was built. Each read of
        /// page 1 refreshes it from the live status.
        /// </summary>
        private bool initFirewallState = false;
        /// <summary>
        /// Index into the wireless adapter enumeration (EnumerateAdapters), not into the
        /// all-adapter list SetAdapter shows. It stays -1 when the GUID was not matched.
        /// </summary>
        private int currentAdapterId;
        private string currentAdapterName;
        private string currentAdapterGuid;
        /// <summary>
        /// Raw config text such as "5m" or "30s". A value with neither letter is shown as none by
        /// RefreshIntervalText.
        /// </summary>
        private string networkRefreshInterval;
        /// <summary>
        /// Pending list value ("ALL", "AP" or "ADHOC") from SetNetworkAccessType. OK maps it to an
        /// adapter option.
        /// </summary>
        private string netTypesValue;
        /// <summary>
        /// Pending auto-connect choice. ConnectNonPrefValue seeds it from the adapter,
        /// SetConnectNonPref overwrites it, and OK writes it when connectNonPrefChanged is set.
        /// </summary>
        private bool autoConnectNonPref = false;
        private System.Collections.ArrayList adapterList;
        /// <summary>
        /// The INTERVAL nodes offered by SetRefreshInterval, kept from the config loaded in the
        /// constructor.
        /// </summary>
        private XmlNodeList refIntList;
        private bool foundWifiAd;
        /// <summary>
        /// The change flags below make OK write only what a handler actually changed, so untouched
        /// settings are not pushed back to the adapter or the language file.
        /// </summary>
        private bool displayNameChanged = false;
        private bool networkTypeChanged = false;
        private bool connectNonPrefChanged = false;

        /// <summary>
        /// Holds the config as loaded in the constructor.
        /// </summary>
        private System.Xml.XmlDocument configxml = new System.Xml.XmlDocument();
        #region Setup Functions

        /// <summary>
        /// Runs the service check, the config read, the adapter lookup and the page setup in that
        /// order. Any exception is logged and stops the remaining steps.
        /// </summary>
        public setup(CFPlugin mainplugin)
        {
            try
            {
                int ret = -1;
                adapterList = null;

                wf = new WiFiManLib.WiFiClass();
               
                // When the status query returns 0, the service status is set to 1 before anything
                // else. A failure there is logged and the constructor returns before the config is
                // read.
                ret = wf.GetWIFIServiceStatus();
                if (ret == 0)
                {
                    ret = wf.SetWIFIServiceStatus(1);
                    if (ret > ERROR_OFFSET)
                    {
                        CFTools.writeError("Error after SetWIFIServiceStatus(1) in setup()"
                            , "Return Value: " + WifiAux.HandleResult(ret));

                        return;
                    }
                    ret = -1;
                }
                
                // SelectSingleNode returns null for a missing element, so an absent element makes
                // the InnerText reads throw. The outer catch then logs it and skips the rest of
                // the constructor.
                configxml.Load(CFTools.AppDataPath + "\\Plugins\\WiFi\\config.xml");

                currentAdapterName = CFTools.HtmlDecode(configxml.SelectSingleNode("/APPCONFIG/WIRELESSADAPTERNAME").InnerText);
                currentAdapterGuid = CFTools.HtmlDecode(configxml.SelectSingleNode("/APPCONFIG/WIRELESSADAPTERGUID").InnerText);
                networkRefreshInterval = CFTools.HtmlDecode(configxml.SelectSingleNode("/APPCONFIG/REFRESHINTERVAL").InnerText);
                refIntList = configxml.SelectNodes("/APPCONFIG/REFRESHINTERVALS/INTERVAL");
               
                // An empty GUID or "NONE" (the value SetAdapter stores for its none entry) skips
                // the lookup. IsAdapterEnabled then keeps its default of false.
                if (currentAdapterGuid.Length > 0
                    && currentAdapterGuid != "NONE")
                {
                    foundWifiAd = LoadWirelessAdapters(currentAdapterGuid, out adapterList, out currentAdapterId);
                    IsAdapterEnabled = foundWifiAd;
                    
                }
 
                

                // Vista gets one page, because page 1 already carries the launch button there.
                // Other systems get a second page that holds the launch button.
                CF_initSetup(mainplugin, 0, wifi.IsVista() ? 1 : 2);

                CFSetup_ok += new System.EventHandler(section1_CFSetup_ok);
                CFSetup_cancel += new System.EventHandler(section1_CFSetup_cancel);

                CF_updateText("TITLE", pluginLang.ReadField("APPLANG/WIFI/TITLE"));
            }
            catch (Exception ex)
            {
                CFTools.writeError("Error in wifi setup()", ex.ToString());
            }
        }

        #region CF_setupReadSettings

        /// <summary>
        /// Rows are filled only in advanced mode. Each row sets ButtonHandler, ButtonText and
        /// ButtonValue at the same index and then advances next. Rows that are skipped therefore
        /// pull later rows up instead of leaving gaps.
        /// </summary>
        public override void CF_setupReadSettings(int currentpage, bool advanced)
        {
            try
            {

                // The first row index. Each handler later receives its row index as value, which
                // it casts back to int to update ButtonValue.
                int next = CFSetupButton.One;

                if (advanced)
                {
                    if (currentpage == 1)
                    {
                        // Dsiplay Name
                        ButtonHandler[next] = new CFSetupHandler(SetDisplayName);
                        ButtonText[next] = pluginLang.ReadField("/APPLANG/WIFI/SETUP/DISPLAYNAME");
                        ButtonValue[next++] = pluginLang.ReadField("/APPLANG/WIFI/TITLE");

                        // Adapter
                        ButtonHandler[next] = new CFSetupHandler(SetAdapter);
                        ButtonText[next] = pluginLang.ReadField("/APPLANG/WIFI/SETUP/SELECTWIRELESSADAPTER");
                        // The adapter row shows pluginConfig's name. That makes a name picked in
                        // SetAdapter visible on the next read, even though the adapter in use
                        // stays the one matched at construction.
                        ButtonValue[next++] = pluginConfig.ReadField("/APPCONFIG/WIRELESSADAPTERNAME");

                        // Refresh Interval
                        ButtonHandler[next] = new CFSetupHandler(SetRefreshInterval);
                        ButtonText[next] = pluginLang.ReadField("/APPLANG/WIFI/SETUP/REFRESHINTERVAL");
                        // Worked example: a stored "5m" shows "5" followed by the minutes label.
                        ButtonValue[next++] = RefreshIntervalText();

                        
                        //Network Access Type
                        ButtonHandler[next] = null;
                        ButtonText[next] = pluginLang.ReadField("/APPLANG/WIFI/SETUP/SELECTNETWORKTYPES");
                            if (wifi.IsVista())
                            {
                                //for Vista we show a launch button
                                ButtonHandler[next] = new CFSetupHandler(LaunchWindowsWifiSetup);
                                ButtonText[next] = pluginLang.ReadField("APPLANG/WIFI/SETUP/LAUNCHWINDOWSWIFISETUP");
                                ButtonValue[next++] = IsAdapterEnabled ? pluginLang.ReadField("/APPLANG/WIFI/SETUP/LAUNCHWINDOWSWIFISETUP") : pluginLang.ReadField("/APPLANG/WIFI/SETUP/NOTAVAILABLE");
                            }
                            else 
                            {
                                if (!IsAdapterEnabled)
                                    ButtonValue[next++] =  LanguageReader.GetText("/APPLANG/WIFI/SETUP/NOADAPTERFOUND");
                                else
                                {
                                ButtonHandler[next] = new CFSetupHandler(SetNetworkAccessType);
                                ButtonValue[next++] = NetworkTypeText();
                                }
                            }

                        // Blank rows pad the page. With the firewall and auto-connect rows present
                        // page 1 has 10 rows, without them it has 8.
                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";
                        
                        // Firewall NOT for Vista
                        if (!wifi.IsVista() && IsAdapterEnabled)
                        {
                            ButtonHandler[next] = new CFSetupHandler(SetFirewall);
                            ButtonText[next] = pluginLang.ReadField("/APPLANG/WIFI/SETUP/WINDOWSFIREWALLSTATUS");
                            // FirewallValue also sets the BUTTON5 on/off state and captures
                            // initFirewallState as a side effect. That happens each time this row
                            // is built.
                            ButtonValue[next++] = FirewallValue();
                        }

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";

                        // Autoconnect NOT for Vista
                        if (!wifi.IsVista() && IsAdapterEnabled)
                        {
                            ButtonHandler[next] = new CFSetupHandler(SetConnectNonPref);
                            ButtonText[next] = pluginLang.ReadField("/APPLANG/WIFI/SETUP/CONNECTNONPREFERRED");
                            // Reading the value also seeds autoConnectNonPref from the adapter, so
                            // an OK without touching the row writes nothing, because
                            // connectNonPrefChanged stays false.
                            ButtonValue[next++] = ConnectNonPrefValue();
                        }
                       

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";
  
                    }
                    else if (currentpage == 2)
                    {
                        // Open WirelessConfigDialog
                        ButtonHandler[next] = new CFSetupHandler(LaunchWindowsWifiSetup);
                        ButtonText[next] = pluginLang.ReadField("APPLANG/WIFI/SETUP/LAUNCHWINDOWSWIFISETUP");
                        ButtonValue[next++] = IsAdapterEnabled ? pluginLang.ReadField("/APPLANG/WIFI/SETUP/LAUNCHWINDOWSWIFISETUP") : pluginLang.ReadField("/APPLANG/WIFI/SETUP/NOTAVAILABLE");

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";

                        ButtonHandler[next] = null;
                        ButtonText[next] = "";
                        ButtonValue[next++] = "";

                   }
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }
        #endregion

        #region Setup Utility Functions

        /// <summary>
        /// Maps the list values from SetNetworkAccessType to adapter options. The comparison trims
        /// spaces but is case-sensitive: " AP " gives NETTYPE_APONLY, while "ap", null or "" give
        /// NOTHING_FLAG.
        /// </summary>
        private WifiAux.AdapterOption lookupNetworkTypeOption(string val)
        {
            if (val != null && val.Length > 0)
            {
                if ("ALL" == val.Trim())
                {
                    return WifiAux.AdapterOption.NETTYPE_ANY;
                }
                else if ("AP" == val.Trim())
                {
                    return WifiAux.AdapterOption.NETTYPE_APONLY;
                }
                else if ("ADHOC" == val.Trim())
                {
                    return WifiAux.AdapterOption.NETTYPE_ADHOCONLY;
                }
            }

            return WifiAux.AdapterOption.NOTHING_FLAG;
        }

        /// <summary>
        /// Picks the unit by letter, checking "m" before "s". For example, "30s" becomes "30" plus
        /// the seconds label, and any text with neither letter becomes the none label. If
        /// networkRefreshInterval is null, the catch logs the exception and the result stays "".
        /// </summary>
        private string RefreshIntervalText()
        {
            string result = "";

            try
            {
                // IndexOf(string) here is case-sensitive, so the uppercase letters in "NONE" match
                // neither branch and it falls through to the none label.
                if (networkRefreshInterval.IndexOf("m") > -1)
                {
                    result = networkRefreshInterval.Replace("m", "").Trim() + pluginLang.ReadField("/APPLANG/WIFI/SETUP/INTERVALMINUTES");
                }
                else if (networkRefreshInterval.IndexOf("s") > -1)
                {
                    result = networkRefreshInterval.Replace("s", "").Trim() + pluginLang.ReadField("/APPLANG/WIFI/SETUP/INTERVALSECONDS");
                }
                else
                {
                    result = pluginLang.ReadField("/APPLANG/WIFI/SETUP/NONE");
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Returns "True" only when the option query returns the connect flag itself. Error codes
        /// and any other value give "False". It also caches the state in autoConnectNonPref, which OK
        /// writes back.
        /// </summary>
        private string ConnectNonPrefValue()
        {
            string result = "False";

            // Without a matched adapter, or on Vista, the adapter is not queried and
            // autoConnectNonPref keeps its current value.
            if (!IsAdapterEnabled || wifi.IsVista()) return result;
            
            try
            {
                #region ConnectNonPref
                string reg = "ADAPTER_CONNECTFLAG";
                int ret = wf.GetAdapterOption(currentAdapterId, (int)WifiAux.AdapterOption.ADAPTER_CONNECTFLAG);
                // An error is logged but the code still goes on to the flag comparison below,
                // where an error code never equals the flag and so reads as "False".
                if (ret > ERROR_OFFSET)
                {
                    CFTools.writeError
                        ("GetAdapterOption(" + reg + ") in readConfig()" 
                        + " \nAdapterID " + currentAdapterId.ToString() 
                        , "Return Value: " + WifiAux.HandleResult(ret));
                }

                if (ret == (int)WifiAux.AdapterOption.CONNECTFLAG_FLAG)
                {
                    autoConnectNonPref = true;
                    result = "True";
                }
                else 
                {
                    autoConnectNonPref = false;
                }

                #endregion
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Maps the network type option to its text: all types, access point only or ad hoc only.
        /// Any other value, an error included, leaves the text empty.
        /// </summary>
        private string NetworkTypeText()
        {
            string result = "";

            // On Vista the network type row shows a launch button instead, so no adapter query is
            // made.
            if (wifi.IsVista()) return result;
            
            try
            {
                #region NetworkAccessType
                string reg = "ADAPTER_NETTYPE";
                int ret = wf.GetAdapterOption(currentAdapterId, (int)WifiAux.AdapterOption.ADAPTER_NETTYPE);
                if (ret > ERROR_OFFSET)
                {
                    CFTools.writeError("GetAdapterOption(" + reg + ") in readConfig()"
                        , "Return Value: " + WifiAux.HandleResult(ret));
                }

                // Only these three option values produce text. The returned string is the same
                // label the SetNetworkAccessType list uses for that choice.
                if (ret == (int)WifiAux.AdapterOption.NETTYPE_ANY)
                {
                    result = pluginLang.ReadField("/APPLANG/WIFI/SETUP/NETWORKTYPES/ALLTYPES");
                }
                else if (ret == (int)WifiAux.AdapterOption.NETTYPE_APONLY)
                {
                    result = pluginLang.ReadField("/APPLANG/WIFI/SETUP/NETWORKTYPES/ACCESSPOINT");
                }
                else if (ret == (int)WifiAux.AdapterOption.NETTYPE_ADHOCONLY)
                {
                    result = pluginLang.ReadField("/APPLANG/WIFI/SETUP/NETWORKTYPES/ADHOC");
                }

                #endregion
                

            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Reads the live firewall status and returns "True" or "False" for the row value. It also
        /// sets the BUTTON5 toggle image and records the baseline used by Cancel. Vista returns
        /// "False" without touching any state.
        /// </summary>
        private string FirewallValue()
        {
            string result = "False";
            
            if (wifi.IsVista()) return result;
            
            try
            {
                #region Firewall
                int enableStatus, mode;

                int ret = wf.GetWindowsFirewallStatus(out enableStatus, out mode);
                // Only a return of exactly 1 counts as on. Every other value, error codes
                // included, is treated as off.
                if (ret == 1)
                {
                    CF_setButtonOn("BUTTON5ON");
                    initFirewallState = true;
                    result = "True";
                }
                else
                {
                    CF_setButtonOn("BUTTON5OFF");
                    initFirewallState = false;
                }
                IsFirewallOn = initFirewallState;
                #endregion
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

            return result;
        }
        #endregion

        #region Events

        /// <summary>
        /// Runs only when the overwrite confirmation returns OK. It always saves pluginConfig
        /// (adapter name, GUID and refresh interval), saves pluginLang only after a display name
        /// change, and pushes adapter options only for a matched adapter. Firewall changes are not
        /// handled here because SetFirewall already applied them.
        /// </summary>
        private void section1_CFSetup_ok(object sender, EventArgs e)
        {

            try
            {
                if (CF_systemDisplayDialog(CF_Dialogs.FileOverwrite, LanguageReader.GetText("APPLANG/SETUP/OVERWRITETEXT")) == DialogResult.OK)
                {
                    int result = -1;
                    int reg = 0;

                    // Saved before the adapter check, so adapter and refresh interval choices
                    // persist even when no wireless adapter is matched.
                    pluginConfig.Save();

                    if (IsAdapterEnabled)
                    {
                        if (displayNameChanged)
                        {
                            pluginLang.Save();
                        }

                        #region Network Adapter
                        if (networkTypeChanged)
                        {
                            // NOTHING_FLAG is never sent to the adapter. Unmatched or empty
                            // selections fall into this case.
                            reg = (int)lookupNetworkTypeOption(netTypesValue);
                            if (reg != (int)WifiAux.AdapterOption.NOTHING_FLAG)
                            {
                                // Applied to currentAdapterId, the adapter matched at
                                // construction. An adapter picked in SetAdapter during this
                                // session is only used after the setup is constructed again.
                                result = wf.SetAdapterOption(currentAdapterId, (int)WifiAux.AdapterOption.ADAPTER_NETTYPE, reg);
                                if (result > ERROR_OFFSET)
                                {
                                    CFTools.writeError("Error after "
                                        + "SetAdapterOption(ADAPTER_NETTYPE) "
                                        + "CurrentAdapterId: " + currentAdapterId.ToString()
                                        + " NewValue: " + reg.ToString()
                                        + " Return Value: " + WifiAux.HandleResult(result)
                                        );
                                }
                                // Both values are reset so the connect flag step below starts from
                                // the same -1 and 0 defaults.
                                result = -1;
                                reg = -1;
                            }
                        }
                        #endregion

                        #region Connect To Preferred Pref
                        if (connectNonPrefChanged)
                        {
                             
                            #region SetConnectNonPref
                            if (autoConnectNonPref)
                            {
                                // The connect flag sets auto-connect, and 0 clears it.
                                result = wf.SetAdapterOption(currentAdapterId, (int)WifiAux.AdapterOption.ADAPTER_CONNECTFLAG, (int)WifiAux.AdapterOption.CONNECTFLAG_FLAG);
                            }
                            else
                            {
                                result = wf.SetAdapterOption(currentAdapterId, (int)WifiAux.AdapterOption.ADAPTER_CONNECTFLAG, 0);
                            }

                            if (result > ERROR_OFFSET)
                            {
                                CFTools.writeError("Error after "
                                + "SetAdapterOption(CONNECTFLAG_FLAG)"
                                + " Return Value: " + WifiAux.HandleResult(result)
                                );
                            }

                            #endregion

                        }
                        #endregion
                    }

                    // DialogResult is set only on the confirmed path. Dismissing the confirmation
                    // leaves it as it was.
                    DialogResult = DialogResult.OK;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

        }

        /// <summary>
        /// Cancel discards nothing from pluginConfig itself. It only puts the firewall back to the
        /// state read when page 1 was built, because SetFirewall changes the live firewall at once.
        /// </summary>
        private void section1_CFSetup_cancel(object sender, EventArgs e)
        {

            try
            {
                // A change is detected only when the two states differ. Toggling off and back on
                // leaves them equal, so nothing is called.
                if (!(wifi.IsVista()) && initFirewallState != IsFirewallOn)
                {
                    if (IsFirewallOn)
                    {
                        int r = wf.DisableWindowsFirewall();
                        if (r > ERROR_OFFSET)
                        {
                            CFTools.writeError("Error Disabling Windows Firewall: Result Code: " + WifiAux.HandleResult(r));
                        }
                        IsFirewallOn = false;
                    }
                    else
                    {
                        // Uses the same arguments as SetFirewall's enable call, so a revert
                        // restores the firewall the same way the toggle enables it.
                        int r = wf.EnableWindowsFirewall(2, 2);
                        if (r > ERROR_OFFSET)
                        {
                            CFTools.writeError("Error Enabling Windows Firewall: Result Code: " + WifiAux.HandleResult(r));
                        }
                        IsFirewallOn = true;
                    }
                }

                DialogResult = DialogResult.Cancel;
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

        }

        #endregion

        #region Setup Button Handlers

        /// <summary>
        /// Opens the keyboard dialog prefilled with the row's current text and writes the new title
        /// into the language data. Only OK persists it, through displayNameChanged.
        /// </summary>
        private void SetDisplayName( ref object value )
        {
            try
            {
                string gotText;
                string gotValue;

                if (CF_systemDisplayDialog(CF_Dialogs.Keyboard,
                    pluginLang.ReadField("/APPLANG/WIFI/SETUP/ENTERDISPLAYNAME"),
                    ButtonValue[(int)value],
                    out gotText, out  gotValue) == DialogResult.OK)
                {

                    pluginLang.WriteField("/APPLANG/WIFI/TITLE", gotText);
                    ButtonValue[(int)value] = gotText;
                    displayNameChanged = true;

                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Opens the system profiles UI for the matched adapter. Clearing TopMost stops this form
        /// from staying above other windows, so the opened UI can come in front.
        /// </summary>
        private void LaunchWindowsWifiSetup( ref object value )
        {
            try
            {
                if (IsAdapterEnabled)
                {
                    wf.OpenProfilesUI(currentAdapterId);
                    this.TopMost = false;
                }
                else
                {
                    CF_systemDisplayDialog(CF_Dialogs.Ok, pluginLang.ReadField("/APPLANG/WIFI/NOADAPTERFOUND"));
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }


        }

        /// <summary>
        /// Lists every wireless adapter from the all-adapter enumeration, with a none entry first,
        /// and stores the chosen name and upper-cased GUID in pluginConfig. The GUID is what links
        /// the choice back to LoadWirelessAdapters on the next construction.
        /// </summary>
        private void SetAdapter(ref object value)
        {
            try
            {
                string gotText;
                string gotValue;

                int apCount = 0;

                // Returns the adapter count, or an error code above ERROR_OFFSET. Both an error
                // and a count below 1 end with the no-adapters message.
                int ret = wf.EnumerateAllNetAdapters();

                #region Enumerate Adapters

                if (ret > ERROR_OFFSET)
                {
                    CFTools.writeError("EnumerateAllNetAdapters() in " +
                        "section1_CFSetup_button2()", "Return Value: " + WifiAux.HandleResult(ret));

                    CF_systemDisplayDialog(CF_Dialogs.Ok, pluginLang.ReadField("/APPLANG/WIFI/SETUP/NOADAPTERSFOUND"));
                    return;
                }
               
                if(ret < 1)
                {
                    CF_systemDisplayDialog(CF_Dialogs.Ok, pluginLang.ReadField("/APPLANG/WIFI/SETUP/NOADAPTERSFOUND"));
                    return;
                }

                int adapterid;

                string buf;

                string buf1;

                System.Collections.ArrayList cfList1 = new System.Collections.ArrayList();
                // The "NONE" value saved from this entry is the value the constructor treats as no
                // adapter.
                cfList1.Add(new CFListViewItem(pluginLang.ReadField("/APPLANG/WIFI/SETUP/NONE"), "NONE", false));
                for (int i = 0; i < ret; i++)
                {
                    if (wf.IsNetAdapterWiFi(i) == 1)
                    {
                        apCount++;

                        // Space gives a 256-character NUL buffer for the native call to fill.
                        // TrimBuffer then removes surrounding whitespace and the NUL padding.
                        buf = Space(256);
                        adapterid = wf.GetNetAdapterName(i, ref buf, 256);
                        if (adapterid > ERROR_OFFSET)
                        {
                            CFTools.writeError("GetNetAdapterName() in " +
                               "section1_CFSetup_button2()", "Return Value: " + WifiAux.HandleResult(adapterid));
                            CF_systemDisplayDialog(CF_Dialogs.Ok, pluginLang.ReadField("/APPLANG/WIFI/SETUP/NOADAPTERSFOUND"));
                            // break stops the scan, but apCount was already counted for this
                            // adapter, so the list dialog below still opens with the adapters
                            // added so far.
                            break;
                        }
                        
                        TrimBuffer(ref buf);
                        buf1 = Space (256);
                        adapterid = wf.GetNetAdapterGUID(i, ref buf1, 256);
                        if (adapterid > ERROR_OFFSET)
                        {
                            CFTools.writeError("GetNetAdapterGUID() in " +
                               "section1_CFSetup_button2()", "Return Value: " + WifiAux.HandleResult(adapterid));
                            CF_systemDisplayDialog(CF_Dialogs.Ok, pluginLang.ReadField("/APPLANG/WIFI/SETUP/NOADAPTERSFOUND"));
                            break;
                        }
                        TrimBuffer(ref buf1);

                        // The display text is the adapter name and the value is its GUID. The
                        // dialog hands these back as gotText and gotValue.
                        cfList1.Add(new CFListViewItem(buf, buf1, false));
                    }
                }

                if (apCount > 0)
                {
                    if (CF_systemDisplayDialog(CF_Dialogs.CF_ListViewDialog,
                        pluginLang.ReadField("/APPLANG/WIFI/SETUP/SELECTWIRELESSADAPTER"),
                        pluginLang.ReadField("/APPLANG/WIFI/SETUP/WIRELESSADAPTERS"),
                        ButtonValue[(int)value],
                        out gotValue, out gotText,
                        (CFListViewItem[])cfList1.ToArray(typeof(CFListViewItem))) == DialogResult.OK)
                    {
                        pluginConfig.WriteField("/APPCONFIG/WIRELESSADAPTERNAME", gotText);
                        // Upper-cased here, and the constructor later compares it for exact
                        // equality with the GUID text returned by GetAdapterGUID.
                        pluginConfig.WriteField("/APPCONFIG/WIRELESSADAPTERGUID", gotValue.ToUpper());
                        ButtonValue[(int)value] = gotText;

                    }
                }
                else
                {
                    CF_systemDisplayDialog(CF_Dialogs.Ok, pluginLang.ReadField("/APPLANG/WIFI/SETUP/NOADAPTERSFOUND"));
                    return;
                }
                #endregion

            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

        }

        /// <summary>
        /// Does nothing when the config has no INTERVAL nodes. Otherwise it offers a none entry
        /// plus one entry per node and stores the raw node text, such as "10s", as the new
        /// interval.
        /// </summary>
        private void SetRefreshInterval(ref object value)
        {
            try
            {
                if (refIntList != null
                    && refIntList.Count > 0)
                {
                    string gotText;
                    string gotValue;

                    // One slot more than the node count, for the none entry at index 0. Three
                    // nodes make an array of 4.
                    CFListViewItem[] cfList = new CFListViewItem[refIntList.Count + 1];
                    cfList[0] = new CFListViewItem(pluginLang.ReadField("/APPLANG/WIFI/SETUP/NONE"), "NONE", false);

                    int i = 1;
                    string ival;
                    foreach (XmlNode node in refIntList)
                    {
                        ival = node.InnerText;
                        // Here "s" is checked first, and any other text is treated as minutes. For
                        // example, "10s" shows "10" plus the seconds label, while "5m" shows "5"
                        // plus the minutes label.
                        if (ival.IndexOf("s") > -1)
                        {
                            cfList[i] = new CFListViewItem(ival.Replace("s", "") + pluginLang.ReadField("/APPLANG/WIFI/SETUP/INTERVALSECONDS"), ival, false);
                        }
                        else
                        {
                            cfList[i] = new CFListViewItem(ival.Replace("m", "") + pluginLang.ReadField("/APPLANG/WIFI/SETUP/INTERVALMINUTES"), ival, false);
                        }

                       

                        i++;
                    }

                    if (CF_systemDisplayDialog(CF_Dialogs.CF_ListViewDialog,
                        pluginLang.ReadField("/APPLANG/WIFI/SETUP/SELECTREFRESHINTERVAL"),
                        pluginLang.ReadField("/APPLANG/WIFI/SETUP/REFRESHINTERVAL"),
                        ButtonValue[(int)value],
                        out gotValue, out gotText,
                        cfList) == DialogResult.OK)
                    {
                        pluginConfig.WriteField("/APPCONFIG/REFRESHINTERVAL", gotValue);
                        ButtonValue[(int)value] = gotText;
                    }
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Records the chosen network type as pending. Nothing reaches the adapter until OK, which
        /// maps netTypesValue through lookupNetworkTypeOption.
        /// </summary>
        private void SetNetworkAccessType( ref object value )
        {
            try
            {
                if (IsAdapterEnabled)
                {
                    string gotText;
                    string gotValue;

                    CFListViewItem[] cfList1 = new CFListViewItem[3];
                    cfList1[0] = new CFListViewItem(pluginLang.ReadField("/APPLANG/WIFI/SETUP/NETWORKTYPES/ALLTYPES"), "ALL", false);
                    cfList1[1] = new CFListViewItem(pluginLang.ReadField("/APPLANG/WIFI/SETUP/NETWORKTYPES/ACCESSPOINT"), "AP", false);
                    cfList1[2] = new CFListViewItem(pluginLang.ReadField("/APPLANG/WIFI/SETUP/NETWORKTYPES/ADHOC"), "ADHOC", false);

                    if (CF_systemDisplayDialog(CF_Dialogs.CF_ListViewDialog,
                        pluginLang.ReadField("/APPLANG/WIFI/SETUP/SELECTNETWORKTYPES"),
                        pluginLang.ReadField("/APPLANG/WIFI/NETWORKTYPES"),
                        ButtonValue[(int)value],
                        out gotValue, out gotText,
                        cfList1) == DialogResult.OK)
                    {
                        ButtonValue[(int)value] = gotText;
                        netTypesValue = gotValue;
                        networkTypeChanged = true;
                    }
                }
                else
                {
                    CF_systemDisplayDialog(CF_Dialogs.Ok, pluginLang.ReadField("/APPLANG/WIFI/SETUP/NOWIRELESSADAPTERSRFOUND"));
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Unlike the other handlers, this switches the live firewall immediately. The toggle
        /// passes its new state as a bool in value: false disables the firewall and true enables
        /// it. IsFirewallOn follows the request even if the call logs an error.
        /// </summary>
        private void SetFirewall (ref object value)
        {
            try
            {
                int r;
                if (!(bool)value)
                {
                    r = wf.DisableWindowsFirewall();
                    if (r > ERROR_OFFSET)
                    {
                        CFTools.writeError("Error Disabling Windows Firewall: Result Code: " + WifiAux.HandleResult(r));
                    }
                    IsFirewallOn = false;
                }
                else
                {
                    r = wf.EnableWindowsFirewall(2, 2);
                    if (r > ERROR_OFFSET)
                    {
                        CFTools.writeError("Error Enabling Windows Firewall: Result Code: " + WifiAux.HandleResult(r));
                    }
                    IsFirewallOn = true;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Only records the toggle's bool state. OK sends either the connect flag or 0 to the
        /// adapter.
        /// </summary>
        private void SetConnectNonPref( ref object value )
        {
            try
            {
                autoConnectNonPref = (bool)value;
                connectNonPrefChanged = true;
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }
        #endregion

        #endregion


        #region Utility Functions

        /// <summary>
        /// Returns the index in the all-adapter enumeration whose GUID text, cut at the first NUL
        /// and trimmed, equals guid, or -1 when none matches.
        /// </summary>
        private int LookupNetAdapterId(string guid)
        {
            try
            {

                int adapterCount =  wf.EnumerateAllNetAdapters();

                string buf;
                for (int i = 0; i < adapterCount; i++)
                {
                    buf = Space(256);
                    wf.GetNetAdapterGUID(i, ref buf, 256);
                    if (buf.Substring(0, buf.IndexOf('\0')).Trim() == guid )
                    {
                        return i;
                    }
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

            return -1;
        }

        /// <summary>
        /// Enumerates the wireless adapters and fills adList with each adapter's index, name and
        /// GUID. It returns true and sets adapterid to the first adapter whose GUID equals
        /// currAdGuid. "NONE" is turned into "" so nothing can match it. An enumeration error, a
        /// name read error or a count of 0 returns false.
        /// </summary>
        private bool LoadWirelessAdapters(string currAdGuid, out System.Collections.ArrayList adList, out int adapterid)
        {
            adapterid = -1;
            adList = new System.Collections.ArrayList();
            bool result = false;

            if (currAdGuid == "NONE")
            {
                currAdGuid = "";
            }

            try
            {
                int ret, error;
                ret = wf.EnumerateAdapters();
                // A single WirelessAdapter value is filled on each pass and added to adList at the
                // end of the pass.
                WifiAux.WirelessAdapter adapter = new WifiAux.WirelessAdapter();

                if (ret > ERROR_OFFSET)
                {
                    CFTools.writeError("Error in EnumerateAdapters()",
                        WifiAux.HandleResult(ret) );

                    return false;
                }
                else if (ret == 0)
                {
                    adapterid = -1;
                    return false;
                }

                string buf =Space(256);

                int i;
                for (i = 0; i < ret; i++)
                {
                    buf = Space(256);
                    error = wf.GetAdapterName(i, ref buf, 256);
                    if (ret > ERROR_OFFSET)
                    {
                        CFTools.writeError("Error in EnumerateAdapters()",
                            WifiAux.HandleResult(ret));

                        return false;
                    }

                    if (error > ERROR_OFFSET)
                    {
                        CFTools.writeError("Error in GetAdapterName() Error: "
                            + error.ToString(), WifiAux.HandleResult(error));
                        return false;
                    }
                    else if (buf != null && buf.Length > 0)
                    {

                        if (buf.Length > 0 && buf.IndexOf('\0') > -1)
                        {
                            // Keeps only the text before the first NUL, since the rest of the
                            // 256-character buffer is padding.
                            buf = buf.Substring(0, buf.IndexOf('\0')).Trim();
                        }
                        else
                        {
                            buf = buf.Trim();
                        }

                        adapter.ID = i;
                        adapter.Name = buf;
 

                    }
                    else
                    {
                        adapter.ID = -1;
                        adapter.Name = pluginLang.ReadField("/APPLANG/WIFI/NONAME");
                    }

                    buf = Space(256);
                    error = wf.GetAdapterGUID(i, ref buf, 256);
                    // A GUID read error is only logged. The adapter is still added, and its Guid
                    // is taken from whatever the buffer holds.
                    if (error > ERROR_OFFSET)
                    {
                        CFTools.writeError("Error in GetAdapterGUID()",
                            WifiAux.HandleResult(error));
                    }
                    if (buf != null && buf.Length > 0)
                    {
                        if (buf.Length > 0 && buf.IndexOf('\0') > -1)
                        {
                            buf = buf.Substring(0, buf.IndexOf('\0')).Trim();
                        }
                        else
                        {
                            buf = buf.Trim();
                        }
                        adapter.Guid = buf;
                    }


                    // The !result check makes the first matching adapter win if two report the
                    // same GUID.
                    if (!result
                        && currAdGuid.Length > 0
                        && currAdGuid == adapter.Guid)
                    {
                        result = true;
                        adapterid = i;
                    }

                    adList.Add(adapter);
                }

                return result;
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
                return false;
            }

        }

        /// <summary>
        /// Shows a dialog with the code in hexadecimal and its text from HandleResult. For example,
        /// 255 shows as "Error # FF".
        /// </summary>
        private void ShowError (int err)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendFormat("Error # ");
                sb.AppendFormat(err.ToString("X"));
                sb.Append("\nDesc " + WifiAux.HandleResult(err));
                CF_systemDisplayDialog(CF_Dialogs.Ok, sb.ToString());
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }

        }
        /// <summary>
        /// Trim() leaves NUL characters in place, so the second Trim('\0') is what removes the
        /// buffer's NUL padding from both ends.
        /// </summary>
        public void TrimBuffer(ref string buf)
        {
            buf = buf.Trim();
            buf = buf.Trim('\0');
        }

        /// <summary>
        /// Builds a buffer of len NUL characters for the native string calls to write into. The
        /// buffer length matches the 256 passed alongside it.
        /// </summary>
        public string Space(int len)
        {
            return new string((char)0, len);
        }

        #endregion

    }

    /// <summary>
    /// Holds one entry's values in public fields and has no behaviour of its own. The empty
    /// constructor leaves strings null and numbers and flags at their defaults.
    /// </summary>
    public class APData
    {
        public APData()
        {
        }
        public string SSID;
        public string Index;
        public int Signal;
        public bool Connected;
        public bool Secure;
    }
}
