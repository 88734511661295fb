/*
 * Implements a host plugin that lists nearby wireless networks in a data-bound list, connects to
 * or disconnects from a chosen network, builds connection profiles through the WiFiManLib library,
 * and answers connect, disconnect and status requests from other plugins. CF_pluginInit resets the
 * static state, builds the table and timers and binds the list. initWifi then runs lazily on show,
 * setup or command: it reads config.xml, makes sure the wireless service runs and picks the
 * adapter. Scans run on a low-priority background thread that fills the static listNetworks, then
 * marshal to the UI thread to rebuild the dtAPs rows that the list displays. The static
 * updateThreadRunning flag lets only one scan or connect attempt run at a time, and releasing it
 * also restarts the refresh timer. Library calls return integers, and values above ERROR_OFFSET
 * are errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Drawing;
using System.Windows.Forms;
using System.Web;
using valleza.Plugins;
using valleza.Plugins.CFControls;
using CFControlsExtender;
using CFControlsExtender.Base;
using CFControlsExtender.Listview;
using WiFiManLib;
using NetworkInfo = WiFi.WifiAux.NetworkInfo;
using ScanMode = WiFi.WifiAux.ScanMode;
using TempProfile = WiFi.WifiAux.TempProfile;
using CipherMode = WiFi.WifiAux.CipherMode;


namespace WiFi
{
    /// <summary>
    /// Holds the whole plugin: the lifecycle overrides the host calls, the command and data entry
    /// points for other plugins, the scan workers, profile setup and the connection logic. Most
    /// state is static, so every instance of the class shares it, and it outlives earlier inits
    /// until CF_pluginInit resets it.
    /// </summary>
    public class wifi : CFPlugin
    {
        /// <summary>
        /// Nothing is set up here. The host calls CF_pluginInit, which resets the static state,
        /// builds the table and timers and binds the list.
        /// </summary>
        public wifi()
        {

        }

        #region variables
        //*******************************************************************
        //initialize vars.  See CF_pluginInit()
        private bool firstrun = true;

        // --- native wireless api declarations
        private WiFiManLib.WiFiClass wf = null;
        /// <summary>
        /// The list control reads its rows from this binding source, and CF_localskinsetup points
        /// it at dtAPs. Its Position is the row used for the "n/m" count, and it is reset to 0
        /// after each rebuild.
        /// </summary>
        public static BindingSource apBindingSource;                                //access point binding source
        /// <summary>
        /// Holds one row per scanned network, rebuilt from listNetworks on the UI thread. The
        /// "WiFi" column carries the NetworkInfo object itself, so a selected row leads back to its
        /// scan data, and the selected list index is used directly as a row index.
        /// </summary>
        public static DataTable dtAPs;

        //*******************************************************************
        const int ERROR_OFFSET = 0x70000000;    // Intel(R) WiFi Manager Library error codes are integers greater than this value

        //*******************************************************************
        private setup mysetup = null;                                               //setup dialog handle

        //*******************************************************************
        #region UI Panel Handles
        // The "MAINPANEL" advanced list control handle
        private CFAdvancedList listAPs;                                             //AP Listing (main panel)

        /// <summary>
        /// Holds the most recently started scan worker. startShowAvNetworks replaces it on each
        /// start, and CF_pluginClose aborts it.
        /// </summary>
        private System.Threading.Thread showAvNetThread;

        // CFListview has a PagingDirection property paging setting "autopagedirection"
        private CFListView.PagingDirection pagingDirection = CFListView.PagingDirection.Down1Row;
        #endregion

        //*******************************************************************
        #region Private Globals
        private static string _adapterGuid = "";                                    //The selected Wi-FI Adapter GUID
        /// <summary>
        /// Holds the milliseconds between automatic silent searches, as returned by
        /// convertRefreshInterval. -1 means the config says none or could not be read.
        /// stopRefreshTimer and resetRefreshTimer act only when the value is above -1 and the timer
        /// exists.
        /// </summary>
        private static int _refreshInterval = 0;                                    //The auto-refresh interval when enabled
        private static string _currentSSIDName = "";                                //The name of the SSID currently connected to
        /// <summary>
        /// Holds a message set during init or a scan, such as a service error or no networks found.
        /// updateListHeader writes it last, so it overrides the normal header while it is
        /// non-empty. Each scan clears it at the start.
        /// </summary>
        private static string _hdrMsg = "";                                         //passed msg from within worker thread to list header label
        /// <summary>
        /// Set when a scan finds the current network among its results, and by the connect paths.
        /// Cleared by disconnects and by a scan that finds no networks. Callers read it through
        /// IsWifiConnected.
        /// </summary>
        private static bool _isWifiConnected = false;
        /// <summary>
        /// Gates scanning: startShowAvNetworks does nothing while this is false. It becomes true
        /// when wireless adapters enumerate, when a scan finds networks, or after the adapter is
        /// enabled.
        /// </summary>
        private static bool _isWifiEnabled = false;
        private static bool _isVista = false;
        /// <summary>
        /// Raised by any CF_pluginCommand with a non-null command. The next CF_pluginShow clears
        /// the rows, starts a refresh scan and lowers the flag.
        /// </summary>
        private static bool _P2PCmdUsageFlag = false;
        /// <summary>
        /// Busy flag shared by scans and connect attempts. startShowAvNetworks,
        /// refreshNetworksBtn_Click and stopUpdateThreadMarker claim it. It is released by
        /// resetUpdateThreadMarker or at the end of the row rebuild. While it is set, new scans and
        /// connects are skipped and the header shows the loading text.
        /// </summary>
        private static bool updateThreadRunning = false;
        private static bool verboseLog = false;                                     //set to true, in xml config, to enable wifiLog dump. Default = false;

        // The displayed adapter network list
        private static List<NetworkInfo> listNetworks = null;
        /// <summary>
        /// Index of the chosen adapter in the library's wireless adapter enumeration, passed to
        /// almost every library call. It stays -1 until findWirelessAdapterId matches the saved
        /// GUID. While it is -1, scans return at once and the header reports no adapter.
        /// </summary>
        private static int adapter = -1;

        /// <summary>
        /// Counts downTimer ticks while the config button is held. Reaching 2 makes it a long
        /// press, which clears the selected network's profile. Fewer ticks at release mean a short
        /// press, which reconfigures the network.
        /// </summary>
        private int downCount = 0;
        /// <summary>
        /// Repeats the last page move every 850 ms while a paging button is held. It starts on
        /// Pressed and stops on Clicked.
        /// </summary>
        System.Windows.Forms.Timer pagingTimer = null;
        /// <summary>
        /// Exists only when the configured interval is positive. initWifi disposes and recreates it
        /// on each full init.
        /// </summary>
        System.Windows.Forms.Timer refreshTimer = null;
        /// <summary>
        /// Ticks once per system double-click time. With a 500 ms setting, the second tick comes
        /// after about one second of holding.
        /// </summary>
        System.Windows.Forms.Timer downTimer = null;
        #endregion
        #endregion


        #region public properties
        //***************************************************************************************************
        /// <summary>
        /// Gets a returned value from our networkconnectivity status monitor.
        /// </summary>
        public bool IsWifiConnected
        {
            get
            {
                // Returns the state stored by the last scan or connect path; it does not query the
                // adapter.
                return _isWifiConnected;
            }
        }
        /// <summary>
        /// Gets the network name associated with the currently connected AP.
        /// </summary>
        public string CurrentWifiNetworkName
        {
            get
            {
                // Empty until a connection is recorded. It is set together with _isWifiConnected
                // and cleared with it on disconnect.
                return _currentSSIDName;
            }
        }

        #endregion


        #region Core
        //*******************************************************************
        public override void CF_pluginSetClickMode(bool singleclick)
        {

        }

        //*******************************************************************
        public override void CF_pluginInit()
        {
            // Order matters here. The static state is reset because it outlives earlier inits. The
            // table, its columns and the binding source must exist before CF_localskinsetup binds
            // them to the list at the end. An exception is only logged, so every later step,
            // including the event wiring, is skipped.
            try
            {
                // Set global parameters that let Valleza know what features this plugin supports
                CF_params.supportsRearScreen = true;

                // *************************
                // --- initialize vars
                adapter = -1;
                _adapterGuid = "";
                _hdrMsg = "";
                _isWifiConnected = false;
                _isWifiEnabled = false;
                _P2PCmdUsageFlag = false;
                wf = null;
                // A fresh binding source is made on every init; CF_localskinsetup then sets dtAPs
                // as its data source.
                apBindingSource = new BindingSource();

                // Holds scan results in display order, with the connected network first.
                // ShowAvailableNetworks clears and refills it, and recreates it if CF_pluginClose
                // set it to null.
                listNetworks = new List<NetworkInfo>();
                dtAPs = new DataTable("APs");
                // "Signal" holds a bar level string from "0" to "4". "Connected" and "AutoConnect"
                // are computed per row from live library queries. "AuthType" holds the text from
                // WifiAux.AuthTypeVal.
                dtAPs.Columns.Add("DisplayName", typeof(System.String));
                dtAPs.Columns.Add("WiFi", typeof(NetworkInfo));
                dtAPs.Columns.Add("Signal", typeof(System.String));
                dtAPs.Columns.Add("Connected", typeof(System.Boolean));
                dtAPs.Columns.Add("Secure", typeof(System.Boolean));
                dtAPs.Columns.Add("AuthType", typeof(System.String));
                dtAPs.Columns.Add("AutoConnect", typeof(System.Boolean));

                // The 850 ms repeat only follows the first page move, which pageup_Click or
                // pagedown_Click makes at once on Pressed.
                pagingTimer = new System.Windows.Forms.Timer();
                pagingTimer.Interval = 850;
                pagingTimer.Enabled = false;
                pagingTimer.Tick += new System.EventHandler(pagingTimer_Tick);

                // Starts disabled. config_Down enables it, and config_Click or its own second tick
                // disables it.
                downTimer = new System.Windows.Forms.Timer();
                downTimer.Enabled = false;
                downTimer.Interval = System.Windows.Forms.SystemInformation.DoubleClickTime;     //doubleclick time
                downTimer.Tick += new System.EventHandler(downTimer_Tick);
                
                // *************************
                // This light plugin is using custom settings - NO BASIC SETTINGS
                CF_params.hasBasicSettings = false;


                // *************************
                // initialize Valleza plugin
                base.CF3_initPlugin("WiFi", true);

                // --- load this plugins app language and config
                LoadSettings();

                // *************************
                // --- VISIBLE CHANGED EVENT-------------
                this.VisibleChanged += new System.EventHandler(wifi_VisibleChanged);

                // *************************
                // ---POWER MODE CHANGE EVENT-------------
                CF_events.powerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(WiFi_CF_Event_powerModeChanged);

                // *************************
                // --- CONNECTION ESTABLISHED EVENT-------------
                CF_events.connectionEstablished += new System.EventHandler(wifi_CF_Event_connectionEstablished);

                // *************************
                // --- CONNECTION LOST EVENT-------------
                CF_events.connectionLost += new System.EventHandler(wifi_CF_Event_connectionLost);

                // configure our advancedlist and "buttons" used by this plugin's main panel
                CF_localskinsetup();

            }
            #region catches
            catch (Exception ex)
            {
                // A failure here is only written to the host's error log; init is not retried.
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //***************************************************************************************************
        /// <summary>
        /// Configure the advancedlist control defined for this plugin.
        /// </summary>
        public override void CF_localskinsetup()
        {
            // Runs at the end of CF_pluginInit. The list is found by its skin name "MAINPANEL".
            // When the skin defines it, selection changes update the header and the list is bound
            // to dtAPs with the "default" template.
            try
            {

                // *************************
                // --- initialize our custom skin settings
                base.CF3_initSection("WiFi");

                // --- get the first AdvancedList utilized by this plugin
                listAPs = advancedlistArray[base.CF_getAdvancedListID("MAINPANEL")];
                // Without this list control, no handlers or binding are set up, but the header
                // below is still updated.
                if (listAPs != null)
                {
                    // --- setup the event handlers
                    listAPs.SelectedIndexChanged += new System.EventHandler<CFControlsExtender.Listview.ItemArgs>(this.APList_SelectedIndexChanged);
                    listAPs.Click += new System.EventHandler<ThrowScrollPanelMouseEventArgs>(this.APList_MouseClick);

                    // --- setup the bindingsource and datatable
                    listAPs.DataBinding = apBindingSource;
                    // From here on, rows added to or removed from dtAPs appear in the list through
                    // the binding. That is why later code only edits the table and then calls
                    // refreshList or Update.
                    apBindingSource.DataSource = dtAPs;

                    // ---set default template
                    listAPs.TemplateID = "default";

                    // ---Draw the AdvancedList
                    this.refreshList();
                }
                // Fills the header and count before any scan has run. While adapter is still -1,
                // this shows the no-adapter text.
                updateListHeader();
            }

            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //*******************************************************************
        public override bool CF_pluginCMLCommand(string command, string[] strparams, valleza.Plugins.CF_ButtonState state, int zone)
        {
           // Every call is logged with its action and button state before it is handled.
           CFTools.writeLog("WIFI", "CF_pluginCMLCommand", "action = " + command + ", state = " + state);
            try
            {
                // Example: "valleza.WiFi.PageUp" becomes "wifi.pageup". The switch below lowers it
                // again, which changes nothing.
                command = command.ToLower().Replace("valleza.", "").Trim();
                // The "valleza." prefix is removed so skin actions match with or without it,
                // and matching is case-insensitive.
                switch (command.ToLower())
                {
                    // *************************
                    // --- LIST MANIPULATION ---
                    case "wifi.pageup":
                        // Pressed moves one page at once and starts the repeat timer; the Clicked
                        // state that follows on release stops it. Any other state does nothing but
                        // still counts as handled.
                        if (state == CF_ButtonState.Pressed)
                        {
                            pageup_Click();
                            pagingTimer.Enabled = true;
                        }
                        else if (state == CF_ButtonState.Clicked) pagingTimer.Enabled = false;
                        // Returning true tells the host the command belonged to this plugin,
                        // whatever the button state.
                        return true;

                    case "wifi.pagedown":
                        if (state == CF_ButtonState.Pressed)
                        {
                            pagedown_Click();
                            pagingTimer.Enabled = true;
                        }
                        else if (state == CF_ButtonState.Clicked) pagingTimer.Enabled = false;

                        return true;
                    
                    // *************************
                    // --- SELECT/DESELECT AP ---
                    case "wifi.connect":
                        // Relies on the order of CF_ButtonState: Clicked and every state after it
                        // trigger the action, so Pressed alone never connects.
                        if (state >= CF_ButtonState.Clicked) connect_Click();
                        return true;

                    // *************************
                    // --- REFRESH AP LIST ---
                    case "wifi.refresh":
                        // Uses the same threshold as connect. The refresh handler claims the busy
                        // flag itself, so repeated clicks during a scan are ignored.
                        if (state >= CF_ButtonState.Clicked) refreshNetworksBtn_Click();
                        return true;

                    // *************************
                    // --- SETUP ---
                    case "wifi.config":
                        // Pressed starts timing a long press, which clears the network's profile.
                        if (state == CF_ButtonState.Pressed) config_Down();
                        else if (state >= CF_ButtonState.Clicked) config_Click();
                        // Returned after either branch, so the host does not handle the config
                        // action anywhere else.
                        return true;

                    default:
                        // Unknown commands return false so the host can pass them on.
                        return false;

                }
            }
            catch { }

            // Reached only when an exception was swallowed above; the command is then reported as
            // not handled.
            return false;
        }

        //*******************************************************************
        public override void CF_pluginClose()
        {
            // Releases the library object, the three timers and the scan worker. Each step has its
            // own try, so one failure does not stop the rest. The shared static list is also
            // dropped.
            try
            {
                // CLEANUP THREADS
                try
                {
                    if (wf != null)
                    {
                        // Frees the native resources held by the shared library object before the
                        // reference is dropped. A worker's own scanner instance is freed by that
                        // worker.
                        wf.FreeAllResources();
                        wf = null;
                    }
                }
                catch { }

                // CLEANUP THREADS
                try
                {
                    if (pagingTimer != null)
                    {
                        pagingTimer.Enabled = false;
                        pagingTimer.Dispose();
                        pagingTimer = null;
                    }
                }
                catch { }

                // CLEANUP THREADS
                try
                {
                    if (downTimer != null)
                    {
                        downTimer.Enabled = false;
                        downTimer.Dispose();
                        downTimer = null;
                    }
                }
                catch { }

                // CLEANUP THREADS
                try
                {
                    if (refreshTimer != null)
                    {
                        refreshTimer.Enabled = false;
                        refreshTimer.Dispose();
                        refreshTimer = null;
                    }

                    // listNetworks is static. A later scan recreates it, because
                    // ShowAvailableNetworks checks for null.
                    listNetworks = null;
                }
                catch { }

                // CLEANUP THREADS
                try
                {
                    if (showAvNetThread != null)
                    {
                        // Abort ends a scan that may still be waiting on the library. The field is
                        // cleared so a later close does not abort the same thread again.
                        showAvNetThread.Abort();
                        showAvNetThread = null;
                    }
                }
                catch { }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //*******************************************************************
        //*******************************************************************
        public override void CF_pluginShow()
        {
            // initWifi does real work only while firstrun is set. After a successful init,
            // repeated shows are cheap and do not start a scan by themselves.
            try
            {
                initWifi();

                // *** check for secondary command initiated search ***
                if (_P2PCmdUsageFlag)
                {
                    // clear AP list if initialized
                    if (listAPs != null) dtAPs.Rows.Clear();

                    startShowAvNetworks(ScanMode.SCAN_REFRESH);
                    _P2PCmdUsageFlag = false;
                }
                // Load/Refresh screen button level actions.  last called, so that buttons get enabled
                updateListHeader();

                // Visible is set first; the list then takes focus so paging and selection act on
                // it.
                base.Visible = true;
                this.listAPs.Focus();
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //*******************************************************************
        //*******************************************************************
        /// <summary>
        /// Called when we are showing the plugins' configuration dialog.
        /// </summary>
        /// <returns>DialogResult from the setup dlg.</returns>
        public override DialogResult CF_pluginShowSetup()
        {
            // Cancel is returned when the dialog throws before a result is known.
            DialogResult ret = DialogResult.Cancel;
            try
            {
                // Sets up the library object and adapter before this plugin is handed to the setup
                // dialog.
                initWifi();

                mysetup = new setup(this);
                ret = mysetup.ShowDialog();

                if (ret == DialogResult.OK)
                {
                    // *** reload configuration information ***
                    LoadSettings();

                    // Forcing firstrun makes initWifi redo the whole start-up. A new adapter,
                    // refresh interval or logging choice saved by the dialog then takes effect
                    // immediately.
                    firstrun = true;
                    initWifi();

                    // clear AP list if initialized
                    if (listAPs != null) dtAPs.Rows.Clear();
                    listAPs.Update();

                    // A search with popup runs only if the re-init left the adapter enabled;
                    // otherwise the list stays empty.
                    if (_isWifiEnabled) startShowAvNetworks(ScanMode.SCAN_SEARCH, true);
                }

                // *** close our mysetup instance ***
                mysetup.Close();
                mysetup = null;

            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion

            // *** send our results back ***
            return ret;
        }

        //*******************************************************************
        //***************************************************************************************************
        /// <summary>
        /// Called by other plugins to supply commands to our plugin
        /// </summary>
        /// <param name="command"></param>
        /// <param name="param1"></param>
        /// <param name="param2"></param>
        public override void CF_pluginCommand(string command, string param1, string param2)
        {
            // -1 means no library call has been made yet.
            int returnval = -1;
            try
            {
                // Both command and param1 are upper-cased, so findNetworkInfoItem compares SSIDs
                // without regard to case. For example, "HOME" from a caller matches a row whose
                // SSID is "Home". A null command returns at once.
                if (command != null) command = command.ToUpper().Trim();
                else return;
                if (param1 != null) param1 = param1.ToUpper().Trim();

                // *************************
                // --- used to check for choosing from our setumBox list for SCAN usage.
                _P2PCmdUsageFlag = true;

                switch (command)
                {
                    // *************************
                    // --- CONNECT ---
                    case "CONNECT":
                        // initWifi runs only while firstrun is set. Usually it does nothing here
                        // and the current state is used.
                        initWifi();

                        if (_isWifiEnabled)
                        {
                            // --- lookup network info item
                            NetworkInfo nwi = findNetworkInfoItem(param1);

                            // When already connected, the plugin disconnects first, starts a
                            // refresh scan, then connects. The scan is skipped if another scan
                            // holds the busy flag. The connect goes ahead whatever the disconnect
                            // returned; that result is only logged.
                            if (_isWifiConnected && nwi.SSID != null && nwi.SSID.Length > 0)
                            {
                                returnval = wf.DisconnectFromNetwork(adapter);
                                if (returnval > ERROR_OFFSET)
                                {
                                    writeToWifiLog("DisconnectFromNetwork()", WifiAux.HandleResult(returnval));
                                }
                                startShowAvNetworks(ScanMode.SCAN_REFRESH);

                                // ConnectToNetwork may prompt for a key and an auto-connect choice
                                // when the network has no profile. Its -1 and -2 results are not
                                // above ERROR_OFFSET, so they are not logged here.
                                returnval = ConnectToNetwork(nwi);
                                if (returnval > ERROR_OFFSET) writeToWifiLog("ConnectToNetwork() from CF_pluginCommand()", WifiAux.HandleResult(returnval));
                            }
                            else if (nwi.SSID != null && nwi.SSID.Length > 0)
                            {
                                returnval = ConnectToNetwork(nwi);
                                if (returnval > ERROR_OFFSET) writeToWifiLog("ConnectToNetwork() from CF_pluginCommand()", WifiAux.HandleResult(returnval));
                                // The refresh after connecting runs without a popup, so the result
                                // shows in the list quietly.
                                startShowAvNetworks(ScanMode.SCAN_REFRESH, false);
                            }
                        }
                        break;

                    // *************************
                    // --- DISCONNECT ---
                    case "DISCONNECT":
                        initWifi();
                        // Acts only on the stored connected flag. The flags are cleared even if
                        // the library reported an error on disconnect.
                        if (_isWifiConnected)
                        {
                            returnval = wf.DisconnectFromNetwork(adapter);
                            if (returnval > ERROR_OFFSET)
                            {
                                writeToWifiLog("DisconnectFromNetwork() from CF_pluginCommand()", WifiAux.HandleResult(returnval));
                            }
                            _isWifiConnected = false;
                            _currentSSIDName = "";
                            startShowAvNetworks(ScanMode.SCAN_REFRESH, false);
                        }
                        break;

                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion

        }

        //*******************************************************************
        /// <summary>
        /// Called by other plugins, to collect data from our plugin
        /// </summary>
        /// <param name="command"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override string CF_pluginData(string command, string param)
        {
            // An empty string is the answer for unknown commands, a null command and failures.
            string returnval = "";
            int adapterstat;

            try
            {
                if (command != null) command = command.ToUpper().Trim();
                else return "";
                if (param != null) param = param.ToUpper().Trim();

                switch (command)
                {
                    // *************************
                    // --- DETERMINE AUTOCONNECT SETTING ---
                    case "AUTOCONNECT":
                        initWifi();
                        if (_isWifiEnabled)
                        {
                            // The connect flag is expected back when it is set. Any other result,
                            // including an error, reports "false".
                            adapterstat = wf.GetAdapterOption(adapter, (int)WifiAux.AdapterOption.ADAPTER_CONNECTFLAG);
                            // The error is only logged; the comparison below then reports "false".
                            if (adapterstat > ERROR_OFFSET) writeToWifiLog("GetAdapterOption(ADAPTER_CONNECTFLAG) in CF_pluginData() \nAdapterID " + adapter.ToString(), "Return Value: " + WifiAux.HandleResult(adapterstat));

                            if (adapterstat == (int)WifiAux.AdapterOption.CONNECTFLAG_FLAG) returnval = "true";
                            else returnval = "false";
                        }
                        break;

                    // *************************
                    // --- GET VALLEZA INTERNAL WIRELESS STATUS ---
                    case "WIRELESSSTATUS":
                        initWifi();
                        // Reports only the stored enabled flag after initWifi, without a fresh
                        // adapter query.
                        if (_isWifiEnabled) returnval = "true";
                        else returnval = "false";
                        break;

                    // *************************
                    // --- GET SSID LIST ---
                    case "NETWORKLIST":
                        initWifi();
                        // param was upper-cased, so "search", "Search" and "SEARCH" all request a
                        // rescan. Anything else, including null, requests a refresh.
                        if (param == "SEARCH")
                        {
                            startShowAvNetworks(ScanMode.SCAN_SEARCH);
                        }
                        else
                        {
                            startShowAvNetworks(ScanMode.SCAN_REFRESH);
                        }

                        // build the listing of available SSIDs
                        if (listNetworks != null && listNetworks.Count > 0)
                        {
                            foreach (DataRow drow in dtAPs.Rows)
                            {
                                NetworkInfo nwi = drow["WiFi"] as NetworkInfo;

                                if (nwi.SSID != null) returnval += nwi.SSID + ",";
                            }
                            // Removes the comma after the last name: "A,B," becomes "A,B".
                            returnval = returnval.TrimEnd(',');
                        }
                        break;

                    // *************************
                    // --- GET SSID ---
                    case "CURRENTSSID":
                        initWifi();
                        // Empty when no connection is recorded.
                        if (IsWifiConnected) returnval = CurrentWifiNetworkName;
                        else returnval = "";
                        break;

                }
            }
            #region catches
            catch (Exception ex)
            {
               valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion

            return returnval;
        }

        //*******************************************************************
        //*******************************************************************
        public override string CF_pluginDefaultConfig()
        {
            // Default config for a fresh install. REFRESHINTERVAL "None" becomes -1 in
            // convertRefreshInterval. The empty adapter GUID makes initWifi detect the first
            // wireless adapter and save it. VERBOSELOG is read with Convert.ToBoolean. The
            // INTERVAL entries use the number-plus-s-or-m form that convertRefreshInterval parses.
            return
@"<APPCONFIG>
    <SKIN>Clean</SKIN>
    <APPLANG>English</APPLANG>
    <MEDIAPATHLOC></MEDIAPATHLOC>
    <WIRELESSADAPTERNAME></WIRELESSADAPTERNAME>
    <WIRELESSADAPTERGUID></WIRELESSADAPTERGUID>
    <REFRESHINTERVAL>None</REFRESHINTERVAL>
    <REFRESHINTERVALS>
        <INTERVAL>30s</INTERVAL>
        <INTERVAL>60s</INTERVAL>
        <INTERVAL>2m</INTERVAL>
        <INTERVAL>5m</INTERVAL>
        <INTERVAL>15m</INTERVAL>
        <INTERVAL>30m</INTERVAL>
        <INTERVAL>60m</INTERVAL>
    </REFRESHINTERVALS>
    <VERBOSELOG>False</VERBOSELOG>
</APPCONFIG>
";
        }
        #endregion


        //*******************************************************************
        /// <summary>
        /// ShowAvailNetworks - Automatic Search Thread Supports GUI refresh of ap list
        /// </summary>
        private void startShowAvNetworks(ScanMode mode)
        {
            // Default overload: it shows the searching or refreshing popup when the plugin is
            // visible.
            startShowAvNetworks(mode, true);
        }
        /// <summary>
        /// Starts one background scan if none is running. It returns without doing anything when
        /// the busy flag is held or the adapter is not enabled. The flag claimed here is released
        /// by the worker through ShowAvailableNetworks.
        /// </summary>
        private void startShowAvNetworks(ScanMode mode, bool showinfo)
        {
            try
            {
                if (!updateThreadRunning && _isWifiEnabled)
                {
                    // The busy flag is tested and set here. The refresh timer is paused for the
                    // length of the scan and restarted when the flag is released.
                    updateThreadRunning = true;
                    stopRefreshTimer();
                    // Runs after the flag is set, so the header switches to the loading text and a
                    // dash count.
                    updateListHeader();
                    // Four worker methods cover search or refresh, with or without the info flag.
                    // The popup itself appears only when showinfo is set and the plugin is
                    // visible.
                    if (showinfo)
                    {
                        if (mode == WifiAux.ScanMode.SCAN_SEARCH)
                        {
                            if (showinfo && base.Visible) base.CF_systemCommand(CF_Actions.INFOPOPUP, this.pluginLang.ReadField("/APPLANG/WIFI/SEARCHING"));
                            showAvNetThread = new System.Threading.Thread(new System.Threading.ThreadStart(searchNetworksShowInfoWorker));
                        }
                        else
                        {
                            if (showinfo && base.Visible) base.CF_systemCommand(CF_Actions.INFOPOPUP, this.pluginLang.ReadField("/APPLANG/WIFI/REFRESHING"));
                            showAvNetThread = new System.Threading.Thread(new System.Threading.ThreadStart(refreshNetworksShowInfoWorker));
                        }
                    }
                    else
                    {
                        if (mode == WifiAux.ScanMode.SCAN_SEARCH)
                        {
                            if (showinfo && base.Visible) base.CF_systemCommand(CF_Actions.INFOPOPUP, this.pluginLang.ReadField("/APPLANG/WIFI/SEARCHING"));
                            showAvNetThread = new System.Threading.Thread(new System.Threading.ThreadStart(searchNetworksHideInfoWorker));
                        }
                        else
                        {
                            if (showinfo && base.Visible) base.CF_systemCommand(CF_Actions.INFOPOPUP, this.pluginLang.ReadField("/APPLANG/WIFI/REFRESHING"));
                            showAvNetThread = new System.Threading.Thread(new System.Threading.ThreadStart(refreshNetworksHideInfoWorker));
                        }
                    }
                    // A background thread does not keep the process alive at exit. Lowest priority
                    // keeps the scan from competing with the UI thread.
                    showAvNetThread.IsBackground = true;
                    showAvNetThread.Priority = System.Threading.ThreadPriority.Lowest;

                    showAvNetThread.Start();

                    // The one-argument writeToWifiLog writes only when verbose logging is on.
                    writeToWifiLog("showAvNetThread started in " + mode.ToString() + " mode");

                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion

        }

        //*******************************************************************
        private void initWifi()
        {
            // Full start-up, run only while firstrun is set: read config, create the refresh
            // timer, recreate the library object and make sure the wireless service runs. It then
            // picks or detects the adapter and starts a search. firstrun is cleared only when an
            // adapter path completes or "NONE" is configured, so failures are retried on the next
            // call.
            if (firstrun)
            {
                try
                {
                    _isVista = IsVista();
                    int returnval = -1;
                    bool success = true;

                    _adapterGuid = "";       //*** the dominant wifi detected will be acquired in loadWirelessAdapters() ***
                    _hdrMsg = "";
                    _isWifiConnected = false;
                    _isWifiEnabled = false;

                    // Get refreshinterval setting from xml config
                    try
                    {
                        // Example: "2m" becomes 120000 ms. An exception falls back to -1, which
                        // disables the timer.
                        _refreshInterval = convertRefreshInterval(readConfig("/APPCONFIG/REFRESHINTERVAL"));
                    }
                    catch
                    {
                        _refreshInterval = -1;
                    }

                    // Get previously saved adapter GUID from xml config
                    try
                    {
                        // An exception here turns runtime support off by treating the GUID as
                        // "NONE". readConfig itself returns "" for a missing file or node, which
                        // leads to adapter detection instead.
                        _adapterGuid = readConfig("/APPCONFIG/WIRELESSADAPTERGUID");
                    }
                    catch
                    {
                        _adapterGuid = "NONE";
                    }

                    try
                    {
                        // Convert.ToBoolean accepts "True" or "False" in any case. An empty string
                        // or other text throws, and logging stays off.
                        verboseLog = Convert.ToBoolean(readConfig("/APPCONFIG/VERBOSELOG"));
                    }
                    catch
                    {
                        verboseLog = false;
                    }

                    // No network adapter runtime support selected
                    if (_adapterGuid != null && _adapterGuid.ToUpper() == "NONE") success = false;

                    // instantiate refresh timer tick event
                    if (success && _refreshInterval > 0)
                    {
                        if (refreshTimer != null) refreshTimer.Dispose();
                        this.refreshTimer = new System.Windows.Forms.Timer();
                        refreshTimer.Enabled = true;
                        refreshTimer.Interval = _refreshInterval;
                        refreshTimer.Tick += new System.EventHandler(this.refreshTimer_Tick);
                    }


                    // The old library object is freed before a new one replaces it. If the new one
                    // cannot be created, start-up ends and the header is left unchanged.
                    if (success)
                    {
                        try
                        {
                            if (wf != null) wf.FreeAllResources();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // *************************
                            // ---  Init native wireless api
                            try
                            {
                                wf = null;
                                wf = new WiFiManLib.WiFiClass();
                            }
                            catch
                            {
                                CFTools.writeError("Error instantiating Wireless object");
                                success = false;
                            }
                        }
                    }

                    // Enable Verbose Log if set in xml config
                    if (success && verboseLog && wf != null) wf.EnableLog(CFTools.AppDataPath + "\\Plugins\\Wifi\\wifilog.txt", 0);

                    // *************************
                    // --- check for WIFI service runnng ---
                    if (success)
                    {
                        // A result above ERROR_OFFSET is an error and stops start-up with a
                        // service error header. 0 means the service is off; it is started with
                        // SetWIFIServiceStatus(1) behind a popup. 1 means it is running. Any other
                        // value leaves success as it was.
                        returnval = wf.GetWIFIServiceStatus();
                        if (returnval > ERROR_OFFSET)
                        {
                            writeToWifiLog("GetWIFIServiceStatus()", WifiAux.HandleResult(returnval));
                            _hdrMsg = this.pluginLang.ReadField("/APPLANG/WIFI/WIFISERVICEERROR");
                            success = false;        //*** Valleza Device Disabled or missing ***
                        }
                        else if (returnval == 0)
                        {
                            // start service
                            returnval = 0;

                            base.CF_systemCommand(CF_Actions.INFOPOPUP, this.pluginLang.ReadField("/APPLANG/WIFI/STARTINGWIFI"));

                            returnval = wf.SetWIFIServiceStatus(1);
                            if (returnval > ERROR_OFFSET)
                            {
                                writeToWifiLog("SetWIFIServiceStatus(1)", WifiAux.HandleResult(returnval));
                                _hdrMsg = this.pluginLang.ReadField("/APPLANG/WIFI/WIFISERVICEERROR");
                                success = false;    //*** we assume we have a configured and enabled 'wifi adapter' in device mgr at this point
                            }
                            else
                            {
                                success = true;
                            }

                            hideInfo();
                        }
                        else if (returnval == 1)
                        {
                            success = true;
                        }
                        returnval = -1;
                    }

                    // -------------------------------------
                    if (success && _adapterGuid.Length > 0)
                    {
                        loadWirelessAdapters();

                        // --- run search ---
                        startShowAvNetworks(ScanMode.SCAN_SEARCH, false);

                        firstrun = false;
                    }
                    else if (success && _adapterGuid.Length == 0)
                    {
                        // --- We will assume only ONE WIFI adapter is USED. Windows Device Manager SHOULD ONLY HAVE ONE WIFI ADAPTER ENABLED
                        //      IF THERE IS MORE THAN ONE, THEN THERE WILL NEED TO BE A WAY TO SELECT BETWEEN ADAPTERS.
                        //      Also YOU MUST HAVE A Wireless adapter in Device Manager enabled and configured " Network Connections".
                        //      Also we assume the only non-standard non-microsoft Wirless adapter wrappers are Intel wifi api wrappers
                        //      in Windows\System32 (IntelWlanAdapter.dll, IntelWlanAdapter_Vista.dll, WifiManIF.dll, etc...)
                        //      Since Windows Device Manager enabled Adapters are enumerated first, we will use the first WIFI adapter found

                        string adapterName, adapterGuid;
                        returnval = detectWirelessAdapter(out adapterName, out adapterGuid);
                        if (returnval > ERROR_OFFSET) writeToWifiLog("detectWirelessAdapter() in CF_pluginShow()", WifiAux.HandleResult(returnval));
                        // detectWirelessAdapter returns -1 only when it threw, 1 when a GUID was
                        // read, 0 for an empty GUID and a code above ERROR_OFFSET when a library
                        // call failed. The last two go to the else branch, which sets the header
                        // message and leaves firstrun set.
                        if (returnval == -1)
                        {
                            base.CF_updateButtonText("LISTHEADER", this.pluginLang.ReadField("/APPLANG/WIFI/NOADAPTERFOUND"));
                        }
                        else if (returnval == 1)
                        {
                            updateConfig("/APPCONFIG/WIRELESSADAPTERNAME", adapterName);
                            updateConfig("/APPCONFIG/WIRELESSADAPTERGUID", adapterGuid);
                            _adapterGuid = adapterGuid;
                            // With _adapterGuid now set, loadWirelessAdapters finds the adapter
                            // index, and the visible search follows.
                            loadWirelessAdapters();

                            // --- run search ---
                            startShowAvNetworks(ScanMode.SCAN_SEARCH);


                            firstrun = false;
                        }
                        else
                        {
                            _hdrMsg = this.pluginLang.ReadField("/APPLANG/WIFI/NOADAPTERFOUND");
                        }
                    }
                    else if (_adapterGuid != null && _adapterGuid.ToUpper() == "NONE")
                    {
                        // no network adapter runtime support been selected
                        firstrun = false;
                    }
                }
                #region catches
                catch (Exception ex)
                {
                    valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
                }
                #endregion
            }
        }

        #region Scan Workers
        //*******************************************************************
        private void searchNetworksShowInfoWorker()
        {
            // Each worker runs on the scan thread: it scans, then updates the header, which
            // marshals itself to the UI thread.
            ShowAvailableNetworks(ScanMode.SCAN_SEARCH, true);
            updateListHeader();
        }

        //*******************************************************************
        private void refreshNetworksShowInfoWorker()
        {
            ShowAvailableNetworks(ScanMode.SCAN_REFRESH, true);
            updateListHeader();
        }

        //*******************************************************************
        private void searchNetworksHideInfoWorker()
        {
            ShowAvailableNetworks(ScanMode.SCAN_SEARCH, false);
            updateListHeader();
        }

        //*******************************************************************
        private void refreshNetworksHideInfoWorker()
        {
            ShowAvailableNetworks(ScanMode.SCAN_REFRESH, false);
            updateListHeader();
        }

        //*******************************************************************
        /// <summary>
        /// Scan for available access points and load them into the AP list.
        /// </summary>
        public void ShowAvailableNetworks(ScanMode mode)
        {
            // Default overload for callers that want the info popup.
            ShowAvailableNetworks(mode, true);
        }

        //*******************************************************************
        public void ShowAvailableNetworks(ScanMode mode, bool showinfo)
        {
            // Runs on the scan thread. Enumeration goes through its own library instance, but
            // helpers such as getCurrentNetworkName and isProfileAuto still use the shared wf.
            // Every early exit releases the busy flag. The normal path passes the count to the
            // three-argument overload, which rebuilds the table and releases the flag.
            int networkcount = -1;
            int nameResult, signalQuality, authMode;
            bool connectedFound = false;
            // The library fills caller-supplied string buffers. Each buffer is made of 256 NUL
            // characters and trimmed afterwards by TrimBuffer.
            string nameBuf = Space(256);
            string ssidName = "";
            NetworkInfo nwi;
            NetworkInfo connectedNwi = null;
            WiFiManLib.WiFiClass scanner = null;

            // --- a separate wireless object for this worker thread
            try
            {
                scanner = new WiFiManLib.WiFiClass();
            }
            catch
            {
                // Without a scanner the flag is released at once, so later scans are not refused.
                writeToWifiLog("Error instantiating wireless object", "");
                resetUpdateThreadMarker();
                updateListHeader();
                return;
            }

            try
            {
                _hdrMsg = "";
                // Without an adapter the flag is released but the header is not updated here; the
                // calling worker updates it after the return.
                if (adapter < 0)
                {
                    resetUpdateThreadMarker();
                    return;
                }

                // An error from this busy check ends the scan before enumeration.
                networkcount = scanner.CheckAdapterBusyStatus(adapter, 7000);
                if (networkcount > ERROR_OFFSET)
                {
                    writeToWifiLog("CheckAdapterBusyStatus()", WifiAux.HandleResult(networkcount));
                    resetUpdateThreadMarker();
                    updateListHeader();
                    return;
                }
                networkcount = -1;

                // --- refresh uses the cached list, search rescans
                if (mode == ScanMode.SCAN_REFRESH) networkcount = scanner.EnumerateAvailableNetworks(adapter, 0);
                else if (mode == ScanMode.SCAN_SEARCH) networkcount = scanner.EnumerateAvailableNetworks(adapter, 1);

                // An enumeration error keeps the previous rows; only the flag and the header are
                // reset.
                if (networkcount > ERROR_OFFSET)
                {
                    writeToWifiLog("EnumerateAvailableNetworks() ", WifiAux.HandleResult(networkcount));
                    resetUpdateThreadMarker();
                    updateListHeader();
                    return;
                }

                scanner.EnumerateProfiles(adapter);

                // With no networks found, the old rows stay in the table and listNetworks is left
                // as it was. Only the connected flag, the header message and the busy flag change.
                if (networkcount < 1)
                {
                    writeToWifiLog("No networks found");
                    _isWifiConnected = false;
                    _hdrMsg = this.pluginLang.ReadField("/APPLANG/WIFI/NONETWORKSFOUND");
                    resetUpdateThreadMarker();
                    updateListHeader();
                    return;
                }
                if (networkcount > 0)
                {
                    _isWifiEnabled = true;
                    _hdrMsg = "";
                }

                getCurrentNetworkName();

                // listNetworks is static and is also read on the UI thread during the rebuild,
                // which starts only after this loop ends.
                if (listNetworks != null) listNetworks.Clear();
                else listNetworks = new List<NetworkInfo>();

                // The first failed name, signal or auth read stops the loop. Networks read before
                // it are kept, and the rest are dropped.
                for (int i = 0; i < networkcount; i++)
                {
                    nwi = new NetworkInfo();
                    nameBuf = Space(256);
                    nameResult = scanner.GetAvailableNetworkName(adapter, i, ref nameBuf, 256);
                    if (nameResult > ERROR_OFFSET) break;
                    // Example: a buffer holding "Home" followed by NULs becomes "Home".
                    TrimBuffer(ref nameBuf);
                    ssidName = nameBuf;

                    signalQuality = scanner.GetAvailableNetworkSignalQuality(adapter, i);
                    if (signalQuality > ERROR_OFFSET) break;

                    nwi.SSID = ssidName;
                    nwi.SignalStrength = signalQuality;

                    authMode = scanner.GetAvailableNetworkAuthMode(adapter, i);
                    if (authMode > ERROR_OFFSET) break;

                    nwi.AuthType = (WifiAux.AuthType)authMode;
                    nwi.CipherMode = (CipherMode)scanner.GetAvailableNetworkCipherMode(adapter, i);
                    nwi.NetworkType = (WifiAux.NetworkType)scanner.GetAvailableNetworkType(adapter, i);
                    WifiAux.AuthTypeVal(nwi.AuthType);

                    // Zero means the network is open; any other value marks it secure.
                    if (scanner.IsAvailableNetworkSecure(adapter, i) == 0) nwi.IsSecure = false;
                    else nwi.IsSecure = true;

                    isProfileAuto(nwi.SSID);

                    // --- remember the connected network, it goes on top of the list
                    if (isConnectedToSSID(ssidName) && !connectedFound)
                    {
                        _isWifiConnected = true;
                        _currentSSIDName = ssidName;
                        connectedFound = true;
                        connectedNwi = nwi;
                    }

                    listNetworks.Add(nwi);
                }

                // Example: the scanned order A, B, C with B connected becomes B, A, C, so the
                // first table row is the connection.
                if (connectedNwi != null)
                {
                    listNetworks.Remove(connectedNwi);
                    listNetworks.Insert(0, connectedNwi);
                }
            }
            catch (Exception ex)
            {
                // Any exception releases the flag and updates the header. Each step has its own
                // try, so a failure in one does not skip the other. The rows are not rebuilt.
                writeToWifiLog("ShowAvailableNetworks()", ex.ToString());
                try
                {
                    resetUpdateThreadMarker();
                }
                catch { }
                try
                {
                    updateListHeader();
                }
                catch { }
                return;
            }
            finally
            {
                // finally runs on every exit from the try, including the early returns above, so
                // FreeAllResources is called for the scanner on each path.
                scanner.FreeAllResources();
            }

            // Reached only when the try block completed normally.
            ShowAvailableNetworks(mode, showinfo, networkcount);
        }

        //*******************************************************************
        public void ShowAvailableNetworks(ScanMode mode, bool showinfo, int networkcount)
        {
            // The table is bound to the list, so a worker rebuilds it on the UI thread.
            if (this.InvokeRequired)
            {
                // Invoke is synchronous, so the scan thread waits until the UI thread has rebuilt
                // the rows. The anonymous delegate captures the arguments for the call.
                this.Invoke(new MethodInvoker(delegate { ShowAvailableNetworks(mode, showinfo, networkcount); }));
                return;
            }
            try
            {
                // The table is cleared before refilling, so rows from an earlier scan do not
                // remain.
                if (dtAPs.Rows.Count > 0) dtAPs.Rows.Clear();

                if (listNetworks != null)
                {
                    DataRow drow;
                    foreach (NetworkInfo nwi in listNetworks)
                    {
                        drow = dtAPs.NewRow();
                        // A network with an empty SSID shows the localized no-name text, while its
                        // NetworkInfo still holds the empty SSID.
                        drow["DisplayName"] = (nwi.SSID.Length > 0) ? nwi.SSID : this.pluginLang.ReadField("/APPLANG/WIFI/NONAME");
                        drow["WiFi"] = nwi;
                        // The bar level is SignalStrength divided by 20 with integer division,
                        // capped at 4. Examples: 19 gives "0", 73 gives "3", 95 gives "4", and 100
                        // gives 5, which is replaced by "4".
                        drow["Signal"] = (nwi.SignalStrength / 20).ToString();
                        if (nwi.SignalStrength / 20 > 4) drow["Signal"] = "4";
                        drow["Secure"] = nwi.IsSecure;
                        // This column and AutoConnect query the library for each row on the UI
                        // thread: one current-name read and one profile enumeration.
                        drow["Connected"] = isConnectedToSSID(nwi.SSID);
                        drow["AuthType"] = WifiAux.AuthTypeVal(nwi.AuthType);
                        // isProfileAuto returns 1 for auto, 0 for another mode and -1 when no
                        // profile matches. Only 1 shows as auto-connect.
                        drow["AutoConnect"] = (isProfileAuto(nwi.SSID) == 1) ? true : false;
                        dtAPs.Rows.Add(drow);
                    }
                }

                apBindingSource.Position = 0;
                refreshList();

                // This is where the busy flag is normally released after a scan; resetRefreshTimer
                // then restarts the periodic timer.
                updateThreadRunning = false;
                resetRefreshTimer();
                updateListHeader();
                hideInfo();
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
                // A failure during the rebuild still releases the flag, so later scans are not
                // refused.
                resetUpdateThreadMarker();
            }
            #endregion
        }
        #endregion

        #region Settings
        //*******************************************************************
        public void LoadSettings()
        {
            // Only the display name and the settings description are read from the language file.
            CF_params.displayName = this.pluginLang.ReadField("/APPLANG/WIFI/TITLE");
            CF_params.settingsDisplayDesc = this.pluginLang.ReadField("/APPLANG/WIFI/DESCRIPTION");
        }

        //*******************************************************************
        private string readConfig(string xpath)
        {
            // Loads the file fresh on every call, with no resolver for external resources. A
            // missing node gives "", and errors are logged and also give "". HtmlDecode undoes
            // updateConfig's encoding: "a&b" is stored as "a&amp;b" by HtmlEncode and comes back
            // as "a&b".
            try
            {
                XmlDocument configDoc = new XmlDocument();
                configDoc.XmlResolver = null;
                configDoc.Load(CFTools.AppDataPath + "\\Plugins\\WiFi\\config.xml");
                if (configDoc.SelectSingleNode(xpath) != null) return HttpUtility.HtmlDecode(configDoc.SelectSingleNode(xpath).InnerText);
                return "";
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return "";
        }

        //*******************************************************************
        private void updateConfig(string xpath, string xvalue)
        {
            // There is no try here, so a missing or unreadable file throws to the caller. When the
            // node is missing, the value is not saved.
            XmlDocument configDoc = new XmlDocument();
            configDoc.XmlResolver = null;
            configDoc.Load(CFTools.AppDataPath + "\\Plugins\\WiFi\\config.xml");
            if (configDoc.SelectSingleNode(xpath) != null)
            {
                configDoc.SelectSingleNode(xpath).InnerText = HttpUtility.HtmlEncode(xvalue);
                configDoc.Save(CFTools.AppDataPath + "\\Plugins\\WiFi\\config.xml");
            }
        }
        #endregion

        //*******************************************************************
        private void wifi_VisibleChanged(object sender, EventArgs e)
        {
            // Hiding the plugin also hides any info popup it opened.
            if (!base.Visible) hideInfo();
        }

        #region APList Event Handlers
        //*******************************************************************
        private void APList_MouseClick(object sender, MouseEventArgs e)
        {
        }
        #endregion




        #region CF Event Handlers
        //*******************************************************************
        //*******************************************************************
        private void WiFi_CF_Event_powerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // --- reload available wireless adapters
            this.firstrun = true;
        }

        //*******************************************************************
        private void wifi_CF_Event_connectionEstablished(object sender, EventArgs e)
        {

        }


        //*******************************************************************
        private void wifi_CF_Event_connectionLost(object sender, EventArgs e)
        {

        }
        #endregion

        #region Element Event Handlers
        //*******************************************************************
        private void APList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Keeps the position count and the Connect/Disconnect button text in step with the
            // selected row.
            updateListHeader();
        }

        //*******************************************************************
        private void pageup_Click()
        {
            // The direction is stored so pagingTimer_Tick repeats the same move.
            pagingDirection = CFListView.PagingDirection.Up1Row;
            listAPs.PageUp();
        }
        //*******************************************************************
        private void pagedown_Click()
        {
            pagingDirection = CFListView.PagingDirection.Down1Row;
            listAPs.PageDown();
        }

        //*******************************************************************
        private void connect_Click()
        {
            try
            {
                // An empty list does nothing; connectDisconnectProcess does the connect or
                // disconnect work.
                if (dtAPs.Rows.Count > 0)
                {

                    connectDisconnectProcess();
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //*******************************************************************
        private void config_Down()
        {
            // Starts timing a possible long press. downCount restarts from zero for each press,
            // and nothing happens on an empty list.
            if (dtAPs.Rows.Count > 0)
            {
                downCount = 0;
                downTimer.Enabled = true;
            }
        }

        //*******************************************************************
        private void config_Click()
        {
            try
            {
                if (dtAPs.Rows.Count > 0)
                {
                    // Release stops the timer. Fewer than two ticks means a short press, and the
                    // network is reconfigured; otherwise downTimer_Tick has already handled the
                    // long press.
                    downTimer.Enabled = false;

                    if (downCount < 2)
                    {
                        int return_val = 0;
                        if (listAPs.SelectedItems.Count > 0)
                        {
                            NetworkInfo nwi = GetSelectedNetworkInfo();
                            if (nwi == null) return;

                            // The code treats DialogResult.OK from the yes/no dialog as yes.
                            if (base.CF_systemDisplayDialog(CF_Dialogs.YesNo, this.pluginLang.ReadField("/APPLANG/WIFI/CONFIGURENETWORK")) == DialogResult.OK)
                            {
                                // Extended setup asks for every option, so the user can override
                                // the detected settings. setupNetworkProfile returns -1 when the
                                // user cancels and -2 on a library error; any other value leads to
                                // a connection attempt.
                                this.wf.EnumerateProfiles(adapter);
                                return_val = setupNetworkProfile(nwi, true);        // USE EXTENDED SETUP
                                if (return_val == -1)
                                {
                                    base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTIONCANCELED"));
                                }
                                else if (return_val == -2)
                                {
                                    writeToWifiLog("setupNetworkProfile( '" + nwi.SSID + "' ) in ConnectToNetwork()", "result: " + return_val.ToString());
                                    base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTIONFAILURE"));
                                }
                                else return_val = ConnectToNetwork(nwi);
                                // A refresh scan follows whether or not configuration succeeded,
                                // unless a scan or connect holds the busy flag.
                                startShowAvNetworks(ScanMode.SCAN_REFRESH);
                            }
                        }
                    }
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //*******************************************************************
        private void refreshNetworksBtn_Click()
        {
            try
            {
                // Claims the busy flag for this click, so a second click while a scan or connect
                // runs does nothing.
                if (!updateThreadRunning)
                {
                    updateThreadRunning = true;
                    stopRefreshTimer();

                    // --- enable adapter btn pressed ---
                    if (!_isWifiEnabled)
                    {
                        // The flag is released before enabling, so the search that
                        // enableNetworkAdapter starts is not refused. Without a usable saved GUID,
                        // only a message appears.
                        resetUpdateThreadMarker();
                        if (_adapterGuid != "" && _adapterGuid != "NONE") enableNetworkAdapter(true);
                        else base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/NOADAPTERFOUND"));
                        return;
                    }

                    // --- refresh btn pressed ---
                    // clear AP list if initialized
                    if (dtAPs.Rows.Count > 0) dtAPs.Rows.Clear();

                    // The flag is released just before startShowAvNetworks, which claims it again
                    // for the search it starts on its worker.
                    updateThreadRunning = false;
                    resetRefreshTimer();

                    startShowAvNetworks(ScanMode.SCAN_SEARCH, true);

                    // The list redraws with the cleared table while the search runs in the
                    // background.
                    listAPs.Update();
                    apBindingSource.Position = 0;
                    this.listAPs.Focus();
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }
        #endregion

        #region NetworkConnectivity
        // ****************************************************************************************************
        //
        //                                NETWORK CONNECTIVITY
        //
        // ****************************************************************************************************

        private int getCurrentIPInfo(out string ip, out string mask, out string gate)
        {
            // Fills three NUL buffers of 256 characters with the adapter's current IP address,
            // mask and gateway, and trims them on success. Returns the library code, or -1 when
            // the call threw.
            int rc = -1;
            ip = Space(256);
            mask = Space(256);
            gate = Space(256);
            try
            {
                rc = wf.GetAdapterCurrentIPInfo(adapter, ref ip, ref mask, ref gate, 256);
                if (rc > ERROR_OFFSET) writeToWifiLog("GetAdapterCurrentIPInfo() in getCurrentIPInfo()", WifiAux.HandleResult(rc));
                else
                {
                    TrimBuffer(ref ip);
                    TrimBuffer(ref mask);
                    TrimBuffer(ref gate);
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion

            return rc;
        }

        //*******************************************************************
        private int detectWirelessAdapter(out string name, out string guid)
        {
            // Reads adapter index 0 after enumerating wireless adapters. Returns 1 when a GUID was
            // read and 0 when it came back empty. A failing library call returns its code above
            // ERROR_OFFSET, and an exception returns -1.
            int returnval = -1;
            name = "";
            guid = "";
            try
            {
                string tbuf = Space(256);
                returnval = wf.EnumerateAdapters();
                if (returnval > ERROR_OFFSET)
                {
                    writeToWifiLog("EnumerateAdapters() in detectWirelessAdapter()", WifiAux.HandleResult(returnval));
                    return returnval;
                }
                // --- Detect the first available wifi adapter
                returnval = wf.GetAdapterGUID(0, ref tbuf, 256);
                if (returnval > ERROR_OFFSET)
                {
                    writeToWifiLog("GetAdapterGUID() in detectWirelessAdapter()", WifiAux.HandleResult(returnval));
                    return returnval;
                }
                else
                {
                    // The text is cut at the first NUL and trimmed. Example: "{X}" followed by
                    // NULs becomes "{X}".
                    if (tbuf != null && tbuf.Length > 0 && tbuf.IndexOf('\0') > -1) tbuf = tbuf.Substring(0, tbuf.IndexOf('\0')).Trim();
                    else tbuf = tbuf.Trim();
                    guid = tbuf;
                }

                tbuf = Space(256);
                returnval = wf.GetAdapterName(0, ref tbuf, 256);
                if (returnval > ERROR_OFFSET)
                {
                    writeToWifiLog("GetAdapterName() in detectWirelessAdapter()", WifiAux.HandleResult(returnval));
                    return returnval;
                }
                else
                {
                    if (tbuf != null && tbuf.Length > 0 && tbuf.IndexOf('\0') > -1) tbuf = tbuf.Substring(0, tbuf.IndexOf('\0')).Trim();
                    else tbuf = tbuf.Trim();
                    name = tbuf;
                }
                if (guid != null && guid.Length > 0) return 1;
                else return 0;
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return returnval;
        }

        //*******************************************************************
        private void enableNetworkAdapter(bool prompt)
        {
            // Enables the saved adapter, optionally after a yes/no prompt, then loads the wireless
            // adapter list and starts a search. With prompt false, every message and popup is
            // skipped.
            bool ok = false;
            try
            {
                if (prompt) ok = (base.CF_systemDisplayDialog(CF_Dialogs.YesNo, this.pluginLang.ReadField("/APPLANG/WIFI/PROMPTENABLEADAPTER")) == DialogResult.OK) ? true : false;

                if (!prompt || (prompt && ok != false))
                {
                    int returnedVal = -1;
                    int j = -1;
                    // This index comes from the list of all network adapters, not the wireless
                    // enumeration, so it can differ from the adapter field.
                    j = findNetAdapterID(_adapterGuid);
                    if (j > -1)
                    {
                        if (prompt) base.CF_systemCommand(CF_Actions.INFOPOPUP,this.pluginLang.ReadField("/APPLANG/WIFI/ENABLINGADAPTER"));

                        returnedVal = wf.EnableNetAdapter(j);
                        if (returnedVal > ERROR_OFFSET)
                        {
                            writeToWifiLog("EnableNetAdapter() in connect_Click()", WifiAux.HandleResult(returnedVal));
                            hideInfo();
                            if (prompt) base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/ERRORENABLINGADAPTER"));
                            return;
                        }
                        else if (returnedVal == 0)
                        {
                            if (prompt) hideInfo();
                            _isWifiEnabled = true;
                            _hdrMsg = "";

                            if (loadWirelessAdapters())
                            {
                                // --- run search ---
                                if (prompt) base.CF_systemCommand(CF_Actions.INFOPOPUP, this.pluginLang.ReadField("/APPLANG/WIFI/SEARCHING"));

                                startShowAvNetworks(ScanMode.SCAN_SEARCH);
                                if (prompt) hideInfo();
                                // Marks start-up as done so initWifi does not repeat it.
                                firstrun = false;
                            }
                            else
                            {
                                if (prompt) _hdrMsg = this.pluginLang.ReadField("/APPLANG/WIFI/NOADAPTERFOUND");
                            }
                        }
                        else if (prompt) hideInfo();

                    }
                    else if (prompt)
                    {
                        base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/ERRORENABLINGADAPTER"));
                    }
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //*******************************************************************
        //*******************************************************************
        private bool clearAdapterProfile(NetworkInfo ni)
        {
            // Asks first. On yes, it deletes the first profile whose name equals the SSID exactly
            // and returns true only when DeleteProfile returns 0. A profile count error or no
            // match returns false.
            try
            {
                if (base.CF_systemDisplayDialog(CF_Dialogs.YesNo, this.pluginLang.ReadField("/APPLANG/WIFI/CLEARPROFILE")) == DialogResult.OK)
                {
                    string tbuf;
                    int returnedVal = -1;
                    int index = -1;

                    returnedVal = wf.EnumerateProfiles(adapter);
                    if (returnedVal > ERROR_OFFSET)
                    {
                        writeToWifiLog("EnumerateProfiles() in DeleteAdapterProfile()" , "result: " + returnedVal.ToString());
                    }
                    else if (returnedVal > 0)
                    {
                        for (int i = 0; i < returnedVal; i++)
                        {
                            tbuf = Space(256);
                            wf.GetProfileName(adapter, i, ref tbuf, 256);
                            // Profile names are cut at the first NUL and trimmed before the
                            // case-sensitive comparison.
                            if (tbuf != null && tbuf.IndexOf('\0') > -1) tbuf = tbuf.Substring(0, tbuf.IndexOf('\0')).Trim();
                            else tbuf = tbuf.Trim();
                            if (tbuf == ni.SSID)
                            {
                                index = i;
                                //found match
                                break;
                            }
                        }
                        if (index > -1)
                        {
                            if (wf.DeleteProfile(adapter, index) == 0) return true;
                            else return false;
                        }
                    }

                    return false;
                }
                // Reached only when the user answers no, since the yes branch returns.
                updateListHeader();
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return false;
            }

        //*******************************************************************
        private int lookupDisconnectedItemIndex(string currentssid)
        {
            // Returns the position of the first row whose NetworkInfo SSID equals currentssid,
            // counting only rows that hold a NetworkInfo. Returns -1 when no row matches or the
            // loop failed.
            try
            {
               int cnt = 0;
                bool found = false;
                NetworkInfo nwi;

                try
                {
                    foreach (DataRow drow in dtAPs.Rows)
                    {
                        nwi = drow["WiFi"] as NetworkInfo;

                        if (nwi != null)
                        {
                            if (nwi.SSID == currentssid)
                            {
                                found = true;
                                //found match
                                break;
                            }
                            cnt++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeToWifiLog("lookupDisconnectedItemIndex()", ex.ToString());
                    cnt = -2;
                }

                if (found) return cnt;
                return -1;
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return -1;
            }

        //*******************************************************************
        private void connectDisconnectProcess( )
        {
            // Connects or disconnects the selected row on the calling thread, with blocking waits.
            // An existing connection is dropped first; if the selected network was that
            // connection, the method ends there. Otherwise the selected network is connected, its
            // row moves to the top and the flags are updated.
            try
            {
                int returnval = -1;
                int idx = -1;
                bool connected = false;
                String ssid = "";
                bool security = false;

                // Skipped entirely while a scan or another connect holds the flag.
                if (!updateThreadRunning)
                {
                    stopUpdateThreadMarker();

                    if (!_isWifiEnabled)
                    {
                        // Every exit path after the flag is claimed must call
                        // resetUpdateThreadMarker. Otherwise all later scans and connects are
                        // refused until restart. Here it comes first, so that the search the
                        // enabled adapter starts is not refused.
                        resetUpdateThreadMarker();
                        if (_adapterGuid != "" && _adapterGuid != "NONE")
                            enableNetworkAdapter(true);
                        else base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/NOADAPTERFOUND"));
                        updateListHeader();
                        return;
                    }

                    // --- get reference handles
                    if ( listAPs.SelectedItems.Count > 0)
                    {
                        DataRow drow = GetSelectedDataRow();
                        NetworkInfo nwi = GetSelectedNetworkInfo();

                        if (nwi == null)
                        {
                            resetUpdateThreadMarker();
                            return;
                        }

                        ssid = nwi.SSID;

                        // ************************************************************
                        // --- IF AP device is selected and CONNECTED, then DISCONNECT...
                        if (_isWifiConnected)
                        {
                            base.CF_systemCommand(CF_Actions.INFOPOPUP, this.pluginLang.ReadField("/APPLANG/WIFI/DISCONNECTING"));

                            returnval = wf.DisconnectFromNetwork(adapter);
                            if (returnval > ERROR_OFFSET)
                            {
                                writeToWifiLog("DisconnectFromNetwork()", WifiAux.HandleResult(returnval));
                                resetUpdateThreadMarker();
                                return;
                            }
                            // Records that a disconnect took place; it is used later to refresh
                            // the selected row's signal text.
                            connected = true;
                            returnval = wf.CheckAdapterBusyStatus(adapter, 7000);
                            if (returnval > ERROR_OFFSET)
                            {
                                writeToWifiLog("CheckAdapterBusyStatus() in connectDisconnectProcess()", WifiAux.HandleResult(returnval));
                                base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTIONFAILURE") + nwi.SSID);
                                _hdrMsg = "";

                                _isWifiConnected = false;
                                _currentSSIDName = "";
                                resetUpdateThreadMarker();
                                updateListHeader();

                                // Disconnected.
                                return;
                            }

                            // When the selected network is the one that was connected, the button
                            // acts as a plain disconnect: the row stays in place, the list redraws
                            // and the method ends.
                            if (nwi.SSID == _currentSSIDName)
                            {
                                _hdrMsg = "";

                                _isWifiConnected = false;
                                _currentSSIDName = "";
                                if (drow != null)
                                {
                                    drow["Signal"] = (nwi.SignalStrength / 20).ToString();
                                    if (nwi.IsSecure) security = true;
                                    else security = false;
                                }
                                
                                // redraw the ap list
                                listAPs.Update();
                                apBindingSource.Position = 0;
                                this.listAPs.Focus();
                                hideInfo();

                                resetUpdateThreadMarker();
                                updateListHeader();

                                // Disconnected.
                                return;
                            }

                            // The disconnect has succeeded: no network is connected until the new one is.
                            _isWifiConnected = false;
                            _currentSSIDName = "";
                        }

                        // ************************************************************
                        // --- OTHERWISE.... 
                        // If somebody selected a different network to connect to, then see first if there is one already connected.
                        // --- select AVAIL AP to connect ---
                        base.CF_systemCommand(CF_Actions.INFOPOPUP, this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTING"));
                        // ConnectToNetwork returns 0 on success, -1 when profile setup was
                        // cancelled and -2 on failure. Each failure branch hides the popup,
                        // releases the flag and updates the header.
                        returnval = ConnectToNetwork(nwi);
                        if (returnval > ERROR_OFFSET)
                        {
                            writeToWifiLog("ConnectToNetwork() in connectdisconnectProcess()", WifiAux.HandleResult(returnval));
                            hideInfo();
                            resetUpdateThreadMarker();
                            updateListHeader();
                            return;
                        }
                        else if (returnval == -1)
                        {
                            base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTIONCANCELED"));
                            hideInfo();
                            resetUpdateThreadMarker();
                            updateListHeader();
                            // Aborted profile setup, hence canceling connection.
                            return;
                        }
                        else if (returnval == -2)
                        {
                            writeToWifiLog("CONNECT TO " + nwi.SSID + " Failed");
                            base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTIONFAILURE") + nwi.SSID);
                            hideInfo();
                            resetUpdateThreadMarker();
                            updateListHeader();
                            // Connection Setup Failure.
                            return;
                        }
                        else if (returnval != 0)
                        {
                            base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/NOTCONNECTED")); 
                            hideInfo();
                            resetUpdateThreadMarker();
                            updateListHeader();
                            // Not Connected.
                            return;
                        }

                        // Waits until the adapter is no longer busy before checking the
                        // connection.
                        returnval = wf.CheckAdapterBusyStatus(adapter, 7000);
                        if (returnval > ERROR_OFFSET)
                        {
                            writeToWifiLog("CheckAdapterBusyStatus() in connectDisconnectProcess()", WifiAux.HandleResult(returnval));
                            base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTIONFAILURE") + nwi.SSID);
                            hideInfo();
                            resetUpdateThreadMarker();
                            updateListHeader();
                            // Did not connect within alotted time.
                            return;
                        }

                        // Polls the connected network name up to 200 times with 50 ms sleeps,
                        // about 10 seconds, then reads it once more to decide. The calling thread
                        // blocks meanwhile.
                        int i = 0;
                        while ( (getCurrentNetworkName() ).Length < 1 && i < 200)
                        {
                            i++;
                            System.Threading.Thread.Sleep(50);
                        }
                        if ( getCurrentNetworkName().Length < 1)
                        {
                            writeToWifiLog("getCurrentNetworkName() timeout in connectDisconnectProcess()" , "");
                            base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTIONFAILURE") + nwi.SSID);
                            hideInfo();
                            resetUpdateThreadMarker();
                            updateListHeader();
                            // Did not connect within alotted time.
                            return;
                        }


                        // --- get UPDATED ITEM HANDLES ---
                        if (connected)
                        {
                            DataRow drowprev = null;
                            if (dtAPs.Rows.Count > 0 )
                            {
                                drowprev = dtAPs.Rows[0];
                            }

                            nwi = GetSelectedNetworkInfo();

                            if (drowprev != null)
                            {
                                drow["Signal"] = (nwi.SignalStrength / 20).ToString();
                                if (nwi.IsSecure) security = true;
                                else security = false;
                            }
                        }


                        // ------------------
                        // ------------------
                        // --- CONNECTED TO AP ---
                        idx = -1;

                        // --- get UPDATED ITEM HANDLES ---
                        drow = GetSelectedDataRow();
                        nwi = GetSelectedNetworkInfo();

                        // Uses the same division by 20 as the scan; for example, 65 gives bar
                        // level 3.
                        idx = nwi.SignalStrength / 20;

                        // --- the new connected ap is inserted at the top of the datatable and the selected row removed
                        DataRow drownew = dtAPs.NewRow();

                        drownew["DisplayName"] = drow["DisplayName"];
                        drownew["WiFi"] = nwi;
                        drownew["Signal"] = idx.ToString();
                        drownew["Secure"] = security;
                        drownew["Connected"] = this.isConnectedToSSID(nwi.SSID);
                        drownew["AuthType"] = WifiAux.AuthTypeVal(nwi.AuthType);
                        drownew["AutoConnect"] = (this.isProfileAuto(nwi.SSID) == 1) ? true : false;
                        // The selected row is removed before the new one is inserted at the top,
                        // so the selected index still points at the row to remove. Inserting first
                        // would shift that index by one.
                        dtAPs.Rows.RemoveAt(listAPs.SelectedItems[0]);
                        dtAPs.Rows.InsertAt(drownew, 0);

                        // redraw the ap list
                        listAPs.Update();
                        apBindingSource.Position = 0;
                        this.listAPs.Focus();

                        // --- leave these vars for setup() configuration
                        _isWifiConnected = true;
                        _hdrMsg = "";
                        _currentSSIDName = ssid;

                        resetUpdateThreadMarker();
                        updateListHeader();
                        hideInfo();
                    }
                    else
                    {
                        resetUpdateThreadMarker();
                    }
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //***************************************************************************************************
        private void stopUpdateThreadMarker()
        {
            // Claims the busy flag and pauses the refresh timer; resetUpdateThreadMarker undoes
            // both.
            updateThreadRunning = true;
            stopRefreshTimer();
        }

        //***************************************************************************************************
        private void resetUpdateThreadMarker()
        {
            // Releases the busy flag and restarts the refresh timer, if a timer exists and an
            // interval is set.
            updateThreadRunning = false;
            resetRefreshTimer();
        }

        //*******************************************************************
        /// <summary>
        /// Configure our network profile.
        /// When 'ex'tended == true, the config forces user selection of all options.
        /// When 'ex'tended == false, the config will attempt to auto-detect riather than force user selection
        /// </summary>
        /// <param name="nwi"></param>
        /// <param name="ex"></param>
        /// <returns></returns>
        private int setupNetworkProfile(NetworkInfo nwi, bool ex)
        {
            // Builds a temporary profile, fills it option by option and applies it to the adapter,
            // replacing any profile for the same network. Returns -1 when the user cancels a
            // prompt, -2 when a library call fails, and otherwise the FreeTmpProfile result. An
            // exception returns whatever status was last held.
            int returnstatus = -1;

            try
            {
                string enc = "";
                string auth = "";
                CFListViewItem[] args = new CFListViewItem[0];
                TempProfile templateprofiletype = TempProfile.TEMPLATE_EMPTY;
                int tpf = 0;

                // Determine Template Type if not in Extended setup mode
                if (!ex) templateprofiletype = WifiAux.DetermineTempProfileType(nwi);

                // The handle returned here identifies the temporary profile in every later option
                // call.
                tpf = wf.CreateTmpProfile((int)templateprofiletype);
                if (tpf > ERROR_OFFSET)
                {
                    writeToWifiLog("CreateTmpProfile()", WifiAux.HandleResult(tpf));
                    return -2;
                }
                returnstatus = -1;

                // Profile Name
                returnstatus = wf.SetTmpProfileOption(tpf, ".Name", nwi.SSID);
                returnstatus = wf.SetTmpProfileOption(tpf, ".SSID", nwi.SSID);
                if (returnstatus > ERROR_OFFSET)
                {
                    writeToWifiLog("SetTmpProfileOption() .Name and .SSID", WifiAux.HandleResult(returnstatus));
                    return -2;
                }
                returnstatus = -1;

                // Network Type
                if (ex)
                {
                    // --- always aks network type
                    object objDet;
                    string dStr, dName;
                    // Each item pairs display text with the value passed to the library: ESS for
                    // an access point, IBSS for peer to peer. The selected value arrives in dStr.
                    args = new CFListViewItem[2];
                    args[0] = new CFListViewItem("Access Point", "ESS", false);
                    args[1] = new CFListViewItem("Peer to Peer", "IBSS", false);
                    if (base.CF_systemDisplayDialog(CF_Dialogs.List, this.pluginLang.ReadField("/APPLANG/WIFI/SETUP/SELECTNETWORKTYPES"), this.pluginLang.ReadField("/APPLANG/WIFI/NETWORKTYPES"), "", out dStr, out dName, out objDet, args, true, true, true, false, false, false, 1) == DialogResult.OK)
                    {
                        returnstatus = wf.SetTmpProfileOption(tpf, ".ConnectionType", dStr);
                    }
                    else return -1;

                    if (returnstatus > ERROR_OFFSET)
                    {
                        writeToWifiLog("SetTmpProfileOption(): .ConnectionType: EX", WifiAux.HandleResult(returnstatus));
                        return -2;
                    }
                    returnstatus = -1;
                }
                else
                {
                    // Other network types leave the status at -1, which is not above ERROR_OFFSET,
                    // so setup continues without a connection type.
                    switch (nwi.NetworkType)
                    {
                        case WifiAux.NetworkType.DOT11_BSS_TYPE_INFRASTRUCTURE:
                            returnstatus = wf.SetTmpProfileOption(tpf, ".ConnectionType", "ESS");
                            break;
                        case WifiAux.NetworkType.DOT11_BSS_TYPE_INDEPENDENT:
                            returnstatus = wf.SetTmpProfileOption(tpf, ".ConnectionType", "IBSS");
                            break;
                    }
                    if (returnstatus > ERROR_OFFSET)
                    {
                        writeToWifiLog("SetTmpProfileOption(): ConnectionType", WifiAux.HandleResult(returnstatus));
                        return -2;
                    }
                    returnstatus = -1;
                }

                // Connect Behavior
                hideInfo();
                // Yes stores "auto" and no stores "manual". isProfileAuto later reads this option
                // back and compares it with "AUTO" regardless of case.
                if (base.CF_systemDisplayDialog(CF_Dialogs.YesNo, this.pluginLang.ReadField("/APPLANG/WIFI/PROMPTAUTOCONNECT")) == DialogResult.OK)
                {
                    returnstatus = wf.SetTmpProfileOption(tpf, ".ConnectionMode", "auto");
                }
                else returnstatus = wf.SetTmpProfileOption(tpf, ".ConnectionMode", "manual");
                if (returnstatus > ERROR_OFFSET)
                {
                    writeToWifiLog("SetTmpProfileOption(): ConnectionMode", WifiAux.HandleResult(returnstatus));
                    return -2;
                }
                returnstatus = -1;

                // --- Get authentication type ---
                object objDet2;
                string dStr2, dName2;
                if (ex)
                {
                    // --- always aks auth type
                    args = new CFListViewItem[6];
                    args[0] = new CFListViewItem("Open", "open", -1, false);
                    args[1] = new CFListViewItem("Shared", "shared", -1, false);
                    args[2] = new CFListViewItem("WPA - Enterprise", "WPA", -1, false);
                    args[3] = new CFListViewItem("WPA2 - Enterprise", "WPA2", -1, false);
                    args[4] = new CFListViewItem("WPA - Personal", "WPAPSK", -1, false);
                    args[5] = new CFListViewItem("WPA2 - Personal", "WPA2PSK", -1, false);
                    if (base.CF_systemDisplayDialog(CF_Dialogs.List, this.pluginLang.ReadField("/APPLANG/WIFI/NETWORKAUTHENTICATION"), this.pluginLang.ReadField("/APPLANG/WIFI/AUTHENTICATIONMETHODS"), "", out dStr2, out dName2, out objDet2, args, true, true, true, false, false, false, 1) == DialogResult.OK)
                    {
                        auth = dStr2;
                        if (auth == "open" || auth == "shared")
                        {
                            args = new CFListViewItem[2];
                            args[0] = new CFListViewItem("None", "none", -1, false);
                            args[1] = new CFListViewItem("WEP", "WEP", -1, false);
                        }
                        else
                        {
                            args = new CFListViewItem[2];
                            args[0] = new CFListViewItem("TKIP", "TKIP", -1, false);
                            args[1] = new CFListViewItem("AES - CCMP", "AES", -1, false);
                        }

                        returnstatus = wf.SetTmpProfileOption(tpf, ".Authentication", auth);
                        if (returnstatus > ERROR_OFFSET)
                        {
                            writeToWifiLog("SetTmpProfileOption(): Authentication: EX", WifiAux.HandleResult(returnstatus));
                            return -2;
                        }
                        returnstatus = -1;
                    }
                    else return -1;

                }
                else
                {
                    // --- do NOT ask auth type
                    switch (nwi.AuthType)
                    {
                        case WifiAux.AuthType.NDIS802_11AUTHMODEOPEN:
                            returnstatus = wf.SetTmpProfileOption(tpf, ".Authentication", "open");
                            break;
                        case WifiAux.AuthType.NDIS802_11AUTHMODESHARED:
                            returnstatus = wf.SetTmpProfileOption(tpf, ".Authentication", "shared");
                            break;
                        case WifiAux.AuthType.NDIS802_11AUTHMODEWPA:
                            returnstatus = wf.SetTmpProfileOption(tpf, ".Authentication", "WPA");
                            break;
                        case WifiAux.AuthType.NDIS802_11AUTHMODEWPAPSK:
                            returnstatus = wf.SetTmpProfileOption(tpf, ".Authentication", "WPAPSK");
                            break;
                        case WifiAux.AuthType.NDIS802_11AUTHMODEWPA2:
                            returnstatus = wf.SetTmpProfileOption(tpf, ".Authentication", "WPA2");
                            break;
                        case WifiAux.AuthType.NDIS802_11AUTHMODEWPA2PSK:
                            returnstatus = wf.SetTmpProfileOption(tpf, ".Authentication", "WPA2PSK");
                            break;
                        default:
                            returnstatus = wf.SetTmpProfileOption(tpf, ".Authentication", "open");
                            break;
                    }
                    if (returnstatus > ERROR_OFFSET)
                    {
                        writeToWifiLog("SetTmpProfileOption(): Authentication", WifiAux.HandleResult(returnstatus));
                        return -2;
                    }
                    returnstatus = -1;
                }

                // Encryption Type
                // --- Get encryption type ---
                object objDet1;
                string dName1;
                if (ex)
                {
                    // --- always aks encryption type
                    if (base.CF_systemDisplayDialog(CF_Dialogs.List, this.pluginLang.ReadField("/APPLANG/WIFI/DATAENCRYPTION"), this.pluginLang.ReadField("/APPLANG/WIFI/ENCRYPTIONMETHODS"), "", out enc, out dName1, out objDet1, args, true, true, true, false, false, false, 1) == DialogResult.OK)
                    {
                        returnstatus = wf.SetTmpProfileOption(tpf, ".Encryption", enc);
                        // The same threshold as ERROR_OFFSET, written out as a literal.
                        if (returnstatus > 0x70000000)
                        {
                            writeToWifiLog("SetTmpProfileOption(): Encryption EX", WifiAux.HandleResult(returnstatus));
                            return -2;
                        }
                        returnstatus = -1;

                        // WEP takes a network key and AES or TKIP a pass phrase; "none" stores no
                        // key type. Only the last call's status is checked below.
                        if (enc == "WEP")
                        {
                            returnstatus = wf.SetTmpProfileOption(tpf, ".keyType", "networkKey");
                            returnstatus = wf.SetTmpProfileOption(tpf, ".IsKeyProtected", "false");

                        }
                        else if (enc == "AES" || enc == "TKIP")
                        {
                            returnstatus = wf.SetTmpProfileOption(tpf, ".keyType", "passPhrase");
                            returnstatus = wf.SetTmpProfileOption(tpf, ".IsKeyProtected", "false");

                        }
                        else
                        {
                            returnstatus = wf.SetTmpProfileOption(tpf, ".Encryption", "none");
                        }
                        if (returnstatus > ERROR_OFFSET)
                        {
                            writeToWifiLog("SetTmpProfileOption(): keyType, IsKeyProtected: EX", WifiAux.HandleResult(returnstatus));
                            return -2;
                        }
                        returnstatus = -1;
                    }
                    else return -1;
                }
                else
                {
                    // WEP, WEP40 and WEP104 are all stored as WEP, CCMP as AES and TKIP as TKIP;
                    // any other cipher is stored as none.
                    if (nwi.CipherMode == CipherMode.DOT11_CIPHER_ALGO_WEP ||
                                nwi.CipherMode == CipherMode.DOT11_CIPHER_ALGO_WEP104 ||
                                nwi.CipherMode == CipherMode.DOT11_CIPHER_ALGO_WEP40)
                    {
                        returnstatus = wf.SetTmpProfileOption(tpf, ".Encryption", "WEP");
                        returnstatus = wf.SetTmpProfileOption(tpf, ".keyType", "networkKey");
                        returnstatus = wf.SetTmpProfileOption(tpf, ".IsKeyProtected", "false");
                    }
                    else if (nwi.CipherMode == CipherMode.DOT11_CIPHER_ALGO_CCMP_AES)
                    {
                        returnstatus = wf.SetTmpProfileOption(tpf, ".Encryption", "AES");
                        returnstatus = wf.SetTmpProfileOption(tpf, ".keyType", "passPhrase");
                        returnstatus = wf.SetTmpProfileOption(tpf, ".IsKeyProtected", "false");
                    }
                    else if (nwi.CipherMode == CipherMode.DOT11_CIPHER_ALGO_TKIP)
                    {
                        returnstatus = wf.SetTmpProfileOption(tpf, ".Encryption", "TKIP");
                        returnstatus = wf.SetTmpProfileOption(tpf, ".keyType", "passPhrase");
                        returnstatus = wf.SetTmpProfileOption(tpf, ".IsKeyProtected", "false");
                    }
                    else returnstatus = wf.SetTmpProfileOption(tpf, ".Encryption", "none");
                }



                // --- Enc key index
                object objDet2b;
                string dStr2b, dName2b;
                // Only extended setup with WEP asks for a key index, and only when the user
                // chooses to set one. Indices 1 to 4 are shown, and 0 to 3 are stored.
                if (ex && enc == "WEP")
                {
                    if (base.CF_systemDisplayDialog(CF_Dialogs.YesNo, this.pluginLang.ReadField("/APPLANG/WIFI/PROMPTKEYINDEX")) == DialogResult.OK)
                    {
                        args = new CFListViewItem[4];
                        args[0] = new CFListViewItem("Index 1", "0", false);
                        args[1] = new CFListViewItem("Index 2", "1", false);
                        args[2] = new CFListViewItem("Index 3", "2", false);
                        args[3] = new CFListViewItem("Index 4", "3", false);
                        if (base.CF_systemDisplayDialog(CF_Dialogs.List, this.pluginLang.ReadField("/APPLANG/WIFI/NETWORKKEYINDEX"), this.pluginLang.ReadField("/APPLANG/WIFI/KEYINDEXVALUES"), "", out dStr2b, out dName2b, out objDet2b, args, true, true, true, false, false, false, 1) == DialogResult.OK)
                        {
                            returnstatus = wf.SetTmpProfileOption(tpf, ".KeyIndex", dStr2b);
                        }
                        else return -1;
                        if (returnstatus > ERROR_OFFSET)
                        {
                            writeToWifiLog("SetTmpProfileOption(): .KeyIndex: EX", WifiAux.HandleResult(returnstatus));
                            return -2;
                        }
                        returnstatus = -1;
                    }
                }

                // --- Get Network Key ---
                string dStr3, dName3;
                // Whether a key is asked for depends on the cipher the scan reported, not on the
                // encryption picked in extended setup. Cancelling the key prompt returns -1.
                if (nwi.CipherMode != CipherMode.DOT11_CIPHER_ALGO_NONE)
                {
                    if (base.CF_systemDisplayDialog(CF_Dialogs.TextBox, this.pluginLang.ReadField("/APPLANG/WIFI/ENTERNETWORKKEY"), out dStr3, out dName3) == DialogResult.OK)
                    {
                        returnstatus = wf.SetTmpProfileOption(tpf, ".KeyMaterial", dStr3);
                    }
                    else return -1;
                    if (returnstatus > ERROR_OFFSET)
                    {
                        writeToWifiLog("SetTmpProfileOption(): KeyMaterial EX", WifiAux.HandleResult(returnstatus));
                        return -2;
                    }

                    returnstatus = -1;
                }

                // --- Set profile/adapter in system                      
                int idx = wf.GetProfileNetworkIndex(adapter, nwi.SSID);
                if (idx != 0x70000028 && idx != 0x0)
                {
                    returnstatus = wf.DeleteProfile(adapter, idx);

                    if (returnstatus != 0)
                    {
                        writeToWifiLog("DeleteProfile() in setupNetworkProfile() ", "result: " + WifiAux.HandleResult(returnstatus));
                        return -2;
                    }
                }
                // Applies the filled temporary profile to the selected adapter; a failure returns
                // -2.
                returnstatus = wf.SetTmpProfileToAdapter(tpf, adapter);
                if (returnstatus > ERROR_OFFSET)
                {
                    writeToWifiLog("SetTmpProfileToAdapter()", WifiAux.HandleResult(returnstatus));
                    return -2;
                }
                returnstatus = -1;

                // --- free temp profile object
                returnstatus = wf.FreeTmpProfile(tpf);
                if (returnstatus > ERROR_OFFSET)
                {
                    writeToWifiLog("FreeTmpProfile()", WifiAux.HandleResult(returnstatus));
                    return -2;
                }
            }
            #region catches
            catch (Exception exc)
            {
               valleza.Plugins.CFTools.writeError(exc.Message, exc.StackTrace);
            }
            #endregion
            return returnstatus;
        }

        //***************************************************************************************************
        public int ConnectToNetwork(NetworkInfo nwi)
        {
            // First tries to connect with whatever profile the system holds for the SSID. If that
            // fails and no profile exists, setupNetworkProfile builds one in non-extended mode,
            // which can prompt for auto-connect and a key, and the connect is tried once more.
            // Returns 0, -1 for a cancelled setup or -2 for failure.
            try
            {
                base.CF_systemCommand(CF_Actions.INFOPOPUP, this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTING"));

                int rr = wf.ConnectToNetwork(adapter, nwi.SSID);
                if (rr != 0)
                {
                    //
                    // Create a profile and setup for an unregistered network
                    // 1. Create the temp profile with all the available params
                    // 2. Set the profile from the temp profile to the required adapter
                    //
                    
                    // --- see if a profile was already setup for this network 
                    wf.EnumerateProfiles(adapter);
                    int idx = wf.GetProfileNetworkIndex(adapter, nwi.SSID);
                    // Both values are handled as no profile for this network. With an existing
                    // profile, the retry below runs without setup.
                    if (idx == 0x70000028 || idx == 0x00000000)
                    {
                        // Network profile not found, setup and configure new network profile
                        // prompt for security key, etc..
                        // --- no extended config with auth, encryption, and key prompts
                        rr = 0;

                        rr = setupNetworkProfile(nwi, false);
                        if (rr == -1)
                        {
                            // profile setup cancelled
                            return rr;
                        }
                        else if (rr == -2)
                        {
                            writeToWifiLog("setupNetworkProfile( '" + nwi.SSID + "' ) in ConnectToNetwork()" , "result: " + rr.ToString());
                            return -2;      // -1 = user cancelled, -2 = error
                        }
                    }

                    // *** re-lookup idx - it may have changed ***
                    wf.EnumerateProfiles(adapter);
                    rr = wf.ConnectToNetwork(adapter, nwi.SSID);
                    hideInfo();
                    if (rr == 0)
                    {
                        return 0;
                    }
                    else if (rr > ERROR_OFFSET)
                    {
                        // Library errors and any other non-zero result both map to -2.
                        writeToWifiLog("wf.ConnectToNetwork() in ConnectToNetwork() " + WifiAux.HandleResult(rr));
                        return -2;
                    }
                    else 
                    {
                        writeToWifiLog("setupNetworkProfile() in ConnectToNetwork() ", " result: " + rr.ToString());
                        return -2; 
                    }
                }
                // Reached after a first-try success; a failed first try returns from inside the
                // block.
                hideInfo();
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
                return -2;
            }
            #endregion

            // This is reached on first-try success.
            return 0;
        }

        //*******************************************************************
        private void showCFMsg(object obj)
        {
            // Shows the object's text in a plain OK dialog.
            base.CF_systemDisplayDialog(CF_Dialogs.OK, obj.ToString());
        }

        //*******************************************************************
        private bool loadWirelessAdapters()
        {

            // Returns true only when wireless adapters enumerate and one has the saved GUID;
            // adapter then holds its index. Finding any wireless adapter sets the enabled flag,
            // even when the saved one is not among them.
            bool returnbool = false;
            try
            {
                int returnedVal = wf.EnumerateAdapters();
                if (returnedVal > ERROR_OFFSET)
                {
                    writeToWifiLog("EnumerateAdapters() in loadWirelessAdapters()", WifiAux.HandleResult(returnedVal));
                    return false;
                }
                if (returnedVal > 0)
                {
                    // Wireless adapter found...try connecting to last saved adapter or connect to last detected wireless network.
                    _isWifiEnabled = true;
                    _hdrMsg = "";

                    if (_adapterGuid.Length > 0 && _adapterGuid != "NONE")            // did this client select "none" for runtime network support?
                    {
                        // Locate this adapter from the WiFiManLib library
                        try
                        {
                            // determine if this adapterID exists
                            findWirelessAdapterId(_adapterGuid, out adapter);
                        }
                        catch (Exception ex)
                        {
                            writeToWifiLog("Unhandled findWirelessAdapterId() in loadWirelessAdapters()", ex.ToString());
                        }
                        if (adapter > -1)
                        {
                            // user's selected adapter exists
                            returnbool = true;
                        }
                        else
                        {
                            returnbool = false;
                        }
                    }
                    else
                    {
                        returnbool = false;
                        // nothing to do, user selected none
                    }
                }
                else
                {
                    //No wireless adapters found
                    returnbool = false;
                }

            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return returnbool;
        }

        #endregion

        #region stuff that uses Invove/BeginInvoke
        //***************************************************************************************************
        /// <summary>
        /// Refresh our advanced list of available access points.
        /// </summary>
        private void refreshList()
        {
            // Redraws can be requested from a scan thread. BeginInvoke queues the call on the UI
            // thread and returns without waiting.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new refreshListDelegate(refreshList));
                return;
            }
            try
            {
                listAPs.Refresh();
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //*******************************************************************
        private void stopRefreshTimer()
        {
            // Also called from worker threads, so the timer is touched only on the UI thread.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new stopRefreshTimerDelegate(stopRefreshTimer));
                return;
            }

            // A null timer means no positive interval was configured, so nothing is paused.
            if (_refreshInterval > -1 && refreshTimer != null)
            {
                refreshTimer.Enabled = false;
            }
        }

        //*******************************************************************
        private void resetRefreshTimer()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new resetRefreshTimerDelegate(resetRefreshTimer));
                return;
            }
            if (_refreshInterval > -1 && refreshTimer != null)
            {
                refreshTimer.Enabled = true;
            }
        }


        //*******************************************************************
        private void hideInfo()
        {
            // Closes the host's info popup, marshalled to the UI thread when needed.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new hideInfoDelegate(hideInfo));
                return;
            }
            base.CF_systemCommand(CF_Actions.INFOHIDE);
        }

        //*******************************************************************
        /// <summary>
        /// Updates the list header, the list count and the connect button.
        /// </summary>
        private void updateListHeader()
        {
            // Called from both threads. Without an adapter, only the no-adapter text and "-/-"
            // appear. Otherwise it updates the count (zero-based Position, so the third of seven
            // rows shows "3/7"), the header for busy, connected or idle state, and the
            // Connect/Disconnect button. A non-empty _hdrMsg is written last and wins.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new updateListHeaderDelegate(updateListHeader));
                return;
            }

            try
            {
                String ssid = "";
                // Sanity check - Set header/button text to "initializing" - unitialized
                if (adapter == -1 || _adapterGuid.ToUpper() == "NONE")
                {
                    base.CF_updateText("LISTHEADER", this.pluginLang.ReadField("/APPLANG/WIFI/NOADAPTERFOUND"));
                    base.CF_updateText("LISTCOUNT", "-/-");
                }
                else
                {
                    //Update Networks List Count
                    if ( dtAPs.Rows.Count > 0) 
                        base.CF_updateText("LISTCOUNT", (apBindingSource.Position + 1).ToString() + "/" + dtAPs.Rows.Count);
                    else 
                        base.CF_updateText("LISTCOUNT", "-/-");

                    // While the adapter is disabled, the header is left as it was unless _hdrMsg
                    // is set.
                    if (_isWifiEnabled == true)
                    {
                        if (updateThreadRunning)
                        {
                            base.CF_updateText("LISTHEADER", valleza.Plugins.LanguageReader.GetText("/APPLANG/GENERIC/LOADING") );
                            base.CF_updateText("LISTCOUNT", "-/-");
                        }
                        else if (this.IsWifiConnected == true)
                        {
                            base.CF_updateText("LISTHEADER", this.pluginLang.ReadField("/APPLANG/WIFI/CONNECTEDSUCCESS") + ":  " + this.CurrentWifiNetworkName);
                        }
                        else
                        {
                            base.CF_updateText("LISTHEADER", this.pluginLang.ReadField("/APPLANG/WIFI/SELECTNETWORK"));
                        }
                    }

                    // --- set connect btn ----
                    if (dtAPs.Rows.Count > 0 )
                    {
                        // The button changes only when its text differs, so icons are not reloaded
                        // on every update. It shows Disconnect when the selected row is the
                        // recorded connection, and Connect otherwise.
                        string conb = base.CF_getButtonText("CONNECT");
                        NetworkInfo nwi = GetSelectedNetworkInfo();
                        if (nwi != null)
                        {
                            ssid = nwi.SSID;
                        }
                        // --- do not check for "none" - no supplicant means we are in 'none' and this function exits by that point
                        if (_isWifiConnected && _currentSSIDName == ssid)
                        {
                            if (conb != this.pluginLang.ReadField("/APPLANG/WIFI/DISCONNECT"))
                            {
                                base.CF_updateButtonText("CONNECT", this.pluginLang.ReadField("/APPLANG/WIFI/DISCONNECT"));

                                base.CF_loadButtonIcons("CONNECT", "DisconnectedOff", "DisconnectedDown");
                            }
                        }
                        else if (conb != this.pluginLang.ReadField("/APPLANG/WIFI/CONNECT"))
                        {
                            base.CF_updateButtonText("CONNECT", this.pluginLang.ReadField("/APPLANG/WIFI/CONNECT"));

                            base.CF_loadButtonIcons("CONNECT", "ConnectedOff", "ConnectedDown");
                        }
                    }
                    else this.Invalidate();

                    if (_hdrMsg != null && _hdrMsg.Length > 0) base.CF_updateText("LISTHEADER", _hdrMsg);
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion

        }
        #endregion 

        //*******************************************************************
        private bool isConnectedToSSID(string ssid)
        {
            // Compares the trimmed names case-sensitively with the adapter's current network,
            // asking the library on each call. A null or empty name never counts as connected.
            try
            {
                if (ssid != null && ssid.Length > 0)
                {
                    string csid = getCurrentNetworkName();
                    if (csid != null && csid.Length > 0 && csid.Trim() == ssid.Trim()) return true;
                    else return false;
                }
                else return false;
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return false;
        }

        //*******************************************************************
        private string getCurrentNetworkName( )
        {
            // rc is taken as the name length: a result of 4 with "Home" in the buffer gives
            // "Home". Errors, a zero length and exceptions give "".
            string rt = "";
            try
            {
                int rc;

                string ssid = Space(256);
                rc = wf.GetCurrentNetworkName(adapter, ref ssid, 256);
                if (rc > ERROR_OFFSET)
                {
                    writeToWifiLog("GetCurrentNetworkName()", WifiAux.HandleResult(rc));
                    rt = "";
                }
                else
                {
                    TrimBuffer(ref ssid);
                    if (rc > 0) rt = ssid.Substring(0, rc).Trim();
                    else rt = "";
                }
            }
            catch (Exception ex)
            {
                writeToWifiLog("getCurrentNetworkName()", ex.ToString());
                rt = "";
            }

            return rt;
        }

        //*******************************************************************
        private int isProfileAuto(string ssid)
        {
            // Finds the profile named exactly like the SSID and reads its connectionMode through a
            // temporary copy of the profile, which is freed before returning. Returns 1 for "auto"
            // in any case, 0 for another mode, and -1 when no profile matches or an exception
            // occurs.
            try
            {
                string pname;
                int output;
                int pret = wf.EnumerateProfiles(adapter);
                for (int i = 0; i < pret; i++)
                {
                    pname = Space(256);
                    output = wf.GetProfileName(adapter, i, ref pname, 256);
                    if (output > ERROR_OFFSET) writeToWifiLog("Error getting GetProfileName() for " + ssid + " in isProfileAuto()");
                    else if (output > 0) TrimBuffer(ref pname);
                    if ( pname == ssid)
                    {
                        int templ = wf.GetTmpProfileFromAdapter(adapter, i);
                        string output1 = Space(256);
                        int rtemplate = wf.GetTmpProfileOption(templ, "connectionMode", ref output1, 256);
                        if (rtemplate > ERROR_OFFSET) writeToWifiLog("Error getting GetTmpProfileOption(connectionMode) in isProfileAuto()", WifiAux.HandleResult(rtemplate));
                        else TrimBuffer(ref output1);
                        rtemplate = -1;
                        wf.FreeTmpProfile(templ);
                        templ = -1;
                        if (output1.ToUpper() == "AUTO") return 1;
                        else return 0;
                    }
                }
                return -1;
            }
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            return -1;
        }

        //*******************************************************************
        private NetworkInfo findNetworkInfoItem(string ssid)
        {
            // Expects an upper-case SSID, as CF_pluginCommand supplies, and compares it with each
            // row's SSID upper-cased. A miss returns a new empty NetworkInfo rather than null.
            try
            {
                foreach (DataRow drow in dtAPs.Rows)
                {
                    NetworkInfo nwi = drow["WiFi"] as NetworkInfo;

                    if (nwi != null)
                    {
                        if (ssid == nwi.SSID.ToUpper())
                        {
                            return nwi;
                        }
                    }
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return new NetworkInfo();
        }

        //*******************************************************************
        private int findNetAdapterID(string guid)
        {
            // Searches every network adapter the library enumerates for the given GUID and returns
            // its index for EnableNetAdapter. Returns -1 on an enumeration error, no match or an
            // exception.
            int returnedVal = -1;
            string tbuf = Space(256);
            try
            {
                returnedVal = wf.EnumerateAllNetAdapters();
                if (returnedVal > ERROR_OFFSET)
                {
                    writeToWifiLog("EnumerateAllNetAdapters() in FindNetAdapterId()", WifiAux.HandleResult(returnedVal));
                    returnedVal = -1;
                    return returnedVal;
                }
                int adapterCount = returnedVal;
                int i;
                for (i = 0; i < adapterCount; i++)
                {
                    tbuf = Space(256);
                    returnedVal = wf.GetNetAdapterGUID(i, ref tbuf, 256);
                    if (tbuf.Length > 0 && tbuf.IndexOf('\0') > -1) tbuf = tbuf.Substring(0, tbuf.IndexOf('\0')).Trim();
                    else tbuf = tbuf.Trim();
                    // GUIDs are compared exactly, case included, after cutting at the first NUL.
                    if (tbuf == guid) return i;
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return -1;
        }

        //*******************************************************************
        private bool findWirelessAdapterId(string currAdGuid, out int adapterid)
        {
            // Walks the wireless adapters, reading each name and GUID, and reports the first index
            // whose GUID equals currAdGuid. "NONE" becomes "", so it never matches. A library
            // error on any adapter returns false.
            adapterid = -1;
            bool found = false;

            if (currAdGuid == "NONE") currAdGuid = "";

            try
            {
                int returnedVal;
                int adapternum = wf.EnumerateAdapters();
                int i;
                WifiAux.WirelessAdapter wa = new WifiAux.WirelessAdapter();

                if (adapternum > ERROR_OFFSET)
                {
                    writeToWifiLog("EnumerateAdapters()", WifiAux.HandleResult(adapternum));
                    return false;
                }

                string tbuf = Space(256);
                for (i = 0; i < adapternum; i++)
                {
                    returnedVal = wf.GetAdapterName(i, ref tbuf, 256);
                    if (returnedVal > ERROR_OFFSET)
                    {
                        writeToWifiLog("GetAdapterName()", WifiAux.HandleResult(returnedVal));
                        return false;
                    }
                    if (tbuf != null && tbuf.Length > 0)
                    {
                        TrimBuffer(ref tbuf);
                        wa.ID = i;
                        wa.Name = tbuf;
                    }
                    else
                    {
                        wa.ID = -1;
                        wa.Name = this.pluginLang.ReadField("/APPLANG/WIFI/NONAME");
                    }

                    tbuf = Space(256);
                    returnedVal = wf.GetAdapterGUID(i, ref tbuf, 256);
                    if (returnedVal > ERROR_OFFSET)
                    {
                        writeToWifiLog("GetAdapterGUID()", WifiAux.HandleResult(returnedVal));
                        return false;
                    }
                    if (tbuf != null && tbuf.Length > 0)
                    {
                        // --- trim buffer
                        if (tbuf.Length > 0 && tbuf.IndexOf('\0') > -1) tbuf = tbuf.Substring(0, tbuf.IndexOf('\0')).Trim();
                        else tbuf = tbuf.Trim();

                        wa.Guid = tbuf;
                    }
                    // The found check keeps the first match when several adapters report the same
                    // GUID.
                    if (!found && currAdGuid.Length > 0 && currAdGuid == wa.Guid)
                    {
                        // YAY Found it
                        found = true;
                        adapterid = i;
                    }
                }

                return found;
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion

            return false;
        }

        //*******************************************************************
        /// <summary>
        /// Retrieve refresh interval in seconds or minutes and convert to milliseconds for
        /// use by the refresh timer
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private int convertRefreshInterval(string val)
        {
            // Examples: "30s" gives 30000, "2m" gives 120000 and "60m" gives 3600000. "None"
            // contains neither s nor m and gives -1, as do empty text and values that fail to
            // parse. The s test comes first, so "1ms" becomes "1m" and fails to parse.
            try
            {
                if (val != null && val.Length > 0)
                {
                    val = val.Trim();

                    if (val == "NONE") return -1;
                    else if (val.IndexOf("s") > -1)
                    {
                        return Convert.ToInt32(val.Replace("s", "")) * 1000;
                    }
                    else if (val.IndexOf("m") > -1)
                    {
                        return Convert.ToInt32(val.Replace("m", "")) * 60 * 1000;
                    }
                    else return -1;
                }
                else return -1;
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return -1;
        }

        //*******************************************************************
        public static bool IsVista()
        {
            try
            {
                OperatingSystem os = Environment.OSVersion;
                Version vs = os.Version;

                // Any Windows version with major number 6 returns true, whatever the minor number.
                if (vs.Major == 6) return true;           // Vista is 6.0
                else return false;
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return false;
        }

        //*******************************************************************
        public void TrimBuffer(ref string buf)
        {
            // Whitespace is trimmed first, then NUL characters from both ends. Example: "Home"
            // followed by NULs becomes "Home". Spaces between the text and trailing NULs remain.
            char[] fchar = { '\0' };
            buf = buf.Trim();
            buf = buf.Trim(fchar);
        }

        //*******************************************************************
        public string Space(int len)
        {
            // Builds a buffer of len NUL characters for the library to fill. Every call here uses
            // 256, the same as the length argument passed with it.
            return new string('\0', len);
        }

        //*******************************************************************
        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            // Starts a periodic silent search, only while the plugin is visible. It is skipped
            // when another scan or connect holds the flag.
            if (this.Visible == true)
            {
                startShowAvNetworks(ScanMode.SCAN_SEARCH, false);
            }
        }

        //*******************************************************************
        private void downTimer_Tick(object sender, EventArgs e)
        {
            // A second tick while the config button is still down is a long press. The timer
            // stops, the selected network's profile is cleared after a yes/no prompt, and a search
            // with popup follows.
            try
            {
                downCount++;
                if (downCount == 2) //1000ms means 1 sec press
                {
                    downTimer.Enabled = false;

                    // A long press does nothing while the adapter is disabled.
                    if (!_isWifiEnabled) return;

                    if (listAPs.SelectedItems.Count > 0)
                    {
                        NetworkInfo nwi = GetSelectedNetworkInfo();
                        if (nwi == null) return;

                        if (clearAdapterProfile(nwi))
                        {
                            base.CF_systemDisplayDialog(CF_Dialogs.OK, this.pluginLang.ReadField("/APPLANG/WIFI/PROFILECLEARED"));
                        }

                        // After clearing, the list position returns to the first row before the
                        // rescan.
                        if (dtAPs.Rows.Count > 0) apBindingSource.Position = 0;
                    }


                    startShowAvNetworks(ScanMode.SCAN_SEARCH, true);


                    buttonSelected = false;
                    if (buttonIndexes != null)
                    {
                        for (int i = 0; i < buttonIndexes.Length; i++)
                        {
                            if (currButton.TabIndex == buttonIndexes[i].tabindex)
                            {
                                buttonLocation = i + 1;
                                break;
                            }
                        }
                    }
                    this.currButton.fireClick(new MouseEventArgs(MouseButtons.Left, 1, this.currButton.Bounds.X, this.currButton.Bounds.Y, 0));
                    Invalidate(currButton.Bounds, false);
                    
                }
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //***************************************************************************************************
        private void pagingTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Repeats the direction stored by the last page button.
                if (pagingDirection == CFListView.PagingDirection.Down1Row) listAPs.PageDown();
                else listAPs.PageUp();
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //***************************************************************************************************
        private void writeToWifiLog(string entry)
        {
            // Makes sure the plugin's log folder exists. The entry is written through the library
            // only when a library object exists and verbose logging is on. Without a library
            // object, an error goes to the host log instead.
            try
            {
                int returnval = -1;
                DirectoryInfo pluginloc = new DirectoryInfo(CFTools.AppDataPath + "\\Plugins\\");
                // Both checks create the Wifi subfolder, which also creates Plugins when it is
                // missing.
                if (!pluginloc.Exists)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(CFTools.AppDataPath + "\\Plugins\\Wifi");
                    }
                    catch (Exception ex)
                    {
                        CFTools.writeError("CFWifi: Could not create subdirectory in \\ApplicationData for \\plugins", "Error: " + ex.ToString());
                        return;
                    }
                }

                pluginloc = null;
                pluginloc = new DirectoryInfo(CFTools.AppDataPath + "\\Plugins\\Wifi\\");
                if (!pluginloc.Exists)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(CFTools.AppDataPath +  "\\Plugins\\Wifi");
                    }
                    catch (Exception ex)
                    {
                        CFTools.writeError("CFWifi: Could not create subdirectory in \\ApplicationData for plugins\\wifi", "Error: " + ex.ToString());
                        return;
                    }
                }


                if (wf != null)
                {
                    if (verboseLog)         // verboseLog is loaded in initWifi()
                    {
                        try
                        {

                            returnval = wf.WriteLog("CFWifi: " + entry);
                            if (returnval > ERROR_OFFSET)
                            {
                                CFTools.writeError("CFWifi: Unable to write to wifiLog.txt in writeToWifiLog()", WifiAux.HandleResult(returnval));
                                return;
                            }
                        }
                        #region catches
                        catch (Exception ex)
                        {
                            valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
                        }
                        #endregion
                    }
                }
                else CFTools.writeError("CFWifi: Cannot write to wifi log, Wifi object is null.");
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //*******************************************************************
        private void writeToWifiLog(string entry, string errmsg)
        {
            // Handles folders like the one-argument form. In addition, whenever the library object
            // exists, the entry and error text are written to the host's error log, with or
            // without verbose logging.
            try
            {
                int returnval = -1;
                DirectoryInfo pluginloc = new DirectoryInfo(CFTools.AppDataPath + "\\Plugins\\");
                if (!pluginloc.Exists)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(CFTools.AppDataPath + "\\Plugins\\Wifi");
                    }
                    catch (Exception ex)
                    {
                        CFTools.writeError("CFWifi: Could not create subdirectory in \\ApplicationData for \\plugins", "Error: " + ex.ToString());
                        return;
                    }
                }

                pluginloc = null;
                pluginloc = new DirectoryInfo(CFTools.AppDataPath + "\\Plugins\\Wifi\\");
                if (!pluginloc.Exists)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(CFTools.AppDataPath + "\\Plugins\\Wifi");
                    }
                    catch (Exception ex)
                    {
                        CFTools.writeError("CFWifi: Could not create subdirectory in \\ApplicationData for plugins\\wifi", "Error: " + ex.ToString());
                        return;
                    }
                }


                if (wf != null)
                {
                    if (verboseLog)
                    {
                        try
                        {
                            returnval = wf.WriteLog("CFWifi: " + entry + "\tError: " + errmsg);
                            if (returnval > ERROR_OFFSET)
                            {
                                CFTools.writeError("CFWifi: Unable to write to wifiLog.txt in writeToWifiLog()", WifiAux.HandleResult(returnval));
                                return;
                            }
                        }
                        #region catches
                        catch (Exception ex)
                        {
                            valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
                        }
                        #endregion
                    }
                    CFTools.writeError("CFWifi: " + entry, errmsg);
                }
                else CFTools.writeError("Cannot write to Wifi log, Wifi object is null.");
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
        }

        //*******************************************************************
        //*******************************************************************
        private NetworkInfo GetSelectedNetworkInfo()
        {
            // Uses the first selected list index directly as the row index into dtAPs, relying on
            // the list showing the table's rows in order. Returns null when nothing is selected or
            // on errors.
            try
            {
                if (listAPs.SelectedItems.Count <= 0) return null;
                int pos = listAPs.SelectedItems[0];
                if (pos < 0) return null;
                return dtAPs.Rows[pos]["WiFi"] as NetworkInfo;
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return null;
        }

        //*******************************************************************
        private string GetSelectedDisplayName()
        {
            // Same lookup, returning the row's display text.
            try
            {
                if (listAPs.SelectedItems.Count <= 0) return null;
                int pos = listAPs.SelectedItems[0];
                if (pos < 0) return null;
                return dtAPs.Rows[pos]["DisplayName"].ToString();
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return null;
        }

        //*******************************************************************
        private int[] GetSelectedImageArray()
        {
            // Same lookup, reading an "ImageArray" column as an int array; errors are logged and
            // give null.
            try
            {
                if (listAPs.SelectedItems.Count <= 0) return null;
                int pos = listAPs.SelectedItems[0];
                if (pos < 0) return null;
                return dtAPs.Rows[pos]["ImageArray"] as int[];
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return null;
        }

        //*******************************************************************
        private DataRow GetSelectedDataRow()
        {
            // Same lookup, returning the whole row so callers can change its columns.
            try
            {
                if (listAPs.SelectedItems.Count <= 0) return null;
                int pos = listAPs.SelectedItems[0];
                if (pos < 0) return null;
                return dtAPs.Rows[pos];
            }
            #region catches
            catch (Exception ex)
            {
                valleza.Plugins.CFTools.writeError(ex.Message, ex.StackTrace);
            }
            #endregion
            return null;
        }

        //*******************************************************************
        private delegate void refreshListDelegate();
        //*******************************************************************
        private delegate void stopRefreshTimerDelegate();
        //*******************************************************************
        private delegate void resetRefreshTimerDelegate();
        //*******************************************************************
        private delegate void hideInfoDelegate();
        //*******************************************************************
        private delegate void updateListHeaderDelegate();
        //*******************************************************************
    }
}
