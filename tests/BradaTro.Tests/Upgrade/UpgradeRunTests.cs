namespace BradaTro.Tests.Upgrade
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using BradaTro.Ada.Security;
	using BradaTro.CS;
	using BradaTro.Dal;
	using BradaTro.Tests.Attendant;
	using BradaTro.Tests.Dal;
	using Xunit;

	/// <summary>
	/// The upgrade run with the Attendant of an installation running (directory, hashes, settings),
	/// the installed BradaTroUpgrade.exe.config and the SQL Server stand-in holding an old archive
	/// MailArchive2 and an empty database MailArchive3.
	/// </summary>
	public class UpgradeRunTests : IClassFixture<AttendantFixture>
	{
		private readonly AttendantFixture attendant;

		public UpgradeRunTests(AttendantFixture attendant)
		{
			this.attendant = attendant;
		}

		[Fact]
		public void MigrationMovesTheOldArchiveIntoTheNewDatabaseForTheOwnersTheDirectoryFinds()
		{
			string data = Path.Combine(attendant.Dir, "sqlupgrade");
			// Tab-separated login and password, matching the sa/admin passed to Run below.
			Write(data, "logins.txt", "sa\tadmin\n");
			Write(data, "MailArchive2/version.txt", "7\n");
			Write(data, "MailArchive2/ma2/1/headers.txt", Headers("Bob Baker <bob@lab.local>", "Carol Clark <carol@lab.local>", "Quarterly figures"));
			Write(data, "MailArchive2/ma2/1/body.txt", "The figures are in.");
			Write(data, "MailArchive2/ma2/2/headers.txt", Headers("Carol Clark <carol@lab.local>", "Alice Archer <alice@lab.local>", "Minutes"));
			Write(data, "MailArchive2/ma2/2/body.txt", "The minutes are attached.");
			// Nine characters, a newline, eight characters and a newline make the 19 bytes
			// asserted as the attachment's size.
			Write(data, "MailArchive2/ma2/2/att/minutes.txt", "1. Budget\n2. Party\n");
			Write(data, "MailArchive2/ma2/3/headers.txt", Headers("Alice Archer <alice@lab.local>", "Bob Baker <bob@lab.local>", "Launch party"));
			// An .htm body, unlike the .txt bodies, is expected back with body type Html.
			Write(data, "MailArchive2/ma2/3/body.htm", "<p>Party at <b>five</b></p>");
			Directory.CreateDirectory(Path.Combine(data, "MailArchive3"));
			// the upgrade's Enveloper scans its drop folder every 3 s
			string settings = Path.Combine(attendant.Dir, "settings");
			// Regex.Replace rewrites every Interval attribute in ESettings.xml, not only the
			// first.
			File.WriteAllText(Path.Combine(settings, "ESettings.xml"), Regex.Replace(File.ReadAllText(Path.Combine(settings, "ESettings.xml")), "Interval=\"[^\"]*\"", "Interval=\"0.05\""));
			string bin = Path.Combine(attendant.Dir, "bin");
			// UpgradeRun.Main already sends traces to Console.Out, so the config's console
			// listener is dropped; otherwise each trace could appear twice in the captured output.
			string config = File.ReadAllText(Path.Combine(bin, "BradaTroUpgrade.exe.config"))
				.Replace("<add name=\"console\" type=\"System.Diagnostics.ConsoleTraceListener\" />", "");

			using (SqlStandIn sql = new SqlStandIn(data))
			{
				// The output is stdout followed by stderr, killed after two minutes.
				string output = UpgradeRun.Run(bin, config, "127.0.0.1," + sql.Port, "sa", "admin", "MailArchive2", "MailArchive3");
				// Splitting on newlines makes Contains an exact whole-line match, so "Verified:
				// True" cannot match inside a longer line.
				string[] lines = output.Split('\n');
				Assert.True(lines.Contains("Verified: True") && lines.Contains("Finished: True"), output);
				Assert.Contains("Message: 3 e-mails to upgrade.", lines);

				// each message is in the new database for the users its addresses name
				IDalConnection archive = new MSSqlBuilder().CreateConnection("<SqlDatabase xmlns=\"http://www.landetro.com/bradatro\"><Server>127.0.0.1," + sql.Port
					+ "</Server><DB>MailArchive3</DB><Login>sa</Login><Password>admin</Password><AuthenticationType>SqlServer</AuthenticationType></SqlDatabase>", 0);
				// A user sees each message whose addresses name them: alice is To in Minutes and
				// From in Launch party; topics are sorted, so the order of GetThreads does not
				// matter.
				Assert.Equal("Launch party, Minutes", Topics(archive, "3f6a8d2c1b9e4f70a5d3c2b1e0f9a8b7"));
				Assert.Equal("Launch party, Quarterly figures", Topics(archive, "7b2e9f4a6c1d4b3e8f0a9c8d7e6f5a4b"));
				Assert.Equal("Minutes, Quarterly figures", Topics(archive, "e4d3c2b1a0f94e8d9c7b6a5f4e3d2c1b"));

				// Tokens hash each directory id with the installation's security key, as the
				// Attendant stored them.
				AdaToken[] carol = Token("e4d3c2b1a0f94e8d9c7b6a5f4e3d2c1b"), alice = Token("3f6a8d2c1b9e4f70a5d3c2b1e0f9a8b7");
				DalMessage minutes = archive.GetMessage(FirstMessage(archive, carol, "Minutes"), carol);
				// Minutes lists its To address before its From address.
				Assert.Equal("To alice@lab.local, From carol@lab.local", string.Join(", ", minutes.Addresses.Cast<DalAddress>().Select(a => a.Type + " " + a.Email)));
				Assert.Equal("minutes.txt 19", string.Join(" ", minutes.Attachments.Cast<DalAttachment>().Select(a => a.FileName + " " + a.Size)));
				Assert.Equal("Txt: The minutes are attached.", Body(archive, minutes.MessageId, carol));
				// the Enveloper heads an HTML body with its charset
				string html = Body(archive, FirstMessage(archive, alice, "Launch party"), alice);
				// Only the start of the header the Enveloper adds is checked; the stored HTML must
				// still end the body.
				Assert.StartsWith("Html: <META http-equiv=Content-Type", html);
				Assert.EndsWith("<p>Party at <b>five</b></p>", html);
			}
			// the old archive's bookkeeping marks each one uploaded
			Assert.Equal(new[] { "1\tU", "2\tU", "3\tU" }, File.ReadAllLines(Path.Combine(data, "MailArchive2/CompletedIndexList.txt")));
		}

		/// <summary>
		/// Creates any missing parent folders first, so nested paths such as ma2/2/att work in one
		/// call.
		/// </summary>
		private static void Write(string dir, string file, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
			File.WriteAllText(Path.Combine(dir, file), text);
		}

		private static string Headers(string from, string to, string subject)
		{
			// The Date is fixed, and the Message-ID is derived from the subject with spaces turned
			// to dots, which keeps it unique among these three messages.
			return "From: " + from + "\r\nTo: " + to + "\r\nSubject: " + subject + "\r\nDate: Tue, 3 Feb 2004 10:15:00 +0000\r\nMessage-ID: <"
				+ subject.Replace(' ', '.') + "@lab.local>\r\nMIME-Version: 1.0\r\n";
		}

		// a directory id's token: its hash with the installation's security key
		private AdaToken[] Token(string id)
		{
			// Re-reads the settings on each call rather than caching the key.
			CSCoordinator cs = new CSCoordinator();
			cs.Init(Path.Combine(attendant.Dir, "settings"));
			return new AdaToken[] { new AdaHashProvider(cs.Security.SecurityKey).GenerateToken(id) };
		}

		private string Topics(IDalConnection archive, string id)
		{
			int total;
			// Only the first page of 20 threads is read; total is ignored.
			return string.Join(", ", archive.GetThreads(1, 20, Token(id), out total).Cast<DalThread>().Select(t => t.Topic).OrderBy(t => t));
		}

		private static int FirstMessage(IDalConnection archive, AdaToken[] tokens, string topic)
		{
			int total;
			// Single throws unless exactly one of the user's threads has this topic.
			DalThread thread = archive.GetThreads(1, 20, tokens, out total).Cast<DalThread>().Single(t => t.Topic == topic);
			return archive.GetMessagesDS(thread.ThreadId, tokens).DalMessages[0].ID;
		}

		private static string Body(IDalConnection archive, int id, AdaToken[] tokens)
		{
			DalBody body;
			// GetBodyStream returns the content and, through body, its type; Trim drops
			// surrounding whitespace before the comparison.
			using (StreamReader reader = new StreamReader(archive.GetBodyStream(id, tokens, out body)))
				return body.Type + ": " + reader.ReadToEnd().Trim();
		}
	}
}
