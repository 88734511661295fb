/*
 * Runs a hands-free link to a phone through Module1's Btsdk calls and the GapService, SdpService,
 * ConnectionManager and PBAP helpers, and reports results as PhoneEventInfo objects passed to
 * CFBluetooth.PhoneEvent. State lives in static fields shared by the instance methods and the
 * static callbacks. HandleEvent updates call flags and _HFRE_state from stack indications, and the
 * public methods read those fields before acting. Initialize must run first, since most public
 * methods return GENERIC until _HFRE_initialized is set, and Destroy undoes it. _HFRE_PollConnect
 * loops over the phones to reconnect, and pairing, searching and deleting pause that loop and then
 * restore it.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using valleza.Plugins;
using valleza.Plugins.Bluetooth;
using App.Bluetooth.Interop;
using BluetoothCallbacks;
using BluetoothXml;
using Capabilities;
using Connection;
using Devices;
using Gap;
using Handlers;
using Notifications;
using Providers;
using Sdp;

namespace BrinoVio
{
    public partial class HandsfreeBluetoothPhone : CFBluetoothPhone, IDisposable
    {
        /// <summary>
        /// Handle of the phone that Connect and the service searches use. A value of 0 means there
        /// is no default phone: it ends the _HFRE_PollConnect loop with an error event and makes
        /// Initialize skip its first service search.
        /// </summary>
        internal static uint DefaultPhoneHandle;
        private static BluetoothInterface _HFRE_callingBt;
        /// <summary>
        /// Set once by Initialize. The static callbacks get no instance, so they go through this
        /// field to reach Connect, GetCallList and _HFRE_AddCallListEntry. Any callback that runs
        /// before Initialize would find it unset.
        /// </summary>
        private static HandsfreeBluetoothPhone _HFRE_thisPtr;
        private static uint _HFRE_srvPortNum;
        /// <summary>
        /// Current phone state. Only Initialize, Destroy and _HFRE_GenStateChangeEvent write it.
        /// Several checks compare it by order (&gt;= PHONE_STANDBY, &lt; PHONE_INCALL), so the
        /// order of the PhoneState values matters to them.
        /// </summary>
        private static PhoneState _HFRE_state;
        /// <summary>
        /// Compared with a device handle in DeletePhone to spot the connected phone, and passed to
        /// ConnectionManager.CloseConnection in Destroy. When it and _HFRE_HFHandle are both
        /// nonzero, _HFRE_PollConnect stops looping.
        /// </summary>
        private static uint _HFRE_clientBdAddr;
        private static ValueType _HFRE_pinEvent;
        /// <summary>
        /// Hands-free connection handle, where 0 means not connected. Dial, Disconnect,
        /// TransmitDTMF, TransferAudio and GetPhonebook test it before calling the stack, and it is
        /// passed to every Btsdk_HFAP call.
        /// </summary>
        private static uint _HFRE_HFHandle;
        /// <summary>
        /// Handle passed to Btsdk_UnregisterHFPService when the server closes. It is zeroed
        /// afterwards, whether or not that call succeeded.
        /// </summary>
        private static uint _HFRE_lastClientHdl;
        private static bool _HFRE_hfpSupported;
        private static bool _HFRE_pbapSupported;
        private static bool _HFRE_discoveryRunning;
        private static bool _HFRE_disconnecting;
        private static bool _HFRE_PairStarted;
        private static bool _HFRE_serverOpen;
        private static bool _HFRE_PollingForClient;
        private static bool _HFRE_audioActive;
        private static bool _HFRE_initialized;
        /// <summary>
        /// Set when Pair or Search has to stop a running poll. The matching completion path (the
        /// pair callbacks, a finished discovery or a cancelled search) calls Connect(true) and then
        /// clears it.
        /// </summary>
        private static bool _HFRE_bRestorePolling;
        /// <summary>
        /// Recomputed on every ring indication: true only when the first argument byte is 0.
        /// InBandRingTone reports the inverse. The ringtone-stop indication, link release and
        /// Destroy clear it.
        /// </summary>
        private static bool _HFRE_inbrd;
        private static bool _HFRE_localInBandRingtone;
        private static bool _HFRE_networkAvailable;
        private static bool _HFRE_callStreamCheck;
        /// <summary>
        /// Counts ring indications since the last standby, ongoing-call or network-loss indication.
        /// The first ring raises nothing; ringing events start from the second.
        /// </summary>
        private static ushort _HFRE_ringCount;
        /// <summary>
        /// Set by the first caller-ID indication of a call. It blocks repeated number events and
        /// keeps later rings from raising the "Unknown" ringing event.
        /// </summary>
        private static bool _HFRE_bInComing;
        private static bool _HFRE_agRole;
        private static bool _HFRE_bMM;
        /// <summary>
        /// The same one-shot guard as _HFRE_bInComing, applied to call-waiting notices.
        /// </summary>
        private static bool _HFRE_bWaiting;
        /// <summary>
        /// False from caller ID until the call goes active. _HFRE_sm_savePhoneNum files a call that
        /// ends while it is false in the missed list.
        /// </summary>
        private static bool _HFRE_callAnswered;
        /// <summary>
        /// Keep-running flag for _HFRE_PollConnect, despite its name. The loop sets it true when it
        /// starts and CancelPollConnect sets it false, so true means carry on polling.
        /// </summary>
        private static bool _HFRE_cancelPollConnect;
        private static DeviceCapabilities _HFRE_g_phoneParam;
        /// <summary>
        /// Number that Dial stores when it has to connect first. Dial returns right after starting
        /// the connect and does not dial this number itself.
        /// </summary>
        private static string _HFRE_g_NumString;
        private static string _HFRE_g_CurDevManufacture;
        private static string _HFRE_g_CurDevModel;
        /// <summary>
        /// Last dialed number, used by the outgoing call list. While a current-calls query from
        /// case 2312 is waiting for case 2332, it holds the marker text "GetDialedNumber" instead.
        /// </summary>
        private static string _HFRE_g_CurDevLastPhoneNum;
        private static string _HFRE_g_CurDevIncomingPhoneNumber;
        private Thread _HFRE_pollThread;
        private Thread pbThread;
        /// <summary>
        /// Thread running ServiceWorker.Run. It is started when a link comes up or by
        /// AtPollSignalBattery, and aborted on link release, Disconnect and Destroy.
        /// </summary>
        private static Thread procThread;
        /// <summary>
        /// Carries the list type to _HFRE_PballThread, because a ThreadStart takes no argument. The
        /// thread reads it only when it starts, so a second GetCallList before then replaces the
        /// type for both threads.
        /// </summary>
        private static CallListType pendingCallListType;
        /// <summary>
        /// Wanted on/off state of the signal and battery polling. AtPollSignalBattery records it
        /// here.
        /// </summary>
        private static bool _HFRE_bPollSignalBattery = true;
        /// <summary>
        /// While true, AtPollSignalBattery(true) returns without changing anything.
        /// </summary>
        private static bool _HFRE_bRestoreAtPoll = false;
        /// <summary>
        /// Positions of the signal, battery-charge and charger entries in the phone's +CIND list,
        /// set by _HFRE_ParseExtCINDQuery. The value -1 means the entry was not found, and
        /// _HFRE_ParseExtCINDRead skips any value whose index is -1.
        /// </summary>
        private static int _HFRE_CINDSignalIndex = -1;
        private static int _HFRE_CINDBattChgIndex = -1;
        private static int _HFRE_CINDBattChgingIndex = -1;

        /// <summary>
        /// Reports false below PHONE_STANDBY. From standby upwards it returns the inverse of
        /// _HFRE_inbrd, so a ring whose first argument byte is 0 turns it false until that flag is
        /// cleared again.
        /// </summary>
        public override bool InBandRingTone
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool result;
                if (_HFRE_state >= PhoneState.PHONE_STANDBY)
                {
                    result = !_HFRE_inbrd;
                }
                else
                {
                    result = false;
                }
                return result;
            }
        }

        /// <summary>
        /// All setup happens in _HFRE_CFBluetoothPhone_Initialize. The fields are static, so a
        /// second instance shares the first one's state, and Initialize returns early once
        /// _HFRE_initialized is set.
        /// </summary>
        internal HandsfreeBluetoothPhone(BluetoothInterface pBluetoothInst)
        {
            _HFRE_CFBluetoothPhone_Initialize(pBluetoothInst);
        }

        /// <summary>
        /// Only a call with disposing true tears anything down. With false, the static connection
        /// state is left exactly as it was.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                _HFRE_Cleanup();
            }
        }

        /// <summary>
        /// Routes to Dispose(true), which runs _HFRE_CFBluetoothPhone_Destroy, and then tells the
        /// collector not to finalize this object.
        /// </summary>
        public override sealed void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void _HFRE_Cleanup()
        {
            _HFRE_CFBluetoothPhone_Destroy();
        }

        /// <summary>
        /// Returns NONE on success. If the HFP server fails to open, the chip is reset and the open
        /// is retried once. A failed reset or a failed retry clears DefaultPhoneHandle and returns
        /// that error code. Exceptions are logged and give GENERIC, and in that case the callbacks
        /// may be only partly registered.
        /// </summary>
        private unsafe int _HFRE_CFBluetoothPhone_Initialize(BluetoothInterface pBluetoothInst)
        {
            int result;
            DeviceInfo dev;
            ServiceClassCallback hfCb;
            // result starts as GENERIC, so the early return for an already initialized module
            // reports GENERIC without touching any other field.
            result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                // Stored before the initialized check, so a repeated call replaces the Bluetooth
                // interface even though it then returns GENERIC.
                _HFRE_callingBt = pBluetoothInst;
                CFBluetooth.WriteLog("HFRE:  Initialize()");
                if (_HFRE_initialized)
                {
                    return result;
                }
                // The shared fields go back to their start values. _HFRE_callAnswered starts true,
                // so a call that ends before any caller ID arrives is not filed as missed.
                _HFRE_thisPtr = this;
                _HFRE_HFHandle = 0;
                _HFRE_state = PhoneState.PHONE_DISABLED;
                _HFRE_pollThread = null;
                _HFRE_g_CurDevManufacture = "";
                _HFRE_g_CurDevModel = "";
                _HFRE_bWaiting = false;
                _HFRE_bInComing = false;
                _HFRE_g_CurDevLastPhoneNum = "";
                _HFRE_g_NumString = "";
                _HFRE_callAnswered = true;
                _HFRE_hfpSupported = false;
                _HFRE_pbapSupported = false;
                // The default phone is read before the server opens. A handle of 0 is allowed; it
                // only skips the service search further down.
                dev = GetDefaultPhone();
                DefaultPhoneHandle = (uint)dev.Handle;
                ulong defAddr;
                defAddr = (ulong)DefaultPhoneHandle;
                CFBluetooth.WriteLog("HFRE:  Initialize(): Default BsPhoneHandle = 0x" + defAddr.ToString("X8"));
                // On failure the steps that follow run at most one chip reset and one retry.
                result = _HFRE_OpenHFPServer();
                if (result != valleza.Plugins.Bluetooth.BTError.NONE)
                {
                    int rc;
                    rc = result;
                    CFBluetooth.WriteLog("HFRE:  Initialize(): OpenServer() Error, RC = 0x" + rc.ToString("X4"));
                    CFBluetooth.WriteLog("HFRE:  Initialize(): Resetting Bluetooth");
                    result = _HFRE_callingBt.ResetChip();
                    if (result != valleza.Plugins.Bluetooth.BTError.NONE)
                    {
                        CFBluetooth.WriteLog("HFRE:  Initialize(): Resetting Bluetooth Error");
                        DefaultPhoneHandle = 0;
                        return result;
                    }
                    CFBluetooth.WriteLog("HFRE:  Initialize(): Retrying OpenServer()");
                    result = _HFRE_OpenHFPServer();
                    if (result != valleza.Plugins.Bluetooth.BTError.NONE)
                    {
                        rc = result;
                        CFBluetooth.WriteLog("HFRE:  Initialize(): OpenServer() Error, RC = 0x" + rc.ToString("X4"));
                        DefaultPhoneHandle = 0;
                        return result;
                    }
                }
                // PBAP and the pairing hooks are set up only after the server is open, so every
                // failed-open return leaves them unregistered.
                PBAP.Initialize(pBluetoothInst, this);
                GapService.SetPinCodeProvider(new PinCodeProvider(_HFRE_PinEvent));
                GapService.SetPairCallback(new PairCallback(_HFRE_PairCompleteJob));
                // One delegate serves all four service classes. Destroy unregisters the same four
                // values, so the two lists must be kept in step.
                hfCb = new ServiceClassCallback(_HFRE_SvcClass_Callback);
                ConnectionManager.RegisterCallback(HandsfreeGatewayClass, hfCb);
                ConnectionManager.RegisterCallback(HandsfreeClass, hfCb);
                ConnectionManager.RegisterCallback(4370, hfCb);
                ConnectionManager.RegisterCallback(4360, hfCb);
                // State and flag are set before the service search starts. _HFRE_ServiceSearchJob
                // may call GetCallList, whose thread gives up while _HFRE_initialized is still
                // false.
                _HFRE_state = PhoneState.PHONE_DISCONNECTED;
                _HFRE_initialized = true;
                if (DefaultPhoneHandle != 0)
                {
                    // The answer arrives in _HFRE_ServiceSearchJob, which sets the HFP and PBAP
                    // flags and, when PBAP is found, fetches every call list.
                    SdpService.SearchServices(DefaultPhoneHandle, new ServiceCallback(_HFRE_ServiceSearchJob));
                    CFBluetooth.WriteLog("HFRE:  Default Phone BDADDR = " + GapService.GetDeviceBdAddrStr(DefaultPhoneHandle));
                    CFBluetooth.WriteLog("HFRE:  Default Phone Name = " + GapService.GetRemoteDeviceName(DefaultPhoneHandle));
                }
                else
                {
                    CFBluetooth.WriteLog("HFRE:  Initialize(): No default phone");
                }
                CFBluetooth.WriteLog("HFRE:  Initialize(): Handsfree Module Initialized");
                return valleza.Plugins.Bluetooth.BTError.NONE;
            }
            catch (NullReferenceException nre)
            {
                BluetoothNative.WriteErrorLog(nre.Message, nre.StackTrace);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            return result;
        }

        /// <summary>
        /// The teardown order matters. Disconnect runs while _HFRE_initialized is still true,
        /// because Disconnect returns GENERIC without it. Polling and the monitor thread stop
        /// before the server closes and the four callbacks from Initialize are removed. Returns
        /// GENERIC when the module was never initialized or an exception occurs.
        /// </summary>
        private int _HFRE_CFBluetoothPhone_Destroy()
        {
            PhoneEventInfo agUI;
            CFBluetooth.WriteLog("HFRE:  Destroy()");
            try
            {
                if (_HFRE_initialized == false)
                {
                    CFBluetooth.WriteLog("HFRE:  Destroy(): Not initialized, exiting");
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (_HFRE_HFHandle != 0)
                {
                    uint hfConn;
                    CFBluetooth.WriteLog("HFRE:  Destroy(): Calling Disconnect()");
                    // Copied first so that CloseConnection gets the value held before Disconnect
                    // starts.
                    hfConn = _HFRE_clientBdAddr;
                    // Disconnect(true) waits up to about 3 s (15 × 200 ms) for _HFRE_disconnecting
                    // to be cleared.
                    Disconnect(true);
                    ConnectionManager.CloseConnection(hfConn);
                }
                _HFRE_initialized = false;
                CancelPollConnect();
                _HFRE_HFHandle = 0;
                DefaultPhoneHandle = 0;
                _HFRE_clientBdAddr = 0;
                // The monitor thread is aborted here as well, for the case where no connection
                // existed and Disconnect returned before reaching its own abort.
                if (procThread != null && procThread.IsAlive)
                {
                    procThread.Abort();
                }
                procThread = null;
                CFBluetooth.WriteLog("HFRE:  Destroy(): Closing server");
                _HFRE_CloseHFPServer();
                ConnectionManager.UnregisterCallback(HandsfreeGatewayClass);
                ConnectionManager.UnregisterCallback(HandsfreeClass);
                ConnectionManager.UnregisterCallback(4370);
                ConnectionManager.UnregisterCallback(4360);
                PBAP.Destroy();
                CFBluetooth.WriteLog("HFRE:  Destroy(): Notify UI DISABLED state");
                // Built directly rather than through _HFRE_GenStateChangeEvent, which drops a
                // state change equal to the current state. This way the DISABLED notice goes out
                // even when the state already reads DISABLED.
                agUI = new valleza.Plugins.Bluetooth.PhoneEventInfo();
                agUI.hf_event = PhoneEvent.PHONE_EVENT_STATECHANGE;
                agUI.hf_state = PhoneState.PHONE_DISABLED;
                CFBluetooth.PhoneEvent(agUI);
                _HFRE_state = PhoneState.PHONE_DISABLED;
                CFBluetooth.WriteLog("HFRE:  Destroy(): Exiting");
                // The remaining fields return to the values a later Initialize expects. The CIND
                // indexes go back to -1, meaning unknown, until a new +CIND query response is
                // parsed.
                _HFRE_clientBdAddr = 0;
                _HFRE_HFHandle = 0;
                _HFRE_discoveryRunning = false;
                _HFRE_PairStarted = false;
                _HFRE_PollingForClient = false;
                _HFRE_audioActive = false;
                _HFRE_bRestorePolling = false;
                _HFRE_inbrd = false;
                _HFRE_localInBandRingtone = false;
                _HFRE_callStreamCheck = false;
                _HFRE_ringCount = 0;
                _HFRE_bInComing = false;
                _HFRE_agRole = false;
                _HFRE_bMM = false;
                _HFRE_bWaiting = false;
                _HFRE_callAnswered = false;
                _HFRE_g_NumString = "";
                _HFRE_g_CurDevManufacture = "";
                _HFRE_g_CurDevModel = "";
                _HFRE_g_CurDevLastPhoneNum = "";
                _HFRE_g_CurDevIncomingPhoneNumber = "";
                _HFRE_pollThread = null;
                _HFRE_CINDSignalIndex = -1;
                _HFRE_CINDBattChgIndex = -1;
                _HFRE_CINDBattChgingIndex = -1;
                _HFRE_serverOpen = false;
                _HFRE_disconnecting = false;
                return valleza.Plugins.Bluetooth.BTError.NONE;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return valleza.Plugins.Bluetooth.BTError.GENERIC;
        }

        /// <summary>
        /// Returns NONE at once when no server is open. Otherwise it passes 0 to
        /// Btsdk_HFAP_APPRegCbk4ThirdParty and then unregisters the service with
        /// _HFRE_lastClientHdl. Even when unregistering fails, the handle and the open flag are
        /// reset, so a later close does nothing and returns NONE.
        /// </summary>
        private unsafe int _HFRE_CloseHFPServer()
        {
            int result;
            result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            CFBluetooth.WriteLog("HFRE:  CloseServer()");
            try
            {
                if (!_HFRE_serverOpen)
                {
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                Module1.Btsdk_HFAP_APPRegCbk4ThirdParty(0);
                result = (int)Module1.Btsdk_UnregisterHFPService(_HFRE_lastClientHdl);
                if (result == 0)
                {
                    CFBluetooth.WriteLog("HFRE: CloseServer(): Function Successful");
                }
                else
                {
                    int rc;
                    rc = result;
                    CFBluetooth.WriteLog("HFRE: CloseServer() Failure: " + rc.ToString());
                }
                _HFRE_lastClientHdl = 0;
                _HFRE_serverOpen = false;
                CFBluetooth.WriteLog("HFRE: HandsFree Server Closed");
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Reconnect loop that runs until a connection exists, polling is cancelled or it runs out
        /// of options. Each round waits for a ready stack and tries the default phone. If that
        /// fails, it tries every other phone from GetPhones, pausing 1 s after each failure. It
        /// then sleeps 2 s, or 6 s from the fifth round on, before the next round. connectErrs
        /// keeps the last error for each handle, keyed by the handle's decimal text.
        /// </summary>
        private void _HFRE_PollConnect()
        {
            int result, j;
            Hashtable connectErrs;
            DeviceInfo[] phones;
            int iSDKDown, iTryReset, iLastError, iFailCnt, i;
            bool tried;
            connectErrs = null;
            phones = null;
            CFBluetooth.WriteLog("HFRE: PollConnect(): Thread Running");
            try
            {
                result = valleza.Plugins.Bluetooth.BTError.NONE;
                iLastError = 0;
                iTryReset = 0;
                iFailCnt = 0;
                iSDKDown = 0;
                // A second start while a loop is running returns at once, so only one loop polls
                // at a time.
                if (_HFRE_PollingForClient)
                {
                    CFBluetooth.WriteLog("HFRE: PollConnect(): PollingForClient=true, exiting");
                    return;
                }
                // CancelPollConnect clears this flag. Every sleep below checks it in 20 ms steps,
                // so a cancel takes effect within about one step.
                _HFRE_cancelPollConnect = true;
                _HFRE_PollingForClient = true;
                connectErrs = new Hashtable();
                while (_HFRE_cancelPollConnect && DefaultPhoneHandle != 0)
                {
                    tried = false;
                    // After eleven rounds in a row with the stack not ready, each waiting up to 5
                    // s, polling gives up with an error event. That is about 55 s in all.
                    if (iSDKDown > 10)
                    {
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_ERROR, PhoneState.PHONE_DISCONNECTED, 4294967232u, "");
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Did not try any phones, exiting");
                        _HFRE_PollingForClient = false;
                        return;
                    }
                    if ((Module1.Btsdk_IsSDKInitialized() == 0) || (Module1.Btsdk_IsBluetoothReady() == 0))
                    {
                        // Waits up to 5 s (250 × 20 ms) and ends early when polling is cancelled.
                        for (i = 0; (i < 250) && _HFRE_cancelPollConnect; i++)
                        {
                            Thread.Sleep(20);
                        }
                        iSDKDown++;
                        continue;
                    }
                    iSDKDown = 0;
                    // On a later round the state may already be CONNECTING, and the event would
                    // then be dropped as a repeat. The failure paths below switch back to
                    // DISCONNECTED so that each round announces CONNECTING again.
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_CONNECTING, 0, "");
                    if (_HFRE_HFHandle == 0)
                    {
                        // After four counted failures, meaning errors other than 1028, the chip is
                        // reset and given 750 ms, and the counter starts over. This happens only
                        // during the first six rounds, while iFailCnt is 0 to 5.
                        if ((iTryReset > 3) && (iFailCnt <= 5))
                        {
                            iTryReset = 0;
                            _HFRE_callingBt.ResetChip();
                            Thread.Sleep(750);
                        }
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Trying default phone");
                        iLastError = 0;
                        if (connectErrs.ContainsKey(DefaultPhoneHandle.ToString()))
                        {
                            CFBluetooth.WriteLog("HFRE: PollConnect(): Int32::Parse 1");
                            iLastError = Int32.Parse((string)connectErrs[DefaultPhoneHandle.ToString()]);
                            CFBluetooth.WriteLog("HFRE:  PollConnect(): Int32::Parse lastError = 0x" + iLastError.ToString("X2"));
                        }
                        // Connect(false) passes DefaultPhoneHandle to _HFRE_DoConnect.
                        result = Connect(false);
                        if (result != valleza.Plugins.Bluetooth.BTError.NONE)
                        {
                            int rc;
                            rc = result;
                            CFBluetooth.WriteLog("HFRE:  PollConnect(1): Connect Error RC = 0x" + rc.ToString("X2"));
                            // Hashtable.Add throws on a duplicate key, so the old entry is removed
                            // first. The table therefore keeps only the latest error for each
                            // handle.
                            if (connectErrs.ContainsKey(DefaultPhoneHandle.ToString()))
                            {
                                connectErrs.Remove(DefaultPhoneHandle.ToString());
                            }
                            connectErrs.Add(DefaultPhoneHandle.ToString(), result.ToString());
                            CFBluetooth.WriteLog("HFRE: PollConnect(1): Added error to hash");
                            // An error of 1028 does not count towards a chip reset. Every other
                            // error does.
                            if (result != 1028)
                            {
                                iTryReset++;
                            }
                            // Error 771 ends polling at once. A CONNECTING state is turned back to
                            // DISCONNECTED first, then an error event follows.
                            if (result == 771)
                            {
                                if (_HFRE_state == PhoneState.PHONE_CONNECTING)
                                {
                                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_DISCONNECTED, 0, "");
                                }
                                _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_ERROR, PhoneState.PHONE_DISCONNECTED, 4294967232u, "");
                                CFBluetooth.WriteLog("HFRE: PollConnect(): Got SDK_UNINIT error, exiting");
                                _HFRE_PollingForClient = false;
                                return;
                            }
                        }
                        tried = true;
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Tried default phone");
                    }
                    // The rest of the list is tried only when the default phone failed and no
                    // connection exists. At this point result still holds the default phone's
                    // error code.
                    if ((result != valleza.Plugins.Bluetooth.BTError.NONE) && (_HFRE_HFHandle == 0))
                    {
                        j = 0;
                        phones = GetPhones();
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Trying rest of phone list");
                        // Stops at the first success, at a connection made meanwhile by another
                        // path, or at the end of the list.
                        while ((result != valleza.Plugins.Bluetooth.BTError.NONE) && (_HFRE_HFHandle == 0) && (j < phones.Length))
                        {
                            // If the stack drops in the middle of the list, the same 5 s wait runs
                            // and the walk through the list stops. The outer loop checks the stack
                            // again at the top of the next round.
                            if ((Module1.Btsdk_IsSDKInitialized() == 0) || (Module1.Btsdk_IsBluetoothReady() == 0))
                            {
                                for (i = 0; (i < 250) && _HFRE_cancelPollConnect; i++)
                                {
                                    Thread.Sleep(20);
                                }
                                iSDKDown++;
                                break;
                            }
                            iSDKDown = 0;
                            CFBluetooth.WriteLog("HFRE:  PollConnect(): Next Phone: 0x" + phones[j].Handle.ToString("X8"));
                            // The default phone was already tried above, so it is skipped here.
                            if (DefaultPhoneHandle != phones[j].Handle)
                            {
                                iLastError = 0;
                                CFBluetooth.WriteLog("HFRE: PollConnect(): Device loop check for prev errors");
                                if (connectErrs.ContainsKey(phones[j].Handle.ToString()))
                                {
                                    iLastError = Int32.Parse((string)connectErrs[phones[j].Handle.ToString()]);
                                }
                                CFBluetooth.WriteLog("HFRE: PollConnect(): Device loop done checking for prev errors");
                                CFBluetooth.WriteLog("HFRE: PollConnect(): Next attempted connect");
                                result = _HFRE_DoConnect((uint)phones[j].Handle, false);
                                if (result != valleza.Plugins.Bluetooth.BTError.NONE)
                                {
                                    int rc;
                                    rc = result;
                                    CFBluetooth.WriteLog("HFRE:  PollConnect(2): Connect Error RC = 0x" + rc.ToString("X2"));
                                    if (connectErrs.ContainsKey(phones[j].Handle.ToString()))
                                    {
                                        connectErrs.Remove(phones[j].Handle.ToString());
                                    }
                                    connectErrs.Add(phones[j].Handle.ToString(), result.ToString());
                                    CFBluetooth.WriteLog("HFRE:  PollConnect(2): Added error to hash");
                                    if (result != 1028)
                                    {
                                        iTryReset++;
                                    }
                                    if (result == 771)
                                    {
                                        if (_HFRE_state == PhoneState.PHONE_CONNECTING)
                                        {
                                            _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_DISCONNECTED, 0, "");
                                        }
                                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_ERROR, PhoneState.PHONE_DISCONNECTED, 4294967232u, "");
                                        CFBluetooth.WriteLog("HFRE: PollConnect(): Got SDK_UNINIT error, exiting");
                                        _HFRE_PollingForClient = false;
                                        return;
                                    }
                                    // Pauses 1 s between failed attempts on different phones.
                                    Thread.Sleep(1000);
                                }
                                tried = true;
                            }
                            j++;
                        }
                    }
                    // There are two ways out: the last attempt succeeded and a handle is set, or
                    // another path has meanwhile set both a handle and a client address.
                    if ((result == valleza.Plugins.Bluetooth.BTError.NONE) && (_HFRE_HFHandle != 0))
                    {
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Successful Connect() call, breaking loop");
                        break;
                    }
                    if ((_HFRE_HFHandle != 0) && (_HFRE_clientBdAddr != 0))
                    {
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Client connected, breaking loop");
                        break;
                    }
                    // A failed round moves CONNECTING back to DISCONNECTED, so the next round's
                    // CONNECTING event is not filtered out as a repeat.
                    if (_HFRE_state == PhoneState.PHONE_CONNECTING)
                    {
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_DISCONNECTED, 0, "");
                    }
                    // If no phone was attempted this round, polling ends with an error event
                    // instead of looping forever.
                    if (!tried)
                    {
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_ERROR, PhoneState.PHONE_DISCONNECTED, 4294967232u, "");
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Did not try any phones, exiting");
                        _HFRE_PollingForClient = false;
                        return;
                    }
                    // The base pause is 2 s (100 × 20 ms). From the fifth round on, when iFailCnt
                    // is above 3, another 4 s is added, giving 6 s between rounds. Either wait
                    // ends early on cancel.
                    if (_HFRE_cancelPollConnect)
                    {
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Sleeping");
                        for (i = 0; (i < 100) && _HFRE_cancelPollConnect; i++)
                        {
                            Thread.Sleep(20);
                        }
                        if ((iFailCnt > 3) && _HFRE_cancelPollConnect)
                        {
                            for (i = 0; (i < 200) && _HFRE_cancelPollConnect; i++)
                            {
                                Thread.Sleep(20);
                            }
                        }
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Awake");
                    }
                    // Checked again after the sleep, because a connection can arrive while the
                    // loop sleeps.
                    if ((_HFRE_HFHandle != 0) && (_HFRE_clientBdAddr != 0))
                    {
                        CFBluetooth.WriteLog("HFRE: PollConnect(): Client connected (post sleep), breaking loop");
                        break;
                    }
                    iFailCnt++;
                }
                // The loop also ends when DefaultPhoneHandle drops to 0, as DeletePhone does when
                // the last phone is removed. That case reports DISCONNECTED together with a
                // separate error code.
                if (DefaultPhoneHandle == 0)
                {
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_DISCONNECTED, 0, "");
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_ERROR, PhoneState.PHONE_DISCONNECTED, 4294967264u, "");
                }
            }
            catch (NullReferenceException nre)
            {
                BluetoothNative.WriteErrorLog(nre.Message, nre.StackTrace);
            }
            catch (ThreadAbortException tae)
            {
                BluetoothNative.WriteErrorLog(tae.Message, tae.StackTrace);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            try
            {
                if (_HFRE_cancelPollConnect == false)
                {
                    CFBluetooth.WriteLog("HFRE: PollConnect(): Cancelled");
                }
            }
            catch (Exception)
            {
            }
            // Clearing _HFRE_PollingForClient allows a later call to start a new loop.
            _HFRE_PollingForClient = false;
            _HFRE_cancelPollConnect = false;
            try
            {
                CFBluetooth.WriteLog("HFRE: PollConnect(): Thread Exiting");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears the keep-running flag, then waits up to 2.5 s (100 × 25 ms) for the poll thread
        /// to end before aborting it. The thread reference is dropped in both cases. With no thread
        /// stored, only the flag changes.
        /// </summary>
        public override void CancelPollConnect()
        {
            int i;
            try
            {
                i = 0;
                _HFRE_cancelPollConnect = false;
                if (_HFRE_pollThread != null)
                {
                    while (_HFRE_pollThread.IsAlive)
                    {
                        if (i++ >= 100)
                            break;
                        Thread.Sleep(25);
                    }

                    if (i >= 100)
                    {
                        _HFRE_pollThread.Abort();
                    }
                    _HFRE_pollThread = null;
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Targets only the default phone. With DefaultPhoneHandle at 0, the handle passed on is 0.
        /// </summary>
        public override int Connect([MarshalAs(UnmanagedType.U1)] bool poll)
        {
            int result;
            result = _HFRE_DoConnect(DefaultPhoneHandle, poll);
            return result;
        }

        /// <summary>
        /// Returns GENERIC when not initialized, -2 while a disconnect is pending, -3 when there is
        /// no connection, and otherwise the code from ConnectionManager.Disconnect. The monitor
        /// thread is stopped first.
        /// </summary>
        public override int Disconnect([MarshalAs(UnmanagedType.U1)] bool synchronous)
        {
            int retVal, sd;
            retVal = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                if (_HFRE_initialized == false)
                {
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (_HFRE_disconnecting)
                {
                    return -2;
                }
                if (_HFRE_HFHandle == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Disconnect():  No connection to disconnect");
                    return -3;
                }
                if (procThread != null && procThread.IsAlive)
                {
                    procThread.Abort();
                }
                procThread = null;
                _HFRE_disconnecting = true;
                // After a successful call, a synchronous caller polls every 200 ms, at most 15
                // times (3 s), for another path to clear _HFRE_disconnecting. On failure the flag
                // is lowered at once, so a retry is not refused with -2.
                retVal = ConnectionManager.Disconnect(_HFRE_HFHandle);
                if (retVal == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Disconnect() Function Successful");
                    if (synchronous)
                    {
                        sd = 0;
                        while ((sd < 15) && _HFRE_disconnecting)
                        {
                            Thread.Sleep(200);
                            sd++;
                        }
                    }
                }
                else
                {
                    int rc;
                    rc = retVal;
                    _HFRE_disconnecting = false;
                    CFBluetooth.WriteLog("HFRE:  Disconnect() Failure:  " + rc.ToString());
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Requires STANDBY and a number whose unformatted length lies within the ContactParams
        /// limits. With no connection, the number is kept in _HFRE_g_NumString, Connect(false) is
        /// started and NONE is returned without dialing. When connected, _HFRE_StaticDial sends the
        /// number.
        /// </summary>
        public override int Dial(string strPhoneNumber)
        {
            try
            {
                if (_HFRE_initialized == false)
                {
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (_HFRE_state != PhoneState.PHONE_STANDBY)
                {
                    CFBluetooth.WriteLog("HFRE:  ERROR  Dial(): Not in standby state");
                    return valleza.Plugins.Bluetooth.BTError.INCORRECT_STATE;
                }
                if (strPhoneNumber == null)
                {
                    CFBluetooth.WriteLog("HFRE:  ERROR  Not a valid phone number, # = nullptr");
                    return valleza.Plugins.Bluetooth.BTError.INVALID_PHONE_NUMBER;
                }
                // The length check runs after unformatting, so only the characters that remain are
                // counted.
                strPhoneNumber = CFTools.UnformattedPhoneNumber(strPhoneNumber);
                if ((strPhoneNumber.Length < ContactParams.MIN_PHONE_NUMBER_LEN) || (strPhoneNumber.Length > ContactParams.MAX_PHONE_NUMBER_LEN))
                {
                    CFBluetooth.WriteLog("HFRE:  ERROR  Not a valid phone number, # = " + strPhoneNumber);
                    return valleza.Plugins.Bluetooth.BTError.INVALID_PHONE_NUMBER;
                }
                if (_HFRE_HFHandle == 0)
                {
                    _HFRE_g_NumString = string.Copy(strPhoneNumber);
                    CFBluetooth.WriteLog("HFRE:  Not connected, attempting to connect...");
                    Connect(false);
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                return _HFRE_StaticDial(strPhoneNumber);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return valleza.Plugins.Bluetooth.BTError.GENERIC;
        }

        /// <summary>
        /// Returns BS_NOT_INITIALIZED when the stack is not ready, -2 without a connection and -3
        /// below PHONE_INCALL. Otherwise it returns the code from Btsdk_HFAP_TxDTMF, which gets
        /// DTMFCode unchanged.
        /// </summary>
        public override int TransmitDTMF(byte DTMFCode)
        {
            int retVal;
            retVal = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                if (_HFRE_initialized == false)
                {
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                if (_HFRE_HFHandle == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Error, not connected");
                    return -2;
                }
                if (_HFRE_state < PhoneState.PHONE_INCALL)
                {
                    CFBluetooth.WriteLog("HFRE:  ERROR  TransmitDTMF(): Not in active call state");
                    return -3;
                }
                retVal = (int)Module1.Btsdk_HFAP_TxDTMF(_HFRE_HFHandle, DTMFCode);
                if (retVal == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Btsdk_HFAP_TxDTMF: Function Successful");
                }
                else
                {
                    int rc;
                    rc = retVal;
                    CFBluetooth.WriteLog("HFRE:  Btsdk_HFAP_TxDTMF() Failure: " + rc.ToString());
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Returns -2 without a connection. Otherwise it passes the inverse of _HFRE_audioActive to
        /// _HFRE_TransContAudio, which requires PHONE_INCALL or higher. The audio indications in
        /// HandleEvent keep that flag up to date.
        /// </summary>
        public override int TransferAudio()
        {
            int retVal;
            retVal = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                if (_HFRE_initialized == false)
                {
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (_HFRE_HFHandle == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Error, not connected");
                    return -2;
                }
                retVal = _HFRE_TransContAudio(!_HFRE_audioActive);
                if (retVal == 0)
                {
                    CFBluetooth.WriteLog("TransferAudio(): Function Successful");
                }
                else
                {
                    CFBluetooth.WriteLog("HF: ERROR TransferAudio() Failure");
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Returns -8 while a pairing is running and -1027 when the device is already paired. A
        /// running poll is stopped and marked for restore. The service search result goes to
        /// _HFRE_PairEventJob, and the restore happens in _HFRE_PairCompleteJob or in the failure
        /// paths of _HFRE_PairEventJob.
        /// </summary>
        public override int Pair(ulong hDevHdl)
        {
            int pr;
            pr = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                if (_HFRE_initialized == false)
                {
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (_HFRE_PairStarted)
                {
                    return -8;
                }
                if (GapService.IsDevicePaired((uint)hDevHdl))
                {
                    CFBluetooth.WriteLog("HFRE:  Pair():  Device already paired");
                    return -1027;
                }
                if (_HFRE_PollingForClient)
                {
                    CancelPollConnect();
                    _HFRE_bRestorePolling = true;
                }
                // Both flags are raised before the search starts. _HFRE_PairEventJob and
                // _HFRE_PairCompleteJob lower them again.
                _HFRE_discoveryRunning = true;
                _HFRE_PairStarted = true;
                pr = SdpService.StartServiceSearch((uint)hDevHdl, new ServiceCallback(_HFRE_PairEventJob), false);
                // A failed search brings no callback, so nothing else lowers the flags.
                if (pr != valleza.Plugins.Bluetooth.BTError.NONE)
                {
                    _HFRE_discoveryRunning = false;
                    _HFRE_PairStarted = false;
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return pr;
        }

        /// <summary>
        /// With cancel false, it stops polling, marks it for restore and starts device discovery,
        /// whose results reach _HFRE_DiscoveryEventJob. With cancel true, it stops discovery and,
        /// if polling was paused, restarts it after 750 ms.
        /// </summary>
        public override int Search([MarshalAs(UnmanagedType.U1)] bool cancel)
        {
            int result;
            result = valleza.Plugins.Bluetooth.BTError.NONE;
            try
            {
                if (_HFRE_initialized == false)
                {
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (cancel == false)
                {
                    if (_HFRE_PollingForClient)
                    {
                        CancelPollConnect();
                        _HFRE_bRestorePolling = true;
                    }
                    _HFRE_discoveryRunning = true;
                    result = GapService.SearchDevices(new SearchCallback(_HFRE_DiscoveryEventJob));
                }
                else
                {
                    result = GapService.CancelSearchDevices();
                    _HFRE_discoveryRunning = false;
                    if (_HFRE_bRestorePolling)
                    {
                        Thread.Sleep(750);
                        Connect(true);
                        _HFRE_bRestorePolling = false;
                    }
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Requires a ready stack, a connection and STANDBY. The download runs only when the last
        /// service search found PBAP, and NONE is returned in both cases.
        /// </summary>
        public override int GetPhonebook()
        {
            int retVal;
            retVal = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                CFBluetooth.WriteLog("HFRE:  GetPhonebook()");
                if (_HFRE_initialized == false)
                {
                    return retVal;
                }
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                if (_HFRE_HFHandle == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Error, not connected");
                    return -2;
                }
                if (_HFRE_state != PhoneState.PHONE_STANDBY)
                {
                    CFBluetooth.WriteLog("HFRE:  ERROR  GetPhonebook(): Not in standby state");
                    return valleza.Plugins.Bluetooth.BTError.INCORRECT_STATE;
                }
                if (_HFRE_pbapSupported)
                {
                    PBAP.GetPhonebook(DefaultPhoneHandle);
                }
                retVal = valleza.Plugins.Bluetooth.BTError.NONE;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Returns NONE as soon as the thread has started. The PBAP and stack checks and the fetch
        /// itself run on that thread, which returns silently, so this return code says nothing
        /// about the fetch.
        /// </summary>
        public override int GetCallList(CallListType type)
        {
            pendingCallListType = type;
            pbThread = new Thread(new ThreadStart(_HFRE_PballThread));
            pbThread.Start();
            int result;
            if (pbThread != null)
            {
                result = valleza.Plugins.Bluetooth.BTError.NONE;
            }
            else
            {
                result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            }
            return result;
        }

        /// <summary>
        /// The checks run in order, so passing the current default returns NONE before the zero
        /// check: with no default set, 0 returns NONE, not -2. A device that is not paired returns
        /// -3. The address is written to the XML store before the handle changes, so a store
        /// failure keeps the old default. The new phone's HFP and PBAP flags stay false until its
        /// service search answers.
        /// </summary>
        public override int SetDefaultPhone(ulong hDevHdl)
        {
            int retVal;
            retVal = -3;
            try
            {
                if (_HFRE_initialized == false)
                {
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                CFBluetooth.WriteLog("HFRE:  SetDefault():  DevHdl = 0x" + ((ulong)hDevHdl).ToString("X8"));
                if (hDevHdl == DefaultPhoneHandle)
                {
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                if (hDevHdl == 0)
                {
                    return -2;
                }
                if (!GapService.IsDevicePaired((uint)hDevHdl))
                {
                    CFBluetooth.WriteLog("HFRE:  Error: SetDefault():  Device must be paired to be default");
                    return retVal;
                }
                retVal = BluetoothXmlStore.SetDeviceAddress(Profile.PROFILE_HF, GapService.GetDeviceBdAddrStr((uint)hDevHdl));
                if (retVal != valleza.Plugins.Bluetooth.BTError.NONE)
                {
                    int rc;
                    rc = retVal;
                    CFBluetooth.WriteLog("HFRE:  ERROR SetDefault():  AppData::SetDefaultBdAddr() rc = " + rc.ToString());
                    return retVal;
                }
                DefaultPhoneHandle = (uint)hDevHdl;
                _HFRE_hfpSupported = false;
                _HFRE_pbapSupported = false;
                retVal = SdpService.SearchServices(DefaultPhoneHandle, new ServiceCallback(_HFRE_ServiceSearchJob));
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            try
            {
                CFBluetooth.WriteLog("HFRE:  SetDefault() Exiting");
            }
            catch (Exception)
            {
            }
            return retVal;
        }

        /// <summary>
        /// Holds _HFRE_discoveryRunning true while it works. Deleting the connected phone
        /// disconnects it first and restarts polling afterwards. Deleting the default phone makes
        /// the first remaining phone from GetPhones the new default; if none remain, the stored
        /// address and DefaultPhoneHandle are set to zero values.
        /// </summary>
        public override int DeletePhone(ulong hDevHdl)
        {
            int result;
            DeviceInfo[] phones;
            phones = null;
            result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                bool restartConnection;
                restartConnection = false;
                if (_HFRE_initialized == false)
                {
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                _HFRE_discoveryRunning = true;
                // A match with _HFRE_clientBdAddr marks the phone being deleted as the connected
                // one.
                if (hDevHdl == _HFRE_clientBdAddr)
                {
                    CFBluetooth.WriteLog("HFRE:  Delete():  Request to delete connected phone, disconnecting...");
                    Disconnect(false);
                    restartConnection = true;
                    ConnectionManager.CloseConnection((uint)hDevHdl);
                }
                // The device is unpaired first and deleted from the stack second. Each step
                // returns its own error code when it fails.
                result = Module1.Btsdk_UnPairDevice((uint)hDevHdl);
                if (result != 0)
                {
                    int rc;
                    rc = result;
                    CFBluetooth.WriteLog("HFRE:  Delete():  Bluesoleil could not unpair device, rc = 0x" + rc.ToString("X4"));
                    _HFRE_discoveryRunning = false;
                    // When unpairing fails, polling is still restarted for the phone that was just
                    // disconnected before the error is returned.
                    if (restartConnection)
                    {
                        Connect(true);
                    }
                    return result;
                }
                result = Module1.Btsdk_DeleteRemoteDeviceByHandle((uint)hDevHdl);
                if (result != 0)
                {
                    int rc;
                    _HFRE_discoveryRunning = false;
                    rc = result;
                    CFBluetooth.WriteLog("HFRE:  Delete():  Bluesoleil could not remove device, rc = 0x" + rc.ToString("X4"));
                    return result;
                }
                if (hDevHdl == DefaultPhoneHandle)
                {
                    // GetPhones is called after the deletion, so the removed phone cannot be
                    // picked as the new default.
                    phones = GetPhones();
                    if (phones.Length > 0)
                    {
                        BluetoothXmlStore.SetDeviceAddress(Profile.PROFILE_HF, phones[0].BdAddr);
                        DefaultPhoneHandle = (uint)phones[0].Handle;
                    }
                    else
                    {
                        BluetoothXmlStore.SetDeviceAddress(Profile.PROFILE_HF, "00:00:00:00:00:00");
                        DefaultPhoneHandle = 0;
                    }
                }
                _HFRE_discoveryRunning = false;
                if (restartConnection)
                {
                    Connect(true);
                }
                return valleza.Plugins.Bluetooth.BTError.NONE;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return valleza.Plugins.Bluetooth.BTError.GENERIC;
        }

        public override void AtPollSignalBattery([MarshalAs(UnmanagedType.U1)] bool on)
        {
            ServiceWorker worker;
            worker = null;
            try
            {
                // Turning on records the flag and starts a monitor thread, but only from STANDBY
                // on with the stack ready and none running. Turning off only clears the flag and
                // leaves a running monitor alone.
                if (on)
                {
                    // While _HFRE_bRestoreAtPoll is set, turning polling on changes nothing, not
                    // even _HFRE_bPollSignalBattery.
                    if (_HFRE_bRestoreAtPoll == false)
                    {
                        _HFRE_bPollSignalBattery = true;
                        if (_HFRE_state < PhoneState.PHONE_STANDBY)
                        {
                            return;
                        }
                        if (Module1.Btsdk_IsSDKInitialized() == 0)
                        {
                            return;
                        }
                        if (Module1.Btsdk_IsBluetoothReady() == 0)
                        {
                            return;
                        }
                        if (procThread != null && procThread.IsAlive)
                        {
                            return;
                        }
                        worker = new ServiceWorker();
                        // The thread runs ServiceWorker.Run, which calls _HFRE_MonitorPhoneStatus.
                        // procThread keeps the reference so that link release, Disconnect and
                        // Destroy can abort it.
                        procThread = new Thread(new ThreadStart(ServiceWorker.Run));
                        procThread.Start();
                    }
                }
                else
                {
                    _HFRE_bPollSignalBattery = false;
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Handles stack indications. dwEvent selects the case, and pArgInt points to a byte block
        /// whose layout depends on the event. index holds the block's first byte, or 255 when there
        /// is no block. The cases update the shared call flags and raise events through
        /// _HFRE_GenStateChangeEvent. Unlisted codes are logged with dwArg and the block's first
        /// byte and text. Any exception is caught and logged, so a bad block only ends the current
        /// event.
        /// </summary>
        internal static unsafe void HandleEvent(uint btConn, ushort dwEvent, byte* pArgInt, uint dwArg)
        {
            byte index;
            string extendedCmd;
            string manfId;
            string modelId;
            string argIntHdr;
            string wStr;
            ServiceWorker worker;
            worker = null;
            modelId = null;
            manfId = null;
            extendedCmd = null;
            argIntHdr = null;
            wStr = null;
            try
            {
                index = 255;
                if (pArgInt != null)
                {
                    index = *(pArgInt);
                }
                switch (dwEvent)
                {
                case 2324:
                {
                    // The signal value is the first argument byte times 6: a byte of 4 gives 24.
                    // With no block, the default of 255 gives 1530.
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_SIGNAL, _HFRE_state, index * 6u, null);
                    break;
                }

                case 2325:
                {
                    // The battery value is the first argument byte times 20: a byte of 3 gives 60.
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_BATTERY, _HFRE_state, index * 20u, null);
                    break;
                }

                // These three codes are received and deliberately raise nothing.
                case 2322:
                case 2323:
                case 2646:
                {
                    break;
                }

                case 2316:
                    CFBluetooth.WriteLog("HFRE EVENT:  GENERATE_INBAND_RINGTONE_IND");
                    break;

                // Worked sequence for an incoming call without caller ID. The first ring sets the
                // count to 1 and raises nothing. The second switches the state to RINGING with the
                // number text "Unknown". From the second ring on, a ring whose first byte is 0
                // also raises a RING event.
                case 2311:
                {
                    _HFRE_inbrd = false;
                    if (index == 0)
                    {
                        _HFRE_inbrd = true;
                    }
                    _HFRE_ringCount++;
                    if (_HFRE_bInComing == false && _HFRE_ringCount > 1)
                    {
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_RINGING, 0, "Unknown");
                    }
                    if (_HFRE_inbrd && _HFRE_ringCount > 1)
                    {
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_RING, PhoneState.PHONE_RINGING, 0, null);
                    }
                    break;
                }

                // Caller-ID block: byte 2 is the number length and the number starts at byte 3;
                // byte 35 is the name length and the name starts at byte 36. For example, byte 2 =
                // 4 reads bytes 3 to 6. A length of 0 keeps the previous number and leaves the
                // name empty.
                case 2331:
                {
                    string incomingName;
                    byte* clip;
                    incomingName = "";
                    clip = pArgInt;
                    if (clip != null && clip[2] > 0)
                    {
                        _HFRE_g_CurDevIncomingPhoneNumber = new string((sbyte*)(clip + 3), 0, clip[2]);
                    }
                    if (clip != null && clip[35] > 0)
                    {
                        incomingName = new string((sbyte*)(clip + 36), 0, clip[35]);
                    }
                    CFBluetooth.WriteLog("HFRE EVENT: CLIP_IND  # = " + _HFRE_g_CurDevIncomingPhoneNumber + ", N = " + incomingName);
                    // Only the first caller ID of a call acts. It marks the call unanswered,
                    // switches to RINGING unless already there, and sends the number and name.
                    // Later caller IDs are only logged.
                    if (_HFRE_bInComing == false)
                    {
                        _HFRE_callAnswered = false;
                        if (_HFRE_state != PhoneState.PHONE_RINGING)
                        {
                            _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_RINGING, 0, "");
                        }
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_PHONENUMBER, _HFRE_state, 0, 0, _HFRE_g_CurDevIncomingPhoneNumber, incomingName);
                        _HFRE_bInComing = true;
                    }
                    break;
                }

                // Call waiting uses the same block layout as caller ID. The number overwrites
                // _HFRE_g_CurDevIncomingPhoneNumber, so a call-list entry saved later uses the
                // waiting caller's number.
                case 2314:
                {
                    string waitingName;
                    byte* clip;
                    waitingName = "";
                    clip = pArgInt;
                    if (clip != null && clip[2] > 0)
                    {
                        _HFRE_g_CurDevIncomingPhoneNumber = new string((sbyte*)(clip + 3), 0, clip[2]);
                    }
                    if (clip != null && clip[35] > 0)
                    {
                        waitingName = new string((sbyte*)(clip + 36), 0, clip[35]);
                    }
                    CFBluetooth.WriteLog("HFRE EVENT: CLIP_IND  # = " + _HFRE_g_CurDevIncomingPhoneNumber + ", N = " + waitingName);
                    // One CALLWAITING event per waiting call. The standby, ongoing-call and link
                    // indications clear _HFRE_bWaiting again.
                    if (_HFRE_bWaiting == false)
                    {
                        _HFRE_callAnswered = false;
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_CALLWAITING, _HFRE_state, 0, _HFRE_g_CurDevIncomingPhoneNumber);
                        _HFRE_bWaiting = true;
                    }
                    break;
                }

                case 2309:
                {
                    CFBluetooth.WriteLog("HFRE EVENT: STANDBY_IND");
                    // The call is filed before the flags and numbers it reads are reset, so these
                    // steps cannot swap places. The STANDBY event that follows carries the number
                    // that has just been cleared, an empty string.
                    _HFRE_sm_savePhoneNum();
                    _HFRE_ringCount = 0;
                    _HFRE_callAnswered = true;
                    _HFRE_bInComing = false;
                    _HFRE_bWaiting = false;
                    _HFRE_g_CurDevIncomingPhoneNumber = "";
                    _HFRE_g_CurDevLastPhoneNum = "";
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_STANDBY, 0, _HFRE_g_CurDevIncomingPhoneNumber);
                    break;
                }

                case 2312:
                {
                    // When no dialed number is stored, as happens when the call did not come from
                    // _HFRE_StaticDial, the marker is set and a current-calls query is sent; case
                    // 2332 then raises CALLING. Otherwise CALLING is raised now with the stored
                    // number.
                    if (string.Compare(_HFRE_g_CurDevLastPhoneNum, "") == 0 && _HFRE_HFHandle != 0)
                    {
                        CFBluetooth.WriteLog("HFRE EVENT: OUTGOINGCALL_IND, get current calls");
                        _HFRE_g_CurDevLastPhoneNum = "GetDialedNumber";
                        Module1.Btsdk_HFAP_GetCurrentCalls(_HFRE_HFHandle);
                    }
                    else
                    {
                        CFBluetooth.WriteLog("HFRE EVENT: OUTGOINGCALL_IND Phone# = " + _HFRE_g_CurDevLastPhoneNum);
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_CALLING, 0, _HFRE_g_CurDevLastPhoneNum);
                    }
                    break;
                }

                case 2310:
                {
                    CFBluetooth.WriteLog("HFRE EVENT: ONGOINGCALL_IND");
                    // The state only rises to INCALL and is never lowered from a higher state. The
                    // call is then marked answered and the ring count is reset.
                    if (_HFRE_state < PhoneState.PHONE_INCALL)
                    {
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_INCALL, 0, null);
                    }
                    _HFRE_ringCount = 0;
                    _HFRE_callAnswered = true;
                    _HFRE_bInComing = false;
                    _HFRE_bWaiting = false;
                    break;
                }

                case 2332:
                {
                    byte* calls;
                    calls = pArgInt;
                    CFBluetooth.WriteLog("HFRE EVENT:  CURRENT_CALLS_IND");
                    // Acts only while the marker from case 2312 is set. Byte 6 holds the number
                    // length and the number starts at byte 7. The number is sent with CALLING,
                    // then the field is emptied.
                    if (calls != null && string.Compare(_HFRE_g_CurDevLastPhoneNum, "GetDialedNumber") == 0 && calls[6] > 0)
                    {
                        _HFRE_g_CurDevLastPhoneNum = new string((sbyte*)(calls + 7), 0, calls[6]);
                        CFBluetooth.WriteLog("HFRE EVENT:  CURRENT_CALLS_IND  # = " + _HFRE_g_CurDevLastPhoneNum);
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_CALLING, 0, _HFRE_g_CurDevLastPhoneNum);
                        _HFRE_g_CurDevLastPhoneNum = "";
                    }
                    break;
                }

                case 2317:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  TERMINATE_LOCAL_RINGTONE_IND");
                    if (_HFRE_localInBandRingtone)
                    {
                        _HFRE_localInBandRingtone = false;
                    }
                    // The ringtone flag is cleared, so InBandRingTone reads true again while the
                    // state is at STANDBY or above.
                    _HFRE_inbrd = false;
                    break;
                }

                case 2359:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  SPP_ESTABLISHED INDICATION");
                    break;
                }

                case 2305:
                {
                    ushort role;
                    // The role is read as a 16-bit value from the start of the block. _HFRE_agRole
                    // is true when it equals either hands-free class value.
                    role = *(ushort*)pArgInt;
                    CFBluetooth.WriteLog("HFRE EVENT: SLC_ESTABLISHED_IND, ROLE = 0x" + role.ToString("X4"));
                    if (role == HandsfreeClass || role == HandsfreeGatewayClass)
                    {
                        _HFRE_agRole = true;
                    }
                    else
                    {
                        _HFRE_agRole = false;
                    }

                    _HFRE_callAnswered = true;
                    _HFRE_networkAvailable = true;
                    _HFRE_bWaiting = false;
                    _HFRE_bInComing = false;
                    _HFRE_g_CurDevIncomingPhoneNumber = "";
                    _HFRE_g_CurDevLastPhoneNum = "";

                    // Every time a link comes up, a new monitor thread starts running
                    // _HFRE_MonitorPhoneStatus, and procThread is pointed at it.
                    worker = new ServiceWorker();
                    procThread = new Thread(new ThreadStart(ServiceWorker.Run));
                    procThread.Start();
                    break;
                }

                case 2306:
                {
                    // On link release the monitor thread is stopped and any pending call is filed
                    // before the numbers are cleared. The state becomes DISCONNECTED.
                    CFBluetooth.WriteLog("HFRE EVENT: SLC_RELEASED_IND");
                    if (_HFRE_localInBandRingtone)
                    {
                        _HFRE_localInBandRingtone = false;
                    }
                    if (procThread != null && procThread.IsAlive)
                    {
                        procThread.Abort();
                    }
                    procThread = null;
                    _HFRE_sm_savePhoneNum();
                    _HFRE_inbrd = false;
                    _HFRE_callStreamCheck = false;
                    _HFRE_callAnswered = true;
                    _HFRE_bWaiting = false;
                    _HFRE_bInComing = false;
                    _HFRE_networkAvailable = false;
                    _HFRE_g_CurDevIncomingPhoneNumber = "";
                    _HFRE_g_CurDevLastPhoneNum = "";
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_DISCONNECTED, 0, null);
                    break;
                }

                case 2329:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  SPKVOL_CHANGED_IND, Vol = " + index.ToString());
                    break;
                }

                case 2328:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  MICVOL_CHANGED_IND, Vol = " + index.ToString());
                    break;
                }

                case 2318:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  VOICE_RECOGN_ACTIVATED_IND");
                    break;
                }

                case 2319:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  VOICE_RECOGN_DEACTIVATED_IND");
                    break;
                }

                case 2330:
                {
                    byte err;
                    ushort atCmd;
                    // AT result block: bytes 0 and 1 hold the command as a 16-bit value and byte 2
                    // holds the result code. The case only logs them.
                    err = *(pArgInt + 2);
                    atCmd = *(ushort*)pArgInt;
                    CFBluetooth.WriteLog("HFRE EVENT:  ATCMD RESULT Cmd = 0x" + atCmd.ToString("X4") + ", RC = 0x" + err.ToString("X2"));
                    break;
                }

                case 2360:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  MANUFACTURERID_IND");
                    if (pArgInt != null)
                    {
                        manfId = "";
                        try
                        {
                            // Each CRLF pair becomes the literal text <cr><lf>. The parser then
                            // stops at '<', which is neither a letter, a digit nor whitespace, so
                            // only the first line's value is kept.
                            manfId = (new string((sbyte*)pArgInt)).Replace("\r\n", "<cr><lf>");
                        }
                        catch (Exception)
                        {
                        }
                        if (manfId.Length > 0)
                        {
                            _HFRE_ParseSomething(manfId);
                        }
                    }
                    break;
                }

                case 2361:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  MODELID_IND");
                    if (pArgInt != null)
                    {
                        modelId = "";
                        try
                        {
                            modelId = (new string((sbyte*)pArgInt)).Replace("\r\n", "<cr><lf>");
                        }
                        catch (Exception)
                        {
                        }
                        if (modelId.Length > 0)
                        {
                            _HFRE_ParseSomething2(modelId);
                        }
                    }
                    break;
                }

                // +CSQ and +CBC go to their own parsers. A +CIND text that contains "))" is
                // treated as the query form, which lists names with ranges such as
                // ("signal",(0,5)) and sets the indexes. Without "))" it is treated as the read
                // form, such as "+CIND: 1,0,4,5". Only the first match runs.
                case 2357:
                {
                    extendedCmd = "";
                    if (pArgInt != null)
                    {
                        extendedCmd = (new string((sbyte*)pArgInt)).Replace("\r\n", "<cr><lf>");
                    }
                    CFBluetooth.WriteLog("HFRE EVENT:  EXTEND_CMD_IND  Data = " + extendedCmd);
                    if (extendedCmd.IndexOf("+CSQ:") != -1)
                    {
                        _HFRE_ParseExtCSQ(extendedCmd);
                    }
                    else if (extendedCmd.IndexOf("+CBC:") != -1)
                    {
                        _HFRE_ParseExtCBC(extendedCmd);
                    }
                    else if (extendedCmd.IndexOf("+CIND:") != -1 && extendedCmd.IndexOf("))") == -1)
                    {
                        _HFRE_ParseExtCINDRead(extendedCmd);
                    }
                    else if (extendedCmd.IndexOf("+CIND:") != -1 && extendedCmd.IndexOf("))") != -1)
                    {
                        _HFRE_ParseExtCINDQuery(extendedCmd);
                    }
                    break;
                }

                case 2333:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  NETWORK_OPERATOR_IND");
                    if (pArgInt != null)
                    {
                        // The operator name is read as zero-terminated text starting at byte 3 of
                        // the block.
                        CFBluetooth.WriteLog("HFRE EVENT:  Operator Name = " + new string((sbyte*)(pArgInt + 3)));
                    }
                    break;
                }

                case 2321:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  NETWORK_UNAVAILABLE_IND");
                    if (_HFRE_localInBandRingtone)
                    {
                        _HFRE_localInBandRingtone = false;
                    }
                    _HFRE_ringCount = 0;
                    _HFRE_bInComing = false;
                    _HFRE_networkAvailable = false;
                    // The state moves to service-not-available only from STANDBY or above. From
                    // lower states only the flags are reset.
                    if (_HFRE_state >= PhoneState.PHONE_STANDBY)
                    {
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_SERIVCE_NOT_AVAILABLE, 0, null);
                    }
                    break;
                }

                case 2320:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  NETWORK_AVAILABLE_IND");
                    _HFRE_networkAvailable = true;
                    // Any state other than service-not-available is left as it is.
                    if (_HFRE_state == PhoneState.PHONE_SERIVCE_NOT_AVAILABLE)
                    {
                        _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_STANDBY, 0, null);
                    }
                    break;
                }

                case 2307:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  AUDIO_CONN_ESTABLISHED_IND");
                    // This flag is what TransferAudio inverts when it asks for an audio transfer.
                    _HFRE_audioActive = true;
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_AUDIO, _HFRE_state, 1, null);
                    break;
                }

                case 2308:
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  AUDIO_CONN_RELEASED_IND");
                    _HFRE_audioActive = false;
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_AUDIO, _HFRE_state, 0, null);
                    break;
                }

                default:
                {
                    byte argByte;
                    argIntHdr = ", dwArg = 0x" + dwArg.ToString("X8");
                    if (pArgInt != null)
                    {
                        argByte = *pArgInt;
                        // The block is read as zero-terminated text for the log.
                        wStr = new string((sbyte*)pArgInt);
                        argIntHdr = argIntHdr + ", pArgInt = 0x" + argByte.ToString("X2");
                        argIntHdr = argIntHdr + ", pArgStr = " + wStr;
                    }
                    CFBluetooth.WriteLog("HFRE:  UNKNOWN EVENT 0x" + dwEvent.ToString("X2") + argIntHdr);
                    break;
                }
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Returns GENERIC below PHONE_INCALL, -2 without a connection and BS_NOT_INITIALIZED when
        /// the stack is not ready. Otherwise it returns the code from a single
        /// Btsdk_HFAP_AudioConnTrans call on _HFRE_HFHandle.
        /// </summary>
        private int _HFRE_TransContAudio([MarshalAs(UnmanagedType.U1)] bool transfer)
        {
            int retVal;
            retVal = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                if (_HFRE_state < PhoneState.PHONE_INCALL)
                {
                    CFBluetooth.WriteLog("HFRE:  Error, Must be active call to transfer audio");
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                if (_HFRE_HFHandle == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Error, Server not connected");
                    return -2;
                }
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                retVal = (int)Module1.Btsdk_HFAP_AudioConnTrans(_HFRE_HFHandle);
                if (retVal == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Btsdk_HFAP_AudioConnTrans: Function Successful");
                }
                else
                {
                    int rc;
                    rc = retVal;
                    CFBluetooth.WriteLog("HFRE:  Btsdk_HFAP_AudioConnTrans Failure: " + rc.ToString("X4"));
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Prepends one entry to a vCard file under PIMHelper.DataFolder\Calls, creating the file
        /// empty if it is missing, then rewrites the whole file so the newest entry comes first.
        /// For 5551234 the entry is BEGIN:VCARD, TEL;CELL:5551234, END:VCARD, each line ending in
        /// CRLF. A null file name or an empty or null number writes nothing.
        /// </summary>
        private void _HFRE_AddCallListEntry(string fileName, string phoneNumber)
        {
            StreamWriter writer;
            StreamReader reader;
            FileStream created;
            FileInfo info;
            string content;
            string entry;
            string filePath;
            writer = null;
            reader = null;
            created = null;
            info = null;
            content = null;
            entry = null;
            try
            {
                if (fileName == null || phoneNumber == null || phoneNumber == "")
                {
                    return;
                }
                CFBluetooth.WriteLog("HFRE:  ReadCallList(): File = " + fileName);
                if (phoneNumber != null && string.Compare(phoneNumber, "") != 0)
                {
                    CFBluetooth.WriteLog("HFRE:  ReadCallList(): New Number = " + phoneNumber);
                }
                filePath = PIMHelper.DataFolder + "\\Calls\\" + fileName;
                if (!File.Exists(filePath))
                {
                    created = File.Create(filePath);
                    created.Flush();
                    created.Close();
                }
                CFBluetooth.WriteLog("HFRE:  ReadCallList(): File = " + fileName);
                info = new FileInfo(filePath);
                reader = info.OpenText();
                content = reader.ReadToEnd();
                reader.Close();
                CFBluetooth.WriteLog("HFRE:  ReadCallList(): Insert entry");
                entry = "BEGIN:VCARD\r\nTEL;CELL:" + phoneNumber + "\r\nEND:VCARD\r\n";
                content = content.Insert(0, entry);
                // Encoding.ASCII writes any non-ASCII character already in the file as '?'.
                writer = new StreamWriter(filePath, false, Encoding.ASCII);
                writer.Write(content);
                writer.Flush();
                writer.Close();
                if (CFBluetooth.CallListEvent != null)
                {
                    CallListType listType;
                    // The list type comes from the file name: och.vcf is outgoing, ich.vcf is
                    // incoming and any other name is missed.
                    if (fileName == "och.vcf")
                    {
                        listType = CallListType.OUTGOING;
                    }
                    else if (fileName == "ich.vcf")
                    {
                        listType = CallListType.INCOMING;
                    }
                    else
                    {
                        listType = CallListType.MISSED;
                    }
                    CFBluetooth.CallListEvent(listType);
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Files at most one entry. A caller-ID number on a call that was never answered goes to
        /// the missed list. A caller-ID number on an answered call goes to the received list.
        /// Otherwise a stored dialed number goes to the outgoing list. With both numbers empty
        /// nothing is written.
        /// </summary>
        private static void _HFRE_sm_savePhoneNum()
        {
            if (!_HFRE_callAnswered && string.Compare(_HFRE_g_CurDevIncomingPhoneNumber, "") != 0)
            {
                _HFRE_thisPtr._HFRE_AddCallListEntry("mch.vcf", _HFRE_g_CurDevIncomingPhoneNumber);
            }
            else if (string.Compare(_HFRE_g_CurDevIncomingPhoneNumber, "") != 0)
            {
                _HFRE_thisPtr._HFRE_AddCallListEntry("ich.vcf", _HFRE_g_CurDevIncomingPhoneNumber);
            }
            else if (string.Compare(_HFRE_g_CurDevLastPhoneNum, "") != 0)
            {
                _HFRE_thisPtr._HFRE_AddCallListEntry("och.vcf", _HFRE_g_CurDevLastPhoneNum);
            }
        }

        /// <summary>
        /// The number is stored as the last dialed number before the stack call, so case 2312 can
        /// report it, and it is cleared again when the dial fails. It is sent as an ANSI buffer
        /// with its strlen length, and the buffer is freed afterwards. A bad length returns -2
        /// here, while Dial reports its own check as INVALID_PHONE_NUMBER.
        /// </summary>
        private static unsafe int _HFRE_StaticDial(string phoneNumber)
        {
            int retVal;
            sbyte* dialStr;
            retVal = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                if (_HFRE_HFHandle == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.GENERIC;
                }
                phoneNumber = CFTools.UnformattedPhoneNumber(phoneNumber);
                if ((phoneNumber.Length < ContactParams.MIN_PHONE_NUMBER_LEN) || (phoneNumber.Length > ContactParams.MAX_PHONE_NUMBER_LEN))
                {
                    CFBluetooth.WriteLog("HFRE:  ERROR  Not a valid phone number, # = " + phoneNumber);
                    return -2;
                }
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.BS_NOT_INITIALIZED;
                }
                CFBluetooth.WriteLog("HFRE:  StaticDial(): " + phoneNumber);
                _HFRE_g_CurDevLastPhoneNum = phoneNumber;
                dialStr = BluetoothNative.AllocAnsiString(phoneNumber);
                retVal = (int)Module1.Btsdk_HFAP_Dial(_HFRE_HFHandle, (void*)dialStr, (ushort)Module1.strlen(dialStr));
                if (retVal == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Btsdk_HFAP_Dial: Function Successful");
                }
                else
                {
                    int rc;
                    _HFRE_g_CurDevLastPhoneNum = "";
                    rc = retVal;
                    CFBluetooth.WriteLog("HFRE:  Btsdk_HFAP_Dial() Failure: 0x" + rc.ToString("X4"));
                }
                BluetoothNative.FreeAnsiString(dialStr);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return retVal;
        }

        private static void _HFRE_ParseExtCSQ(string extCmd)
        {
            int temp, i;
            string csq;
            csq = null;
            try
            {
                // For "+CSQ: 17,99" the scan starts after the prefix, skips to the first digit and
                // collects 17. That value is sent without scaling, unlike the indicator path,
                // which multiplies by 6. Text with no digits throws and is only logged.
                temp = extCmd.IndexOf("+CSQ:") + 5;
                if (temp == -1)
                {
                    return;
                }
                csq = "";
                for (i = temp; i < extCmd.Length; i++, temp++)
                {
                    if (global::System.Char.IsDigit(extCmd, i) == true)
                    {
                        break;
                    }
                }
                while (global::System.Char.IsDigit(extCmd, temp) == true)
                {
                    csq = csq + extCmd.Substring(temp, 1);
                    temp++;
                }
                _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_SIGNAL, _HFRE_state, uint.Parse(csq), null);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        private static void _HFRE_ParseExtCBC(string extCmd)
        {
            int temp, i, j;
            string bcs, bcl;
            bcs = null;
            bcl = null;
            try
            {
                // For "+CBC: 0,80", bcs becomes 0. bcl is read after the first comma in the whole
                // text, giving 80. The event carries int_data 80 and int_exdata 0, with no ×20
                // scaling.
                temp = extCmd.IndexOf("+CBC:") + 5;
                if (temp == -1)
                {
                    return;
                }
                bcs = "";
                for (j = temp; j < extCmd.Length; j++, temp++)
                {
                    if (global::System.Char.IsDigit(extCmd, j) == true)
                    {
                        break;
                    }
                }
                while (global::System.Char.IsDigit(extCmd, temp) == true)
                {
                    bcs = bcs + extCmd.Substring(temp, 1);
                    temp++;
                }
                temp = extCmd.IndexOf(",") + 1;
                bcl = "";
                for (i = temp; i < extCmd.Length; i++, temp++)
                {
                    if (global::System.Char.IsDigit(extCmd, i) == true)
                    {
                        break;
                    }
                }
                while (global::System.Char.IsDigit(extCmd, temp) == true)
                {
                    bcl = bcl + extCmd.Substring(temp, 1);
                    temp++;
                }

                _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_BATTERY, _HFRE_state, uint.Parse(bcl), uint.Parse(bcs), null, null);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Each ("name" starts an entry, and j counts the entries. The name is compared without
        /// case to signal, battchg and chargerconnected. For
        /// ("service",(0,1)),("call",(0,1)),("signal",(0,5)),("battchg",(0,5)), signal gets 2 and
        /// battchg gets 3. The indexes are reset to -1 first, so any name that is missing stays -1.
        /// </summary>
        private static void _HFRE_ParseExtCINDQuery(string extCmd)
        {
            int i, j;
            try
            {
                i = 0;
                j = 0;
                if (extCmd == null)
                {
                    return;
                }
                CFBluetooth.WriteLog(extCmd);
                _HFRE_CINDSignalIndex = -1;
                _HFRE_CINDBattChgIndex = -1;
                _HFRE_CINDBattChgingIndex = -1;
                try
                {
                    while (true)
                    {
                        i = extCmd.IndexOf("(\"", i);
                        if (i == -1)
                        {
                            break;
                        }
                        i = (i + 2);
                        // Substring with a fixed length throws when fewer characters remain. The
                        // inner catch logs it and ends the scan, keeping the indexes set so far.
                        if (string.Compare((extCmd.Substring(i, 6)).ToLower(), "signal") == 0)
                        {
                            _HFRE_CINDSignalIndex = j;
                        }
                        else if (string.Compare((extCmd.Substring(i, 7)).ToLower(), "battchg") == 0)
                        {
                            _HFRE_CINDBattChgIndex = j;
                        }
                        else if (string.Compare((extCmd.Substring(i, 16)).ToLower(), "chargerconnected") == 0)
                        {
                            _HFRE_CINDBattChgingIndex = j;
                        }
                        j++;
                    }
                }
                catch (Exception e)
                {
                    CFBluetooth.WriteLog("HFRE EVENT:  ParseExtCINDQuery() EXCEPTION " + e.Message);
                }
                j = _HFRE_CINDSignalIndex;
                CFBluetooth.WriteLog("HFRE EVENT:  ParseExtCINDQuery() CINDSignalIndex = " + j.ToString());
                j = _HFRE_CINDBattChgIndex;
                CFBluetooth.WriteLog("HFRE EVENT:  ParseExtCINDQuery() CINDBattChgIndex = " + j.ToString());
                j = _HFRE_CINDBattChgingIndex;
                CFBluetooth.WriteLog("HFRE EVENT:  ParseExtCINDQuery() CINDBattChgingIndex = " + j.ToString());
            }
            catch (Exception e2)
            {
                BluetoothNative.WriteErrorLog(e2.Message, e2.StackTrace);
            }
        }

        /// <summary>
        /// Each value is found by skipping as many commas as its index and then reading digits.
        /// With signal at 2 and battchg at 3, "+CIND: 1,0,4,5" gives 4, sent as signal 24 (×6), and
        /// 5, sent as battery 100 (×20) with charging 0 because its index is -1. The battery event
        /// is sent only when the battery index is known.
        /// </summary>
        private static void _HFRE_ParseExtCINDRead(string extCmd)
        {
            int i, j;
            String signalVal, charging;
            String battVal;
            battVal = null;
            charging = null;
            try
            {
                signalVal = "";

                if (_HFRE_CINDSignalIndex != -1)
                {
                    i = extCmd.IndexOf("+CIND:") + 6;
                    if (i == -1)
                        return;
                    // Each step searches from one character past the previous comma, so index 0
                    // reads the first field and index n reads the field after the n-th comma.
                    for (j = 0; j < _HFRE_CINDSignalIndex; j++)
                    {
                        i = extCmd.IndexOf(",", i + 1);
                    }
                    for (j = i; j < extCmd.Length; j++, i++)
                    {
                        if (global::System.Char.IsDigit(extCmd, j) == true)
                        {
                            break;
                        }
                    }
                    while (i < extCmd.Length && global::System.Char.IsDigit(extCmd, i) == true)
                    {
                        signalVal = signalVal + extCmd.Substring(i, 1);
                        i++;
                    }
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_SIGNAL, _HFRE_state, uint.Parse(signalVal) * 6u, null);
                }
                if (string.Compare(signalVal, "") == 0)
                {
                    signalVal = "0";
                }
                battVal = "";
                if (_HFRE_CINDBattChgIndex != -1)
                {
                    i = extCmd.IndexOf("+CIND:") + 6;

                    if (i == -1)
                        return;

                    for (j = 0; j < _HFRE_CINDBattChgIndex; j++)
                    {
                        i = extCmd.IndexOf(",", i + 1);
                    }
                    for (j = i; j < extCmd.Length; j++, i++)
                    {
                        if (global::System.Char.IsDigit(extCmd, j) == true)
                        {
                            break;
                        }
                    }
                    while (i < extCmd.Length && global::System.Char.IsDigit(extCmd, i) == true)
                    {
                        battVal = battVal + extCmd.Substring(i, 1);
                        i++;
                    }
                }
                if (string.Compare(battVal, "") == 0)
                {
                    battVal = "0";
                }
                charging = "";
                if (_HFRE_CINDBattChgingIndex != -1)
                {
                    i = extCmd.IndexOf("+CIND:") + 6;
                    if (i == -1)
                        return;
                    for (j = 0; j < _HFRE_CINDBattChgingIndex; j++)
                    {
                        i = extCmd.IndexOf(",", i + 1);
                    }
                    for (j = i; j < extCmd.Length; j++, i++)
                    {
                        if (global::System.Char.IsDigit(extCmd, j) == true)
                        {
                            break;
                        }
                    }
                    while (i < extCmd.Length && global::System.Char.IsDigit(extCmd, i) == true)
                    {
                        charging = charging + extCmd.Substring(i, 1);
                        i++;
                    }
                }
                if (string.Compare(charging, "") == 0)
                {
                    charging = "0";
                }
                if (_HFRE_CINDBattChgIndex != -1)
                {
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_BATTERY, _HFRE_state, uint.Parse(battVal) * 20u, uint.Parse(charging), null, null);
                }
                CFBluetooth.WriteLog("HFRE EVENT:  ParseExtCIND() CINDSignal = " + signalVal);
                CFBluetooth.WriteLog("HFRE EVENT:  ParseExtCIND() CINDBattChg = " + battVal);
                CFBluetooth.WriteLog("HFRE EVENT:  ParseExtCIND() CINDBattCharging = " + charging);
            }
            catch (Exception e2)
            {
                BluetoothNative.WriteErrorLog(e2.Message, e2.StackTrace);
            }
        }

        /// <summary>
        /// Takes the text after "+CGMI:" from its first letter or digit, then through letters,
        /// digits and whitespace: "+CGMI: AB 12&lt;cr&gt;&lt;lf&gt;" yields "AB 12". The field is
        /// emptied first, so a failed parse leaves it empty.
        /// </summary>
        private static void _HFRE_ParseSomething(string what)
        {
            // Clearing the field before the prefix check means text without "+CGMI:" also leaves
            // the manufacturer empty.
            int idx, j;
            try
            {
                idx = what.IndexOf("+CGMI:");
                _HFRE_g_CurDevManufacture = "";
                if (idx == -1)
                {
                    return;
                }
                idx += 6;
                for (j = idx; j < what.Length; j++, idx++)
                {
                    if (char.IsLetterOrDigit(what, j) == true)
                        break;
                }
                while (idx < what.Length && (char.IsLetterOrDigit(what, idx) == true || char.IsWhiteSpace(what, idx) == true))
                {
                    _HFRE_g_CurDevManufacture = _HFRE_g_CurDevManufacture + what.Substring(idx, 1);
                    idx++;
                }
                CFBluetooth.WriteLog("HFRE:  Phone Manufacturer = " + _HFRE_g_CurDevManufacture);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Same scan, after "+CGMM:", into _HFRE_g_CurDevModel.
        /// </summary>
        private static void _HFRE_ParseSomething2(string what)
        {
            // As in _HFRE_ParseSomething, text without "+CGMM:" leaves the model empty.
            int idx, j;
            try
            {
                idx = what.IndexOf("+CGMM:");
                _HFRE_g_CurDevModel = "";
                if (idx == -1)
                {
                    return;
                }
                idx += 6;
                for (j = idx; j < what.Length; j++, idx++)
                {
                    if (char.IsLetterOrDigit(what, j) == true)
                        break;
                }
                while (idx < what.Length && (char.IsLetterOrDigit(what, idx) == true || char.IsWhiteSpace(what, idx) == true))
                {
                    _HFRE_g_CurDevModel = _HFRE_g_CurDevModel + what.Substring(idx, 1);
                    idx++;
                }
                CFBluetooth.WriteLog("HFRE:  Phone Model = " + _HFRE_g_CurDevModel);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// A STATECHANGE to the current state is dropped. Every other call stores the state in
        /// _HFRE_state first, whatever the event, so an ERROR or RING event that passes a different
        /// state also changes it. Signal and battery callers pass _HFRE_state to leave it
        /// unchanged.
        /// </summary>
        private static void _HFRE_GenStateChangeEvent(PhoneEvent phoneEvent, PhoneState state, uint intData, uint intExData, string strData, string strEx)
        {
            PhoneEventInfo info;
            info = null;
            try
            {
                if (phoneEvent == PhoneEvent.PHONE_EVENT_STATECHANGE && _HFRE_state == state)
                {
                    return;
                }
                _HFRE_state = state;
                info = new valleza.Plugins.Bluetooth.PhoneEventInfo();
                info.hf_event = phoneEvent;
                info.hf_state = state;
                info.int_data = intData;
                info.int_exdata = intExData;
                info.str_data = strData;
                info.str_exdata = strEx;
                CFBluetooth.PhoneEvent(info);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        private static void _HFRE_GenStateChangeEvent(PhoneEvent phoneEvent, PhoneState state, uint intData, string strData)
        {
            // Shorter form that sends int_exdata 0 and str_exdata null.
            _HFRE_GenStateChangeEvent(phoneEvent, state, intData, 0, strData, null);
        }

        /// <summary>
        /// Reads pendingCallListType when it starts. It returns silently when the module is not
        /// initialized, when PBAP or a default phone is missing, or when the stack is not ready.
        /// After the fetch it signals CallListEvent with ALL, whatever type was asked for.
        /// </summary>
        private static void _HFRE_PballThread()
        {
            CallListType type;
            type = pendingCallListType;
            CFBluetooth.WriteLog("HFRE:  GetCallList()");
            if (!_HFRE_initialized)
            {
                return;
            }
            try
            {
                if (_HFRE_pbapSupported && DefaultPhoneHandle != 0)
                {
                    if (Module1.Btsdk_IsSDKInitialized() == 0)
                    {
                        return;
                    }
                    if (Module1.Btsdk_IsBluetoothReady() == 0)
                    {
                        return;
                    }
                    PBAP.GetCallList(DefaultPhoneHandle, type);
                    if (CFBluetooth.CallListEvent != null)
                    {
                        CFBluetooth.CallListEvent(CallListType.ALL);
                    }
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// On success with a nonzero handle, the device becomes the default in both the XML store
        /// and DefaultPhoneHandle, and the PBAP flag found by _HFRE_PairEventJob is saved. The
        /// pairing flags are cleared and PAIRCOMPLETE goes out with 1 or 0. A paused poll restarts
        /// after 500 ms.
        /// </summary>
        private static void _HFRE_PairCompleteJob(uint devHandle, [MarshalAs(UnmanagedType.U1)] bool success)
        {
            PhoneEventInfo info;
            info = null;
            try
            {
                if (success && devHandle != 0)
                {
                    BluetoothXmlStore.SetDeviceAddress(Profile.PROFILE_HF, GapService.GetDeviceBdAddrStr(devHandle));
                    DefaultPhoneHandle = devHandle;
                    if (_HFRE_pbapSupported)
                    {
                        BluetoothXmlStore.SetPhoneField("PBAP", "True");
                    }
                    else
                    {
                        BluetoothXmlStore.SetPhoneField("PBAP", "False");
                    }
                }
                _HFRE_discoveryRunning = false;
                _HFRE_PairStarted = false;
                info = new valleza.Plugins.Bluetooth.PhoneEventInfo();
                info.hf_event = PhoneEvent.PHONE_EVENT_PAIRCOMPLETE;
                info.hf_state = _HFRE_state;
                if (success)
                {
                    info.int_data = 1;
                }
                else
                {
                    info.int_data = 0;
                }
                CFBluetooth.PhoneEvent(info);
                if (_HFRE_bRestorePolling)
                {
                    Thread.Sleep(500);
                    _HFRE_thisPtr.Connect(true);
                    _HFRE_bRestorePolling = false;
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Returns str_data as it stands once CFBluetooth.PhoneEvent returns, so the PIN has to be
        /// filled in during that call. After an exception it returns an empty string.
        /// </summary>
        private static string _HFRE_PinEvent()
        {
            PhoneEventInfo info;
            info = null;
            try
            {
                CFBluetooth.WriteLog("HFRE:  HFRE_Pin_Event()");
                info = new valleza.Plugins.Bluetooth.PhoneEventInfo();
                info.hf_event = PhoneEvent.PHONE_EVENT_PINREQUEST;
                info.hf_state = _HFRE_state;
                CFBluetooth.PhoneEvent(info);
                return info.str_data;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            return string.Empty;
        }

        private static void _HFRE_PairEventJob(DeviceCapabilities caps)
        {
            PhoneEventInfo bondFailInfo;
            PhoneEventInfo noServiceInfo;
            noServiceInfo = null;
            bondFailInfo = null;
            try
            {
                CFBluetooth.WriteLog("HFRE:  PAIR: HFRE_SvcSearch_Event()");
                // Without hands-free or headset the pairing is reported as failed; the log names
                // this as no hf/hs service. Polling is restored at once, with no pause.
                if (!caps.HandsFree && !caps.Headset)
                {
                    CFBluetooth.WriteLog("HFRE:  PAIR: No hf/hs service on this device");
                    noServiceInfo = new valleza.Plugins.Bluetooth.PhoneEventInfo();
                    noServiceInfo.hf_event = PhoneEvent.PHONE_EVENT_PAIRCOMPLETE;
                    noServiceInfo.hf_state = _HFRE_state;
                    noServiceInfo.int_data = 0;
                    CFBluetooth.PhoneEvent(noServiceInfo);
                    if (_HFRE_bRestorePolling)
                    {
                        _HFRE_thisPtr.Connect(true);
                        _HFRE_bRestorePolling = false;
                    }
                    _HFRE_PairStarted = false;
                    _HFRE_discoveryRunning = false;
                    return;
                }
                // From here the device qualifies. Bonding starts, and a successful bond raises
                // nothing here, because PAIRCOMPLETE with 1 comes only from _HFRE_PairCompleteJob.
                // A bond error reports failure, restores polling and resets both the support flags
                // and the pairing flags.
                _HFRE_hfpSupported = true;
                if (caps.Pbap)
                {
                    _HFRE_pbapSupported = true;
                }
                int bondRC = GapService.BondDevice(caps.DeviceHandle);
                if (bondRC != 0)
                {
                    CFBluetooth.WriteLog("HFRE:  ErrorGAP::BondDevice Failure");
                    bondFailInfo = new valleza.Plugins.Bluetooth.PhoneEventInfo();
                    bondFailInfo.hf_event = PhoneEvent.PHONE_EVENT_PAIRCOMPLETE;
                    bondFailInfo.hf_state = _HFRE_state;
                    bondFailInfo.int_data = 0;
                    CFBluetooth.PhoneEvent(bondFailInfo);
                    if (_HFRE_bRestorePolling)
                    {
                        _HFRE_thisPtr.Connect(true);
                        _HFRE_bRestorePolling = false;
                    }
                    _HFRE_hfpSupported = false;
                    _HFRE_pbapSupported = false;
                    _HFRE_PairStarted = false;
                    _HFRE_discoveryRunning = false;
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        private static void _HFRE_ServiceSearchJob(DeviceCapabilities caps)
        {
            try
            {
                // Every search result marks HFP supported. PBAP is set only when the phone book is
                // present, and then all call lists are fetched on a new thread.
                _HFRE_pbapSupported = false;
                _HFRE_hfpSupported = true;
                if (caps.Pbap)
                {
                    CFBluetooth.WriteLog("HFRE: Found PBAP services");
                    _HFRE_pbapSupported = true;
                    BluetoothXmlStore.SetPhoneField("PBAP", "True");
                    // GetCallList hands the work to a new thread, so this callback returns without
                    // waiting for the download.
                    _HFRE_thisPtr.GetCallList(CallListType.ALL);
                }
                CFBluetooth.WriteLog("HFRE:  HFRE_SvcSearch_Event2()");
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// A record with IsPaired set is reported as SEARCHCOMPLETE with int_exdata 1; it ends
        /// discovery and restores any paused poll. Any other record becomes DEVICEFOUND, with the
        /// handle in int_data and the text "address (name)". A device named Car with an empty
        /// address gives "Unknown (Car)".
        /// </summary>
        private static void _HFRE_DiscoveryEventJob(DeviceRecord device)
        {
            PhoneEventInfo info;
            info = null;
            try
            {
                info = new valleza.Plugins.Bluetooth.PhoneEventInfo();
                string address;
                if (device.IsPaired)
                {
                    info.int_exdata = 1;
                }
                else
                {
                    info.int_exdata = 0;
                }
                info.hf_state = _HFRE_state;
                if (device.IsPaired)
                {
                    info.hf_event = PhoneEvent.PHONE_EVENT_SEARCHCOMPLETE;
                    _HFRE_discoveryRunning = false;
                }
                else
                {
                    info.hf_event = PhoneEvent.PHONE_EVENT_DEVICEFOUND;
                    info.int_data = device.Handle;
                    if (device.Address != "")
                    {
                        address = device.Address;
                    }
                    else
                    {
                        address = "Unknown";
                    }
                    info.str_data = address + " (" + device.Name + ")";
                }
                CFBluetooth.PhoneEvent(info);
                if (device.IsPaired && _HFRE_bRestorePolling)
                {
                    _HFRE_thisPtr.Connect(true);
                    _HFRE_bRestorePolling = false;
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// The constructor copies the number into a static field that the static RunDial reads. A
        /// second DialWorker therefore replaces the number for any run that has not yet started.
        /// RunDial matches ThreadStart.
        /// </summary>
        private class DialWorker
        {
            private static string dialNumber;

            public DialWorker(string number)
            {
                dialNumber = string.Copy(number);
            }

            public static void RunDial()
            {
                HandsfreeBluetoothPhone._HFRE_StaticDial(dialNumber);
            }
        }

        /// <summary>
        /// Holds a device handle so that RunBond, a ThreadStart-shaped method, can pass it to
        /// GapService.BondDevice.
        /// </summary>
        private class BondWorker
        {
            private uint bondHandle;
            private GapService gapService;

            public BondWorker(uint devHandle, GapService service)
            {
                bondHandle = devHandle;
                gapService = service;
            }

            public void RunBond()
            {
                GapService.BondDevice(bondHandle);
            }
        }

        /// <summary>
        /// Run is the static entry point used to start procThread. It calls
        /// _HFRE_MonitorPhoneStatus.
        /// </summary>
        private class ServiceWorker
        {
            public ServiceWorker() { }

            public static void Run()
            {
                HandsfreeBluetoothPhone._HFRE_MonitorPhoneStatus();
            }
        }
    }
}
