/*
 * Runs device discovery, bonding, local adapter settings and a timer-driven check that a pairing
 * finished, all through static state. Discovery and bonding share in-progress flags held in
 * Module1, and SearchDevices, CancelSearchDevices and BondDevice refuse or clean up based on them.
 * BondDevice cancels any running discovery before pairing. The pair-check timer handler polls the
 * phone list for PairHandle and reports the outcome through PairCallback, while GetUserPinCode
 * supplies a PIN from the registered provider. Methods catch and log exceptions and report failure
 * only through return codes.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using BrinoVio;
using valleza.Plugins;
using valleza.Plugins.Bluetooth;
using System.Timers;
using Sdp;
using Handlers;
using Notifications;
using Providers;
using App.Bluetooth.Interop;

namespace Gap
{
	internal partial class GapService
	{
		/// <summary>
		/// Handle the pair-check timer looks for in the phone list; the timer handler resets it to
		/// 0 once it reports success or gives up.
		/// </summary>
		internal static uint PairHandle = 0;
		internal static Thread WorkerThread = null;
		internal static SearchCallback SearchCallback;
		internal static PairCallback PairCallback;
		internal static PinCodeProvider PinCodeProvider;
		internal static System.Timers.Timer PairTimer;
		private static BluetoothInterface CF_BTContext;
		private static bool m_recurring;
		private static int retryCount;
		private static int deviceCount;
		private static uint lastHandle;
		private static bool cancelInquiry;
		private static bool searchComplete;
		private static IntPtr pinBuffer = IntPtr.Zero;
		private static string passkeyTitle = "Bluetooth Passkey";
		private static string _addrToPairWith = "";
		/// <summary>
		/// Counts timer ticks spent on the current pairing check; the twelfth tick without a match
		/// reports failure.
		/// </summary>
		private static uint _pairBackoffCounter = 0;
		/// <summary>
		/// Set while a timer tick is running, so an overlapping tick returns at once.
		/// </summary>
		private static bool _isPairing = false;
		private static bool pairingStarted = false;

        internal static int SearchDevices(DiscoveryMode mode, SearchCallback callback)
        {
            int ret = 0;


            try
            {
                CFBluetooth.WriteLog("GAP::SearchDevices()");
                
                // This check runs before the readiness checks, so a running inquiry returns -2
                // without touching the SDK.
                if (Module1.bInquiryInProgress)
                {
                    return -2;
                }

                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }

                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }

                // A null callback keeps the previously registered one; otherwise the new one
                // replaces it, since combining with null yields just the new delegate.
                if (callback != null)
                {
                    SearchCallback = null;
                    SearchCallback += callback;
                }

                cancelInquiry = false;
                // Marked busy before the native call so a concurrent search returns -2; the flag
                // is cleared again on failure or exception.
                Module1.bInquiryInProgress = true;
                Module1.iPagedrn = 0;
                Module1.guInquiryClass = 0;

                // Only Limited changes the class, to 512; General and any other mode, including
                // Default, keep the 0 set above.
                switch (mode)
                {
                    case DiscoveryMode.Limited:
                        Module1.guInquiryClass = 512;
                        break;

                    case DiscoveryMode.General:
                        Module1.guInquiryClass = 0;
                        break;
                }

                ret = Module1.Btsdk_StartDeviceDiscovery(Module1.guInquiryClass, 0, 10);
                if (ret == 0)
                {
                    CFBluetooth.WriteLog("GAP:  SearchDevices() Success");
                }
                else
                {
                    CFBluetooth.WriteLog("GAP:  SearchDevices() Failed, RC = " + ret.ToString());
                    Module1.bInquiryInProgress = false;
                }

            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
                Module1.bInquiryInProgress = false;
                ret = BTError.GENERIC;
            }

            return ret;
        }

        internal static int SearchDevices(SearchCallback callback)
        {
            return SearchDevices(DiscoveryMode.Default, callback);
        }

        internal static int CancelSearchDevices()
        {
            try
            {
                CFBluetooth.WriteLog("GAP:  CancelSearchDevices()");

                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }

                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }

                // Set even when no inquiry is running, so the cancel request is recorded either
                // way.
                cancelInquiry = true;

                if (Module1.bInquiryInProgress)
                {
                    int rc = Module1.Btsdk_StopDeviceDiscovery();
                    // On failure the in-progress flag stays set and GENERIC is returned, so a
                    // later search still gets -2.
                    if (rc != 0)
                    {
                        CFBluetooth.WriteLog("GAP:  CancelSearchDevices(): Btsdk_StopDeviceDiscovery() Failed");
                        return BTError.GENERIC;
                    }
                }

                Module1.bInquiryInProgress = false;
                Module1.bStopDiscoveryEvent = false;
                 
                // Short pause after clearing the flags; an exception anywhere in this method is
                // logged and NONE is still returned.
                Thread.Sleep(100);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
           
            return BTError.NONE;
        }

        internal static int BondDevice(uint devHandle)
        {
            // Returned unchanged if an exception is thrown before the pair call, so -3 marks that
            // case, distinct from -2 for busy and -4 for already paired.
            int rc = -3;
            try
            {
                if (devHandle == 0)
                {
                    return BTError.GENERIC;
                }

                if (Module1.bOrigPairInProgress)
                {
                    return -2;
                }

                CFBluetooth.WriteLog("GAP:  BondDevice(): DevHdl = 0x" + devHandle.ToString("X8"));

                if (PairedRecordCheck(devHandle))
				{
					CFBluetooth.WriteLog("GAP:  BondDevice(): Device already paired");
					return -4;
				}
				
                // Discovery is stopped first and its result ignored, so pairing goes ahead even if
                // the stop call failed.
                CancelSearchDevices();

                // Both flags stay set for the whole blocking pair call, so a concurrent BondDevice
                // returns -2 until it finishes.
                Module1.bOrigPairInProgress = true;
                Module1.bPairInProgress = true;

                rc = Module1.Btsdk_PairDevice(devHandle);
                if (rc == 0)
                { 
                    CFBluetooth.WriteLog("GAP:  BondDevice: Function Successful");
                }
				else
				{
                    CFBluetooth.WriteLog("GAP:  BondDevice() Failure:  RC = 0x" + rc.ToString("X4"));
				}

                Module1.bOrigPairInProgress = false;
                Module1.bPairInProgress = false;

                CFBluetooth.WriteLog("GAP:  BondDevice() Exit");

            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
			
			return rc;
		}

        internal static void SetPinCodeProvider(PinCodeProvider provider)
        {
            try
            {
                // Assigning null first has no extra effect; the provider replaces any earlier one,
                // and passing null clears it.
                PinCodeProvider = null;
                PinCodeProvider = provider;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        internal static void SetPairCallback(PairCallback callback)
        {
            try
            {
                // Replaces, rather than combines with, any earlier callback; null turns off the
                // pair-check reports.
                PairCallback = null;
                PairCallback = callback;
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }

        internal static int ResetHci()
        {
            int ret;

            ret = BTError.GENERIC;

			try
			{
				if (ret == 0)
				{
					CFBluetooth.WriteLog("GAP:  ResetHCI() Success");
				}
				else
				{
					CFBluetooth.WriteLog("GAP:  ResetHCI Error : " + ret.ToString());
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}

            return ret;
        }
		

		internal static unsafe int SetLocalDeviceName(string BBname)
		{
			int ret = 0;

			try
			{
				if (BBname == null)
				{
					return BTError.GENERIC;
				}

				CFBluetooth.WriteLog("GAP:  SetLocalDeviceName(): " + BBname);

				// As in SetDiscoverable, readiness failures return -1 rather than
				// BS_NOT_INITIALIZED.
				if (Module1.Btsdk_IsSDKInitialized() == 0)
				{
					return -1;
				}

				if (Module1.Btsdk_IsBluetoothReady() == 0)
				{
					return -1;
				}

				sbyte* pSzData = BluetoothNative.AllocAnsiString(BBname);
                // Length counts the terminating null: "Car" has strlen 3, so 4 is passed.
                ushort iLen = (ushort)(Module1.strlen(pSzData) + 1);

				ret = Module1.Btsdk_SetLocalName((byte*)pSzData, iLen);			
				
				// The native buffer is freed right after the call, before the result is checked,
				// so both result paths release it.
				BluetoothNative.FreeAnsiString(pSzData);
						
				if (ret == 0)
				{
					CFBluetooth.WriteLog("GAP:  SetLocalDeviceName() Successful");
					ret = 0;
				}
				else
				{
                    CFBluetooth.WriteLog("GAP:  SetLocalDeviceName() Error RC = " + ret.ToString());
					return ret;
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
			
			return ret;
		}

        internal static int SetDiscoverable([MarshalAs(UnmanagedType.U1)] bool DeviceDiscoverable, [MarshalAs(UnmanagedType.U1)] bool DevicePairable)
        {
            int ret;
            ret = BTError.GENERIC;

            try
            {
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return -1;
                }

                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return -1;
                }

                ushort btconfig_discoveryDir;

                int btconfig_discoveryMode;

                ushort btconfig_discoveryCfg;
                
                if (DevicePairable == true)
                {
					btconfig_discoveryDir = 1;
                }
                else
                {
					btconfig_discoveryDir = 0;
                }

				if (DeviceDiscoverable == true)
				{
					btconfig_discoveryMode = 8;
				}
				else
				{
					btconfig_discoveryMode = 0;
				}

				// Bit 4 is always set; the pairable flag adds 1 and the discoverable flag adds 8.
				// Both true gives 1|4|8 = 13, both false gives 4.
				btconfig_discoveryCfg = (ushort)(btconfig_discoveryDir | 4u | (uint)btconfig_discoveryMode);

				ret = Module1.Btsdk_SetDiscoveryMode(btconfig_discoveryCfg);
				
				if (ret == 0)
				{
					CFBluetooth.WriteLog("GAP:  SetDiscoverable() Successful");
				}
				else
				{
					CFBluetooth.WriteLog("GAP:  SetDiscoverable() Error RC = "  +   ret.ToString());                
				}
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }

			return ret;
		}

		internal static void ResetPairingTarget(uint handle)
		{
		}

		private static void checkpairTimer_Tick(object sender, ElapsedEventArgs args)
		{
			int x;
            valleza.Plugins.Bluetooth.DeviceInfo[] deviceList = null;
			try
			{
				CFBluetooth.WriteLog("GAP:  checkpairTimer_Tick()");
				// Returns early while another tick is running or when recurring checks are off.
				if (_isPairing || !m_recurring)
				{
					return;
				}

				// No work is done, and the backoff counter does not advance, while the context is
				// uninitialized or the phone is disabled.
				if (!CF_BTContext.IsInitialized || CF_BTContext.Phone.State == valleza.Plugins.Bluetooth.PhoneState.Disabled)
				{
					return;
				}
				
				CFBluetooth.WriteLog("GAP:  checkpairTimer_Tick() Running");
				
				bool pairedDevice = false;

				// The timer is stopped during the scan and restarted at the end only when the
				// check must continue.
				PairTimer.Enabled = false;
				_isPairing = true;
				_pairBackoffCounter++;

				uint handleToCheck = PairHandle;
                
                CFBluetooth.WriteLog("GAP:  checkpairTimer_Tick(): Checking pair to Handle \"0x" + handleToCheck.ToString("X8") + "\"");

                deviceList = CF_BTContext.Phone.GetPhones();
				for (x = 0; x < deviceList.Length; x++)
				{
					CFBluetooth.WriteLog("GAP:  checkpairTimer_Tick(): Comparing Handle \"0x" + deviceList[x].Handle.ToString("X8") + "\"");

					// On a match the callback receives the phone's handle and true, the counter
					// and PairHandle reset, and the timer stays off.
					if (PairHandle == deviceList[x].Handle)
					{
						CFBluetooth.WriteLog("GAP:  checkpairTimer_Tick(): Found pair to " + deviceList[x].BdAddr);
						if (PairCallback != null)
						{
                            PairCallback((uint)deviceList[x].Handle, true);
						}

						_pairBackoffCounter = 0;
						PairHandle = 0;

						pairedDevice = true;
						break;
					}
				}

				// x equals the list length only when no match was found. With the counter at 12,
				// failure is reported with handle 0 and the timer stays off; below 12 the timer is
				// re-enabled for another tick.
				if ((x == deviceList.Length) && (_pairBackoffCounter == 12))
				{
					CFBluetooth.WriteLog("GAP:  checkpairTimer_Tick(): Could not find pair to " + _addrToPairWith);
					if (PairCallback != null)
					{
						PairCallback(0, false);
					}

					_pairBackoffCounter = 0;
					PairHandle = 0;
				}
				else if (!pairedDevice)
				{
					PairTimer.Enabled = true;
				}
				
				_isPairing = false;
			}
			catch (Exception e)
			{
                BluetoothNative.WriteErrorLog("Bluetooth GAP:  " + e.Message, e.StackTrace);
			}
		}

		internal static string GetUserPinCode()
		{
			string pin = null;
			try
			{
				pin = "";
				CFBluetooth.WriteLog("GAP:  GetUserPinCode()");
				if (PinCodeProvider != null)
				{
					// An exception from the provider is caught below, and an empty string is
					// returned instead.
					pin = PinCodeProvider.Invoke();
				}
				else
				{
					// Without a provider the fixed PIN "0000" is used.
					pin = "0000";
				}
				CFBluetooth.WriteLog("GAP:  GetUserPinCode() Exiting");
				return pin;
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}

			return string.Empty;
		}
	}
}
