using System;
using System.Runtime.InteropServices;
using System.Threading;
using valleza.Plugins.Bluetooth;
using App.Bluetooth.Interop;
using BluetoothXml;
using Connection;
using Gap;

namespace BrinoVio
{
    public partial class HandsfreeBluetoothPhone
    {
        /// <summary>The phone's service the hands-free unit connects to: hands-free audio gateway.</summary>
        private const ushort HandsfreeGatewayClass = 0x111F;

        /// <summary>The hands-free unit's own service, which the server registers.</summary>
        private const ushort HandsfreeClass = 0x111E;

        /// <summary>How often the status monitor asks the phone for its signal and battery.</summary>
        private const int StatusPollInterval = 2000;

        public override PhoneState State
        {
            get { return _HFRE_state; }
        }

        /// <summary>The paired phones.</summary>
        public override DeviceInfo[] GetPhones()
        {
            return GapService.GetPairedDevices(2);
        }

        /// <summary>The default phone stored in bluetooth.xml; a handle of 0 when it is not paired.</summary>
        public override DeviceInfo GetDefaultPhone()
        {
            string address = BluetoothXmlStore.GetDeviceAddress(Profile.PROFILE_HF);
            foreach (DeviceInfo phone in GetPhones())
            {
                if (phone.BdAddr == address)
                {
                    return phone;
                }
            }
            DeviceInfo none = new DeviceInfo();
            none.BdAddr = address;
            return none;
        }

        /// <summary>Registers the hands-free service and hands the stack the hands-free event callback.</summary>
        private unsafe int _HFRE_OpenHFPServer()
        {
            int result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                CFBluetooth.WriteLog("HFRE:  OpenServer()");
                if (_HFRE_serverOpen)
                {
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                sbyte* name = BluetoothNative.AllocAnsiString("Hands-Free unit");
                _HFRE_lastClientHdl = Module1.Btsdk_RegisterHFPService((byte*)name, HandsfreeClass, 0);
                BluetoothNative.FreeAnsiString(name);
                if (_HFRE_lastClientHdl == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  OpenServer(): Btsdk_RegisterHFPService() Failure");
                    return result;
                }
                Module1.Btsdk_HFAP_APPRegCbk4ThirdParty(Module1.ForStack(new Module1.HfHandler(Module1.ForwardHfEvent)));
                _HFRE_serverOpen = true;
                result = valleza.Plugins.Bluetooth.BTError.NONE;
            }
            catch (Exception exception)
            {
                BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Connects to a phone's hands-free gateway, or with poll starts the thread that keeps
        /// trying the default phone and the other paired phones.
        /// </summary>
        private unsafe int _HFRE_DoConnect(uint devHandle, [MarshalAs(UnmanagedType.U1)] bool poll)
        {
            int result = valleza.Plugins.Bluetooth.BTError.GENERIC;
            try
            {
                if (_HFRE_initialized == false)
                {
                    return result;
                }
                if (poll)
                {
                    _HFRE_pollThread = new Thread(new ThreadStart(_HFRE_PollConnect));
                    _HFRE_pollThread.Start();
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                if (devHandle == 0)
                {
                    CFBluetooth.WriteLog("HFRE:  Connect(): No phone to connect");
                    return result;
                }
                if (_HFRE_HFHandle != 0)
                {
                    return valleza.Plugins.Bluetooth.BTError.NONE;
                }
                _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_CONNECTING, 0, "");
                uint connHandle = 0;
                result = ConnectionManager.ConnectDevice(devHandle, HandsfreeGatewayClass, &connHandle);
                if (result != 0 && _HFRE_state == PhoneState.PHONE_CONNECTING)
                {
                    _HFRE_GenStateChangeEvent(PhoneEvent.PHONE_EVENT_STATECHANGE, PhoneState.PHONE_DISCONNECTED, 0, "");
                }
            }
            catch (Exception exception)
            {
                BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// The connection events of the hands-free service classes: a connection sets the link's
        /// handle and the phone's address, its end clears them and ends a disconnect.
        /// </summary>
        private static unsafe void _HFRE_SvcClass_Callback(uint handle, ushort evt, byte* data)
        {
            try
            {
                global::ConnectionProperty* prop = (global::ConnectionProperty*)data;
                CFBluetooth.WriteLog("HFRE:  SvcClass_Callback(): evt = 0x" + evt.ToString("X4") + ", conn = 0x" + handle.ToString("X8"));
                if (evt == Module1.CONN_IND || evt == Module1.CONN_CFM)
                {
                    _HFRE_HFHandle = handle;
                    _HFRE_clientBdAddr = prop->device_handle;
                }
                else if ((evt == Module1.DISC_IND || evt == Module1.DISC_CFM) && handle == _HFRE_HFHandle)
                {
                    _HFRE_HFHandle = 0;
                    _HFRE_clientBdAddr = 0;
                    _HFRE_disconnecting = false;
                }
            }
            catch (Exception exception)
            {
                BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
            }
        }

        /// <summary>
        /// Runs while the phone is connected: dials a number kept while connecting, then asks the
        /// phone for its indicators (signal, battery), whose replies come back as events.
        /// </summary>
        private static unsafe void _HFRE_MonitorPhoneStatus()
        {
            try
            {
                for (int i = 0; i < 50 && _HFRE_state < PhoneState.PHONE_STANDBY && _HFRE_HFHandle != 0; i++)
                {
                    Thread.Sleep(100);
                }
                if (!string.IsNullOrEmpty(_HFRE_g_NumString) && _HFRE_state == PhoneState.PHONE_STANDBY)
                {
                    new DialWorker(_HFRE_g_NumString);
                    _HFRE_g_NumString = "";
                    new Thread(new ThreadStart(DialWorker.RunDial)).Start();
                }
                bool indicatorsKnown = false;
                while (_HFRE_HFHandle != 0)
                {
                    if (_HFRE_bPollSignalBattery)
                    {
                        string command = indicatorsKnown ? "AT+CIND?\r" : "AT+CIND=?\r";
                        sbyte* text = BluetoothNative.AllocAnsiString(command);
                        Module1.Btsdk_HFP_ExtendCmd(_HFRE_HFHandle, text, (ushort)command.Length, 2000);
                        BluetoothNative.FreeAnsiString(text);
                        indicatorsKnown = true;
                    }
                    Thread.Sleep(StatusPollInterval);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception exception)
            {
                BluetoothNative.WriteErrorLog(exception.Message, exception.StackTrace);
            }
        }
    }
}
