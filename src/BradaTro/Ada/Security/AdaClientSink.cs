using System;
using System.Globalization;

namespace BradaTro.Ada.Security
{
	public partial class AdaClientSink
	{
		/// <summary>
		/// Keeps the address of the server's key, sent as keyHandle.ToString(); a bad value leaves none.
		/// </summary>
		private void SaveSharedKey(string s)
		{
			long address;
			sharedLocation = long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out address) ? new IntPtr(address) : IntPtr.Zero;
		}
	}
}
