/*
 * Declares the callback type that receives a Capabilities.DeviceCapabilities object.
 */
namespace Gap
{

    using BluetoothCallbacks;
    using Providers;
    using Handlers;
    using Gap;
    using Notifications;

    internal delegate void ServiceCallback(Capabilities.DeviceCapabilities capabilities);
}
