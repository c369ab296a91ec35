/*
 * Drives the archive web site through one shared ArchivePagesFixture, signing in as three accounts
 * and checking what each is allowed to see. Each test gets a fresh cookie container from SignIn
 * and then makes plain requests. WebForms postbacks are replayed by copying the page's hidden
 * fields and setting either __EVENTTARGET or a button's field. Answers are checked as raw HTML or
 * as the flattened text of ConfigPagesFixture.Text, against the messages the fixture wrote
 * (Budget, Reply, Lunch). The search service is called with hand-built SOAP envelopes and checked
 * on the same data. Every test shares the fixture's site and archive.
 */
namespace BradaTro.Tests.Web
{
	using System.Collections.Generic;
	using System.Net;
	using System.Text.RegularExpressions;
	using BradaTro.Exceptions;
	using Xunit;

	/// <summary>
	/// The archive pages as a signed-in browser opens them from the site's start, over the messages
	/// of ArchivePagesFixture in the SQL Server stand-in's archive.
	/// </summary>
	public class ArchivePagesTests : IClassFixture<ArchivePagesFixture>
	{
		/// <summary>
		/// Credentials are written as account:password and passed to SignIn and Request as the
		/// requesting user. Per the asserts below, Bob sees only his own mailbox, Alice has full
		/// access, and only Administrator may check signatures.
		/// </summary>
		private const string Alice = @"LAB\alice:alice";
		private const string Bob = @"LAB\bob:bob";
		private const string Administrator = @"LAB\administrator:administrator";
		private readonly ArchivePagesFixture site;

		public ArchivePagesTests(ArchivePagesFixture site)
		{
			this.site = site;
		}

		/// <summary>
		/// The exact text ErrorShown must return for the Access archive. The code is built from
		/// DalError's numeric value, so the expected text follows the enum's numbering: a value of
		/// N gives "N: BuilderFailed: ...".
		/// </summary>
		private static readonly string NoOleDb = ((int)DalError.BuilderFailed) + ": BuilderFailed: OleDb is not available on Mono";

		/// <summary>The error ErrorMessage shows, as text ("id: message").</summary>
		private static string ErrorShown(string page)
		{
			// Takes the two spans that follow the error block's heading and joins them, so the id
			// span and the message span read as one "id: message" string. HtmlDecode turns
			// entities back into characters. If the page has no such block, the assert fails and
			// shows the whole page.
			Match m = Regex.Match(page, "<div class=\"error\">\\s*<h3>[^<]*</h3>\\s*<p><span[^>]*>([^<]*)</span><span[^>]*>([^<]*)</span>");
			Assert.True(m.Success, page);
			return WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value);
		}

		private WebSiteFixture.Response Get(string user, CookieContainer cookies, string page, int id)
		{
			// Every call through Get targets the SQL Server archive by its fixture connection id.
			// The null form and body make it a plain GET.
			return site.Request("GET", page + "?ID=" + id + "&ConnectionID=" + ArchivePagesFixture.SqlId, user, cookies, null, null);
		}

