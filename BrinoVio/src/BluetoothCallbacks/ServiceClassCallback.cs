/*
 * Declares an unsafe callback type that receives a handle, a service class and a raw byte pointer.
 */
namespace BluetoothCallbacks
{

    using BluetoothCallbacks;
    using Providers;
    using Handlers;
    using Gap;
    using Notifications;

    internal unsafe delegate void ServiceClassCallback(uint handle, ushort serviceClass, byte* data);
}
