/*
 * Drives the running site over HTTP with Basic credentials and checks sign-in, the order and
 * outcome of the start-up checks, and the remoting settings page. xUnit creates one WebSiteFixture
 * for the class and passes it to each test, so all tests share one site, database and installation
 * directory; the remoting test therefore restores the file it changes. Each test builds its own
 * cookie container, so no session carries over between tests.
 */
namespace BradaTro.Tests.Web
{
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Text.RegularExpressions;
	using System.Xml;
	using Xunit;

	/// <summary>
	/// The site as a browser meets it, served by tools/web.sh with the Attendant up.
	/// </summary>
	public class WebSiteTests : IClassFixture<WebSiteFixture>
	{
		private const string Alice = @"LAB\alice:alice";
		private const string Administrator = @"LAB\administrator:administrator";
		// a Windows account of the web server that the directory does not know
		private const string Visitor = @"WEBHOST\visitor:visitor";
		private readonly WebSiteFixture site;

		public WebSiteTests(WebSiteFixture site)
		{
			this.site = site;
		}

		[Fact]
		public void UnsignedRequestIsAskedToSignIn()
		{
			// Both no credentials and a wrong password must get the 401 with a Basic challenge.
			foreach (string credentials in new string[] { null, @"LAB\alice:wrong" })
			{
				WebSiteFixture.Response r = site.Request("GET", "browse.aspx", credentials, null, null);
				Assert.Equal(401, r.Status);
				Assert.StartsWith("Basic", r.Headers["WWW-Authenticate"]);
			}
		}

		/// <summary>
		/// The start-up checks in the order default.htm runs them, each with its status.
		/// </summary>
		private List<KeyValuePair<string, WebSiteFixture.Response>> RunStartUpChecks(string user, CookieContainer cookies)
		{
			// Checks run in the order their quoted .ashx names appear in default.htm; the loop
			// stops after the first status other than 200, so the last entry is the check that
			// failed, or the last listed one when all pass.
			string loader = site.Request("GET", "default.htm", null, null, null).Body;
			List<KeyValuePair<string, WebSiteFixture.Response>> results = new List<KeyValuePair<string, WebSiteFixture.Response>>();
			foreach (Match check in Regex.Matches(loader, "\"(\\w+\\.ashx)"))
			{
				WebSiteFixture.Response r = site.Request("GET", check.Groups[1].Value, user, cookies, null);
				results.Add(new KeyValuePair<string, WebSiteFixture.Response>(check.Groups[1].Value, r));
				if (r.Status != 200)
					break;
			}
			return results;
		}

		[Fact]
		public void SignedInUserPassesTheStartUpChecksAndBrowsesTheArchive()
		{
			CookieContainer cookies = new CookieContainer();
			WebSiteFixture.Response r = site.Request("GET", "browse.aspx", Alice, cookies, null);
			// Before the checks, the request is redirected to the loader with the requested path
			// as its query string.
			Assert.Equal(302, r.Status);
			Assert.Equal("/archive/default.htm?/archive/browse.aspx", r.Headers["Location"]);

			List<KeyValuePair<string, WebSiteFixture.Response>> checks = RunStartUpChecks(Alice, cookies);
			Assert.Equal(new string[] { "remotingtest.ashx", "securitytest.ashx", "settingstest.ashx", "daltest.ashx", "cachetest.ashx", "aspnettest.ashx" },
				checks.ConvertAll(c => c.Key).ToArray());
			Assert.All(checks, c => Assert.Equal(200, c.Value.Status));
			// the Attendant knows her from the directory
			Assert.Equal(@" - LAB\alice (Alice Archer)", checks[1].Value.Body);

			// The same container, now holding what the checks set, turns the earlier 302 into a
			// 200.
			r = site.Request("GET", "browse.aspx", Alice, cookies, null);
			Assert.Equal(200, r.Status);
			// the configuration service's database, empty: its conversations, none yet
			Assert.Contains("<td>Conversation <a id=\"ctlThreads_dgThreads_ctl01_lnkRefresh\"", r.Body);
			Assert.DoesNotContain("txtEventId", r.Body);
		}

		[Fact]
		public void UserTheDirectoryDoesNotKnowGetsTheGuest401()
		{
			CookieContainer cookies = new CookieContainer();
			List<KeyValuePair<string, WebSiteFixture.Response>> checks = RunStartUpChecks(Visitor, cookies);
			// Because the list stops at the first failure, it ends at securitytest.ashx: the check
			// before it passed and the later ones never ran.
			Assert.Equal("securitytest.ashx", checks[checks.Count - 1].Key);
			WebSiteFixture.Response r = checks[checks.Count - 1].Value;
			Assert.Equal(401, r.Status);
			Assert.StartsWith("4001: Unauthorized", r.Body);
			// and the browser is asked for another account
			Assert.StartsWith("Basic", r.Headers["WWW-Authenticate"]);
			// Without the checks passed, the session is still redirected to the loader.
			Assert.Equal(302, site.Request("GET", "browse.aspx", Visitor, cookies, null).Status);
		}

		[Fact]
		public void RemotingConfigShowsAndSavesTheAttendantsAddress()
		{
			// A user without administrator rights is refused the page.
			Assert.Equal(401, site.Request("GET", "remotingconfig.aspx", Alice, null, null).Status);

			CookieContainer cookies = new CookieContainer();
			WebSiteFixture.Response r = site.Request("GET", "remotingconfig.aspx", Administrator, cookies, null);
			Assert.Equal(200, r.Status);
			// The value attribute must come before name in the rendered input for this pattern to
			// match.
			Assert.Matches("<input[^>]*value=\"127\\.0\\.0\\.1\"[^>]*name=\"txtHost\"", r.Body);
			Assert.Contains("value=\"" + site.Attendant.Port + "\"", r.Body);

			Dictionary<string, string> form = WebSiteFixture.HiddenFields(r.Body);
			form["txtHost"] = "localhost";
			form["txtPort"] = "1";
			form["butSave"] = "Save";
			// The site's remoting.config is read before posting and written back in finally, so
			// the other tests on the shared fixture keep the Attendant's real address.
			string config = Path.Combine(site.Site, "remoting.config");
			string saved = File.ReadAllText(config);
			try
			{
				r = site.Request("POST", "remotingconfig.aspx", Administrator, cookies, form);
				Assert.Equal(200, r.Status);
				Assert.Contains("Done.", r.Body);
				XmlDocument written = new XmlDocument();
				written.Load(config);
				Assert.Equal("tcp://localhost:1/", written.SelectSingleNode("//client/@url").Value);
				foreach (XmlNode url in written.SelectNodes("//client/wellknown/@url"))
					Assert.StartsWith("tcp://localhost:1/", url.Value);
			}
			finally
			{
				File.WriteAllText(config, saved);
			}
		}
	}
}
