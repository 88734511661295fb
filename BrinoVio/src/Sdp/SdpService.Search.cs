using System;
using valleza.Plugins.Bluetooth;
using Capabilities;
using App.Bluetooth.Interop;

namespace Sdp
{
	internal partial class SdpService
	{
		/// <summary>
		/// Browses a device's services and reports what it offers to the search's callback:
		/// the device's handle, and whether it offers hands-free, headset, A2DP and the phone book.
		/// Returns the browse's result.
		/// </summary>
		internal static unsafe int DoSearchServices(uint devHandle)
		{
			int ret = BTError.GENERIC;
			try
			{
				CFBluetooth.WriteLog("SDP:  DoSearchServices(): DevHdl = 0x" + devHandle.ToString("X8"));
				uint* services = stackalloc uint[32];
				uint count = 32;
				ret = Module1.Btsdk_BrowseRemoteServices(devHandle, services, &count);
				if (ret != 0)
				{
					CFBluetooth.WriteLog("SDP:  DoSearchServices() Failure: RC = " + ret.ToString());
					return ret;
				}
				DeviceCapabilities capabilities = new DeviceCapabilities();
				capabilities.DeviceHandle = devHandle;
				for (uint i = 0; i < count; i++)
				{
					global::RemoteServiceAttributes attributes = new global::RemoteServiceAttributes();
					if (Module1.Btsdk_GetRemoteServiceAttributes(services[i], &attributes) != 0)
					{
						continue;
					}
					switch (attributes.service_class)
					{
						case 0x111F:
							capabilities.HandsFree = true;
							break;
						case 0x1112:
							capabilities.Headset = true;
							break;
						case 0x110A:
							capabilities.A2dp = true;
							break;
						case 0x112F:
							capabilities.Pbap = true;
							break;
					}
				}
				if (serviceCallback != null)
				{
					serviceCallback(capabilities);
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
			return ret;
		}
	}
}
