namespace BradaTro.Tests.Web
{
	using System.Collections.Generic;
	using System.Net;
	using System.Text.RegularExpressions;
	using BradaTro.Exceptions;
	using Xunit;

	/// <summary>
	/// The archive pages as a signed-in browser opens them from the site's start. There is no
	/// database server: each page that needs one shows the DAL's error through ErrorMessage.
	/// </summary>
	public class ArchivePagesTests : IClassFixture<ArchivePagesFixture>
	{
		private const string Alice = @"LAB\alice:alice";
		private readonly ArchivePagesFixture site;

		public ArchivePagesTests(ArchivePagesFixture site)
		{
			this.site = site;
		}

		private static readonly string NoOleDb = ((int)DalError.BuilderFailed) + ": BuilderFailed: OleDb is not available on Mono";

		/// <summary>The error ErrorMessage shows, as text ("id: message").</summary>
		private static string ErrorShown(string page)
		{
			Match m = Regex.Match(page, "<div class=\"error\">\\s*<h3>[^<]*</h3>\\s*<p><span[^>]*>([^<]*)</span><span[^>]*>([^<]*)</span>");
			Assert.True(m.Success, page);
			return WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value);
		}

		private static string SqlError(string page)
		{
			string error = ErrorShown(page);
			Assert.StartsWith(((int)DalError.QueryFailed) + ": QueryFailed: ", error);
			return error;
		}

		[Fact]
		public void BrowseShowsTheTabsAndTheArchivesError()
		{
			WebSiteFixture.Response r = site.Request("GET", "browse.aspx", Alice, site.SignIn(Alice), null, null);
			Assert.Equal(200, r.Status);
			Assert.Contains("<a id=\"Header1_ctlPageTabs_lstTabs_ctl00_lnkTab_0\" href=\"browse.aspx\">Browse</a>", r.Body);
			Assert.Contains("href=\"search.aspx\">Search</a>", r.Body);
			Assert.Contains("href=\"logoff.aspx\" target=\"_blank\">Log off</a>", r.Body);
			Assert.Equal(NoOleDb, ErrorShown(r.Body));
		}

		[Fact]
		public void MessageChecksItsLinkAndAsksTheDatabase()
		{
			CookieContainer cookies = site.SignIn(Alice);
			WebSiteFixture.Response r = site.Request("GET", "message.aspx?ID=x&ConnectionID=" + ArchivePagesFixture.SqlId, Alice, cookies, null, null);
			Assert.Contains("<span id=\"txtError\" class=\"error\">The link does not name a message of an archive you can read.</span>", r.Body);
			// the lists that give the tokens: both archives, and Alice (full access) among all mailboxes
			Assert.Matches("<option value=\"1\">\\s*Archive\\s*</option>", r.Body);
			Assert.Matches("<option value=\"3f6a8d2c1b9e4f70a5d3c2b1e0f9a8b7\" selected=\"selected\">\\s*Alice Archer", r.Body);

			r = site.Request("GET", "message.aspx?ID=1&ConnectionID=" + ArchivePagesFixture.SqlId, Alice, cookies, null, null);
			Assert.Equal(200, r.Status);
			SqlError(r.Body);
			Assert.Contains("Header1_ctlPageTabs", r.Body);
		}

		[Fact]
		public void BodySourceAndAttachmentAskTheDatabase()
		{
			CookieContainer cookies = site.SignIn(Alice);
			foreach (string page in new string[] { "body.aspx?ID=1&ConnectionID=1&cp=utf-8", "source.aspx?ID=1&ConnectionID=1", "attachment.aspx?ID=1&ConnectionID=1&AID=0" })
				SqlError(site.Request("GET", page, Alice, cookies, null, null).Body);
		}

		[Fact]
		public void SignatureCheckEndsInVerifyFailedWithoutTheSource()
		{
			WebSiteFixture.Response r = site.Request("GET", "source.aspx?ID=1&ConnectionID=1&verify=yes", Alice, site.SignIn(Alice), null, null);
			Assert.Contains("<span id=\"txtError\" class=\"error\">The signature could not be checked", r.Body);
		}

		[Fact]
		public void SearchBuildsClausesFromTheSearchControlsAndQueriesTheArchive()
		{
			CookieContainer cookies = site.SignIn(Alice);
			WebSiteFixture.Response r = site.Request("GET", "search.aspx", Alice, cookies, null, null);
			// the Access DAL's clause types, named by their controls and sorted; Subject first chosen
			foreach (string option in new string[] { "value=\"Access.Attachment\">Attachment name", "value=\"Access.From\">From",
				"value=\"Access.MessageID\">Message ID", "value=\"Access.Recipient\">Recipient", "value=\"Access.SentDateTime\">Sent at",
				"value=\"Access.SentDate\">Sent on", "selected=\"selected\" value=\"Access.Subject\">Subject" })
				Assert.Contains("<option " + option + "</option>", r.Body);
			Assert.Matches("<option value=\"LIKE\">contains</option>\\s*<option value=\"=\">is</option>", r.Body);

			Dictionary<string, string> form = WebSiteFixture.HiddenFields(r.Body);
			form["btnAddClause"] = "More conditions";
			r = site.Request("POST", "search.aspx", Alice, cookies, form, null);
			MatchCollection fields = Regex.Matches(r.Body, "<select name=\"([^\"]*)\\$dropField\"");
			Assert.Equal(2, fields.Count);
			Assert.Matches("<option value=\"AND\">and</option>\\s*<option value=\"AND NOT\">and not</option>", r.Body);

			// the second clause on the sending time: the date control and its calendar
			string second = fields[1].Groups[1].Value;
			form = WebSiteFixture.HiddenFields(r.Body);
			form["__EVENTTARGET"] = second + "$dropField";
			form[second + "$dropField"] = "Access.SentDateTime";
			r = site.Request("POST", "search.aspx", Alice, cookies, form, null);
			Assert.Contains("calendar.aspx?control=" + second + "$scontrol$txtValue&quot;", r.Body);
			Assert.Matches("<option value=\"=\">on</option>\\s*<option value=\">\">after</option>", r.Body);

			form = WebSiteFixture.HiddenFields(r.Body);
			form[fields[0].Groups[1].Value + "$scontrol$txtValue"] = "budget";
			form["btnPerformQuery"] = "Search";
			r = site.Request("POST", "search.aspx", Alice, cookies, form, null);
			Assert.Contains("<span id=\"lblError\" class=\"error\">The search failed: BuilderFailed (OleDb is not available on Mono)", r.Body);
		}

