namespace BradaTro.Tests
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.Remoting;

	/// <summary>
	/// What the fixtures share: the repository, free ports, and AppDomains with a .config of their own.
	/// </summary>
	public static class TestHost
	{
		private const string ServerConfigText =
@"<configuration>
	<appSettings>
		<add key='SettingsDir' value='{0}'/>
		<add key='ProductPath' value='{1}'/>
		<add key='DirectoryEngine' value='ActiveDirectory.dll;ActiveDirectory.DirectoryFileEngine'/>{3}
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

		/// <summary>The repository the tests are built from (the folder that holds tools/install.sh).</summary>
		public static string Repo
		{
			get
			{
				string repo = Path.GetDirectoryName(new Uri(typeof(TestHost).Assembly.CodeBase).LocalPath);
				while (!File.Exists(Path.Combine(repo, "tools/install.sh")))
					repo = Path.GetDirectoryName(repo);
				return repo;
			}
		}

		/// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
		public static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>
		/// An AppDomain on the tests' folder whose .config (written to a file in dir) is the given text.
		/// </summary>
		public static AppDomain NewDomain(string dir, string name, string config)
		{
			string configFile = Path.Combine(dir, name + Guid.NewGuid().ToString("N") + ".config");
			File.WriteAllText(configFile, config);
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = configFile;
			return AppDomain.CreateDomain(name, null, setup);
		}

		/// <summary>
		/// The .config of an "Attendant" domain: its settings (and the extra appSettings lines) and its
		/// tcp server channel on 127.0.0.1:port with the Ada and security server sinks.
		/// </summary>
		public static string ServerConfig(string settingsDir, string productPath, int port, string appSettings)
		{
			return string.Format(ServerConfigText, settingsDir, productPath, port, appSettings);
		}
	}

	/// <summary>
	/// An object in an AppDomain of TestHost.NewDomain that configures remoting there from the domain's .config.
	/// </summary>
	public class DomainSide : MarshalByRefObject
	{
		public void Configure()
		{
			RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
