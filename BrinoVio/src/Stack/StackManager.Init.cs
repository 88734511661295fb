using System;
using BrinoVio;
using valleza.Plugins.Bluetooth;
using Gap;
using Connection;
using App.Bluetooth.Interop;

namespace Stack
{
	internal partial class StackManager
	{
		/// <summary>
		/// Starts the core stack for the plug-in: radio, local settings and the stack's callbacks.
		/// Returns zero on success, as InitializeBTCore does.
		/// </summary>
		internal static int Initialize(BluetoothInterface bluetooth, InitParams initParams)
		{
			Bluetooth = bluetooth;
			return InitializeBTCore(initParams);
		}

		/// <summary>
		/// Connects to the stack and hands it the plug-in's callbacks: the device inquiry and
		/// pairing, authorisation, the connection events and the stack's status. Sets the flags
		/// that Shutdown clears.
		/// </summary>
		private static unsafe void VolatileInitializeSDK()
		{
			try
			{
				if (Module1.Btsdk_IsSDKInitialized() == 0)
				{
					Module1.Btsdk_Init();
				}

				if (!Module1.bRegUIEvCBFlag)
				{
					Module1.RegisterCallback(Module1.CB_INQUIRY_RESULT, new Module1.DeviceHandler(GapService.OnInquiryResult));
					Module1.RegisterCallback(Module1.CB_INQUIRY_COMPLETE, new Module1.InquiryCompleteHandler(Module1.StartInquiryCompleteThread));
					Module1.RegisterCallback(Module1.CB_PIN_CODE_REQUEST, new Module1.PinHandler(Module1.OnPinCodeRequest));
					Module1.RegisterCallback(Module1.CB_LINK_KEY_NOTIFY, new Module1.LinkKeyHandler(Module1.OnLinkKeyNotify));
					Module1.RegisterCallback(Module1.CB_AUTH_FAIL, new Module1.DeviceHandler(Module1.OnAuthFail));
					Module1.bRegUIEvCBFlag = true;
				}

				if (!Module1.bRegisterStateUICBForThirdPartyFlag)
				{
					Module1.g_auth_event = Module1.CreateEventA(null, 0, 0, null);
					Module1.RegisterCallback(Module1.CB_AUTHORIZATION, new Module1.AuthorizationHandler(Module1.HandleThirdPartyAuth));
					Module1.RegisterCallback(Module1.CB_CONNECTION_EVENT, new Module1.ConnectionHandler(ConnectionManager.OnConnectionEvent));
					Module1.bRegisterStateUICBForThirdPartyFlag = true;
				}

				if (!Module1.bStatusCBIsInitialized)
				{
					Module1.Btsdk_RegisterGetStatusInfoCB4ThirdParty(Module1.ForStack(new Module1.StatusHandler(OnStackStatus)));
					Module1.Btsdk_SetStatusInfoFlag(1);
					Module1.bStatusCBIsInitialized = true;
				}

				Module1.bPortServInited = true;
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

		/// <summary>The stack's status: 2 tells that the stack server was reset.</summary>
		private static void OnStackStatus(ushort status)
		{
			CFBluetooth.WriteLog("BTPRIV:  Stack status 0x" + status.ToString("X4"));
			if (status == 2)
			{
				Module1.bStackReset = true;
			}
		}
	}

	/// <summary>The local adapter: made ready for the plug-in; it keeps its settings on shutdown.</summary>
	internal class AdapterCntl
	{
		internal static void Initialize(BluetoothInterface pBluetoothInst)
		{
			GapService.ApplyLocalSettings();
		}

		internal static void Shutdown()
		{
		}
	}
}
