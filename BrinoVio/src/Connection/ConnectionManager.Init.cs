/*
 * Routes the stack's connection events to callbacks kept per service class in a Hashtable, and
 * closes every connection to a device. Initialize creates the table once and Shutdown empties it
 * and clears the flag, so a later Initialize builds a new table. OnConnectionEvent looks the
 * callback up by the decimal text of the connection's service class, and CloseConnection walks the
 * stack's connection enumeration.
 */
using System;
using System.Collections;
using valleza.Plugins.Bluetooth;
using BluetoothCallbacks;
using App.Bluetooth.Interop;

namespace Connection
{
	internal partial class ConnectionManager
	{
		internal static void Initialize()
		{
			try
			{
				if (isInitialized)
				{
					return;
				}
				CFBluetooth.WriteLog("CONN:  Initialize()");
				// The table is created only here; until then OnConnectionEvent finds no callback
				// and drops the event.
				callbacks = new Hashtable();
				isInitialized = true;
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
				CFBluetooth.WriteLog("CONN:  Shutdown()");
				if (callbacks != null)
				{
					callbacks.Clear();
				}
				isInitialized = false;
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

		/// <summary>
		/// The stack's connection events: each goes to the callback registered for the
		/// connection's service class, with the connection's properties as its data.
		/// </summary>
		internal static unsafe void OnConnectionEvent(uint conn_hdl, ushort evt, global::ConnectionProperty* prop)
		{
			try
			{
				CFBluetooth.WriteLog("CONN:  Connection event 0x" + evt.ToString("X4") + ", ServiceClass = 0x" + prop->service_class.ToString("X4"));
				// A class with no entry gives null from the Hashtable, so its events are only
				// logged.
				ServiceClassCallback callback = callbacks == null ? null : (ServiceClassCallback)callbacks[prop->service_class.ToString()];
				if (callback != null)
				{
					// The properties pass as a byte pointer, and handlers such as the hands-free
					// one cast it back to ConnectionProperty.
					callback(conn_hdl, evt, (byte*)prop);
				}
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}

		/// <summary>Ends every connection to a device.</summary>
		internal static unsafe void CloseConnection(uint devHandle)
		{
			try
			{
				CFBluetooth.WriteLog("CONN:  CloseConnection(): DevHdl = 0x" + devHandle.ToString("X8"));
				global::ConnectionProperty prop = new global::ConnectionProperty();
				uint enumHandle = Module1.Btsdk_StartEnumConnection();
				uint connHandle;
				// Each call fills prop for the returned connection, and a handle of 0 ends the
				// walk.
				while ((connHandle = Module1.Btsdk_EnumConnection(enumHandle, &prop)) != 0)
				{
					if (prop.device_handle == devHandle)
					{
						Disconnect(connHandle);
					}
				}
				Module1.Btsdk_EndEnumConnection(enumHandle);
			}
			catch (Exception e)
			{
				BluetoothNative.WriteErrorLog(e.Message, e.StackTrace);
			}
		}
	}
}
