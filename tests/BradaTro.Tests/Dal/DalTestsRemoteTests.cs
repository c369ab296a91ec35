namespace BradaTro.Tests.Dal
{
	using System;
	using System.IO;
	using System.Runtime.Remoting;
	using BradaTro.Dal;
	using BradaTro.Exceptions;
	using BradaTro.Tests.Attendant;
	using Xunit;

	/// <summary>
	/// The web's remote database test: DalTests published by the Attendant, run there for a client.
	/// </summary>
	public class DalTestsRemoteTests : IClassFixture<AttendantFixture>
	{
		private const string ClientConfig = @"<configuration><system.runtime.remoting><application>
  <client url='tcp://127.0.0.1:{0}'>
    <wellknown type='BradaTro.Dal.DalTests, BradaTro' url='tcp://127.0.0.1:{0}/DalTests.rem' />
  </client>
  <channels><channel ref='tcp'><clientProviders>
    <formatter ref='binary' />
    <provider type='BradaTro.Ada.Security.AdaClientSinkProvider, BradaTro' />
    <provider type='Microsoft.Samples.Runtime.Remoting.Security.SecurityClientChannelSinkProvider, Microsoft.Samples.Runtime.Remoting.Security' />
  </clientProviders></channel></channels>
</application></system.runtime.remoting></configuration>";

		private readonly AttendantFixture attendant;

		public DalTestsRemoteTests(AttendantFixture attendant)
		{
			this.attendant = attendant;
		}

		[Fact]
		public void RemoteTestOfAnMSSqlDatabaseReportsTheDalsErrorToTheCaller()
		{
			string config = Path.Combine(attendant.Dir, "dalclient.config");
			File.WriteAllText(config, string.Format(ClientConfig, attendant.Port));
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = Path.GetDirectoryName(new Uri(typeof(WebPage).Assembly.CodeBase).LocalPath);
			setup.ConfigurationFile = config;
			AppDomain domain = AppDomain.CreateDomain("web", null, setup);
			try
			{
				WebPage page = (WebPage)domain.CreateInstanceAndUnwrap(typeof(WebPage).Assembly.FullName, typeof(WebPage).FullName);
				using (SilentSqlServer sql = new SilentSqlServer())
				{
					page.Configure(config);
					DalException e = Assert.Throws<DalException>(delegate { page.TestArchiving(sql.Config); });
					Assert.Equal((int)DalError.ConnectionFailed, e.GetMessageEventLogID());
				}
				Assert.True(page.LastTestWasRemote());
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		/// <summary>
		/// What the web's DalHelper.CreateRemoteDalTest does, in a domain configured like the web.
		/// </summary>
		public class WebPage : MarshalByRefObject
		{
			private IDalTest test;

			public void Configure(string config)
			{
				RemotingConfiguration.Configure(config, false);
			}

			public void TestArchiving(string sqlConfig)
			{
				// as DalHelper does: Mono's JIT skips the proxy for a call chained on 'new'
				DalTests remoteFactory = new DalTests();
				test = remoteFactory.CreateTest("MSSql", sqlConfig);
				test.TestArchiving();
			}

			public bool LastTestWasRemote()
			{
				return RemotingServices.IsTransparentProxy(test);
			}
		}
	}
}
