using System;
using App.Bluetooth.Interop;

namespace BrinoVio
{
    public partial class BTSetup
    {
        /// <summary>
        /// Asks the stack for the activation information of a licence key: the text it gives, or
        /// null when it refuses.
        /// </summary>
        private unsafe string RequestActivationKey(string licenseKey)
        {
            string result = null;
            sbyte* key = BluetoothNative.AllocAnsiString(licenseKey);
            sbyte* information = (sbyte*)Module1.malloc(1024);
            try
            {
                uint rc = Module1.Btsdk_GetActivationInformation(key, information, 1024);
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog("BT: RequestActivationKey(): rc = 0x" + rc.ToString("X4"));
                if (rc == 0)
                {
                    result = new string(information);
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
            Module1.free(information);
            BluetoothNative.FreeAnsiString(key);
            return result;
        }
    }
}
