/*
 * Declares a parameterless callback type that returns a string.
 */
namespace Providers
{

    using BluetoothCallbacks;
    using Providers;
    using Handlers;
    using Gap;
    using Notifications;

    internal delegate string PinCodeProvider();
}
