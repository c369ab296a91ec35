namespace BradaTro.Tests.Services
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Xml;
	using BradaTro.CS;
	using BradaTro.Enveloping;
	using BradaTro.Logging;
	using IXROREL.Svc;

	/// <summary>
	/// LogScheduler in an AppDomain of its own with a plug-in config (ProductPath, SettingsDir),
	/// initialised by its own Init (filters from LogSettings.xml) and fed envelopes through its own
	/// ProcessFile, below the licence gate of its worker thread, with the sections of a local
	/// configuration service as Start takes them.
	/// </summary>
	public class LogChain : MarshalByRefObject, IServiceHost
	{
		public const string Owner = "5d0c1f7a-9b3e-4a62-8e1d-7c4b2a6f9e30";
		public const string ThreadIndex = "01C1D2E3F40A0B0C0D0E0F101112131415161718191A1B1C";
		private const string Config = @"<configuration><appSettings>
  <add key='SettingsDir' value='{0}/settings' /><add key='ProductPath' value='{0}/product' /><add key='EnvelopeTargetDir' value='{0}/envelopes' />
</appSettings></configuration>";

		private LogScheduler scheduler;
		private StringBuilder errors = new StringBuilder();

		/// <summary>
		/// Lays out settings (the shipped LogSettings.xml with the filters' assembly located), product
		/// (the shipped registrykey.ini) and envelopes under dir; returns the runner in its domain.
		/// </summary>
		public static LogChain Create(string dir, out AppDomain domain)
		{
			string bin = Path.GetDirectoryName(new Uri(typeof(LogChain).Assembly.CodeBase).LocalPath);
			string repo = bin;
			while (!File.Exists(Path.Combine(repo, "settings/LogSettings.xml")))
				repo = Path.GetDirectoryName(repo);
			Directory.CreateDirectory(Path.Combine(dir, "settings"));
			Directory.CreateDirectory(Path.Combine(dir, "product"));
			Directory.CreateDirectory(Path.Combine(dir, "envelopes"));
			File.WriteAllText(Path.Combine(dir, "settings/LogSettings.xml"),
				File.ReadAllText(Path.Combine(repo, "settings/LogSettings.xml")).Replace("Path=\"BradaTro.Logging.exe\"", "Path=\"" + Path.Combine(bin, "BradaTro.Logging.exe") + "\""));
			File.Copy(Path.Combine(repo, "product/registrykey.ini"), Path.Combine(dir, "product/registrykey.ini"));
			File.WriteAllText(Path.Combine(dir, "plugin.config"), string.Format(Config, dir));

			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = bin;
			setup.ConfigurationFile = Path.Combine(dir, "plugin.config");
			domain = AppDomain.CreateDomain("LogScheduler", null, setup);
			LogChain chain = (LogChain)domain.CreateInstanceAndUnwrap(typeof(LogChain).Assembly.FullName, typeof(LogChain).FullName);
			chain.Init(Path.Combine(dir, "settings"));
			return chain;
		}

		public void Init(string settingsDir)
		{
			this.settingsDir = settingsDir;
			scheduler = new LogScheduler();
			if (!scheduler.Init(this))
				throw new Exception("LogScheduler.Init failed: " + errors);
			Set("stopEvent", new ManualResetEvent(false));
		}

		/// <summary>
		/// Stores the archiving section in the configuration service and hands its sections to the
		/// scheduler as Start does.
		/// </summary>
		public void Configure(CSArchiving archiving)
		{
			CSCoordinator configuration = CSCoordinator.CreateInstance();
			configuration.Archiving = archiving;
			Set("csArchiving", configuration.Archiving);
			Set("csSecurity", configuration.Security);
		}

		public byte[] SecurityKey()
		{
			return CSCoordinator.CreateInstance().Security.SecurityKey;
		}

		public string Process(string envelope)
		{
			errors.Length = 0;
			typeof(LogScheduler).GetMethod("ProcessFile", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scheduler, new object[] { envelope });
			return errors.ToString();
		}

		private void Set(string field, object value)
		{
			typeof(LogScheduler).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(scheduler, value);
		}

		#region IServiceHost
		private string settingsDir;

		public string GetConfigDir()
		{
			return settingsDir;
		}

		public void LogException(string pluginName, Exception exception)
		{
			errors.AppendLine(pluginName + ": " + exception);
		}

		public void LogException(IServicePlugin plugin, Exception exception)
		{
			LogException(plugin.GetPluginName(), exception);
		}
		#endregion

		/// <summary>
		/// An envelope as the Enveloper leaves it (.eml, .body, .envelope written last): from the first
		/// address to the others, owned by owner, with one attachment; the source is text that
		/// compresses well, or random bytes when incompressible. A reply's thread index extends its
		/// parent's (the first 44 characters name the thread).
		/// </summary>
		public static string WriteEnvelope(string dir, string name, string[] addresses, string owner, bool incompressible, EmailDirection direction = EmailDirection.ExternalIn, string threadIndex = ThreadIndex)
		{
			string source = Path.Combine(dir, name + ".eml");
			if (incompressible)
			{
				byte[] noise = new byte[4096];
				new Random(name.GetHashCode()).NextBytes(noise);
				File.WriteAllBytes(source, noise);
			}
			else
			{
				File.WriteAllText(source, "Subject: " + name + "\r\n\r\n" + new StringBuilder().Insert(0, "archive me ", 200));
			}
			File.WriteAllText(Path.Combine(dir, name + ".body"), "archive me");

			Envelope envelope = new Envelope();
			envelope.Header = new EmailHeader();
			envelope.Header.MessageId = "<" + name + "@example.test>";
			envelope.Header.Subject = "RE: " + name;
			envelope.Header.ThreadSubject = name;
			envelope.Header.ThreadIndex = threadIndex;
			envelope.Header.MessageDate = new DateTime(2026, 1, 2, 3, 4, 5);
			envelope.Header.Size = (int)new FileInfo(source).Length;
			envelope.Header.Direction = direction;
			for (int i = 0; i < addresses.Length; i++)
			{
				EmailAddress address = new EmailAddress();
				address.Email = addresses[i];
				address.DisplayName = "User " + i;
				address.Type = i == 0 ? AddressType.Sender : AddressType.Recipient;
				envelope.Header.Addresses.Add(address);
			}
			envelope.Body = new EmailBody();
			envelope.Body.File = name + ".body";
			envelope.Body.Type = BodyType.Text;
			envelope.Body.Charset = "utf-8";
			envelope.Source = new EmailSource();
			envelope.Source.File = name + ".eml";
			EmailAttachment attachment = new EmailAttachment();
			attachment.Name = "report.pdf";
			attachment.Size = 1234;
			envelope.Attachments.Add(attachment);
			EmailUser user = new EmailUser();
			user.Guid = owner;
			user.IsPrimary = true;
			envelope.Owners.Add(user);
			string file = Path.Combine(dir, name + ".envelope");
			Envelope.Save(file + ".tmp", envelope);
			File.Move(file + ".tmp", file);
			return file;
		}

		/// <summary>
		/// The DLE spool folder holding the message, or null.
		/// </summary>
		public static string FindSpooled(string dir, string name)
		{
			string spool = Path.Combine(dir, "product/Spool/40");
			if (Directory.Exists(spool))
				foreach (string item in Directory.GetDirectories(spool))
					if (Property(item, "MessageID") == "<" + name + "@example.test>")
						return item;
			return null;
		}

		/// <summary>
		/// A spooled property: its text, the rows' values joined by '|' and ';', or null when null.
		/// </summary>
		public static string Property(string item, string name)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(item, "item.xml"));
			XmlElement property = (XmlElement)doc.SelectSingleNode("/DLEItem/Property[@Name='http://schemas.landetro.com/mailarchiver/dle/ARC/" + name + "']");
			if (property == null || property.GetAttribute("Null") == "true")
				return null;
			if (property.SelectNodes("Row").Count == 0)
				return property.InnerText;
			ArrayList rows = new ArrayList();
			foreach (XmlNode row in property.SelectNodes("Row"))
			{
				ArrayList values = new ArrayList();
				foreach (XmlNode value in row.SelectNodes("Value"))
					values.Add(value.InnerText);
				rows.Add(string.Join("|", (string[])values.ToArray(typeof(string))));
			}
			return string.Join(";", (string[])rows.ToArray(typeof(string)));
		}
	}
}
