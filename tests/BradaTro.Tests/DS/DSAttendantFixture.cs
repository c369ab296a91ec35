namespace BradaTro.Tests.DS
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Xml;
	using BradaTro.CS;
	using BradaTro.DS;

	/// <summary>
	/// An installation laid out by tools/install.sh whose data sources are an active IMAP mailbox
	/// (three messages), an inactive one (one message) and an active Exchange store; the Attendant is
	/// started in it with the data-source plug-in alone (the Enveloper would take the .raw files away).
	/// </summary>
	public class DSAttendantFixture : IDisposable
	{
		public readonly string Dir;
		public readonly int Port;
		public readonly string Mailbox;
		public readonly string InactiveMailbox;
		public readonly List<byte[]> Held;
		public readonly Process Process;
		private readonly StringBuilder output = new StringBuilder();

		public DSAttendantFixture()
		{
			ImapServer.EnsureStarted();
			Mailbox = ImapServer.CreateMailbox(new byte[][] { ImapServer.Message(1, 300), ImapServer.Message(2, 51200), ImapServer.Message(3, 130000) }, out Held);
			List<byte[]> inactive;
			InactiveMailbox = ImapServer.CreateMailbox(new byte[][] { ImapServer.Message(4, 300) }, out inactive);

			string repo = Path.GetDirectoryName(new Uri(typeof(DSAttendantFixture).Assembly.CodeBase).LocalPath);
			while (!File.Exists(Path.Combine(repo, "tools/install.sh")))
				repo = Path.GetDirectoryName(repo);
			Dir = Path.Combine(Path.GetTempPath(), "ds-attendant-" + Guid.NewGuid().ToString("N"));
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Process install = Process.Start(new ProcessStartInfo("/bin/sh", Path.Combine(repo, "tools/install.sh") + " " + Dir + " " + Port) { UseShellExecute = false });
			install.WaitForExit();
			if (install.ExitCode != 0)
				throw new Exception("install.sh failed");

			string config = Path.Combine(Dir, "bin/IXROREL.Svc.exe.config");
			string text = File.ReadAllText(config);
			Match plugins = Regex.Match(text, "<plugins>.*?</plugins>", RegexOptions.Singleline);
			text = text.Replace(plugins.Value, "<plugins>" + Regex.Match(plugins.Value, "<add [^>]*DSScheduler[^>]*>").Value + "</plugins>");
			File.WriteAllText(config, text);

			WriteDataSources();

			ProcessStartInfo start = new ProcessStartInfo("mono", "IXROREL.Svc.exe");
			start.WorkingDirectory = Path.Combine(Dir, "bin");
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
			start.UseShellExecute = false;
			start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
			Process = Process.Start(start);
			Process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			Process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			Process.BeginOutputReadLine();
			Process.BeginErrorReadLine();
			for (int i = 0; i < 300 && !Output.Contains("Attendant running") && !Process.HasExited; i++)
				Thread.Sleep(100);
			if (!Output.Contains("Attendant running"))
				throw new Exception("The Attendant did not start:\n" + Output);
		}

		/// <summary>
		/// Through the configuration service, as the web's data-source pages save them.
		/// </summary>
		private void WriteDataSources()
		{
			AppDomain domain = AppDomain.CreateDomain("cs", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				CSCoordinator coordinator = (CSCoordinator)domain.CreateInstanceAndUnwrap(typeof(CSCoordinator).Assembly.FullName, typeof(CSCoordinator).FullName);
				coordinator.Init(Path.Combine(Dir, "settings"));
				ExOleDbLocation exchange = new ExOleDbLocation();
				exchange.Mailbox = "archive@example.com";
				CSDataSources sources = new CSDataSources();
				sources.Locations = new Location[] {
					Source(LocationType.Imap, true, ImapServer.Location(Mailbox, "secret")),
					Source(LocationType.Imap, false, ImapServer.Location(InactiveMailbox, "secret")),
					Source(LocationType.File, true, ExOleDbLocation.SaveXml(exchange)) };
				coordinator.DataSources = sources;
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static Location Source(LocationType type, bool active, string xml)
		{
			Location location = new Location();
			location.Type = type;
			location.Active = active;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			location.Config = doc.DocumentElement;
			return location;
		}

		public string Output
		{
			get { lock (output) return output.ToString(); }
		}

		public string TargetDir
		{
			get { return Path.Combine(Dir, "data/DSTargetDir"); }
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
			ImapServer.Delete(Mailbox);
			ImapServer.Delete(InactiveMailbox);
		}
	}
}
