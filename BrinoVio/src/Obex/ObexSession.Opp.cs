/*
 * Registers the object-push server with the native stack and tracks which remote device is
 * connected over OBEX. InitializeOpp creates the inbox folder and builds a block of three pointers
 * in unmanaged memory. It passes the block's address to the stack registration call, and only a
 * zero result sets g_OPP_bStart. OBEXEvent is a stack callback that keeps g_obex_devHdl at the
 * device handle after connect events and at 0 after disconnect events.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using valleza.Plugins.Bluetooth;
using App.Bluetooth.Interop;

namespace Obex
{
    internal partial class ObexSession
    {
        /// <summary>
        /// Starts the object-push server: the stack is handed the received-file and status
        /// callbacks and the inbox where received files go.
        /// </summary>
        private static unsafe int InitializeOpp ()
        {
            // Stays the generic error if anything throws before the registration call returns, so
            // the caller sees a failure.
            int result = BTError.GENERIC;
            try
            {
                // Backslashes become the platform separator, so a configured path written with
                // backslashes still works where the separator is '/'.
                string inbox = BrinoVio.BluetoothInterface.InboxFolder.Replace ('\\', Path.DirectorySeparatorChar);
                Directory.CreateDirectory (inbox);
                // The registration: the file callback, the status callback, the inbox folder.
                nint* registration = (nint*)Marshal.AllocHGlobal (3 * sizeof (nint));
                registration[0] = Module1.ForStack (new Module1.ObexFileHandler (Module1.OnObexFileEvent));
                registration[1] = Module1.ForStack (new Module1.ObexStatusHandler (Module1.OnObexStatusEvent));
                // The folder goes to the stack as a native ANSI string pointer, not as a managed
                // string.
                registration[2] = (nint)BluetoothNative.AllocAnsiString (inbox);
                result = Module1.Btsdk_OPPRegisterDealReceiveFileCB4ThirdParty ((nint)registration);
                if (result == 0)
                {
                    g_OPP_bStart = true;
                    CFBluetooth.WriteLog ("OPP:  OBEX Push Server Started");
                }
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
            return result;
        }

        /// <summary>The object-push connections: the pushing device while it is connected.</summary>
        private static unsafe void OBEXEvent (uint handle, ushort evt, byte* data)
        {
            try
            {
                // The cast reads nothing by itself; only the connect branch dereferences the
                // pointer.
                global::ConnectionProperty* prop = (global::ConnectionProperty*)data;
                CFBluetooth.WriteLog ("OBEX:  OBEXEvent(): evt = 0x" + evt.ToString ("X4"));
                // Both indication and confirmation set the handle, and any other event leaves it
                // unchanged.
                if (evt == Module1.CONN_IND || evt == Module1.CONN_CFM)
                    g_obex_devHdl = prop->device_handle;
                else if (evt == Module1.DISC_IND || evt == Module1.DISC_CFM)
                    g_obex_devHdl = 0;
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
        }
    }
}
