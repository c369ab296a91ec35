namespace BradaTro.Tests.Upgrade
{
	using System;
	using System.IO;
	using System.Linq;
	using BradaTro.Tests.Attendant;
	using BradaTro.Tests.Dal;
	using BradaTro.Tests.Troubleshooter;
	using BradaTroUpgrade.Classes;
	using Xunit;

	/// <summary>
	/// The upgrade wizard as Main starts it, with the shipped BradaTroUpgrade.exe.config pointed
	/// at a settings folder of its own, or with an installation's.
	/// </summary>
	public class UpgradeWizardTests : IDisposable
	{
		private string dir = Path.Combine(Path.GetTempPath(), "upgrade-" + Guid.NewGuid().ToString("N"));
		private string settings;
		private AppDomain domain;
		private UpgradeWizard wizard;

		public UpgradeWizardTests()
		{
			settings = Directory.CreateDirectory(Path.Combine(dir, "settings")).FullName;
			string config = Path.Combine(dir, "BradaTroUpgrade.exe.config");
			File.WriteAllText(config, File.ReadAllText(Path.Combine(TestHost.Repo, "src/BradaTroUpgrade/App.config")).Replace("../settings", settings));
			TestDisplay.Ensure();
			wizard = UpgradeWizard.Create(config, out domain);
		}

		public void Dispose()
		{
			AppDomain.Unload(domain);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void WizardOpensOnItsWelcomePageAndWalksToTheServerPageAndBack()
		{
			wizard.Open();
			Assert.Equal("tabPage5", wizard.Page);
			Assert.Equal("LANDETRO MailArchiver Upgrade", wizard.Get("m_btnNext", "TopLevelControl.Text"));
			Assert.True((bool)wizard.Get("m_label1", "Font.Bold"));
			Assert.False((bool)wizard.Get("m_btnBack", "Enabled"));

			wizard.Click("m_btnNext");
			Assert.Equal("tabPage6", wizard.Page);
			Assert.True((bool)wizard.Get("m_label2", "Font.Bold"));
			Assert.False((bool)wizard.Get("m_label1", "Font.Bold"));
			// no server named, no way on; the login boxes follow the SQL login choice
			Assert.Equal("(local)", wizard.Get("m_cmbSQLServer", "Text"));
			wizard.Set("m_cmbSQLServer", "Text", "");
			Assert.False((bool)wizard.Get("m_btnNext", "Enabled"));
			wizard.Set("m_cmbSQLServer", "Text", "archive-sql");
			Assert.True((bool)wizard.Get("m_btnNext", "Enabled"));
			Assert.False((bool)wizard.Get("m_tbUserID", "Enabled"));
			wizard.Set("m_rbSQLLogin", "Checked", true);
			Assert.True((bool)wizard.Get("m_tbUserID", "Enabled"));

			wizard.Click("m_btnBack");
			Assert.Equal("tabPage5", wizard.Page);
			Assert.True((bool)wizard.Get("m_label1", "Font.Bold"));
		}

		[Fact]
		public void ServerPageReportsAServerThatRefusesTheLoginAndStays()
		{
			using (SqlStandIn sql = Sql())
			{
				wizard.Open();
				wizard.Click("m_btnNext");
				string server = "127.0.0.1," + sql.Port;
				SignIn(wizard, server, "wrong");

				string box = wizard.ClickAndReadMessageBox("m_btnNext");
				Assert.Equal("LANDETRO MailArchiver Upgrade: Cannot communicate with " + server + " server.\nPlease try a different server.", box);
				Assert.Equal("tabPage6", wizard.Page);
			}
		}

		[Fact]
		public void WizardWalksFromTheServerThroughTheDatabasesItListsAndTheirVerificationToTheUpgrade()
		{
			// as BradaTroUpgrade.exe of an installation whose Attendant runs (the upgrade's Enveloper
			// domain takes the process's application base, and the upgrade asks the Attendant for settings)
			// a second empty database, verified first and then given up for MailArchive3
			Directory.CreateDirectory(Path.Combine(dir, "sqldata/Spare"));
			using (AttendantFixture attendant = new AttendantFixture())
			using (SqlStandIn sql = Sql())
			{
				string bin = Path.Combine(attendant.Dir, "bin");
				string output = UpgradeRun.Run(typeof(UpgradeWizardTests).GetMethod("Walk"), bin, File.ReadAllText(Path.Combine(bin, "BradaTroUpgrade.exe.config")), "127.0.0.1," + sql.Port);
				Assert.True(output.Contains("Walked\n"), output);
				Assert.Equal(new[] {
					"tabPage7", "old: MailArchive2", "tabPage9", "new: MailArchive2 MailArchive3 master Spare", "tabPage10",
					"verified: True " + CGlobals.VERIFY_END, "tabPage9", "tabPage10", "verified: True " + CGlobals.VERIFY_END,
					"tabPage11", "finished: True" }, output.Split('\n').Where(l => l.StartsWith("> ")).Select(l => l.Substring(2)).ToArray());
				// the second verification made the tables in the database chosen last
				Assert.True(File.Exists(Path.Combine(dir, "sqldata/MailArchive3/version.txt")));
			}
		}

		/// <summary>
		/// The walk (a program's Main, args: the server): welcome, the server with the login sa/admin,
		/// the old archive and the new database from the lists the wizard fills, the verification of
		/// Spare, Back, the verification of MailArchive3, the upgrade; writes each page reached, the
		/// lists and the outcomes as "> " lines.
		/// </summary>
		public static void Walk(string[] args)
		{
			UpgradeWizard wizard = new UpgradeWizard();
			wizard.Open();
			wizard.Click("m_btnNext");
			SignIn(wizard, args[0], "admin");
			wizard.Click("m_btnNext");
			Console.WriteLine("> " + wizard.Page);
			wizard.DropDown("m_cmbMA2DB");
			Console.WriteLine("> old: " + string.Join(" ", wizard.Items("m_cmbMA2DB")));
			wizard.Set("m_cmbMA2DB", "SelectedItem", "MailArchive2");
			wizard.Click("m_btnNext");
			Console.WriteLine("> " + wizard.Page);
			wizard.DropDown("m_cmbMA3DB");
			Console.WriteLine("> new: " + string.Join(" ", wizard.Items("m_cmbMA3DB")));
			foreach (string db in new[] { "Spare", "MailArchive3" })
			{
				if (db != "Spare")
				{
					wizard.Click("m_btnBack");
					Console.WriteLine("> " + wizard.Page);
				}
				wizard.Set("m_cmbMA3DB", "SelectedItem", db);
				wizard.Click("m_btnNext");
				Console.WriteLine("> " + wizard.Page);
				bool verified = wizard.WaitFor("m_btnNext", "Enabled", true, 60);
				Console.WriteLine("> verified: " + verified + " " + ((string)wizard.Get("m_rtbDBVerification", "Text")).Trim().Split('\n').Last());
			}
			wizard.Click("m_btnNext");
			Console.WriteLine("> " + wizard.Page);
			// nothing to move: the upgrade finishes on its first check
			Console.WriteLine("> finished: " + wizard.WaitFor("m_btnCancel", "Text", "&Finish", 30));
			wizard.Close();
			Console.WriteLine("Walked");
		}

		[Fact]
		public void SettingsAreSavedOnCloseWithoutThePasswordAndRestoredOnTheNextStart()
		{
			File.WriteAllText(Path.Combine(settings, "USettings.xml"),
@"<BradaTroUpgradeSettings>
  <MA2_SQL_Server>archive-sql</MA2_SQL_Server>
  <MA2_SQL_UserID>migrator</MA2_SQL_UserID>
  <MA2_SQLCredentials>true</MA2_SQLCredentials>
  <MA2DB>MailArchive2</MA2DB>
  <MA3DB>MailArchive3</MA3DB>
</BradaTroUpgradeSettings>");
			wizard.Open();
			Assert.Equal("archive-sql", wizard.Get("m_cmbSQLServer", "Text"));
			Assert.Equal("migrator", wizard.Get("m_tbUserID", "Text"));
			Assert.True((bool)wizard.Get("m_rbSQLLogin", "Checked"));
			Assert.Equal("MailArchive2", wizard.Get("m_cmbMA2DB", "Text"));
			Assert.Equal("MailArchive3", wizard.Get("m_cmbMA3DB", "Text"));

			wizard.Click("m_btnNext");
			wizard.Set("m_cmbSQLServer", "Text", "other-sql");
			wizard.Set("m_rbWindowsLogin", "Checked", true);
			wizard.Set("m_tbPassword", "Text", "secret");
			wizard.Close();
			string saved = File.ReadAllText(Path.Combine(settings, "USettings.xml"));
			Assert.Contains("<MA2_SQL_Server>other-sql</MA2_SQL_Server>", saved);
			Assert.DoesNotContain("secret", saved);

			wizard.Open();
			Assert.Equal("other-sql", wizard.Get("m_cmbSQLServer", "Text"));
			Assert.False((bool)wizard.Get("m_rbSQLLogin", "Checked"));
			Assert.False((bool)wizard.Get("m_tbUserID", "Enabled"));
			Assert.Equal("", wizard.Get("m_tbPassword", "Text"));
			Assert.Equal("MailArchive2", wizard.Get("m_cmbMA2DB", "Text"));
			wizard.Close();
		}

		// the SQL Server stand-in with its administrator sa/admin, an empty old archive (version 7)
		// and an empty database
		private SqlStandIn Sql()
		{
			string data = Path.Combine(dir, "sqldata");
			Directory.CreateDirectory(Path.Combine(data, "MailArchive2/ma2"));
			Directory.CreateDirectory(Path.Combine(data, "MailArchive3"));
			File.WriteAllText(Path.Combine(data, "MailArchive2/version.txt"), "7\n");
			File.WriteAllText(Path.Combine(data, "logins.txt"), "sa\tadmin\n");
			return new SqlStandIn(data);
		}

		// the server page filled in: the server, its administrator sa with the password
		private static void SignIn(UpgradeWizard wizard, string server, string password)
		{
			wizard.Set("m_cmbSQLServer", "Text", server);
			wizard.Set("m_rbSQLLogin", "Checked", true);
			wizard.Set("m_tbUserID", "Text", "sa");
			wizard.Set("m_tbPassword", "Text", password);
		}
	}
}
