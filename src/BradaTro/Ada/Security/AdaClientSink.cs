using System;
using System.Diagnostics;
using System.Globalization;

namespace BradaTro.Ada.Security
{
	public partial class AdaClientSink
	{
		/// <summary>
		/// Keeps the address of the server's key, sent as "address@process id". The address can only be
		/// read inside the server's process; from any other, or on a bad value, none is kept and the
		/// call is authenticated as usual.
		/// </summary>
		private void SaveSharedKey(string s)
		{
			string[] parts = s.Split('@');
			long address;
			sharedLocation = parts.Length == 2 && parts[1] == Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)
				&& long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out address) ? new IntPtr(address) : IntPtr.Zero;
		}
	}
}
