namespace BradaTro.Tests.Enveloping
{
	using System;
	using System.IO;
	using System.Runtime.Remoting;
	using System.Threading;
	using BradaTro.Ada.Services;
	using IXROREL.Svc;

	/// <summary>
	/// The Enveloper as the Attendant runs it: AdaInformation published from an "Attendant"
	/// AppDomain on 127.0.0.1 (file directory below), and the Enveloper in a plug-in AppDomain with
	/// its shipped .config (paths and port set as tools/install.sh sets them), Init with a host, then
	/// Start. The test mails are dropped into DSTargetDir first; the fixture waits until each has
	/// become an envelope or a .retry, then stops the Enveloper.
	/// </summary>
	public class EnvelopingFixture : IDisposable
	{
		public const string Alice = "a11ce0000000000000000000000000a1";
		public const string Bob = "b0b00000000000000000000000000b0b";
		public const string Carol = "ca201000000000000000000000000ca2";

		private const string DirectoryXml =
@"<directory>
	<user id='" + Alice + @"' name='LAB\alice' displayName='Alice Archer' mail='Alice.Archer@lab.local'><proxy>alice@lab.local</proxy></user>
	<user id='" + Bob + @"' name='LAB\bob' displayName='Bob Baker' mail='bob@lab.local'/>
	<user id='" + Carol + @"' name='LAB\carol' displayName='Carol Clark' mail='carol@lab.local'><proxy>sales-desk@lab.local</proxy></user>
</directory>";

		public static readonly string[] Mails = { "plain", "bare", "outbound", "attachments", "journal", "notmail" };

		public readonly string Repo;
		public readonly string Dir;
		public readonly string SettingsDir;
		public readonly string DSTargetDir;
		public readonly string EnvelopeTargetDir;
		public readonly int Port;
		private AppDomain server;

		public EnvelopingFixture()
		{
			Repo = TestHost.Repo;
			Dir = Path.Combine(Path.GetTempPath(), "enveloping-" + Guid.NewGuid().ToString("N"));
			SettingsDir = Path.Combine(Dir, "settings");
			DSTargetDir = Path.Combine(Dir, "DSTargetDir");
			EnvelopeTargetDir = Path.Combine(Dir, "EnvelopeTargetDir");
			Directory.CreateDirectory(SettingsDir);
			Directory.CreateDirectory(DSTargetDir);
			Directory.CreateDirectory(EnvelopeTargetDir);
			File.Copy(Path.Combine(Repo, "settings/ESettings.xml"), Path.Combine(SettingsDir, "ESettings.xml"));
			File.WriteAllText(Path.Combine(SettingsDir, "Directory.xml"), DirectoryXml);

			Port = TestHost.FreePort();

			string bin = AppDomain.CurrentDomain.BaseDirectory;
			server = TestHost.NewDomain(Dir, "Attendant", TestHost.ServerConfig(SettingsDir, bin, Port, ""));
			((Server)server.CreateInstanceAndUnwrap(typeof(Server).Assembly.FullName, typeof(Server).FullName)).Start(SettingsDir);

			foreach (string mail in Mails)
				File.Copy(MailFile(mail), Path.Combine(DSTargetDir, mail + ".raw"));

			// the shipped config, laid out as tools/install.sh lays it out
			string config = File.ReadAllText(Path.Combine(Repo, "src/BradaTro.Enveloping/App.config"))
				.Replace("../settings", SettingsDir)
				.Replace("../data/DSTargetDir", DSTargetDir)
				.Replace("../data/EnvelopeTargetDir", EnvelopeTargetDir)
				.Replace("127.0.0.1:8085", "127.0.0.1:" + Port);
			AppDomain plugin = TestHost.NewDomain(Dir, "Enveloper", config);
			IServicePlugin enveloper = (IServicePlugin)plugin.CreateInstanceFromAndUnwrap(Path.Combine(bin, "BradaTro.Enveloping.exe"), "BradaTro.Enveloping.Enveloper");
			IServiceHost host = (IServiceHost)plugin.CreateInstanceAndUnwrap("BradaTro", "BradaTro.PoolBuilder.SVCHost");
			try
			{
				if (!enveloper.Init(host) || !enveloper.Start())
					throw new Exception("The Enveloper did not start");
				for (int i = 0; i < 600 && !Done(); i++)
					Thread.Sleep(100);
			}
			finally
			{
				enveloper.Stop();
				AppDomain.Unload(plugin);
			}
		}

		public string MailFile(string mail)
		{
			return Path.Combine(Repo, "tests/BradaTro.Tests/Enveloping/Mails/" + mail + ".raw");
		}

		private bool Done()
		{
			// an item is done when its input is gone (after its envelope is saved) or is a .retry
			return Directory.GetFiles(DSTargetDir, "*.raw").Length == 0
				&& Directory.GetFiles(DSTargetDir, "*.queue").Length == 0;
		}

		public void Dispose()
		{
			AppDomain.Unload(server);
			try
			{
				Directory.Delete(Dir, true);
			}
			catch (IOException)
			{
			}
		}

		/// <summary>
		/// What the Attendant does for AdaInformation; runs in the "Attendant" domain.
		/// </summary>
		public class Server : DomainSide
		{
			public void Start(string configDir)
			{
				Configure();
				AdaInformation information = new AdaInformation();
				information.Init(configDir);
				RemotingServices.Marshal(information, "AdaInformation.rem");
			}
		}
	}
}
