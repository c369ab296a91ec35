using System;
using System.Runtime.InteropServices;
using System.Configuration;
using System.IO;
using System.Diagnostics;

using BradaTro.Utilities;

namespace BradaTro.Web.Code
{
	/// <summary>
	/// This ia helper class handling the scrubbing of HTML content
	/// </summary>
	public class ScrubHelper : IDisposable
	{
		private const string _cat = "WebScrubber";
		private LANDETRO.Utils.CHTMLScrubberClass scrubber;

		/// <summary>
		/// Initializes a new instance of the ScrubHelper class.
		/// </summary>
		public ScrubHelper() : this(ScrubberMode.Normal)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ScrubHelper class.
		/// </summary>
		public ScrubHelper(ScrubberMode mode)
		{
			try
			{
				string settingsDir = ConfigurationSettings.AppSettings["SettingsDir"];
				// Both files are read from SettingsDir. This second path goes to Config alongside
				// the rule file.
				string regKeyPath = Path.Combine(settingsDir, "registrykey_web.ini");
				string iniFile = "";
		
				// Print mode selects a separate rule file. Any other mode value leaves the path
				// empty.
				switch (mode)
				{
					case ScrubberMode.Normal:
						iniFile = Path.Combine(settingsDir, "scrubber.xml");
						break;
					case ScrubberMode.Print:
						iniFile = Path.Combine(settingsDir, "scrubber_print.xml");
						break;
				}

				Trace.WriteLine("Configuring scrubber from: " + iniFile + " and: " + regKeyPath, _cat);
				scrubber = new LANDETRO.Utils.CHTMLScrubberClass();
				scrubber.Config(iniFile, regKeyPath);
			}
			catch(COMException ex)
			{
				Trace.WriteLine("Error: Error configuring scrubber: " + ex.Message, _cat);
				this.Dispose();
			}
		}

		/// <summary>
		/// Call the scrubbing process on a stream
		/// </summary>
		/// <param name="inStream">The source stream</param>
		/// <param name="outStream">The destination stream</param>
		/// <param name="result">Outputs a bool stating if there was actually scrubbing done or not</param>
		/// <returns>True for success, false otherwise</returns>
		public bool ScrubStream(Stream inStream, Stream outStream, out bool result)
		{
			result = false;
			
			if (scrubber == null)
			{
				return false;
			}

			try
			{
				Trace.WriteLine("Scrubbing...", _cat);
				// The scrubber takes COM IStreams, so the managed streams are wrapped.
				UCOMIStream inIStream = new ManagedIStream(inStream);
				UCOMIStream outIStream = new ManagedIStream(outStream);
				int scrubResult = scrubber.ScrubSpec(inIStream, outIStream, string.Empty);
				Trace.WriteLine("OK, scrubbed: " + scrubResult, _cat);
				// Zero means nothing was scrubbed. The method's return value only reports whether
				// the call itself succeeded.
				if (scrubResult == 0)
				{
					result = false;
				}
				else
				{
					result = true;
				}
				return true;
			}	
			catch (COMException cex)
			{
				Trace.WriteLine("Error: COM error: " + cex.Message, _cat);
				return false;
			}
			catch (IOException ioex) 
			{
				Trace.WriteLine("Error: IO error: " + ioex.Message, _cat);
				return false;
			}
		}

		/// <summary>
		/// Make sure the scrubber COM is released
		/// </summary>
		public void Dispose()
		{
			if (scrubber != null)
			{
				// ReleaseComObject returns the remaining reference count. Looping to zero drops
				// every reference held by this wrapper.
				while (Marshal.IsComObject(scrubber) && Marshal.ReleaseComObject(scrubber) > 0) {}
				// Nulling the field makes a second Dispose, including the one from the finalizer,
				// do nothing.
				scrubber = null;
			}
			// Finalization is suppressed once the COM object has been released explicitly.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Destructor, clean the COM object
		/// </summary>
		~ScrubHelper()
		{
			this.Dispose();
		}
	}

}
