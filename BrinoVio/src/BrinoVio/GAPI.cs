/*
 * Adapts the base Bluetooth generic-access class to the GAP service, forwarding name,
 * connectability and address calls.
 */
namespace BrinoVio
{
	public class GAPI : global::valleza.Plugins.Bluetooth.CFBluetoothGenAccess, global::System.IDisposable
	{
		internal GAPI()
		{
		}

		private void ReleaseResources()
		{
		}

		public override int SetLocalDevName(string strDevName)
		{
			return Gap.GapService.SetLocalDeviceName(strDevName);
		}

		public override int SetConnectability(bool pairable, bool discoverable)
		{
			// The service takes discoverable first, so the two flags are passed in reverse order.
			return Gap.GapService.SetDiscoverable(discoverable, pairable);
		}

		public override string GetLocalDevAddress()
		{
			return App.Bluetooth.Interop.BluetoothNative.FormatAddress(Gap.GapService.GetLocalBdAddr());
		}

		public override string GetLocalDevName()
		{
			// The service is queried only when the radio is on and the stack is present; otherwise
			// the name is empty.
			string result;
			if (Module1.IsRadioOff)
			{
				result = "";
			}
			else if (Module1.IsStackMissing)
			{
				result = "";
			}
			else
			{
				result = Gap.GapService.GetLocalDeviceName();
			}
			return result;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		/// <summary>
		/// Sealed, so subclasses extend cleanup through Dispose(bool).
		/// </summary>
		public sealed override void Dispose()
		{
			Dispose(true);
			global::System.GC.SuppressFinalize(this);
		}
	}
}