		[Fact]
		public void AccountsAskTheArchiveForTheCounts()
		{
			WebSiteFixture.Response r = site.Request("GET", "accounts.aspx", Alice, site.SignIn(Alice), null, null);
			Assert.Equal(NoOleDb, ErrorShown(r.Body));
		}

		[Fact]
		public void LogOffEndsTheSession()
		{
			CookieContainer cookies = site.SignIn(Alice);
			WebSiteFixture.Response r = site.Request("GET", "logoff.aspx", Alice, cookies, null, null);
			Assert.Contains("<input name=\"butClose\" id=\"butClose\" type=\"button\" onclick=\"javascript:window.close();\" value=\"Close\" />", r.Body);
			// the next page runs the start-up checks again
			r = site.Request("GET", "search.aspx", Alice, cookies, null, null);
			Assert.Equal(302, r.Status);
			Assert.Equal("/archive/default.htm?/archive/search.aspx", r.Headers["Location"]);
		}

		[Fact]
		public void HelpAndCalendarPopups()
		{
			CookieContainer cookies = site.SignIn(Alice);
			WebSiteFixture.Response r = site.Request("GET", "help.aspx?type=FREETEXT", Alice, cookies, null, null);
			Assert.Contains("<span id=\"txtText\">Finds messages whose text matches the meaning", r.Body);

			r = site.Request("GET", "calendar.aspx?control=c1$txtValue&showtime=false", Alice, cookies, null, null);
			Match day = Regex.Match(r.Body, "__doPostBack\\('Calendar1','(\\d+)'\\)\" style=\"color:Black\">15<");
			Assert.True(day.Success, r.Body);
			Dictionary<string, string> form = WebSiteFixture.HiddenFields(r.Body);
			form["__EVENTTARGET"] = "Calendar1";
			form["__EVENTARGUMENT"] = day.Groups[1].Value;
			r = site.Request("POST", "calendar.aspx?control=c1$txtValue&showtime=false", Alice, cookies, form, null);
			Assert.Matches("window\\.opener\\.DateUpdate\\('c1\\$txtValue', '[^']*15[^']*'\\)", r.Body);
		}

		private WebSiteFixture.Response Soap(string method, string parameters)
		{
			// a client of the service runs no start-up page: the loader runs the checks itself
			return site.Request("POST", "Services/Search.asmx", Alice, null, null, new string[] { "text/xml; charset=utf-8",
				"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" +
				method + " xmlns=\"http://tempuri.org/\">" + parameters + "</" + method + "></soap:Body></soap:Envelope>" });
		}

		[Fact]
		public void SearchService()
		{
			Assert.Contains("<HelloWorldResult>Hello World</HelloWorldResult>", Soap("HelloWorld", "").Body);
			Assert.Contains("<GetConnectionsListResult><DalConnectionName><Id>0</Id><Name>Old archive</Name></DalConnectionName><DalConnectionName><Id>1</Id><Name>Archive</Name></DalConnectionName></GetConnectionsListResult><activeConnection>0</activeConnection>",
				Soap("GetConnectionsList", "").Body);
			Assert.Contains("<GetClausesResult><string>Access.Subject</string><string>Access.SentDate</string>", Soap("GetClauses", "<connectionId>0</connectionId>").Body);

			WebSiteFixture.Response r = Soap("PerformQuery", "<connectionId>0</connectionId><clauses><DalClause><Type>Access.Subject</Type><Operator>LIKE</Operator><Parameter>%budget%</Parameter></DalClause></clauses>" +
				"<strSort>Date</strSort><sortDesc>true</sortDesc><pageNumber>1</pageNumber><pageSize>20</pageSize>");
			Assert.Equal(500, r.Status);
			Assert.Contains("BradaTro.Exceptions.DalException: BuilderFailed ---&gt; System.NotSupportedException: OleDb is not available on Mono", r.Body);
			r = Soap("GetMessage", "<connectionId>1</connectionId><messageId>1</messageId>");
			Assert.Contains("BradaTro.Exceptions.DalException: QueryFailed ---&gt; System.Data.SqlClient.SqlException", r.Body);
			// a database the user is not shown
			Assert.Contains("Invalid/insisible connection id", Soap("GetClauses", "<connectionId>7</connectionId>").Body);
		}
	}
}