		[Fact]
		public void BrowseShowsTheUsersOwnConversationsAndEveryoneForFullAccess()
		{
			CookieContainer cookies = site.SignIn(Bob);
			WebSiteFixture.Response r = site.Request("GET", "browse.aspx", Bob, cookies, null, null);
			Assert.Equal(200, r.Status);
			Assert.Contains("href=\"search.aspx\">Search</a>", r.Body);
			string text = ConfigPagesFixture.Text(r.Body);
			// Text flattens the page into words separated by spaces. A mailbox row therefore reads
			// as address, then message count, and a thread row reads as subject, count and last
			// date.
			Assert.Contains("Address Messages bob@lab.local 2", text);
			Assert.Contains("Budget 2026 2 03/03/2026 10:00", text);
			// The Lunch thread belongs to another mailbox, so Bob's browse page must not list it.
			Assert.DoesNotContain("Lunch on Friday", text);

			// the conversation opens as its messages
			Match topic = Regex.Match(r.Body, "__doPostBack\\(&#39;(ctlThreads\\$dgThreads\\$ctl02\\$lnkTopic)&#39;");
			// The hidden fields carry the page's view state. Replaying them with an event target
			// is what makes the server raise the link's click, as a browser would.
			Dictionary<string, string> form = WebSiteFixture.HiddenFields(r.Body);
			form["__EVENTTARGET"] = topic.Groups[1].Value;
			r = site.Request("POST", "browse.aspx", Bob, cookies, form, null);
			text = ConfigPagesFixture.Text(r.Body);
			Assert.Contains("RE: Budget 2026", text);
			Assert.Matches("Budget 2026.*bob@lab.local", text);
			// its count and last date stay text
			Assert.Contains("2 03/03/2026 10:00", text);
			// Expanding the thread must not turn that row's count or date into input boxes.
			Assert.DoesNotContain("<input name=\"ctlThreads$dgThreads$ctl02$", r.Body);

			// Alice, of the full-access group, picks all mailboxes
			cookies = site.SignIn(Alice);
			r = site.Request("GET", "browse.aspx", Alice, cookies, null, null);
			form = WebSiteFixture.HiddenFields(r.Body);
			// Changing the user combo raises its postback. "*" asks for all mailboxes, and
			// connection 0 is the SQL Server archive, as GetConnectionsList lists it below.
			form["__EVENTTARGET"] = "usersList$comboUsers";
			form["usersList$comboUsers"] = "*";
			form["connectionsList$comboConnections"] = "0";
			text = ConfigPagesFixture.Text(site.Request("POST", "browse.aspx", Alice, cookies, form, null).Body);
			Assert.Contains("Lunch on Friday 1 03/04/2026 12:00", text);
			Assert.Contains("Budget 2026 2 03/03/2026 10:00", text);
		}

		[Fact]
		public void MessageShowsItsAddressesAndAttachmentsAndNotAnotherUsersMessage()
		{
			CookieContainer cookies = site.SignIn(Bob);
			string text = ConfigPagesFixture.Text(Get(Bob, cookies, "message.aspx", site.Budget).Body);
			// Labels and values run together in the flattened text, so the whole header block is
			// checked as one string.
			Assert.Contains("Subject: Budget 2026 From: Bob Baker <bob@lab.local> To: Carol Clark <carol@lab.local>", text);
			Assert.Contains("Sent: 03/02/2026 09:00", text);
			Assert.Contains("Attachments: figures.csv", text);

			// The Lunch message is not Bob's. The page gives the same text whether a message is
			// missing or forbidden, so the answer does not tell which.
			text = ConfigPagesFixture.Text(Get(Bob, cookies, "message.aspx", site.Lunch).Body);
			Assert.Contains("The message is not in the archive, or you may not read it.", text);
			// A non-numeric ID cannot name any message, so the page answers with a link error in
			// txtError instead.
			WebSiteFixture.Response r = site.Request("GET", "message.aspx?ID=x&ConnectionID=0", Bob, cookies, null, null);
			Assert.Contains("<span id=\"txtError\" class=\"error\">The link does not name a message of an archive you can read.</span>", r.Body);
		}

		[Fact]
		public void BodySourceAndAttachmentComeFromTheArchive()
		{
			CookieContainer cookies = site.SignIn(Bob);
			// Reply's body is HTML and is shown as it is; Budget's body is plain text and comes
			// wrapped in pre.
			Assert.Contains("<p>Thanks, <b>approved</b>.</p>", Get(Bob, cookies, "body.aspx", site.Reply).Body);
			Assert.Contains("<pre>Please find the figures attached.</pre>", Get(Bob, cookies, "body.aspx", site.Budget).Body);

			WebSiteFixture.Response r = Get(Bob, cookies, "source.aspx", site.Budget);
			// The source download is named mailarchive_<id>_0.eml.
			Assert.Equal("attachment; filename=mailarchive_" + site.Budget + "_0.eml", r.Headers["Content-Disposition"]);
			Assert.StartsWith("From: Bob Baker <bob@lab.local>\r\nTo: Carol Clark", r.Body);

			// AID=0 asks for the first attachment. The header carries both a plain filename and an
			// RFC 5987 filename* form for UTF-8 names.
			r = site.Request("GET", "attachment.aspx?ID=" + site.Budget + "&ConnectionID=0&AID=0", Bob, cookies, null, null);
			Assert.Equal("attachment; filename=\"figures.csv\"; filename*=UTF-8''figures.csv", r.Headers["Content-Disposition"]);
			Assert.Equal("item,cost\r\npens,12", r.Body);

			// no signature was archived with it
			r = site.Request("GET", "source.aspx?ID=" + site.Budget + "&ConnectionID=0&verify=yes", Bob, cookies, null, null);
			Assert.Contains("The message was archived without a signature.", ConfigPagesFixture.Text(r.Body));
		}

