/*
 * Exercises the configuration pages as the fixture's Administrator, with one cookie container
 * (site.Cookies) shared by every request. Tab loads main.aspx and clicks a tab link. OpenPopup
 * repeats a popup's two-step start, in which its first answer only asks the opener for its fields.
 * RunSteps follows the automatic postbacks a wizard's progress steps emit, one step per post. The
 * settings files, the Attendant and the SQL Server at site.Sql belong to the shared fixture. The
 * changes some tests make (logins created, a message written) stay for later tests.
 */
namespace BradaTro.Tests.Web
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Text.RegularExpressions;
	using System.Threading;
	using BradaTro.Exceptions;
	using Xunit;

	/// <summary>
	/// The configuration pages (Configuration/main.aspx, its tabs and popups) as a signed-in
	/// administrator's browser meets them, over the configuration service of the Attendant.
	/// </summary>
	public class ConfigPagesTests : IClassFixture<ConfigPagesFixture>
	{
		/// <summary>
		/// Paths are relative to the site, whose answers place them under /archive/.
		/// </summary>
		private const string Main = "Configuration/main.aspx";
		private readonly ConfigPagesFixture site;

		public ConfigPagesTests(ConfigPagesFixture site)
		{
			this.site = site;
		}

		/// <summary>
		/// Index 0 is the tab the GET opens. Any other index posts that tab's link: index 3 gives
		/// ctlAdminTabs$lstTabs$ctl03$lnkTab. Because the digit is appended after "ctl0", only
		/// indexes 1 to 9 give such names.
		/// </summary>
		private string Tab(int index)
		{
			WebSiteFixture.Response r = site.Request("GET", Main, ConfigPagesFixture.Administrator, site.Cookies, null);
			Assert.Equal(200, r.Status);
			if (index > 0)
				r = site.Post(Main, r.Body, "ctlAdminTabs$lstTabs$ctl0" + index + "$lnkTab", null);
			Assert.Equal(200, r.Status);
			return r.Body;
		}

		/// <summary>
		/// Takes alternating names and values. A repeated name keeps its last value, and an odd
		/// count throws on the last name.
		/// </summary>
		private static Dictionary<string, string> Fields(params string[] nameValue)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			for (int i = 0; i < nameValue.Length; i += 2)
				fields[nameValue[i]] = nameValue[i + 1];
			return fields;
		}

		/// <summary>
		/// Gives the whole input tag with that id, or an empty string when there is none.
		/// Contains("checked") then tests for the attribute, and DoesNotContain also passes on a
		/// missing input.
		/// </summary>
		private static string Input(string page, string id)
		{
			return Regex.Match(page, "<input[^>]*id=\"" + id + "\"[^>]*>").Value;
		}

		private static string Hidden(string page, string name)
		{
			// Needs name before id in the tag. It decodes the value, which the page holds
			// HTML-encoded, and gives an empty string when the field is absent.
			return WebUtility.HtmlDecode(Regex.Match(page, "name=\"" + name + "\" id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value);
		}

		/// <summary>
		/// Opens a popup as the opener's script does: the popup's first answer only fetches the
		/// opener's fields (GetConfigXml, ...) and posts them back.
		/// </summary>
		private string OpenPopup(string path, Dictionary<string, string> openerFields)
		{
			// The popup's first answer must be the script that calls the opener's GetConfig
			// functions. The post with __Page as the event target and the opener's fields repeats
			// what that script does.
			string page = site.Request("GET", path, ConfigPagesFixture.Administrator, site.Cookies, null).Body;
			Assert.Contains("window.opener.GetConfig", page);
			WebSiteFixture.Response r = site.Post(path, page, "__Page", openerFields);
			Assert.Equal(200, r.Status);
			return r.Body;
		}

		[Fact]
		public void EachTabShowsTheConfigurationServiceSettings()
		{
			string page = Tab(0);
			Assert.Contains("checked", Input(page, "ctlWizardStep0_checkInbound"));
			Assert.DoesNotContain("checked", Input(page, "ctlWizardStep0_checkOutbound"));
			Assert.Contains("checked", Input(page, "ctlWizardStep0_rbDefault"));

			page = Tab(1);
			Assert.Contains("checked", Input(page, "ctlWizardStep1_checkExclude"));
			Assert.Contains("checked", Input(page, "ctlWizardStep1_rbExcludeIfNot"));
			// the account entry as the directory names it
			Assert.Contains(@"newsletter@example.com Delete Bob Baker (LAB\bob) Delete", ConfigPagesFixture.Text(page));
			// an account to add is picked from the directory's accounts
			page = site.Post(Main, page, "ctlWizardStep1$comboNewType", Fields("ctlWizardStep1$comboNewType", "Account")).Body;
			Assert.Matches("<option value=\"e4d3c2b1a0f94e8d9c7b6a5f4e3d2c1b\">\\s*Carol Clark", page);

			page = Tab(2);
			Assert.Contains("Archive SQL Server Edit Statistics", ConfigPagesFixture.Text(page));
			Assert.Contains("checked", Input(page, "ctlWizardStep2_lstDatabases_ctl01_rbActive_0"));
			Assert.Contains("checked", Input(page, "ctlWizardStep2_lstDatabases_ctl01_checkVisible_0"));

			page = ConfigPagesFixture.Text(Tab(3));
			Assert.Contains("every 3 month(s)", page);
			Assert.Contains("Next swap 01-Jan-2030 02:00 Enabled yes", page);
			Assert.Contains("1 Pool A MS SQL 01-Jan-2030", page);

			page = ConfigPagesFixture.Text(Tab(4));
			Assert.Contains("Journal mailbox IMAP mailbox IMAP Edit", page);

			page = Tab(5);
			Assert.Matches("<option value=\"5a4b3c2d1e0f4a9b8c7d6e5f4a3b2c1d\" selected=\"selected\">\\s*Archive Auditors", page);
			Assert.Contains(@"Alice Archer (LAB\alice) LAB\Sales Delete", ConfigPagesFixture.Text(page));

			page = Tab(6);
			Assert.Contains("value=\"archive-admin@lab.local\"", Input(page, "ctlWizardStep6_txtEmail"));
			Assert.Contains("value=\"127.0.0.1\"", Input(page, "ctlWizardStep6_txtSmtpServer"));
			Assert.Contains("value=\"2525\"", Input(page, "ctlWizardStep6_txtSmtpPort"));
			// The licence key is not valid in this fixture; SaveIsRefusedBehindTheLicenceCheck
			// relies on that.
			Assert.Contains("Status The licence key is not valid.", ConfigPagesFixture.Text(page));
		}

		[Fact]
		public void ScheduleDialogSelectsTheStoredStartYearAndThisYearForANewSchedule()
		{
			const string path = "Configuration/PoolSettings/schedule.aspx";
			// The Change schedule button, posted with no event target, gives a main page whose
			// hidden configSchXml and configEnabled fields are what the popup asks for.
			string opener = site.Post(Main, Tab(3), "", Fields("ctlWizardStep3$btnChangeSch", "Change schedule")).Body;
			string page = OpenPopup(path, Fields("configSchXml", Hidden(opener, "configSchXml"), "configEnabled", Hidden(opener, "configEnabled")));
			Assert.Contains("<option selected=\"selected\" value=\"2026\">2026</option>", page);

			// Empty fields mean a new schedule, so the current year comes up selected.
			page = OpenPopup(path, Fields("configSchXml", "", "configEnabled", ""));
			Assert.Contains("<option selected=\"selected\" value=\"" + DateTime.Today.Year + "\">", page);
		}

		[Fact]
		public void SaveIsRefusedBehindTheLicenceCheck()
		{
			// The settings file is read before and after, and an equal text proves the refused
			// save wrote nothing.
			string before = File.ReadAllText(site.SettingsFile("Archiving"));
			WebSiteFixture.Response r = site.Post(Main, Tab(0), "", Fields("ctlWizardStep0$checkOutbound", "on", "btnOk", "OK"));
			string page = ConfigPagesFixture.Text(r.Body);
			// the Other tab comes up with the key's status, and nothing is written
			Assert.Contains("Licence key Status The licence key is not valid.", page);
			Assert.DoesNotContain("The configuration is saved.", page);
			Assert.Equal(before, File.ReadAllText(site.SettingsFile("Archiving")));
		}

		[Fact]
		public void NonAdministratorGetsTheCodes401()
		{
			CookieContainer cookies = new CookieContainer();
			// The check handlers are requested first with the same cookies and their answers
			// unread, so the main page is asked for by a session that has made those calls. The
			// 401 body is plain text.
			foreach (string check in new string[] { "remotingtest.ashx?param=x", "securitytest.ashx", "settingstest.ashx", "daltest.ashx", "cachetest.ashx" })
				site.Request("GET", check, @"LAB\alice:alice", cookies, null);
			WebSiteFixture.Response r = site.Request("GET", Main, @"LAB\alice:alice", cookies, null);
			Assert.Equal(401, r.Status);
			Assert.Equal("Only administrators can change the configuration.", r.Body);
		}

		[Fact]
		public void DataSourceWizardTestsTheImapLocation()
		{
			string opener = Tab(4);
			// The first row's first link in the other data sources list opens the data source
			// wizard; the answer names its popup URL.
			opener = site.Post(Main, opener, "ctlWizardStep4$lstDatasourcesOther$ctl01$ctl00", null).Body;
			Assert.Contains("/archive/Configuration/Datasources/configuration.aspx", opener);
			// The same hand-over fields serve both opens, because each OpenPopup starts the popup
			// afresh.
			Dictionary<string, string> handOver = Fields("configXml", Hidden(opener, "configXml"), "configId", Hidden(opener, "configId"), "configExchange", Hidden(opener, "configExchange"));
			const string path = "Configuration/Datasources/configuration.aspx";
			const string test = "ctlWizardStepDSConfig$btnTest";

			// the stored location comes up on its settings step
			string popup = OpenPopup(path, handOver);
			Assert.Contains("value=\"10143\"", Input(popup, "ctlWizardStepDSConfig_txtImapPort"));
			// A wrong password makes the IMAP test fail.
			string result = ConfigPagesFixture.Text(site.Post(path, popup, "", Fields(test, "Test", "ctlWizardStepDSConfig$txtImapPassword", "wrong")).Body);
			Assert.Contains("The test failed", result);
			Assert.DoesNotContain("The data source answers.", result);

			popup = OpenPopup(path, handOver);
			// The popup is reopened and tested without a password field, so the stored location is
			// tested as it is and answers.
			result = ConfigPagesFixture.Text(site.Post(path, popup, "", Fields(test, "Test")).Body);
			Assert.Contains("The data source answers.", result);
			Assert.DoesNotContain("The test failed", result);

			// Finish hands the location back to the opener, which takes it as a change
			string finish = site.Post(path, popup, "", Fields("btnFinish", "Finish")).Body;
			// Finish answers with a script that hands the XML to window.opener.SaveConfigXml.
			// Posting it as pbXml, with ctlWizardStep4 as event target, does what that script
			// would, and the main page then reports a change.
			string xml = Regex.Match(finish, "window.opener.SaveConfigXml\\('([^']*)'\\)").Groups[1].Value;
			Assert.NotEqual("", xml);
			string changed = site.Post(Main, opener, "ctlWizardStep4", Fields("pbXml", xml)).Body;
			Assert.Contains("The configuration has changed.", ConfigPagesFixture.Text(changed));
		}

		/// <summary>Posts the test pages' automatic postbacks (one step each) until the last; gives its text.</summary>
		private string RunSteps(string path, ref string page)
		{
			// Loops while the page holds an automatic __doPostBack script, posting its target each
			// time. It ends on the first page without one; if every answer held one, it would not
			// end. The page is passed by ref so the caller goes on from the last answer.
			for (Match step; (step = Regex.Match(page, "<script[^>]*>__doPostBack\\('([^']*)',''\\);</script>")).Success; )
				page = site.Post(path, page, step.Groups[1].Value, null).Body;
			return ConfigPagesFixture.Text(page);
		}

		[Fact]
		public void DatabaseWizardWalksItsStepsOnTheTypedServer()
		{
			string opener = Tab(2);
			opener = site.Post(Main, opener, "ctlWizardStep2$lstDatabases$ctl01$ctl00", null).Body;
			const string path = "Configuration/Databases/configuration.aspx";
			string page = OpenPopup(path, Fields("configXml", Hidden(opener, "configXml"), "configId", Hidden(opener, "configId")));
			Assert.Contains("value=\"Archive\"", Input(page, "ctlWizardStepDbSelect_txtDatabaseName"));

			Dictionary<string, string> next = Fields("btnNext", "Next >");
			page = site.Post(path, page, "", next).Body;
			// the server is typed; a SQL Server login (the Windows sign-in does not reach SQL Server from here)
			page = site.Post(path, page, "ctlWizardStepMSSqlBrowse$rbSql", Fields("ctlWizardStepMSSqlBrowse$authentication", "rbSql")).Body;
			Func<string, Dictionary<string, string>> server = delegate(string password) {
				// The server is typed as host,port, the SQL Server form for a port, so the wizard
				// reaches site.Sql's listener.
				return Fields("btnNext", "Next >", "ctlWizardStepMSSqlBrowse$comboServers", "127.0.0.1," + site.Sql.Port,
					"ctlWizardStepMSSqlBrowse$txtLogin", "sa", "ctlWizardStepMSSqlBrowse$txtPassword", password); };
			page = site.Post(path, page, "", server("wrong")).Body;
			Assert.Contains("The databases of the server could not be listed: Login failed for user 'sa'.", ConfigPagesFixture.Text(page));
			// back, and the right password: the list, without the old error
			page = site.Post(path, site.Post(path, page, "", Fields("btnPrev", "< Back")).Body, "", server("admin")).Body;
			// The owner column shows sa, as sp_helpdb reports it.
			Assert.Contains("Name Owner Size Archive sa", ConfigPagesFixture.Text(page));
			Assert.DoesNotContain("could not be listed", ConfigPagesFixture.Text(page));
			page = site.Post(path, page, "", next).Body;
			// Next starts the preparation steps, and RunSteps posts each automatic step until "The
			// database is ready."
			Assert.Contains("Connecting to the database : done Creating the tables : done Checking the version : done Checking the tables : done " +
				"Updating the access tokens : done Setting up full-text search : done The database is ready.", RunSteps(path, ref page));

			// two new logins: created, then tested (the archiving one in the Attendant)
			page = site.Post(path, page, "", next).Body;
			// The next step takes two new logins, one for archiving and one for browsing, whose
			// creation and tests run as automatic steps in turn.
			page = site.Post(path, page, "", Fields("btnNext", "Next >", "ctlWizardStepMSSqlCredentials$txtLoginArchiving", "archiver2",
				"ctlWizardStepMSSqlCredentials$txtPasswordArchiving", "secret2", "ctlWizardStepMSSqlCredentials$txtLoginBrowsing", "browser2",
				"ctlWizardStepMSSqlCredentials$txtPasswordBrowsing", "secret2")).Body;
			Assert.Contains("Creating the archiving login : done Creating the browsing login : done Testing the archiving login : done " +
				"Testing the browsing login : done The logins are ready.", RunSteps(path, ref page));
			Assert.Contains("Users can browse and search this database", ConfigPagesFixture.Text(site.Post(path, page, "", next).Body));

			// with full-text search set up, search offers both subject clauses and preselects the last
			page = site.Request("GET", "search.aspx", ConfigPagesFixture.Administrator, site.Cookies, null).Body;
			Assert.Contains("<option value=\"MSSQL.Subject\">Subject</option>", page);
			Assert.Contains("<option selected=\"selected\" value=\"MSSQL.FullText.Subject\">", page);
		}

		[Fact]
		public void DatabaseWizardsAccessPathEndsInTheDalsErrorAndTheSiteLivesOn()
		{
			string opener = site.Post(Main, Tab(2), "", Fields("ctlWizardStep2$butAddNew", "Add database")).Body;
			const string path = "Configuration/Databases/configuration.aspx";
			// A configId of -1 goes with the Add database button's popup, where no row is being
			// edited.
			string page = OpenPopup(path, Fields("configXml", Hidden(opener, "configXml"), "configId", "-1"));
			page = site.Post(path, page, "", Fields("btnNext", "Next >", "ctlWizardStepDbSelect$txtDatabaseName", "Files", "ctlWizardStepDbSelect$ddlDatabaseType", "Access")).Body;
			page = site.Post(path, page, "", Fields("btnNext", "Next >", "ctlWizardStepAccessBrowse$txtFileName", Path.Combine(site.Attendant.Dir, "data/new.mdb"))).Body;
			// one step per automatic postback: the connection step asks to create the file, then
			// the tables step opens it
			const string step = "<script[^>]*>__doPostBack\\('([^']*)',''\\);</script>";
			// Each Regex.Match takes the first automatic postback on the page. Without one,
			// Groups[1].Value is empty and the post has no event target.
			page = site.Post(path, page, Regex.Match(page, step).Groups[1].Value, null).Body;
			page = site.Post(path, page, "", Fields("ctlWizardStepDbTest$butCreateFile", "Create")).Body;
			page = site.Post(path, page, Regex.Match(page, step).Groups[1].Value, null).Body;
			// Concatenating the enum gives its name, BuilderFailed, not the number used in
			// ArchivePagesTests.
			Assert.Contains("Creating the tables : failed " + DalError.BuilderFailed, ConfigPagesFixture.Text(page));
			// the web host lives on
			Tab(2);
		}

		private string Stats()
		{
			// The first database row's second link opens the statistics popup.
			string opener = site.Post(Main, Tab(2), "ctlWizardStep2$lstDatabases$ctl01$ctl01", null).Body;
			Assert.Contains("/archive/Configuration/Databases/stats.aspx", opener);
			return ConfigPagesFixture.Text(OpenPopup("Configuration/Databases/stats.aspx", Fields("configXml", Hidden(opener, "configXml"))));
		}

		[Fact]
		public void StatsShowsTheDatabasesMessagesAndDates()
		{
			string page = Stats();
			Assert.Contains("Name Archive Server 127.0.0.1," + site.Sql.Port + " Type SQL Server", page);
			Assert.Matches("Messages 0 First message .* Tables ready", page);
			// the tables' creation, which a new message does not move
			string created = Regex.Match(page, "Created [^A-Z]*").Value;
			// Waiting over a second means that, if writing a message did move the creation time,
			// the shown time would differ at least in its seconds.
			Thread.Sleep(1100);
			// Writes one message sent at 2026-02-03 04:05:06. It is shown below as 02/03/2026
			// 04:05:06, month first.
			site.Sql.Write("01C1D2E3F40A0B0C0D0E0F101112131415161718191A1B1C", 7, "Stats", "Stats", new DateTime(2026, 2, 3, 4, 5, 6),
				new object[][] { new object[] { "bob@lab.local", 0, "Bob Baker" }, new object[] { "carol@lab.local", 1, "Carol Clark" } },
				new object[0][], new object[0][], "counted", false, "Subject: Stats\r\n\r\ncounted\r\n");
			page = Stats();
			Assert.Contains("Messages 1 First message 02/03/2026 04:05:06 Last message 02/03/2026 04:05:06 Tables ready", page);
			// The tables' creation time is unchanged after the message was written.
			Assert.Contains(created, page);
		}
	}
}
