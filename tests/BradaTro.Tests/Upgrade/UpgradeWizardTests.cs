namespace BradaTro.Tests.Upgrade
{
	using System;
	using System.IO;
	using BradaTro.Tests.Dal;
	using BradaTro.Tests.Troubleshooter;
	using Xunit;

	/// <summary>
	/// The upgrade wizard as Main starts it, with the shipped BradaTroUpgrade.exe.config pointed
	/// at a settings folder of its own.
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
		public void ServerPageReportsAServerThatCannotBeReachedAndStays()
		{
			using (SqlStandIn sql = new SqlStandIn())
			{
				wizard.Open();
				wizard.Click("m_btnNext");
				string server = "127.0.0.1," + sql.Port;
				wizard.Set("m_cmbSQLServer", "Text", server);
				wizard.Set("m_rbSQLLogin", "Checked", true);
				wizard.Set("m_tbUserID", "Text", "sa");
				wizard.Set("m_tbPassword", "Text", "secret");

				string box = wizard.ClickAndReadMessageBox("m_btnNext");
				Assert.Equal("LANDETRO MailArchiver Upgrade: Cannot communicate with " + server + " server.\nPlease try a different server.", box);
				Assert.Equal("tabPage6", wizard.Page);
			}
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
	}
}
