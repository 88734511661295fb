/*
 * Supplies the fixed first segment of the init key that BluetoothInterface.Initialize assembles
 * and compares.
 */
namespace KeyParts
{
    internal class KeyPartOne
    {
        internal string Value;
        internal KeyPartOne()
        {
            this.Value = "1CF87";
        }
    }
}
