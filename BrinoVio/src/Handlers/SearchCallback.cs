/*
 * Declares the callback type that receives one Devices.DeviceRecord.
 */
namespace Handlers
{

    using BluetoothCallbacks;
    using Providers;
    using Handlers;
    using Gap;
    using Notifications;

    internal delegate void SearchCallback(Devices.DeviceRecord device);
}
