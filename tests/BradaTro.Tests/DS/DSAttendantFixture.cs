namespace BradaTro.Tests.DS
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Xml;
	using BradaTro.CS;
	using BradaTro.DS;
	using BradaTro.Tests.Attendant;

	/// <summary>
	/// An installation laid out by tools/install.sh whose data sources are an active IMAP mailbox
	/// (three messages), an inactive one (one message) and an active Exchange store; the Attendant is
	/// started in it with the data-source plug-in alone (the Enveloper would take the .raw files away).
	/// </summary>
	public class DSAttendantFixture : AttendantFixture
	{
		public readonly string Mailbox;
		public readonly string InactiveMailbox;
		public readonly List<byte[]> Held;

		public DSAttendantFixture() : base("ds-attendant-")
		{
			ImapServer.EnsureStarted();
			Mailbox = ImapServer.CreateMailbox(new byte[][] { ImapServer.Message(1, 300), ImapServer.Message(2, 51200), ImapServer.Message(3, 130000) }, out Held);
			List<byte[]> inactive;
			InactiveMailbox = ImapServer.CreateMailbox(new byte[][] { ImapServer.Message(4, 300) }, out inactive);

			string config = Path.Combine(Dir, "bin/IXROREL.Svc.exe.config");
			string text = File.ReadAllText(config);
			Match plugins = Regex.Match(text, "<plugins>.*?</plugins>", RegexOptions.Singleline);
			text = text.Replace(plugins.Value, "<plugins>" + Regex.Match(plugins.Value, "<add [^>]*DSScheduler[^>]*>").Value + "</plugins>");
			File.WriteAllText(config, text);

			WriteDataSources();
			Start();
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

		public string TargetDir
		{
			get { return Path.Combine(Dir, "data/DSTargetDir"); }
		}

		public override void Dispose()
		{
			base.Dispose();
			ImapServer.Delete(Mailbox);
			ImapServer.Delete(InactiveMailbox);
		}
	}
}
