/// <summary>
/// Holds one string, DefaultCode, set to a fixed five-character value in every new instance.
/// </summary>
internal class DeviceSettings
{
    internal string DefaultCode;

    internal DeviceSettings()
    {
        DefaultCode = "K7BD2";
    }
}