		[Fact]
		public void OnlyAnAdministratorChecksASignature()
		{
			// Reply carries a signature, and the same URL answers differently by user: a refusal
			// for Bob and a match for Administrator.
			string verify = "source.aspx?ID=" + site.Reply + "&ConnectionID=0&Verify=yes";
			string text = ConfigPagesFixture.Text(site.Request("GET", verify, Bob, site.SignIn(Bob), null, null).Body);
			Assert.Contains("Only an administrator can check the signature of a message.", text);
			Assert.DoesNotContain("The signature matches", text);
			text = ConfigPagesFixture.Text(site.Request("GET", verify, Administrator, site.SignIn(Administrator), null, null).Body);
			Assert.Contains("The signature matches: the message has not changed since it was archived. SIMPLE SIGNATURE", text);
		}

		[Fact]
		public void SearchCombinesItsClausesAndSortsTheResults()
		{
			CookieContainer cookies = site.SignIn(Bob);
			WebSiteFixture.Response r = site.Request("GET", "search.aspx", Bob, cookies, null, null);
			// The clause dropdown lists the SQL Server archive's fields, with Subject preselected.
			foreach (string option in new string[] { "value=\"MSSQL.Attachment\">Attachment name", "value=\"MSSQL.From\">From",
				"value=\"MSSQL.SentDate\">Sent on", "selected=\"selected\" value=\"MSSQL.Subject\">Subject" })
				Assert.Contains("<option " + option + "</option>", r.Body);

			// subject contains "budget", and not sent by Carol, and sent after March 1st
			Dictionary<string, string> form = WebSiteFixture.HiddenFields(r.Body);
			// Each "More conditions" postback adds one clause row. Two clicks give three rows, and
			// their control names, read from the dropField selects, serve as prefixes for each
			// row's fields.
			form["btnAddClause"] = "More conditions";
			r = site.Request("POST", "search.aspx", Bob, cookies, form, null);
			form = WebSiteFixture.HiddenFields(r.Body);
			form["btnAddClause"] = "More conditions";
			r = site.Request("POST", "search.aspx", Bob, cookies, form, null);
			MatchCollection fields = Regex.Matches(r.Body, "<select name=\"([^\"]*)\\$dropField\"");
			Assert.Equal(3, fields.Count);
			string first = fields[0].Groups[1].Value, second = fields[1].Groups[1].Value, third = fields[2].Groups[1].Value;
			form = WebSiteFixture.HiddenFields(r.Body);
			// A postback with the third dropField as event target, after the fields are picked,
			// lets the server rebuild the rows for their new fields before the operators and
			// values are posted.
			form["__EVENTTARGET"] = third + "$dropField";
			form[second + "$dropField"] = "MSSQL.From";
			form[third + "$dropField"] = "MSSQL.SentDate";
			r = site.Request("POST", "search.aspx", Bob, cookies, form, null);
			form = WebSiteFixture.HiddenFields(r.Body);
			form[first + "$dropField"] = "MSSQL.Subject";
			form[first + "$scontrol$dropComparisonOperator"] = "LIKE";
			form[first + "$scontrol$txtValue"] = "budget";
			form[second + "$dropBooleanOperator"] = "AND NOT";
			form[second + "$dropField"] = "MSSQL.From";
			form[second + "$scontrol$dropComparisonOperator"] = "LIKE";
			form[second + "$scontrol$txtValue"] = "carol";
			form[third + "$dropBooleanOperator"] = "AND";
			form[third + "$dropField"] = "MSSQL.SentDate";
			form[third + "$scontrol$dropComparisonOperator"] = ">";
			// Of the two budget messages, the AND NOT clause on "carol" leaves only Budget. Budget
			// was sent 2026-03-02 09:00, after the date given in year-month-day form, so it passes
			// all three clauses.
			form[third + "$scontrol$txtValue"] = "2026-03-01";
			form["btnPerformQuery"] = "Search";
			r = site.Request("POST", "search.aspx", Bob, cookies, form, null);
			string text = ConfigPagesFixture.Text(r.Body);
			Assert.Contains("Messages found: 1.", text);
			Assert.Contains("03/02/2026 09:00 bob@lab.local carol@lab.local Budget 2026", text);

			// with "and from contains lab.local" both match, newest first; a click on Date reverses the order
			form = WebSiteFixture.HiddenFields(r.Body);
			form[first + "$scontrol$txtValue"] = "budget";
			form[second + "$dropBooleanOperator"] = "AND";
			form[second + "$scontrol$txtValue"] = "lab.local";
			form[third + "$scontrol$dropComparisonOperator"] = ">";
			form[third + "$scontrol$txtValue"] = "2026-03-01";
			form["btnPerformQuery"] = "Search";
			r = site.Request("POST", "search.aspx", Bob, cookies, form, null);
			// Newlines are replaced because the regex dot does not cross lines. Newest first means
			// the RE: row comes before Budget's link.
			Assert.Matches("RE: Budget 2026.*message.aspx\\?ID=" + site.Budget + "&", r.Body.Replace("\n", " "));
			form = WebSiteFixture.HiddenFields(r.Body);
			// Names the results grid's header link for Date. Posting it sorts the other way,
			// putting Budget first.
			form["__EVENTTARGET"] = "ctlResults$dgResults$ctl01$ctl00";
			r = site.Request("POST", "search.aspx", Bob, cookies, form, null);
			Assert.Matches(">Budget 2026<.*>RE: Budget 2026<", r.Body.Replace("\n", " "));
		}

