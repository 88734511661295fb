/*
 * Runs the A2DP audio sink side of a Bluetooth stack. Public methods search for devices, pair
 * through a service search followed by bonding, choose or delete the default source, and
 * disconnect. Static callbacks receive search results, connection messages and AVRCP buttons, and
 * forward them to CFBluetooth.A2DPEvent as A2DPEventInfo objects. All state is static and shared
 * by every instance: initialized gates Search, Pair, SetDefaultSource and DeleteSource,
 * pairingFlag and devListFlag track a running pairing or listing, and state holds the last
 * reported A2DP state, which every outgoing event carries. Dispose ends in deinitialize, which
 * clears initialized before disconnecting and releasing the sink service name.
 */
using System;
using System.Runtime.InteropServices;
using valleza.Plugins.Bluetooth;
using App.Bluetooth.Interop;
using BluetoothXml;
using Capabilities;
using Devices;
using Gap;
using Handlers;
using Sdp;

namespace BrinoVio
{
    public partial class AudioStreaming : CFStreamingAudio, IDisposable
    {
        private static BluetoothInterface bluetooth;

        /// <summary>
        /// Last A2DP state stored by A2DP_Connection_Event. It is copied into every event raised
        /// here, so button, search and pairing events also report it.
        /// </summary>
        private static A2DPState state;

        /// <summary>
        /// Handle of the default source, set by SetDefaultSource and moved by DeleteSource when
        /// that device is removed. It is a uint, so a ulong handle keeps only its low 32 bits.
        /// </summary>
        private static uint g_a2dp_devHdl = 0;
        /// <summary>
        /// Cleared by deinitialize. While it is false, Search, Pair, SetDefaultSource and
        /// DeleteSource return BTError.GENERIC at once.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Cleared by SetDefaultSource before its service search starts, and set by the service
        /// search callbacks.
        /// </summary>
        private static bool searchDone = false;
        /// <summary>
        /// Raised by Search, Pair and DeleteSource. Lowered by a search cancel, a paired-device
        /// record, a failed pairing step or a completed delete.
        /// </summary>
        private static bool devListFlag = false;
        /// <summary>
        /// Keeps a second Pair call from starting while one is running. The comments in Pair and
        /// A2DP_SvcSearch_Event say when it drops.
        /// </summary>
        private static bool pairingFlag = false;

        /// <summary>
        /// Closes the AVRCP link first, then the A2DP link, each only when its handle is nonzero.
        /// It then zeroes both handles so a repeat call does nothing. The Btsdk_Disconnect codes
        /// are not checked, and BTError.NONE is returned whenever the method completes.
        /// </summary>
        public override int Disconnect ()
        {
            CFBluetooth.WriteLog ("A2DP:  Disconnect()");

            if (Module1.g_avrcp_hdl != 0)
                Module1.Btsdk_Disconnect (Module1.g_avrcp_hdl);
            if (Module1.g_a2dp_hdl != 0)
                Module1.Btsdk_Disconnect (Module1.g_a2dp_hdl);

            Module1.g_a2dp_hdl = 0;
            Module1.g_avrcp_hdl = 0;

            int result = BTError.NONE;

            return result;
        }

        /// <summary>
        /// With cancel false, raises devListFlag and starts a device search whose results arrive
        /// one by one in A2DP_DevList_Event. With cancel true, cancels the search and lowers the
        /// flag after the cancel call. The GapService code is returned unchanged, and an exception
        /// is logged and becomes GENERIC.
        /// </summary>
        public override int Search ([MarshalAs (UnmanagedType.U1)]bool cancel)
        {
            int result = 0;

            try
            {
                if (!initialized)
                    return BTError.GENERIC;

                if (!cancel)
                {
                    devListFlag = true;
                    result = GapService.SearchDevices (A2DP_DevList_Event);
                }
                else
                {
                    result = GapService.CancelSearchDevices ();
                    devListFlag = false;
                }
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
                result = BTError.GENERIC;
            }
            return result;
        }

