namespace BradaTro.Tests.Services
{
	using System;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Threading;
	using BradaTro.Ada.Security;
	using BradaTro.CS;
	using Xunit;

	/// <summary>
	/// The five service plug-ins as the Attendant runs them (ServicesFixture).
	/// </summary>
	public class ServicesTests : IClassFixture<ServicesFixture>
	{
		private readonly ServicesFixture services;

		public ServicesTests(ServicesFixture services)
		{
			this.services = services;
		}

		[Fact]
		public void LogSchedulerPicksUpANewEnvelopeAndReportsTheLicenceRefusal()
		{
			string dir = Path.Combine(services.Dir, "data/EnvelopeTargetDir");
			string envelope = LogChain.WriteEnvelope(dir, "refused", new string[] { "a@example.test" }, LogChain.Owner, false);
			Assert.True(services.WaitFor("LogScheduler: Processing triggered by", 30), services.Output);
			Assert.True(services.WaitFor("LogScheduler: Product is in expired mode", 30), services.Output);
			Thread.Sleep(1000);
			// the licence gate keeps the item for later
			Assert.True(File.Exists(envelope));
		}

		[Fact]
		public void TransferSchedulerHandsTheActiveDatabaseToTheDleAndAnswersOwnerHashes()
		{
			string hashes = Path.Combine(services.SpoolItem, "owners.hash");
			for (int i = 0; i < 300 && !File.Exists(hashes); i++)
				Thread.Sleep(100);
			Assert.True(services.WaitFor("DLE: Transfer to 8F58E9CA-31C2-4528-8CE9-93CD07927522 (type 1) 127.0.0.1,1/ActiveDb", 10), services.Output);
			CSCoordinator cs = new CSCoordinator();
			cs.Init(Path.Combine(services.Dir, "settings"));
			long expected = (long)new AdaHashProvider(cs.Security.SecurityKey).GenerateToken(ServicesFixture.Owner);
			Assert.Equal(ServicesFixture.Owner + "=" + expected + "\n", File.ReadAllText(hashes));
		}

		[Fact]
		public void MaintenanceSchedulerMaintainsTheActiveDatabaseEachRunAndTheOthersEveryInactiveDbRun()
		{
			// run 1: the active one; run 2: the inactive one, then the active one again
			Assert.True(services.WaitFor("MaintenanceScheduler: Process inactive database: Old", 60), services.Output);
			for (int i = 0; i < 600 && Regex.Matches(services.Output, "Process active database: Active").Count < 2; i++)
				Thread.Sleep(100);
			string output = services.Output;
			Assert.True(Regex.Matches(output, "Process active database: Active").Count >= 2, output);
			Assert.DoesNotContain("database: Hidden", output);
			// no SQL Server here: each run ends in the DAL's connection error
			Assert.Contains("MaintenanceException: MaintenanceFailed ---> BradaTro.Exceptions.DalException", output);
		}

		[Fact]
		public void PoolSchedulerRefusesTheSwapTickForTheExpiredLicence()
		{
			Assert.True(services.WaitFor("PoolBuilder: MailArchiver is expired: no database swaps will take place", 60), services.Output);
		}

		[Fact]
		public void NotificationsSchedulerSendsTheExpiredNoticeAndStampsIt()
		{
			string pickup = Path.Combine(services.Dir, "product/Pickup");
			string[] mails = new string[0];
			for (int i = 0; i < 300 && mails.Length == 0; i++, Thread.Sleep(100))
				mails = Directory.GetFiles(pickup, "*.eml");
			Assert.NotEmpty(mails);
			string mail = File.ReadAllText(mails[0]);
			Assert.Contains("MailArchiver licence expired", mail);
			Assert.Contains("admin@example.test", mail);
			CSCoordinator cs = new CSCoordinator();
			cs.Init(Path.Combine(services.Dir, "settings"));
			for (int i = 0; i < 100 && cs.Licensing.EvalExpiredSent == new DateTime(0); i++)
				Thread.Sleep(100);
			Assert.NotEqual(new DateTime(0), cs.Licensing.EvalExpiredSent);
		}
	}
}
