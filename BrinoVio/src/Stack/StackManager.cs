/*
 * Brings the Bluetooth core up and down in a fixed order. InitializeBTCore starts the stack if it
 * is not ready and waits for readiness. It then initializes the connection, GAP, SDP and adapter
 * layers and applies the local name and discovery settings. Shutdown tears the same layers down in
 * reverse order. bIsCoreBTInitialized, exposed as IsInitialized, records whether initialization
 * completed.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using BrinoVio;
using valleza.Plugins.Bluetooth;
using Gap;
using Sdp;
using Connection;
using App.Bluetooth.Interop;

namespace Stack
{
	internal partial class StackManager
	{
		internal static bool IsInitialized
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				bool r0_U = bIsCoreBTInitialized;
				return r0_U;
			}
		}

		internal static BluetoothInterface Bluetooth;

		internal static bool IsActive = false;

		private static bool bIsCoreBTInitialized = false;

		internal static unsafe int Shutdown([MarshalAs(UnmanagedType.U1)] bool bTermCB)
		{

			int ret = 0;

			try
			{
				AdapterCntl.Shutdown();

				SdpService.ShutdownSdp();

				GapService.Shutdown();

				ConnectionManager.Shutdown();

				// The status callback is unregistered and Btsdk_Done called only when no stack
				// reset is pending and bTermCB is false; otherwise those native registrations stay
				// in place.
				if (!Module1.bStackReset && !bTermCB)
				{
					Module1.Btsdk_SetStatusInfoFlag(0);

					Module1.Btsdk_RegisterGetStatusInfoCB4ThirdParty(0);
					Module1.bStatusCBIsInitialized = false;

					// Btsdk_Done runs only while the server is connected; its result is logged but
					// not returned.
					if (Module1.Btsdk_IsServerConnected() == 1)
					{
						ret = Module1.Btsdk_Done();

						if (ret == 0)
						{
							CFBluetooth.WriteLog("BTPRIV:  Stack SDK Shutdown Successfully");
						}
						else
						{
							CFBluetooth.WriteLog("BTPRIV:  Stack SDK Shutdown Error 0x" + ret.ToString("X4"));
						}
					}

					CFBluetooth.WriteLog("BTPRIV:  Core Bluetooth Shutdown Successfully");
				}
				else
				{
					CFBluetooth.WriteLog("BTPRIV:  Shutdown Successfully, BSEvent CB still connected");
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}

			// These flags are cleared even after a caught exception, and NONE is always returned.
			bIsCoreBTInitialized = false;
			Module1.bPortServInited = false;
			Module1.bStackReset = false;
			Module1.bRegUIEvCBFlag = false;
			Module1.bRegisterStateUICBForThirdPartyFlag = false;
			return BTError.NONE;
		}

		private static int InitializeBTCore(InitParams initParams)
		{
			int iInitReturn = 0, iTimeOutCount = 0;
			string sLocalName = null;

			try
			{
				// Repeat calls after a successful init return NONE without touching the stack.
				if (bIsCoreBTInitialized)
				{
					return BTError.NONE;
				}

				if (Module1.Btsdk_IsBluetoothReady() == 0)
				{
					iInitReturn = Module1.Btsdk_StartBluetooth();

					if (iInitReturn == 0)
					{
						CFBluetooth.WriteLog("BTPRIV:  Stack Initialization Successful");
						iInitReturn = 0;
					}
					else
					{
						// Up to four start attempts in total, 750 ms apart, for about 2.25 s of
						// waiting; the last failure's code is returned.
						Thread.Sleep(750);
						iInitReturn = Module1.Btsdk_StartBluetooth();

						if (iInitReturn != 0)
						{
							Thread.Sleep(750);
							iInitReturn = Module1.Btsdk_StartBluetooth();

							if (iInitReturn != 0)
							{
								Thread.Sleep(750);
								iInitReturn = Module1.Btsdk_StartBluetooth();

								if (iInitReturn != 0)
								{
									CFBluetooth.WriteLog("BTPRIV:  Could not initialize Stack: RC = 0x" + iInitReturn.ToString("X4"));
									return iInitReturn;
								}
							}
						}
					}

					while (Module1.Btsdk_IsBluetoothReady() == 0)
					{
						// Polls readiness every 250 ms; the post-increment allows 20 sleeps, about
						// 5 s, before giving up with GENERIC.
						if (iTimeOutCount++ >= 20)
						{
							break;
						}

						Thread.Sleep(250);
					}

					if ((Module1.Btsdk_IsBluetoothReady() == 0) && (iTimeOutCount >= 20))
					{
						{
							return BTError.GENERIC;
						}
					}
				}
				else
				{
					iInitReturn = 0;
				}

				// Layers start in the reverse of Shutdown's order.
				ConnectionManager.Initialize();

				GapService.Initialize(Bluetooth);

				SdpService.InitSdp();

				AdapterCntl.Initialize(Bluetooth);

				CFBluetooth.WriteLog("BTPRIV:  InitDevice()");

				VolatileInitializeSDK();

				sLocalName = GapService.GetLocalDeviceName();
				// The name is only written when it differs under a case-sensitive comparison.
				if (string.Compare(sLocalName, initParams.DevName) != 0)
				{
					GapService.SetLocalDeviceName(initParams.DevName);
				}

				CFBluetooth.WriteLog("BTPRIV:  Local BDADDR: " + BluetoothNative.FormatAddress(GapService.GetLocalBdAddr()));
				CFBluetooth.WriteLog("BTPRIV:  Local Name: " + initParams.DevName);

				GapService.GetDeviceNames();
				// One setting drives both discoverability and pairability; the result of this call
				// is not checked.
				GapService.SetDiscoverable(initParams.DiscoverableAndPairable, initParams.DiscoverableAndPairable);

				// Set only after every step above has run; an exception leaves it false and
				// returns GENERIC.
				bIsCoreBTInitialized = true;
				CFBluetooth.WriteLog("BTPRIV:  Core Bluetooth Initialized");
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
				iInitReturn = BTError.GENERIC;
			}

			return iInitReturn;
		}
	}

}
