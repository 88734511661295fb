/*
 * Controls an OBEX object push service through static state. Initialize sets up OPP through
 * InitializeOpp and registers OBEXEvent with ConnectionManager under class 4357. Destroy closes
 * the push server through obex_Disconnect and unregisters that callback. The constructor only
 * stores the Bluetooth interface, so Initialize is called separately, and disposing an instance
 * runs Destroy.
 */
using System;
using System.Runtime.InteropServices;
using valleza.Plugins.Bluetooth;
using App.Bluetooth.Interop;
using BluetoothCallbacks;
using Connection;

namespace Obex
{
    internal partial class ObexSession : IDisposable
    {
        /// <summary>
        /// All fields are static, so every ObexSession shares one session, and disposing any
        /// instance runs Destroy for all of them.
        /// </summary>
        internal static BrinoVio.BluetoothInterface bluetooth;

        private static uint g_opp_handle = 0;
        private static uint g_obex_devHdl = 0;
        /// <summary>
        /// While true, obex_Disconnect closes the push server and clears the flag.
        /// </summary>
        private static bool g_OPP_bStart = false;
        private static bool initialized = false;

        /// <summary>
        /// Replaces the interface shared by every instance; nothing is initialized here.
        /// </summary>
        internal ObexSession (BrinoVio.BluetoothInterface pBluetoothInst)
        {
            bluetooth = pBluetoothInst;
        }

        private void Release ()
        {
            Destroy ();
        }

        /// <summary>
        /// Runs once per Destroy. A repeat call only replaces the stored interface and returns
        /// GENERIC. Otherwise it returns InitializeOpp's code, where 0 is logged as success.
        /// </summary>
        internal static unsafe int Initialize (BrinoVio.BluetoothInterface pBluetoothInst)
        {
            int result;
            ServiceClassCallback cb = null;

            result = BTError.GENERIC;

            try
            {
                bluetooth = pBluetoothInst;

                CFBluetooth.WriteLog ("OBEX:  Initialize()");

                if (initialized)
                    return result;

                g_obex_devHdl = 0;
                result = InitializeOpp ();

                // The callback is registered, and initialized is set, even when InitializeOpp
                // fails, so Destroy still unregisters it.
                cb = new ServiceClassCallback (OBEXEvent);
                // Destroy unregisters by the same number, so the two values must stay equal.
                ConnectionManager.RegisterCallback (4357, cb);

                if (result != 0)
                {
                    int error = result;
                    CFBluetooth.WriteLog ("OBEX:  Initialization Error, RC = " + error.ToString ());
                }
                else
                {
                    CFBluetooth.WriteLog ("OBEX:  Initialized");
                }

                initialized = true;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog (e.Message, e.StackTrace);
            }
            return result;
        }

        internal static int Destroy ()
        {
            int result;

            try
            {
                // An uninitialized session returns NONE here, whereas PBAP.Destroy returns GENERIC in
                // the same case.
                if (initialized == false)
                {
                    result = BTError.NONE;
                    return (result);
                }

                // Clears the handle, closes the push server, then unregisters the callback.
                // initialized is cleared last, so an exception midway leaves the session marked
                // initialized and returns GENERIC.
                g_obex_devHdl = 0;
                obex_Disconnect ();
                ConnectionManager.UnregisterCallback (4357);
                CFBluetooth.WriteLog ("OBEX:  Destroy(): Exiting");
                initialized = false;

                result = BTError.NONE;
                return (result);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog (e.Message, e.StackTrace);
            }
            result = BTError.GENERIC;

            return (result);
        }

        /// <summary>
        /// Acts only while g_OPP_bStart is true: it passes 0 to
        /// Btsdk_OPPRegisterDealReceiveFileCB4ThirdParty and clears the flag, so a second call does
        /// nothing. Exceptions are logged and leave the result unchanged.
        /// </summary>
        private unsafe static int obex_Disconnect ()
        {
            int result = 0;

            try
            {
                if (g_OPP_bStart == false)
                {
                    result = BTError.NONE;
                }
                else
                {
                    Module1.Btsdk_OPPRegisterDealReceiveFileCB4ThirdParty (0);
                    g_OPP_bStart = false;
                    CFBluetooth.WriteLog ("OPP:  OBEX Push Server Closed");
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog (e.Message, e.StackTrace);
            }

            return (result);
        }

        /// <summary>
        /// Only disposing true runs Release, which calls Destroy for the shared session.
        /// </summary>
        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
                Release ();
        }

        public void Dispose ()
        {
            Dispose (true);
            GC.SuppressFinalize (this);
        }
    }
}