		[Fact]
		public void AccountsCountTheMessagesOfEachMailbox()
		{
			string text = ConfigPagesFixture.Text(site.Request("GET", "accounts.aspx", Bob, site.SignIn(Bob), null, null).Body);
			// Bob's page lists only his own row, with a count of 2. Alice's full access lists
			// every owner with counts 1, 2 and 3.
			Assert.Contains("Name Account E-mail address Messages Bob Baker LAB\\bob bob@lab.local 2", text);
			Assert.DoesNotContain("Carol Clark LAB", text);
			// full access: every owner's count
			text = ConfigPagesFixture.Text(site.Request("GET", "accounts.aspx", Alice, site.SignIn(Alice), null, null).Body);
			Assert.Contains("Alice Archer LAB\\alice Alice.Archer@lab.local 1 Bob Baker LAB\\bob bob@lab.local 2 Carol Clark LAB\\carol carol@lab.local 3", text);
		}

		[Fact]
		public void OldAccessArchiveEndsInItsOwnError()
		{
			// The Access connection still answers 200 and shows the DAL error in the page's error
			// block, so the request does not fail.
			WebSiteFixture.Response r = site.Request("GET", "message.aspx?ID=1&ConnectionID=" + ArchivePagesFixture.AccessId, Alice, site.SignIn(Alice), null, null);
			Assert.Equal(200, r.Status);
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
			// Finds the calendar link for day 15 and the postback argument it carries. Assert.True
			// prints the page when it is missing.
			Match day = Regex.Match(r.Body, "__doPostBack\\('Calendar1','(\\d+)'\\)\" style=\"color:Black\">15<");
			Assert.True(day.Success, r.Body);
			Dictionary<string, string> form = WebSiteFixture.HiddenFields(r.Body);
			form["__EVENTTARGET"] = "Calendar1";
			form["__EVENTARGUMENT"] = day.Groups[1].Value;
			r = site.Request("POST", "calendar.aspx?control=c1$txtValue&showtime=false", Alice, cookies, form, null);
			// After the day is picked, the popup calls window.opener.DateUpdate with the control
			// named in the query string and a date containing 15.
			Assert.Matches("window\\.opener\\.DateUpdate\\('c1\\$txtValue', '[^']*15[^']*'\\)", r.Body);
		}

