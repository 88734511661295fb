/*
 * Plain field holder for a device handle and ten boolean flags, with no behaviour of its own.
 */
namespace Capabilities
{
	internal class DeviceCapabilities
	{
		public uint DeviceHandle;
		public bool HandsFree;
		public bool Headset;
		public bool Feature3;
		public bool Feature4;
		public bool Feature5;
		public bool Feature6;
		public bool A2dp;
		public bool Feature8;
		public bool Feature9;
		public bool Pbap;
		public DeviceCapabilities()
		{
		}
	}
}
