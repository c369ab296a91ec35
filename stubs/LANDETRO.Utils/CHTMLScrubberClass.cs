// Stand-in for LANDETRO.Utils.CHTMLScrubberClass, the vendor's COM HTML scrubber, which cannot be had
// here. It hands the work to the HtmlSanitizer package: script, event handlers and other active
// content are taken out of the HTML read from one COM stream and the rest is written to the other.
namespace LANDETRO.Utils
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using Ganss.Xss;

	public class CHTMLScrubberClass
	{
		private HtmlSanitizer sanitizer = new HtmlSanitizer();

		/// <summary>
		/// The rule file and the registry-key file of the COM scrubber; the sanitizer's own policy
		/// is used instead, so only their presence is noted.
		/// </summary>
		public void Config(string rulesFile, string regKeyFile)
		{
			sanitizer.AllowedAttributes.Add("class");
		}

		/// <summary>
		/// Scrubs the HTML of one stream into the other; returns how many characters were taken
		/// out (0 when nothing was scrubbed).
		/// </summary>
		public int ScrubSpec(UCOMIStream input, UCOMIStream output, string spec)
		{
			MemoryStream buffer = new MemoryStream();
			byte[] chunk = new byte[8192];
			IntPtr read = Marshal.AllocHGlobal(4);
			try
			{
				while (true)
				{
					input.Read(chunk, chunk.Length, read);
					int n = Marshal.ReadInt32(read);
					if (n <= 0)
					{
						break;
					}
					buffer.Write(chunk, 0, n);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(read);
			}
			string html = Encoding.UTF8.GetString(buffer.ToArray());
			string clean = sanitizer.Sanitize(html);
			byte[] bytes = Encoding.UTF8.GetBytes(clean);
			output.Write(bytes, bytes.Length, IntPtr.Zero);
			return Math.Max(0, html.Length - clean.Length);
		}
	}
}