		/// <summary>
		/// Posts a SOAP 1.1 envelope as Alice with no cookies, so there is no session from a start
		/// page. The extra argument gives the content type and the body, and the method's element
		/// uses the service's tempuri.org namespace.
		/// </summary>
		private WebSiteFixture.Response Soap(string method, string parameters)
		{
			// a client of the service runs no start-up page: the loader runs the checks itself
			return site.Request("POST", "Services/Search.asmx", Alice, null, null, new string[] { "text/xml; charset=utf-8",
				"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" +
				method + " xmlns=\"http://tempuri.org/\">" + parameters + "</" + method + "></soap:Body></soap:Envelope>" });
		}

		[Fact]
		public void SearchServiceAnswersTheSameSearchAPageAtATime()
		{
			// Connection 0 is the SQL Server archive and 1 the old Access one; 0 is the active
			// connection.
			Assert.Contains("<GetConnectionsListResult><DalConnectionName><Id>0</Id><Name>Archive</Name></DalConnectionName><DalConnectionName><Id>1</Id><Name>Old archive</Name></DalConnectionName></GetConnectionsListResult><activeConnection>0</activeConnection>",
				Soap("GetConnectionsList", "").Body);
			Assert.Contains("<GetClausesResult><string>MSSQL.Subject</string>", Soap("GetClauses", "<connectionId>0</connectionId>").Body);

			// the second page of one: the older of the two
			WebSiteFixture.Response r = Soap("PerformQuery", "<connectionId>0</connectionId><clauses><DalClause><Type>MSSQL.Subject</Type><Operator>LIKE</Operator><Parameter>%budget%</Parameter></DalClause></clauses>" +
				"<strSort>Date</strSort><sortDesc>true</sortDesc><pageNumber>2</pageNumber><pageSize>1</pageSize>");
			Assert.Contains("<PerformQueryResult><DalSimpleMessage><MessageId>" + site.Budget + "</MessageId><ThreadId>11</ThreadId><SentDate>2026-03-02T09:00:00</SentDate><Recipients>carol@lab.local</Recipients><From>bob@lab.local</From><Subject>Budget 2026</Subject>", r.Body);
			Assert.Contains("</PerformQueryResult><total>2</total>", r.Body);
			r = Soap("GetMessage", "<connectionId>0</connectionId><messageId>" + site.Reply + "</messageId>");
			Assert.Contains("<Subject>RE: Budget 2026</Subject>", r.Body);
			// the Access archive ends in its own error; a database the user is not shown
			r = Soap("PerformQuery", "<connectionId>1</connectionId><clauses><DalClause><Type>Access.Subject</Type><Operator>LIKE</Operator><Parameter>%budget%</Parameter></DalClause></clauses>" +
				"<strSort>Date</strSort><sortDesc>true</sortDesc><pageNumber>1</pageNumber><pageSize>20</pageSize>");
			// Over SOAP, the Access error is not shown as a page but returns a 500 with the
			// DalException text; "---&gt;" is the encoded marker of its inner exception.
			Assert.Equal(500, r.Status);
			Assert.Contains("BradaTro.Exceptions.DalException: BuilderFailed ---&gt; System.NotSupportedException: OleDb is not available on Mono", r.Body);
			// Connection 7 does not exist, and the service answers with that literal text.
			Assert.Contains("Invalid/insisible connection id", Soap("GetClauses", "<connectionId>7</connectionId>").Body);
		}
	}
}