        /// <summary>
        /// Works in two stages: this method only starts a service search on the device, and
        /// A2DP_SvcSearch_Event then checks for A2DP and bonds. It returns the search start code,
        /// -1027 for an already paired device, or GENERIC when uninitialized or when an exception
        /// comes before the search starts.
        /// </summary>
        public override int Pair (ulong hDevHdl)
        {
            int result = BTError.GENERIC;

            try
            {
                if (!initialized)
                    return BTError.GENERIC;

                // -8 means a pairing is still in progress. A2DP_SvcSearch_Event clears pairingFlag
                // when that attempt fails, and a failed search below when it brings no callback.
                if (pairingFlag)
                    return -8;

                // An already paired device is refused before any flag is set, so this path leaves
                // both flags down.
                if (GapService.IsDevicePaired ((uint)hDevHdl))
                {
                    CFBluetooth.WriteLog ("A2DP:  Pair():  Device already paired");
                    result = -1027;
                    return (result);
                }

                // Both flags stay raised until the service search fails or its callback reports a
                // failure. The uint cast keeps only the low 32 bits of the handle.
                devListFlag = true;
                pairingFlag = true;
                result = SdpService.StartServiceSearch ((uint)hDevHdl, A2DP_SvcSearch_Event, false);
                if (result != BTError.NONE)
                {
                    devListFlag = false;
                    pairingFlag = false;
                }
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Makes a paired device the default A2DP source. Its address goes to BluetoothXmlStore
        /// under Profile.A2DP, its handle to g_a2dp_devHdl, and a service search starts whose
        /// callback sets searchDone. The checks run in order, so choosing the current default
        /// returns NONE before the zero check. For example, with g_a2dp_devHdl still 0, handle 0
        /// returns NONE, not -2.
        /// </summary>
        public override int SetDefaultSource (ulong hDevHdl)
        {
            int result;
            
            // -3 is returned for an unpaired device, GENERIC when an exception is thrown.
            int rc = -3;

            try
            {
                if (!initialized)
                    return BTError.GENERIC;

                // Both calls must report nonzero. If either returns 0, BS_NOT_INITIALIZED comes
                // back before anything is logged or changed.
                if (Module1.Btsdk_IsSDKInitialized () == 0 || Module1.Btsdk_IsBluetoothReady () == 0)
                    return BTError.BS_NOT_INITIALIZED;

                CFBluetooth.WriteLog ("A2DP:  SetDefault():  DevHdl = 0x" + hDevHdl.ToString ("X8"));

                if (hDevHdl == g_a2dp_devHdl)
                    return BTError.NONE;

                if (hDevHdl == 0)
                    return -2;

                if (!GapService.IsDevicePaired ((uint)hDevHdl))
                {
                    CFBluetooth.WriteLog ("A2DP:  Error: SetDefault():  Device must be paired to be default");
                    return rc;
                }

                // The store is written before g_a2dp_devHdl changes, so if the write fails the old
                // default handle is kept and the store's rc is returned.
                rc = BluetoothXmlStore.SetDeviceAddress (Profile.A2DP, GapService.GetDeviceBdAddrStr ((uint)hDevHdl));
                if (rc != 0)
                {
                    CFBluetooth.WriteLog ("A2DP:  ERROR SetDefault():  AppData::SetDefaultBdAddr() rc = " + rc);
                    return rc;
                }

                g_a2dp_devHdl = (uint)hDevHdl;
                searchDone = false;
                rc = SdpService.SearchServices (g_a2dp_devHdl, A2DP_ServiceSearch_Event2);
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
                rc = BTError.GENERIC;
            }
            // This exit log runs after the try finishes or after its exception is caught, but not
            // after an early return. Its own exceptions are swallowed so they cannot replace rc.
            try
            {
                CFBluetooth.WriteLog ("A2DP:  SetDefault() Exiting");
            }
            catch (Exception) { }

            result = rc;
            return result;
        }

        /// <summary>
        /// Disconnects first if the device is the connected A2DP device, then unpairs it and
        /// deletes its record. If it was the default source, the default is re-chosen. A nonzero
        /// code from unpairing or deleting is returned unchanged, and an exception yields GENERIC.
        /// </summary>
        public override int DeleteSource (ulong hDevHdl)
        {
            DeviceInfo[] sources = null;
            
            int rc = BTError.GENERIC;

            try
            {
                if (!initialized)
                    return BTError.GENERIC;

                if (Module1.Btsdk_IsSDKInitialized () == 0 || Module1.Btsdk_IsBluetoothReady () == 0)
                    return BTError.BS_NOT_INITIALIZED;

                devListFlag = true;

                // A2DP_Connection_Event stores the connected device handle in g_remote_a2dp_addr,
                // so this compares handles. A match drops both the AVRCP and the A2DP links
                // through Disconnect.
                if (hDevHdl == Module1.g_remote_a2dp_addr)
                {
                    CFBluetooth.WriteLog ("A2DP:  Delete():  Request to delete connected phone, disconnecting...");
                    this.Disconnect ();
                }

                rc = Module1.Btsdk_UnPairDevice ((uint)hDevHdl);
                if (rc != 0)
                {
                    CFBluetooth.WriteLog ("A2DP:  Delete():  Bluesoleil could not unpair device");
                    return rc;
                }

                rc = Module1.Btsdk_DeleteRemoteDeviceByHandle ((uint)hDevHdl);
                if (rc != 0)
                {
                    devListFlag = false;
                    CFBluetooth.WriteLog ("A2DP:  Delete():  Bluesoleil could not remove device");
                    return rc;
                }

                // The default is replaced only after the delete succeeds. The first entry from
                // GetSources becomes the new default; with none, the fixed address below is stored
                // and the handle set to 0. SetDeviceAddress codes are not checked here.
                if (hDevHdl == g_a2dp_devHdl)
                {
                    sources = GetSources ();
                    if (sources.Length > 0)
                    {
                        BluetoothXmlStore.SetDeviceAddress (Profile.A2DP, sources[0].BdAddr);
                        g_a2dp_devHdl = (uint)sources[0].Handle;
                    }
                    else
                    {
                        BluetoothXmlStore.SetDeviceAddress (Profile.A2DP, "00:00:00:00:00:00");
                        g_a2dp_devHdl = 0;
                    }
                }

                devListFlag = false;
                return BTError.NONE;
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
            return BTError.GENERIC;
        }

        /// <summary>
        /// Construction passes the interface straight to Initialize.
        /// </summary>
        internal AudioStreaming (BluetoothInterface pBluetoothInst)
        {
            Initialize (pBluetoothInst);
        }

        /// <summary>
        /// Runs deinitialize and drops its return code.
        /// </summary>
        private void Release ()
        {   
            deinitialize ();
        }

        /// <summary>
        /// Unregisters and frees any existing sink service name. It then copies pDevName into a new
        /// buffer of pDevNameLength + 1 bytes and registers it with that length. For a length of 8,
        /// nine bytes are allocated: eight for the text and one for the terminator. strcpy copies
        /// up to the source's NUL, so pDevName must end with a NUL within pDevNameLength bytes. A
        /// null pointer or zero length leaves the current registration untouched.
        /// </summary>
        unsafe internal static void SetAudioCard (byte* pDevName, ushort pDevNameLength)
        {
            if (pDevName == null || pDevNameLength == 0)
                return;
            CFBluetooth.WriteLog ("A2DP:  SetAudioCard()");
            if (Module1.a2dp_sink_service_name != null)
            {
                Module1.Btsdk_UnregisterA2DPSNKService ();
                Module1.free ((void*)Module1.a2dp_sink_service_name);
            }

            Module1.a2dp_sink_service_name = (byte*)Module1.malloc (pDevNameLength + 1u);
            Module1.strcpy ((sbyte*)Module1.a2dp_sink_service_name, (sbyte*)pDevName);
            Module1.Btsdk_RegisterA2DPSNKService (pDevNameLength, Module1.a2dp_sink_service_name);
        }

        /// <summary>
        /// Only logs. 0xB01 and 0xB03 get an extra line, which the log text calls AVRCP connect and
        /// disconnect; every other message gets only the hex line. pPara is not read and no event
        /// is raised.
        /// </summary>
        unsafe internal static void OnAvrcpEvent (ushort mesg, byte* pPara)
        {
            CFBluetooth.WriteLog ("A2DP:  A2DP_Connection_Event(): evt = 0x" + mesg.ToString ("X4"));

            switch (mesg)
            {
                case 0xB01:
                    CFBluetooth.WriteLog ("AVRCP connect successful");
                    break;
                case 0xB03:
                    CFBluetooth.WriteLog ("AVRCP disconnected");
                    break;
            }
        }

        /// <summary>
        /// Turns a passthrough button into an A2DPEvent.Button event whose int_data is opid minus
        /// 0x40. For example, opid 0x46 gives 6, is logged as Pause and is sent with int_data 6.
        /// The subtraction is done in int, so opid 0x3F gives -1 and 0x4D gives 13, and both drop
        /// out through the default case.
        /// </summary>
        internal static void OnPassthroughCommand (byte opid, byte state_flag)
        {
            A2DPEventInfo args = null;
            CFBluetooth.WriteLog ("A2DP:  A2DP_Connection_Event(): op_id = 0x" + opid.ToString ("X2") + 
                ", state_flag = " + state_flag.ToString ("X2"));

            // Only a state_flag of 0, which the log text treats as a press, of a button listed
            // below is forwarded; any other value is dropped.
            if (state_flag != 0)
                return;

            args = new A2DPEventInfo ();
            args.a2dp_state = state;
            args.a2dp_event = A2DPEvent.Button;

            switch (opid - 0x40)
            {
                case 0x0:
                    CFBluetooth.WriteLog("The user has pressed down 'Power' button on the AV device's panel");
                    args.int_data = 0;
                    break;
                case 0x1:
                    CFBluetooth.WriteLog ("The user has pressed down 'Volume up' button on the AV device's panel");
                    args.int_data = 1;
                    break;
                case 0x2:
                    CFBluetooth.WriteLog ("The user has pressed down 'Volume down' button on the AV device's panel");
                    args.int_data = 2;
                    break;
                case 0x3:
                    CFBluetooth.WriteLog ("The user has pressed down 'Mute' button on the AV device's panel");
                    args.int_data = 3;
                    break;
                case 0x4:
                    CFBluetooth.WriteLog ("The user has pressed down 'Play' button on the AV device's panel");
                    args.int_data = 4;
                    break;
                case 0x5:
                    CFBluetooth.WriteLog ("The user has pressed down 'Stop' button on the AV device's panel");
                    args.int_data = 5;
                    break;
                case 0x6:
                    CFBluetooth.WriteLog ("The user has pressed down 'Pause' button on the AV device's panel ");
                    args.int_data = 6;
                    break;
                case 0x7:
                    CFBluetooth.WriteLog ("The user has pressed down 'Record' button on the AV device's panel");
                    args.int_data = 7;
                    break;
                case 0x8:
                    CFBluetooth.WriteLog ("The user has pressed down 'Rewind' button on the AV device's panel");
                    args.int_data = 8;
                    break;
                case 0x9:
                    CFBluetooth.WriteLog ("The user has pressed down 'Fast forward' button on the AV device's panel");
                    args.int_data = 9;
                    break;
                case 0xA:
                    CFBluetooth.WriteLog ("The user has pressed down 'Eject' button on the AV device's panel");
                    args.int_data = 10;
                    break;
                case 0xB:
                    CFBluetooth.WriteLog ("The user has pressed down 'Forward' button on the AV device's panel");
                    args.int_data = 11;
                    break;
                case 0xC:
                    CFBluetooth.WriteLog ("The user has pressed down 'Backward' button on the AV device's panel");
                    args.int_data = 12;
                    break;
                default:
                    return;
            }
            if (CFBluetooth.A2DPEvent != null) 
                CFBluetooth.A2DPEvent(args);
            else
                CFBluetooth.WriteLog ("A2DP:  ERROR: No UI callback registered, op_id = 0x" + opid.ToString ("X2"));
        }

        /// <summary>
        /// Shuts down once. Clearing initialized first makes the gated public methods return
        /// GENERIC from then on, and Disconnect, which does not check the flag, still drops any
        /// open links. Nulling the sink name pointer keeps a later SetAudioCard from freeing it
        /// again. A second call finds initialized false and returns GENERIC without touching
        /// anything.
        /// </summary>
        private unsafe int deinitialize ()
        {
            int result;

            CFBluetooth.WriteLog ("A2DP:  Destroy()");

            try
            {
                if (!initialized)
                {
                    CFBluetooth.WriteLog ("A2DP:  Destroy(): Not initialized, exiting");
                    result = BTError.GENERIC;
                    return (result);
                }

                initialized = false;
                this.Disconnect ();

                if (Module1.a2dp_sink_service_name != null)
                {
                    Module1.Btsdk_UnregisterA2DPSNKService ();
                    Module1.free ((void*)Module1.a2dp_sink_service_name);
                    Module1.a2dp_sink_service_name = null;
                }

                return BTError.NONE;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog (e.Message, e.StackTrace);
            }
            result = BTError.GENERIC;

            return (result);
        }

        /// <summary>
        /// evt is the connection handle, mesg the message and pPara the connection properties; a
        /// null pPara means nothing is logged or reported. For class 0x110B, connect cases store
        /// the device and connection handles in Module1 and report Streaming, and disconnect cases
        /// zero both handles and report Idle, all with event Connect. The 0x110C branch, logged as
        /// AVRCP, only stores or clears g_avrcp_hdl. Other classes still reach the listener, with
        /// only name, address and state filled. Exceptions are logged.
        /// </summary>
        unsafe private static void A2DP_Connection_Event (uint evt, ushort mesg, byte* pPara)
        {
            A2DPEventInfo args = null;
            uint devHdl;
            int count;

            try
            {
                args = new A2DPEventInfo ();
                args.a2dp_state = state;

                if (pPara != null)
                {
                    // pPara holds the connection's properties; their service class chooses the
                    // branch below.
                    ConnectionProperty* prop = (ConnectionProperty*)pPara;
                    devHdl = prop->device_handle;
                    CFBluetooth.WriteLog ("A2DP:  A2DP_Connection_Event(): conn_hdl = 0x" + evt.ToString ("X8") +
                        "prop->device_handle = 0x" + devHdl.ToString ("X8"));
                    args.str_data = GapService.GetRemoteDeviceName (devHdl);
                    args.str_exdata = GapService.GetDeviceBdAddrStr (devHdl);

                    if (prop->service_class == 0x110B)
                    {
                        // The shift by one maps mesg 1 to case 0, logged as CONN_IND, and mesg 7
                        // to case 6, logged as CONN_CFM. mesg 0 gives -1 and lands in the default
                        // case.
                        count = mesg - 1;
                        switch (count)
                        {
                            case 0:
                                CFBluetooth.WriteLog ("A2DP:  Receive BTSDK_APP_EV_CONN_IND from " + args.str_data);
                                Module1.g_remote_a2dp_addr = devHdl;
                                Module1.g_a2dp_hdl = evt;
                                args.a2dp_event = A2DPEvent.Connect;
                                // The state is assigned twice, so Streaming is the value reported
                                // and then stored.
                                args.a2dp_state = A2DPState.Connected;
                                args.a2dp_state = A2DPState.Streaming;
                                break;
                            case 1:
                                CFBluetooth.WriteLog ("A2DP:  Receive BTSDK_APP_EV_DISC_IND from " + args.str_data);
                                Module1.g_remote_a2dp_addr = 0x0;
                                Module1.g_a2dp_hdl = 0x0;
                                args.a2dp_event = A2DPEvent.Connect;
                                args.a2dp_state = A2DPState.Idle;
                                break;
                            case 6:
                                CFBluetooth.WriteLog ("A2DP:  Receive BTSDK_APP_EV_CONN_CFM to " + args.str_data);
                                Module1.g_remote_a2dp_addr = devHdl;
                                Module1.g_a2dp_hdl = evt;
                                args.a2dp_event = A2DPEvent.Connect;
                                args.a2dp_state = A2DPState.Connected;
                                args.a2dp_state = A2DPState.Streaming;
                                break;
                            case 7:
                                CFBluetooth.WriteLog ("A2DP:  Receive BTSDK_APP_EV_DISC_CFM to " + args.str_data);
                                Module1.g_remote_a2dp_addr = 0x0;
                                Module1.g_a2dp_hdl = 0x0;
                                args.a2dp_event = A2DPEvent.Connect;
                                args.a2dp_state = A2DPState.Idle;
                                break;
                            default:
                                CFBluetooth.WriteLog ("A2DP:  Receive unknown message 0x" + mesg.ToString ("X4"));
                                break;
                        }
                    }
                    else if (prop->service_class == 0x110C)
                    {
                        count = mesg - 1;
                        switch (count)
                        {
                            case 0:
                                CFBluetooth.WriteLog ("A2DP:  AVRCP: Receive BTSDK_APP_EV_CONN_IND from " + args.str_data);
                                Module1.g_avrcp_hdl = evt;
                                args.a2dp_event = A2DPEvent.AVRCP;
                                break;
                            case 1:
                                CFBluetooth.WriteLog ("A2DP:  AVRCP: Receive BTSDK_APP_EV_DISC_IND from " + args.str_data);
                                Module1.g_avrcp_hdl = 0x0;
                                args.a2dp_event = A2DPEvent.AVRCP;
                                break;
                            case 6:
                                CFBluetooth.WriteLog ("A2DP:  AVRCP: Receive BTSDK_APP_EV_CONN_CFM to " + args.str_data);
                                Module1.g_avrcp_hdl = evt;
                                args.a2dp_event = A2DPEvent.AVRCP;
                                break;
                            case 7:
                                CFBluetooth.WriteLog ("A2DP:  AVRCP: Receive BTSDK_APP_EV_DISC_CFM to " + args.str_data);
                                Module1.g_avrcp_hdl = 0x0;
                                args.a2dp_event = A2DPEvent.AVRCP;
                                break;
                            default:
                                CFBluetooth.WriteLog ("A2DP:  AVRCP: Receive unknown message 0x" + mesg.ToString ("X4"));
                                break;
                        }
                    }
                    // The stored state is updated only when a listener exists; without one it
                    // keeps its previous value. AVRCP and unknown messages carry it unchanged.
                    if (CFBluetooth.A2DPEvent != null)
                    {
                        state = args.a2dp_state;
                        CFBluetooth.A2DPEvent (args);
                    }
                    else
                    {
                        CFBluetooth.WriteLog ("A2DP:  ERROR: No UI callback registered, event = " + mesg.ToString ("X4"));
                    }
                }
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Called once for each search result of the search Search starts. A paired record becomes
        /// SearchDone and lowers devListFlag. An unpaired record becomes Device, with its handle in
        /// int_data and "address (name)" in str_data, using Unknown when the address is empty.
        /// int_exdata is 1 for paired and 0 otherwise.
        /// </summary>
        private static void A2DP_DevList_Event (DeviceRecord device)
        {
            var eventInfo = new A2DPEventInfo ();

            try
            {
                eventInfo.int_exdata = device.IsPaired ? ((ulong)1) : ((ulong)0);
                eventInfo.a2dp_state = state;

                if (device.IsPaired)
                {
                    eventInfo.a2dp_event = A2DPEvent.SearchDone;
                    devListFlag = false;
                }
                else
                {
                    eventInfo.a2dp_event = A2DPEvent.Device;
                    eventInfo.int_data = device.Handle;
                    var _str = device.Address != "" ? device.Address : "Unknown";
                    eventInfo.str_data = _str + " (" + device.Name + ")";
                }
                // There is no null check here. With no listener, the call throws
                // NullReferenceException and the catch logs it.
                CFBluetooth.A2DPEvent (eventInfo);
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Second stage of Pair: it receives the capabilities from Pair's service search and, when
        /// A2DP is listed, bonds with the device by its handle. Each failure reports A2DPEvent.Pair
        /// with int_data 0 and lowers both flags. A successful bond raises no event here.
        /// </summary>
        private static void A2DP_SvcSearch_Event (DeviceCapabilities caps)
        {
            A2DPEventInfo args;
            int rc;

            try
            {
                CFBluetooth.WriteLog ("A2DP:  PAIR: A2DP_SvcSearch_Event()");
                // Without A2DP the pairing is reported as failed (Pair with int_data 0), and
                // both flags are dropped.
                if (!caps.A2dp)
                {
                    CFBluetooth.WriteLog ("A2DP:  PAIR: No a2dp service on this device");
                    args = new A2DPEventInfo ();
                    args.a2dp_event = A2DPEvent.Pair;
                    args.a2dp_state = state;
                    args.int_data = 0;
                    CFBluetooth.A2DPEvent?.Invoke (args);
                    pairingFlag = false;
                    devListFlag = false;
                    return;
                }

                // searchDone is set before bonding and reset if BondDevice returns nonzero. On
                // success, pairingFlag and devListFlag stay raised.
                searchDone = true;
                rc = GapService.BondDevice (caps.DeviceHandle);
                if (rc != 0)
                {
                    CFBluetooth.WriteLog ("A2DP:  ErrorGAP::BondDevice Failure");
                    args = new A2DPEventInfo ();
                    args.a2dp_event = A2DPEvent.Pair;
                    args.a2dp_state = state;
                    args.int_data = 0;
                    CFBluetooth.A2DPEvent?.Invoke (args);
                    searchDone = false;
                    pairingFlag = false;
                    devListFlag = false;
                }
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Callback for the search that SetDefaultSource starts. It ignores caps and only marks the
        /// search done.
        /// </summary>
        private static void A2DP_ServiceSearch_Event2 (DeviceCapabilities caps)
        {
            try
            {
                searchDone = true;
                CFBluetooth.WriteLog ("A2DP:  A2DP_SvcSearch_Event2()");
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Only disposing true runs Release. With false, nothing happens, so no native cleanup runs
        /// on that path.
        /// </summary>
        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
                Release ();
        }

        /// <summary>
        /// Seals the base Dispose. Dispose(true) reaches deinitialize through Release, and
        /// SuppressFinalize keeps the runtime from calling a finalizer for this object.
        /// </summary>
        public sealed override void Dispose ()
        {
            Dispose (true);
            GC.SuppressFinalize (this);
        }
    }
}
