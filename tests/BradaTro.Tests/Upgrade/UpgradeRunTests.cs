namespace BradaTro.Tests.Upgrade
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using BradaTro.Tests.Attendant;
	using BradaTro.Tests.Dal;
	using BradaTroUpgrade.Classes;
	using Xunit;

	/// <summary>
	/// The upgrade run the wizard's verify and migrate pages start, with the Attendant of an
	/// installation running and the installed BradaTroUpgrade.exe.config. No SQL Server is here:
	/// the MA2/MA3 steps end in SqlClient's error, the rest runs.
	/// </summary>
	public class UpgradeRunTests : IClassFixture<AttendantFixture>
	{
		private readonly AttendantFixture attendant;

		public UpgradeRunTests(AttendantFixture attendant)
		{
			this.attendant = attendant;
		}

		[Fact]
		public void VerifyReportsTheFailedStepsAndMigrateEnvelopesTheMailLeftFromAPreviousRun()
		{
			string dir = Path.Combine(attendant.Dir, "upgrade-" + Guid.NewGuid().ToString("N"));
			string raw = Directory.CreateDirectory(Path.Combine(dir, "DSTargetDir")).FullName;
			string envelopes = Directory.CreateDirectory(Path.Combine(dir, "EnvelopeTargetDir")).FullName;
			string bin = Path.Combine(attendant.Dir, "bin");
			// Upload off: its worker opens the MA3 connection outside any try, which would end the process here.
			string config = File.ReadAllText(Path.Combine(bin, "BradaTroUpgrade.exe.config"))
				.Replace(Path.Combine(attendant.Dir, "data/DSTargetDir"), raw)
				.Replace(Path.Combine(attendant.Dir, "data/EnvelopeTargetDir"), envelopes)
				.Replace("<add key=\"Upload\" value=\"true\" />", "<add key=\"Upload\" value=\"false\" />")
				.Replace("<add name=\"console\" type=\"System.Diagnostics.ConsoleTraceListener\" />", "");
			// beside the exe, as its own: the Enveloper's domain (set up with the .config alone) looks there
			string configFile = Path.Combine(bin, "BradaTroUpgrade-" + Path.GetFileName(dir) + ".config");
			File.WriteAllText(configFile, config);
			File.Copy(Path.Combine(EnvelopingMails(), "plain.raw"), Path.Combine(raw, "7.raw"));

			AppDomain domain;
			UpgradeDomain upgrade = UpgradeDomain.Create(configFile, out domain);
			string oldDirectory = Directory.GetCurrentDirectory();
			try
			{
				using (SilentSqlServer sql = new SilentSqlServer())
				{
					// the Enveloper is loaded from BradaTro.Enveloping.exe in the current directory
					Directory.SetCurrentDirectory(bin);
					Assert.False(upgrade.Verify("127.0.0.1," + sql.Port, "sa", "secret", "MailArchive2", "MailArchive3"));
					Assert.Equal(1, upgrade.FilesFound);
					Assert.Equal(new[] { CGlobals.DB_VERIFY_INIT + "\n\n", CGlobals.DB_VERIFY_FILES, CGlobals.DB_VERIFY_FILES_PRESENT + "\n\n", CGlobals.DB_VERIFY_TABLES, "\n\n" + CGlobals.VERIFY_ERROR },
						upgrade.Messages);
					// the MA2 index table and the MA3 schema (through the DLE) could not be reached
					Assert.Contains(upgrade.Traces, t => t.StartsWith("Upgrade: ERROR CreateCompletedIndexTable(): "));
					Assert.Contains(upgrade.Traces, t => t.Contains("CheckVersion") || t.Contains("CreateTables failed"));

					upgrade.Migrate();
					for (int i = 0; i < 600 && Directory.GetFiles(envelopes, "*.envelope").Length == 0; i++)
						Thread.Sleep(100);
					upgrade.Stop();
				}
				Assert.Equal(new[] { "7.body", "7.eml", "7.envelope" }, Directory.GetFiles(envelopes).Select(Path.GetFileName).OrderBy(f => f).ToArray());
				Assert.Empty(Directory.GetFiles(raw));
				// the download asked the MA2 database for its next batch
				Assert.Contains(upgrade.Traces, t => t.StartsWith("EmailDownload: ERROR GetBatch(): "));
			}
			finally
			{
				Directory.SetCurrentDirectory(oldDirectory);
				AppDomain.Unload(domain);
			}
		}

		private static string EnvelopingMails()
		{
			string repo = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repo, "tools/install.sh")))
				repo = Path.GetDirectoryName(repo);
			return Path.Combine(repo, "tests/BradaTro.Tests/Enveloping/Mails");
		}
	}
}
