/*
 * Tracks whether SDP has been initialized and starts service searches for a device, either on a
 * new thread or on the caller's thread. StartServiceSearch checks that the SDK and Bluetooth are
 * ready and stores the callback in one static field. It then hands the device handle to
 * ServiceSearchWorker or calls DoSearchServices directly. Both SearchServices overloads always run
 * asynchronously.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using valleza.Plugins.Bluetooth;
using Gap;
using Sdp;
using App.Bluetooth.Interop;

namespace Sdp
{
	internal partial class SdpService
	{
        private static bool bIsSdpInitialized;
        private static ServiceCallback serviceCallback;

        /// <summary>
        /// Returns NONE on first init and BTError.GENERIC on repeat calls.
        /// </summary>
        internal static int InitSdp()
        {
            int ret = BTError.GENERIC;

            try
            {
                if (bIsSdpInitialized == true)
                    return ret;

                CFBluetooth.WriteLog("SDP:  Init()");

                bIsSdpInitialized = true;
                ret = BTError.NONE;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }

            return ret;
        }

        internal static void ShutdownSdp()
        {

            try
            {
                if (!bIsSdpInitialized)
                    return;

                // Shutdown is a no-op when not initialized; after it, the next InitSdp call
                // returns NONE again.
                bIsSdpInitialized = false;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        internal static int SearchServices(uint devHandle, ServiceCallback callback)
        {
            return StartServiceSearch(devHandle, callback, true);
        }

        internal static int SearchServices(uint devHandle)
        {
            return StartServiceSearch(devHandle, null, true);
        }

        /// <summary>
        /// Async mode returns 0 once the thread starts, before any result. Sync mode returns the
        /// search's result.
        /// </summary>
        internal static int StartServiceSearch(uint devHandle, ServiceCallback callback, [MarshalAs(UnmanagedType.U1)] bool runAsync)
        {
            int ret = BTError.GENERIC;
            Thread searchThread = null;
            ThreadStart searchStart = null;
            ServiceSearchWorker worker = null;

            try
            {
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }

                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }

                serviceCallback = null;
                // The static callback is replaced on every call, in sync mode too, so a later
                // search replaces the callback an earlier async search may still be using; null
                // clears it.
                serviceCallback = callback;

                if (runAsync)
                {
                    worker = new ServiceSearchWorker(devHandle);
                    searchStart = new ThreadStart(worker.RunSearch);
                    searchThread = new Thread(searchStart);
                    // The thread is neither kept nor joined, and the search's result is discarded.
                    searchThread.Start();
                    CFBluetooth.WriteLog("SDP:  SearchServices() Success");
                    ret = 0;
                }
                else
                {
                    ret = DoSearchServices(devHandle);
                }
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }

            return ret;
        }
	}
}

/// <summary>
/// Carries its own copy of the device handle, so each started thread searches the handle it was
/// given.
/// </summary>
internal class ServiceSearchWorker
{
    private uint deviceHandle;

    internal ServiceSearchWorker(uint devHandle)
    {
        deviceHandle = devHandle;
    }

    internal void RunSearch()
    {
        // Exceptions are swallowed here because an unhandled exception on a worker thread would
        // end the process.
        try
        {
            SdpService.DoSearchServices(deviceHandle);
        }
        catch (Exception)
        {
        }
    }
}
