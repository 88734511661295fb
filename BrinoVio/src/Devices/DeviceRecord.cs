/*
 * Plain field holder for a device's handle, name, address and paired flag.
 */
namespace Devices
{
	internal class DeviceRecord
	{
		public uint Handle;
		public string Name;
		public string Address;
		public bool IsPaired;
		public DeviceRecord()
		{
		}
	}
}
