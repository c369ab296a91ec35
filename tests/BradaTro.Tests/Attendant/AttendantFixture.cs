namespace BradaTro.Tests.Attendant
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;

	/// <summary>
	/// An installation laid out by tools/install.sh in a temp folder (on a free port) and the
	/// Attendant started in it as the README says; stopped with Enter.
	/// </summary>
	public class AttendantFixture : IDisposable
	{
		public readonly string Dir;
		public readonly int Port;
		/// <summary>When the Attendant said it was running (its watchdog had started).</summary>
		public readonly DateTime Started;
		public readonly Process Process;
		private readonly StringBuilder output = new StringBuilder();

		public AttendantFixture()
		{
			string repo = Path.GetDirectoryName(new Uri(typeof(AttendantFixture).Assembly.CodeBase).LocalPath);
			while (!File.Exists(Path.Combine(repo, "tools/install.sh")))
				repo = Path.GetDirectoryName(repo);
			Dir = Path.Combine(Path.GetTempPath(), "attendant-" + Guid.NewGuid().ToString("N"));
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			Process install = Process.Start(new ProcessStartInfo("/bin/sh", Path.Combine(repo, "tools/install.sh") + " " + Dir + " " + Port) { UseShellExecute = false });
			install.WaitForExit();
			if (install.ExitCode != 0)
				throw new Exception("install.sh failed");

			ProcessStartInfo start = new ProcessStartInfo("mono", "IXROREL.Svc.exe");
			start.WorkingDirectory = Path.Combine(Dir, "bin");
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
			start.UseShellExecute = false;
			start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
			Process = Process.Start(start);
			// not left running when the test host ends without disposing fixtures
			EventHandler end = delegate { if (!Process.HasExited) Process.Kill(); };
			AppDomain.CurrentDomain.DomainUnload += end;
			AppDomain.CurrentDomain.ProcessExit += end;
			Process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			Process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			Process.BeginOutputReadLine();
			Process.BeginErrorReadLine();
			for (int i = 0; i < 600 && !Output.Contains("Attendant running") && !Process.HasExited; i++)
				Thread.Sleep(100);
			if (!Output.Contains("Attendant running"))
			{
				end(null, null);
				throw new Exception("The Attendant did not start:\n" + Output);
			}
			Started = DateTime.Now;
		}

		public string Output
		{
			get { lock (output) return output.ToString(); }
		}

		public string PickupDir
		{
			get { return Path.Combine(Dir, "product/Pickup"); }
		}

		public void Dispose()
		{
			if (!Process.HasExited)
			{
				Process.StandardInput.WriteLine();
				if (!Process.WaitForExit(20000))
					Process.Kill();
			}
			Directory.Delete(Dir, true);
		}
	}
}
