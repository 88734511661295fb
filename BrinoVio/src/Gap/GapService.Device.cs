/*
 * Wraps the stack's GAP calls: resetting search and pairing state, setting the adapter's class,
 * and turning device handles into names, addresses and DeviceInfo lists. During an inquiry,
 * OnInquiryResult passes each found device to SearchCallback with IsPaired false. GetPasskeyInfo
 * then sends one empty record with IsPaired true, which tells the listener that the search is
 * over. All reads use fixed stack buffers: 64 paired handles, 256 name bytes and 6 address bytes.
 */
using System;
using System.Text;
using BrinoVio;
using valleza.Plugins.Bluetooth;
using Devices;
using Records;
using App.Bluetooth.Interop;

namespace Gap
{
	/// <summary>The kinds of device inquiry.</summary>
	internal enum DiscoveryMode
	{
		Default,
		General,
		Limited
	}

	internal partial class GapService
	{
		/// <summary>The class the adapter announces: an audio device, car audio.</summary>
		private const uint LocalDeviceClass = 0x200420;

		internal static void Initialize(BluetoothInterface pBluetoothInst)
		{
			try
			{
				CFBluetooth.WriteLog("GAP:  Initialize()");
				CF_BTContext = pBluetoothInst;
				cancelInquiry = false;
				searchComplete = false;
				PairHandle = 0;
				// The timer is built once, so calling Initialize again adds no second Elapsed
				// handler; it is not started here.
				if (PairTimer == null)
				{
					PairTimer = new System.Timers.Timer(5000);
					PairTimer.Elapsed += checkpairTimer_Tick;
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

		internal static void Shutdown()
		{
			try
			{
				CFBluetooth.WriteLog("GAP:  Shutdown()");
				if (PairTimer != null)
				{
					// The timer is only disabled, so a later Initialize reuses it.
					PairTimer.Enabled = false;
				}
				// Clearing the module's inquiry and pairing flags keeps a restart from thinking
				// one is still running.
				m_recurring = false;
				Module1.bInquiryInProgress = false;
				Module1.bPairInProgress = false;
				Module1.bOrigPairInProgress = false;
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

		/// <summary>Gives the adapter the class the plug-in announces.</summary>
		internal static void ApplyLocalSettings()
		{
			try
			{
				// The stack's return code is only logged.
				int ret = Module1.Btsdk_SetLocalDeviceClass(LocalDeviceClass);
				CFBluetooth.WriteLog("GAP:  ApplyLocalSettings(): rc = " + ret.ToString());
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

		/// <summary>Asks the paired devices for their names again.</summary>
		internal static unsafe void GetDeviceNames()
		{
			try
			{
				uint* handles = stackalloc uint[64];
				// At most 64 paired devices are read; any beyond that are left out.
				uint count = Module1.Btsdk_GetPairedDevices(handles, 64);
				byte* name = stackalloc byte[256];
				for (uint i = 0; i < count; i++)
				{
					// The length goes to the stack by pointer, so it is set back to the full
					// buffer size on each pass. The name written into the buffer is not read here.
					ushort length = 256;
					Module1.Btsdk_UpdateRemoteDeviceName(handles[i], name, &length);
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

		/// <summary>
		/// The inquiry has ended: the search is over, and unless it was cancelled its callback
		/// gets the record that ends it (IsPaired set).
		/// </summary>
		internal static void GetPasskeyInfo()
		{
			try
			{
				CFBluetooth.WriteLog("GAP:  GetPasskeyInfo()");
				// The inquiry flag and searchComplete are set even when the search was cancelled.
				Module1.bInquiryInProgress = false;
				searchComplete = true;
				// A cancelled search gets no end record.
				if (!cancelInquiry && SearchCallback != null)
				{
					DeviceRecord end = new DeviceRecord();
					end.Name = "";
					end.Address = "";
					end.IsPaired = true;
					SearchCallback(end);
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

		/// <summary>A device found by the inquiry goes to the search's callback.</summary>
		internal static void OnInquiryResult(uint dev_hdl)
		{
			try
			{
				CFBluetooth.WriteLog("GAP:  Inquiry_Result_Cb(): DevHdl = 0x" + dev_hdl.ToString("X8"));
				// The count and last handle are updated even when results are no longer passed on.
				deviceCount++;
				lastHandle = dev_hdl;
				if (!cancelInquiry && SearchCallback != null)
				{
					DeviceRecord device = new DeviceRecord();
					device.Handle = dev_hdl;
					device.Name = GetRemoteDeviceName(dev_hdl);
					device.Address = GetDeviceBdAddrStr(dev_hdl);
					device.IsPaired = false;
					SearchCallback(device);
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

		/// <summary>The paired devices, or only those of a major device class (2 a phone) when one is given.</summary>
		internal static unsafe DeviceInfo[] GetPairedDevices(uint majorClass)
		{
			// On an exception the devices gathered so far are still returned.
			System.Collections.Generic.List<DeviceInfo> devices = new System.Collections.Generic.List<DeviceInfo>();
			try
			{
				uint* handles = stackalloc uint[64];
				uint count = Module1.Btsdk_GetPairedDevices(handles, 64);
				for (uint i = 0; i < count; i++)
				{
					uint deviceClass = 0;
					Module1.Btsdk_GetRemoteDeviceClass(handles[i], &deviceClass);
					// The major class is bits 8 to 12 of the device class. For class 0x5A020C,
					// 0x5A020C >> 8 is 0x5A02, and 0x5A02 & 0x1F is 2, so it is kept when
					// majorClass is 2. A majorClass of 0 keeps every device.
					if (majorClass != 0 && ((deviceClass >> 8) & 0x1F) != majorClass)
					{
						continue;
					}
					DeviceInfo device = new DeviceInfo();
					device.Handle = handles[i];
					device.BdAddr = GetDeviceBdAddrStr(handles[i]);
					device.Name = GetRemoteDeviceName(handles[i]);
					devices.Add(device);
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
			return devices.ToArray();
		}

		private static bool PairedRecordCheck(uint devHandle)
		{
			return IsDevicePaired(devHandle);
		}

		internal static unsafe bool IsDevicePaired(uint devHandle)
		{
			// Because paired starts at 0, only a nonzero byte from the stack counts as paired.
			byte paired = 0;
			Module1.Btsdk_IsDevicePaired(devHandle, &paired);
			return paired != 0;
		}

		internal static unsafe string GetLocalDeviceName()
		{
			byte* name = stackalloc byte[256];
			ushort length = 256;
			// A nonzero return code gives an empty name. Otherwise the returned length is the
			// number of bytes, read as ANSI text.
			if (Module1.Btsdk_GetLocalName(name, &length) != 0)
			{
				return "";
			}
			return new string((sbyte*)name, 0, length);
		}

		/// <summary>The adapter's address, its last byte in Slot1.</summary>
		internal static unsafe ConfigBytes GetLocalBdAddr()
		{
			byte* address = stackalloc byte[6];
			Module1.Btsdk_GetLocalDeviceAddress(address);
			return ToConfigBytes(address);
		}

		internal static unsafe string GetDeviceBdAddrStr(uint devHandle)
		{
			byte* address = stackalloc byte[6];
			if (Module1.Btsdk_GetRemoteDeviceAddress(devHandle, address) != 0)
			{
				return "";
			}
			// An address that the stack cannot give comes back as an empty string rather than a
			// formatted one.
			return BluetoothNative.FormatAddress(ToConfigBytes(address));
		}

		internal static unsafe string GetRemoteDeviceName(uint devHandle)
		{
			byte* name = stackalloc byte[256];
			ushort length = 256;
			if (Module1.Btsdk_GetRemoteDeviceName(devHandle, name, &length) != 0)
			{
				return "";
			}
			return new string((sbyte*)name, 0, length);
		}

		private static unsafe ConfigBytes ToConfigBytes(byte* address)
		{
			ConfigBytes bytes = new ConfigBytes();
			// The bytes are copied in the order the stack wrote them, address[0] into Slot1
			// through address[5] into Slot6.
			bytes.Slot1 = address[0];
			bytes.Slot2 = address[1];
			bytes.Slot3 = address[2];
			bytes.Slot4 = address[3];
			bytes.Slot5 = address[4];
			bytes.Slot6 = address[5];
			return bytes;
		}
	}
}
