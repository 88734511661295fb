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
			int result = Gap.GapService.SetLocalDeviceName2(strDevName);
			return result;
		}

		public override int SetConnectability(bool pairable, bool discoverable)
		{
			int result = Gap.GapService.SetDiscoverable2(discoverable, pairable);
			return result;
		}

		public override string GetLocalDevAddress()
		{
			string result = App.Bluetooth.Interop.BluetoothNative.FormatAddress(Gap.GapService.GetLocalBdAddr());
			return result;
		}

		public override string GetLocalDevName()
		{
			string result;
			// Radio off and stack missing both yield an empty string without querying the stack,
			// so callers cannot tell these two states apart.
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
			// Cleanup runs only on the explicit Dispose path; nothing is released when disposing
			// is false.
			if (disposing)
			{
				ReleaseResources();
			}
		}

		public sealed override void Dispose()
		{
			Dispose(true);
			global::System.GC.SuppressFinalize(this);
		}
	}
}
