namespace BradaTro.Tests.Upgrade
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using BradaTro.Tests.Attendant;
	using BradaTro.Tests.Dal;
	using BradaTroUpgrade.Classes;
	using Xunit;

	/// <summary>
	/// The upgrade run with the Attendant of an installation running and the installed
	/// BradaTroUpgrade.exe.config. No SQL Server is here: the MA2/MA3 steps end in SqlClient's
	/// error, the rest runs.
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
			// Upload off: its worker opens the MA3 connection outside any try, which would end the process.
			string config = File.ReadAllText(Path.Combine(bin, "BradaTroUpgrade.exe.config"));
			config = Regex.Replace(config, "(key=\"DSTargetDir\" value=\")[^\"]*", "${1}" + raw);
			config = Regex.Replace(config, "(key=\"EnvelopeTargetDir\" value=\")[^\"]*", "${1}" + envelopes)
				.Replace("<add key=\"Upload\" value=\"true\" />", "<add key=\"Upload\" value=\"false\" />")
				.Replace("<add name=\"console\" type=\"System.Diagnostics.ConsoleTraceListener\" />", "");
			File.Copy(Path.Combine(TestHost.Repo, "tests/BradaTro.Tests/Enveloping/Mails/plain.raw"), Path.Combine(raw, "7.raw"));

			string output;
			using (SqlStandIn sql = new SqlStandIn())
				output = UpgradeRun.Run(bin, config, "127.0.0.1," + sql.Port, "sa", "secret", "MailArchive2", "MailArchive3");

			string[] lines = output.Split('\n');
			Assert.Equal(new[] { CGlobals.DB_VERIFY_INIT + "\\n\\n", CGlobals.DB_VERIFY_FILES, CGlobals.DB_VERIFY_FILES_PRESENT + "\\n\\n", CGlobals.DB_VERIFY_TABLES, "\\n\\n" + CGlobals.VERIFY_ERROR },
				lines.Where(l => l.StartsWith("Message: ")).Select(l => l.Substring(9)).ToArray());
			Assert.Contains("Verified: False", lines);
			Assert.Contains("FilesFound: 1", lines);
			// the MA2 index table and, through the DLE, the MA3 schema could not be reached
			Assert.Contains(lines, l => l.StartsWith("Upgrade: ERROR CreateCompletedIndexTable(): "));
			Assert.Contains(lines, l => l.StartsWith("DLE: CreateTables failed"));
			// the download asked MA2 for its next batch; the Enveloper turned the mail into an envelope
			Assert.Contains(lines, l => l.StartsWith("EmailDownload: ERROR GetBatch(): "));
			Assert.Contains("Stopped", lines);
			Assert.Equal(new[] { "7.body", "7.eml", "7.envelope" }, Directory.GetFiles(envelopes).Select(Path.GetFileName).OrderBy(f => f).ToArray());
			Assert.Empty(Directory.GetFiles(raw));
		}
	}
}
