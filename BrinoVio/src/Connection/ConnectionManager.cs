/*
 * Keeps a table of callbacks per service class and wraps the stack's connect and disconnect calls.
 * RegisterCallback and UnregisterCallback key the shared callbacks table by service class.
 * ConnectDevice and Disconnect first check that the SDK is initialized and Bluetooth is ready,
 * then call into the native layer. Every method catches and logs exceptions instead of throwing,
 * so callers see failure only in return codes or the log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using BrinoVio;
using valleza.Plugins;
using valleza.Plugins.Bluetooth;
using BluetoothCallbacks;
using App.Bluetooth.Interop;

namespace Connection
{
	internal partial class ConnectionManager
	{
		/// <summary>
		/// Keyed by the service class as a decimal string, not the hex form that is logged: class
		/// 0x1108 is stored under "4360".
		/// </summary>
		internal static Hashtable callbacks;
		private static bool isInitialized;

        internal static void RegisterCallback(ushort ServiceClass, ServiceClassCallback SccCallbackInput)
        {
            try
            {
                string sSvcClass;

                sSvcClass = "0x" + ServiceClass.ToString("X4");
                CFBluetooth.WriteLog("CONN:  RegisterCallback(): ServiceClass = " + sSvcClass);
               
                // Hashtable.Add throws on a duplicate key, and the catch only logs it, so a second
                // registration for the same class keeps the first callback.
                callbacks.Add(ServiceClass.ToString(), SccCallbackInput);
            }
            catch (Exception e)
            {
                BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
            }
        }
		
		internal static void UnregisterCallback(ushort ServiceClass)
		{

			try
			{
				string sSvcClass;

				sSvcClass = "0x" + ServiceClass.ToString("X4");
				CFBluetooth.WriteLog("CONN:  UnregisterCallback(): ServiceClass = " + sSvcClass);

				// Removing a class that was never registered does nothing.
				callbacks.Remove(ServiceClass.ToString());
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

        internal static unsafe int ConnectDevice(uint BDAddr, ushort svcClassID, uint* DestConnHdl)
		{
            int ret = BTError.GENERIC;

            try
            {
                uint outConnHdl = 0;

                CFBluetooth.WriteLog("CONN:  Connect()");

                // Both readiness checks return BS_NOT_INITIALIZED, so the caller cannot tell which
                // one failed.
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }

                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }

                ret = Module1.Btsdk_ConnectEx(BDAddr, svcClassID, outConnHdl, DestConnHdl);
				if (ret == 0)
				{
					CFBluetooth.WriteLog("CONN:  Connect(): Btsdk_ConnectEx(): Function Successful");
				}
				else
				{
                    CFBluetooth.WriteLog("CONN:  Btsdk_Connect(Ex) Failure:  0x" + ret.ToString("X4"));
					
                    // Only result 0x409 is retried: up to four more attempts, each after a 2
                    // second wait, so this thread can block about 8 extra seconds. If every retry
                    // still returns 0x409, that code is returned with the destination handle
                    // zeroed; any other failure during the retries ends the loop with that code
                    // and a zeroed handle.
                    if (ret == 0x409)
					{
						for (int i = 0; i < 4; i++)
						{
							Thread.Sleep(2000);

							CFBluetooth.WriteLog("CONN:  Connect(): Btsdk_ConnectEx(): Retrying connection");

                            ret = Module1.Btsdk_ConnectEx(BDAddr, svcClassID, outConnHdl, DestConnHdl);
							if (ret == 0)
							{
								break;
							}
							else if (ret == 0x409)
							{
								*DestConnHdl = 0;
								continue;
							}

							*DestConnHdl = 0;
							break;
						}
					}
					else
					{
						*DestConnHdl = 0;
					}
				}

                CFBluetooth.WriteLog("CONN:  Connect(): Exiting");
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
			
			// After a caught exception this is the code from the last native call, or GENERIC if
			// none ran.
			return ret;

		}


        internal static int Disconnect(uint DestConnHdl)
        {
            int ret;
            ret = BTError.GENERIC;
            
            try
            {
                // A zero handle is rejected before any native call and returns GENERIC.
                if (DestConnHdl == 0)
                {
                    CFBluetooth.WriteLog("CONN: Disconnect(): Invalid Connection Handle 0");
                    return BTError.GENERIC;
                }
                if (Module1.Btsdk_IsSDKInitialized() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }

                if (Module1.Btsdk_IsBluetoothReady() == 0)
                {
                    return BTError.BS_NOT_INITIALIZED;
                }
		        ret = Module1.Btsdk_Disconnect(DestConnHdl);
		        if (ret == 0)
                {
                    CFBluetooth.WriteLog("CONN:  Disconnect(): Btsdk_Disconnect(): Function Successful");
                }
                else
                {
                    CFBluetooth.WriteLog("CONN:  Disconnect(): Btsdk_Disconnect() Failure:  " + ret.ToString());
                }

                DestConnHdl = 0;
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
			
			return ret;
		}
	}
}
