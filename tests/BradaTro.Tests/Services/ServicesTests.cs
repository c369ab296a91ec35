namespace BradaTro.Tests.Services
{
	using System;
	using System.Data;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Threading;
	using BradaTro.Ada.Security;
	using BradaTro.CS;
	using BradaTro.Dal;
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

		// the active database read as the web reads it: the browsing login, through the DAL's builder
		private IDalConnection Archive()
		{
			return new MSSqlBuilder().CreateConnection(services.Sql.BrowseConfig, 2);
		}

		// a directory id's token: its hash with the installation's security key
		private AdaToken[] Token(string id)
		{
			CSCoordinator cs = new CSCoordinator();
			cs.Init(Path.Combine(services.Dir, "settings"));
			return new AdaToken[] { new AdaHashProvider(cs.Security.SecurityKey).GenerateToken(id) };
		}

		// the messages of the owner's first thread, or null when there is none
		private DalMessagesDataSet.DalMessagesDataTable FirstThread(AdaToken[] tokens)
		{
			int total;
			DalThreadsCollection threads = Archive().GetThreads(1, 20, tokens, out total);
			return total == 0 ? null : Archive().GetMessagesDS(threads[0].ThreadId, tokens).DalMessages;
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
		public void TransferSchedulerMovesTheSpooledItemsIntoTheActiveDatabaseForTheirOwner()
		{
			string spool = Path.Combine(services.Dir, "product/Spool/40");
			for (int i = 0; i < 600 && Directory.GetDirectories(spool).Length > 0; i++)
				Thread.Sleep(100);
			Assert.Empty(Directory.GetDirectories(spool));

			int total;
			DalThreadsCollection threads = Archive().GetThreads(1, 20, Token(ServicesFixture.Owner), out total);
			Assert.Equal(1, total);
			Assert.Equal("budget 2", threads[0].Topic + " " + threads[0].Count);
			// carol is a recipient, not an owner
			Archive().GetThreads(1, 20, Token("e4d3c2b1a0f94e8d9c7b6a5f4e3d2c1b"), out total);
			Assert.Equal(0, total);
		}

		[Fact]
		public void MaintenanceSchedulerMaintainsTheActiveDatabaseEachRunAndTheOthersEveryInactiveDbRunAndLinksReplies()
		{
			// run 1: the active one; run 2: the inactive one, then the active one again
			Assert.True(services.WaitFor("MaintenanceScheduler: Process inactive database: Old", 60), services.Output);
			for (int i = 0; i < 600 && (Regex.Matches(services.Output, "Process active database: Active").Count < 2
				|| Regex.Matches(services.Output, "DalMsSql: Maintenance. Completed").Count < 2); i++)
				Thread.Sleep(100);
			string output = services.Output;
			Assert.True(Regex.Matches(output, "Process active database: Active").Count >= 2, output);
			Assert.DoesNotContain("database: Hidden", output);
			// the active database answers; where nothing answers, the run ends in the DAL's connection error
			Assert.True(Regex.Matches(output, "DalMsSql: Maintenance. Completed").Count >= 2, output);
			Assert.Contains("MaintenanceException: MaintenanceFailed ---> BradaTro.Exceptions.DalException", output);

			// once a run found the transferred thread, the reply hangs under its parent
			DalMessagesDataSet.DalMessagesDataTable thread = null;
			for (int i = 0; i < 300 && (thread == null || thread.Select("ParentID IS NOT NULL").Length == 0); i++, Thread.Sleep(200))
				thread = FirstThread(Token(ServicesFixture.Owner));
			DataRow parent = thread.Select("Subject = 'RE: budget'")[0];
			DataRow reply = thread.Select("Subject = 'RE: budget-reply'")[0];
			Assert.Equal(parent["ID"], reply["ParentID"]);
			Assert.Equal(DBNull.Value, parent["ParentID"]);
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
