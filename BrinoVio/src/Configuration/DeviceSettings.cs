/*
 * Holds one public Code string, set to a fixed value by the constructor.
 */
namespace Configuration
{
    internal class DeviceSettings
    {
        public string Code;

        public DeviceSettings ()
        {
            Code = "D5A84";
        }
    }
}
