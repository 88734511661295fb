using System;
using valleza.Plugins.Bluetooth;
using App.Bluetooth.Interop;
using BluetoothCallbacks;
using BluetoothXml;
using Connection;
using Gap;

namespace BrinoVio
{
    public partial class AudioStreaming
    {
        /// <summary>
        /// Registers the audio sink service under the adapter's name, follows the A2DP and AVRCP
        /// connections, and hands the stack the AVRCP event and button callbacks.
        /// </summary>
        private unsafe void Initialize (BluetoothInterface pBluetoothInst)
        {
            try
            {
                bluetooth = pBluetoothInst;
                CFBluetooth.WriteLog ("A2DP:  Initialize()");
                if (initialized)
                    return;

                string sinkName = GapService.GetLocalDeviceName ();
                sbyte* name = BluetoothNative.AllocAnsiString (sinkName);
                SetAudioCard ((byte*)name, (ushort)sinkName.Length);
                BluetoothNative.FreeAnsiString (name);

                ConnectionManager.RegisterCallback (0x110B, new ServiceClassCallback (A2DP_Connection_Event));
                ConnectionManager.RegisterCallback (0x110C, new ServiceClassCallback (A2DP_Connection_Event));
                Module1.RegisterCallback (Module1.CB_AVRCP_EVENT, new Module1.AvrcpHandler (Module1.ForwardA2dpEvent));
                Module1.RegisterCallback (Module1.CB_AVRCP_PASSTHROUGH, new Module1.PassthroughHandler (Module1.ForwardA2dpState));

                // The stored default source, when it is still paired.
                string address = BluetoothXmlStore.GetDeviceAddress (Profile.A2DP);
                foreach (DeviceInfo source in GetSources ())
                {
                    if (source.BdAddr == address)
                        g_a2dp_devHdl = (uint)source.Handle;
                }
                state = A2DPState.Idle;
                initialized = true;
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
        }

        /// <summary>The paired devices that can stream audio.</summary>
        public override DeviceInfo[] GetSources ()
        {
            return GapService.GetPairedDevices (0);
        }
    }
}
