namespace BradaTro.Tests.DS
{
	using System;
	using System.IO;
	using System.Runtime.Remoting;
	using BradaTro.DS;

	/// <summary>
	/// The web's data-source test (DsHelper) in an AppDomain of its own, with the web's remoting
	/// client config: `new DSTests()` is a proxy to the one the Attendant publishes.
	/// </summary>
	public class DSClient : MarshalByRefObject
	{
		private const string Config = @"<configuration><system.runtime.remoting><application>
  <client url='tcp://127.0.0.1:{0}'>
    <wellknown type='BradaTro.DS.DSTests, BradaTro' url='tcp://127.0.0.1:{0}/DSTests.rem' />
  </client>
  <channels><channel ref='tcp'><clientProviders>
    <formatter ref='binary' />
    <provider type='BradaTro.Ada.Security.AdaClientSinkProvider, BradaTro' />
    <provider type='Microsoft.Samples.Runtime.Remoting.Security.SecurityClientChannelSinkProvider, Microsoft.Samples.Runtime.Remoting.Security' />
  </clientProviders></channel></channels>
</application></system.runtime.remoting></configuration>";

		public static DSClient Create(DSAttendantFixture attendant, out AppDomain domain)
		{
			string config = Path.Combine(attendant.Dir, "client" + Guid.NewGuid().ToString("N") + ".config");
			File.WriteAllText(config, string.Format(Config, attendant.Port));
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = Path.GetDirectoryName(new Uri(typeof(DSClient).Assembly.CodeBase).LocalPath);
			setup.ConfigurationFile = config;
			domain = AppDomain.CreateDomain("web", null, setup);
			DSClient client = (DSClient)domain.CreateInstanceAndUnwrap(typeof(DSClient).Assembly.FullName, typeof(DSClient).FullName);
			client.Configure(config);
			return client;
		}

		public void Configure(string config)
		{
			RemotingConfiguration.Configure(config, false);
		}

		public bool IsRemote()
		{
			return RemotingServices.IsTransparentProxy(new DSTests());
		}

		public void Test(string type, string configString)
		{
			new DSTests().CreateTest(type, configString).Test();
		}
	}
}
