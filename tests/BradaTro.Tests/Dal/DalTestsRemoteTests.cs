namespace BradaTro.Tests.Dal
{
	using System;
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
		private readonly AttendantFixture attendant;

		public DalTestsRemoteTests(AttendantFixture attendant)
		{
			this.attendant = attendant;
		}

		[Fact]
		public void RemoteTestPassesForTheArchivingLoginAndReportsTheDalsErrorForAWrongPassword()
		{
			AppDomain domain;
			WebPage page = attendant.CreateClient<WebPage>("web", out domain, typeof(DalTests));
			try
			{
				using (SqlStandIn sql = new SqlStandIn())
				{
					page.TestArchiving(sql.ArchiveConfig);
					DalException e = Assert.Throws<DalException>(delegate { page.TestArchiving(sql.Config("archiver", "wrong")); });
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
		public class WebPage : DomainSide
		{
			private IDalTest test;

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
