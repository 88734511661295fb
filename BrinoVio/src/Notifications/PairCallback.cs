/*
 * Declares the callback type that receives a device handle and a success flag, with the flag
 * marshalled as a one-byte value.
 */
namespace Notifications
{

    using BluetoothCallbacks;
    using Providers;
    using Handlers;
    using Gap;
    using Notifications;

    internal delegate void PairCallback(uint deviceHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool success);
}
