using System.Text;

namespace BradaTro.Ada.DE
{
	/// <summary>
	/// Utilities
	/// </summary>
	internal class Utils
	{
		/// <summary>
		/// Converts array of bytes to hex string
		/// </summary>
		/// <param name="hexArray"></param>
		/// <returns></returns>
		internal static string	ConvertHexToString(System.Array hexArray)
		{
			// Each byte adds two characters; the capacity is only an initial size.
			StringBuilder	sb	= new StringBuilder(hexArray.Length);
			// Lowercase, zero-padded: bytes 0x0A, 0xFF give "0aff".
			foreach (byte b in hexArray)
				sb.AppendFormat("{0:x2}", b);

			return sb.ToString();
		}
	}
}
