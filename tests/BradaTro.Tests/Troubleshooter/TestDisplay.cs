using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BradaTro.Tests.Troubleshooter
{
	/// <summary>
	/// Windows Forms on Mono needs an X display: when DISPLAY is not set (no xvfb-run),
	/// start an Xvfb for this test process, before the first control is made.
	/// </summary>
	static class TestDisplay
	{
		static readonly object gate = new object();

		public static void Ensure()
		{
			lock (gate)
			{
				if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
					return;
				int n = 90;
				while (File.Exists("/tmp/.X" + n + "-lock"))
					n++;
				Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + n + " -nolisten tcp") { UseShellExecute = false });
				// SIGTERM, so that Xvfb removes its lock file.
				EventHandler stop = delegate { try { Process.Start("kill", xvfb.Id.ToString()).WaitForExit(); } catch (Exception) { } };
				AppDomain.CurrentDomain.ProcessExit += stop;
				AppDomain.CurrentDomain.DomainUnload += stop;
				for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++)
					Thread.Sleep(100);
				Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
			}
		}
	}
}
