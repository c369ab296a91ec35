namespace BradaTro.Tests.Enveloping
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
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

		private const string ServerConfig =
@"<configuration>
	<appSettings>
		<add key='SettingsDir' value='{0}'/>
		<add key='ProductPath' value='{1}'/>
		<add key='DirectoryEngine' value='ActiveDirectory.dll;ActiveDirectory.DirectoryFileEngine'/>
	</appSettings>
	<system.runtime.remoting>
		<application>
			<channels>
				<channel ref='tcp' port='{2}' bindTo='127.0.0.1'>
					<serverProviders>
						<provider type='BradaTro.Ada.Security.AdaServerSinkProvider, BradaTro' algorithm='Rijndael' keySize='256'/>
						<provider type='Microsoft.Samples.Runtime.Remoting.Security.SecurityServerChannelSinkProvider, Microsoft.Samples.Runtime.Remoting.Security' authenticationHandler='BradaTro.Ada.Security.AdaHandler, BradaTro'/>
						<formatter ref='binary' typeFilterLevel='Full'/>
					</serverProviders>
				</channel>
			</channels>
		</application>
	</system.runtime.remoting>
</configuration>";

		public static readonly string[] Mails = { "plain", "attachments", "journal", "notmail" };

		public readonly string Repo;
		public readonly string Dir;
		public readonly string SettingsDir;
		public readonly string DSTargetDir;
		public readonly string EnvelopeTargetDir;
		public readonly int Port;
		private AppDomain server;

		public EnvelopingFixture()
		{
			Repo = Path.GetDirectoryName(new Uri(typeof(EnvelopingFixture).Assembly.CodeBase).LocalPath);
			while (!File.Exists(Path.Combine(Repo, "tools/install.sh")))
				Repo = Path.GetDirectoryName(Repo);
			Dir = Path.Combine(Path.GetTempPath(), "enveloping-" + Guid.NewGuid().ToString("N"));
			SettingsDir = Path.Combine(Dir, "settings");
			DSTargetDir = Path.Combine(Dir, "DSTargetDir");
			EnvelopeTargetDir = Path.Combine(Dir, "EnvelopeTargetDir");
			Directory.CreateDirectory(SettingsDir);
			Directory.CreateDirectory(DSTargetDir);
			Directory.CreateDirectory(EnvelopeTargetDir);
			File.Copy(Path.Combine(Repo, "settings/ESettings.xml"), Path.Combine(SettingsDir, "ESettings.xml"));
			File.WriteAllText(Path.Combine(SettingsDir, "Directory.xml"), DirectoryXml);

			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			string bin = AppDomain.CurrentDomain.BaseDirectory;
			server = NewDomain("Attendant", string.Format(ServerConfig, SettingsDir, bin, Port));
			((Server)server.CreateInstanceAndUnwrap(typeof(Server).Assembly.FullName, typeof(Server).FullName)).Start(SettingsDir);

			foreach (string mail in Mails)
				File.Copy(MailFile(mail), Path.Combine(DSTargetDir, mail + ".raw"));

			// the shipped config, laid out as tools/install.sh lays it out
			string config = File.ReadAllText(Path.Combine(Repo, "src/BradaTro.Enveloping/App.config"))
				.Replace("../settings", SettingsDir)
				.Replace("../data/DSTargetDir", DSTargetDir)
				.Replace("../data/EnvelopeTargetDir", EnvelopeTargetDir)
				.Replace("127.0.0.1:8085", "127.0.0.1:" + Port);
			AppDomain plugin = NewDomain("Enveloper", config);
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

		private AppDomain NewDomain(string name, string config)
		{
			string configFile = Path.Combine(Dir, name + ".config");
			File.WriteAllText(configFile, config);
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = configFile;
			return AppDomain.CreateDomain(name, null, setup);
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
		public class Server : MarshalByRefObject
		{
			public void Start(string configDir)
			{
				RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
				AdaInformation information = new AdaInformation();
				information.Init(configDir);
				RemotingServices.Marshal(information, "AdaInformation.rem");
			}

			public override object InitializeLifetimeService()
			{
				return null;
			}
		}
	}
}
