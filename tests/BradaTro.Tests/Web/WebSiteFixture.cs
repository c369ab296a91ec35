namespace BradaTro.Tests.Web
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Xml;
	using System.Xml.Serialization;
	using BradaTro.CS;
	using BradaTro.Tests.Attendant;
	using BradaTro.Tests.Dal;

	/// <summary>
	/// The Attendant (AttendantFixture) with one archive database, on the SQL Server stand-in, and
	/// the web site served from the same installation by tools/web.sh on a free port,
	/// stopped with Enter.
	/// </summary>
	public class WebSiteFixture : IDisposable
	{
		public readonly AttendantFixture Attendant = new AttendantFixture();
		public readonly SqlStandIn Sql = new SqlStandIn();
		public readonly int Port;
		public readonly string Site;
		private readonly Process web;
		private readonly StringBuilder output = new StringBuilder();

		public WebSiteFixture() : this(ArchiveDatabase, 0)
		{
		}

		/// <summary>
		/// The site with the databases made by the given function (with the Attendant and the SQL
		/// port up), the one at index active the active one.
		/// </summary>
		protected WebSiteFixture(Func<WebSiteFixture, Database[]> makeDatabases, int active)
		{
			try
			{
				CSDatabases databases = new CSDatabases();
				databases.Databases = makeDatabases(this);
				databases.ActiveDatabase = active;
				using (Stream file = File.Create(Path.Combine(Attendant.Dir, "settings/BradaTro.Configuration.DALConnections.xml")))
					new XmlSerializer(typeof(CSDatabases)).Serialize(file, databases);

				Port = TestHost.FreePort();
				Site = Path.Combine(Attendant.Dir, "www/archive");
				ProcessStartInfo start = new ProcessStartInfo("/bin/sh", Path.Combine(TestHost.Repo, "tools/web.sh") + " " + Attendant.Dir + " " + Port);
				start.UseShellExecute = false;
				start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
				web = Process.Start(start);
				web.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
				web.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
				web.BeginOutputReadLine();
				web.BeginErrorReadLine();
				// ready once the sign-in module answers (the first request starts the application)
				for (int i = 0; i < 240; i++)
				{
					Thread.Sleep(500);
					try
					{
						if (Request("GET", "aspnettest.ashx", null, null, null).Status == 401)
							return;
					}
					catch (WebException)
					{
					}
				}
				throw new Exception("The site did not start:\n" + Output);
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		// the SQL Server stand-in's database: archiving and browsing logins
		private static Database[] ArchiveDatabase(WebSiteFixture site)
		{
			XmlDocument archive = new XmlDocument();
			archive.LoadXml(site.Sql.ArchiveConfig);
			XmlDocument browse = new XmlDocument();
			browse.LoadXml(site.Sql.BrowseConfig);
			return new Database[] { new Database(DatabaseType.MSSql, "Archive", true, archive.DocumentElement, browse.DocumentElement) };
		}

		public string Output
		{
			get { lock (output) return output.ToString(); }
		}

		public class Response
		{
			public int Status;
			public WebHeaderCollection Headers;
			public string Body;
		}

		/// <summary>
		/// A request to the site as a browser signed in as user ("DOMAIN\name:password", null for
		/// none) makes it, keeping its cookies; redirects are not followed.
		/// </summary>
		public Response Request(string method, string path, string user, CookieContainer cookies, IDictionary<string, string> form)
		{
			return Request(method, path, user, cookies, form, null);
		}

		/// <summary>
		/// As above; the form is posted url-encoded, or body as it is (with its content type).
		/// </summary>
		public Response Request(string method, string path, string user, CookieContainer cookies, IDictionary<string, string> form, string[] body)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + (path.StartsWith("/") ? "" : "/archive/") + path);
			request.Method = method;
			request.AllowAutoRedirect = false;
			request.CookieContainer = cookies ?? new CookieContainer();
			request.Timeout = 60000;
			if (user != null)
				request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user));
			if (form != null)
			{
				StringBuilder text = new StringBuilder();
				foreach (KeyValuePair<string, string> field in form)
					text.Append(text.Length == 0 ? "" : "&").Append(Uri.EscapeDataString(field.Key)).Append('=').Append(Uri.EscapeDataString(field.Value));
				body = new string[] { "application/x-www-form-urlencoded", text.ToString() };
			}
			if (body != null)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(body[1]);
				request.ContentType = body[0];
				using (Stream s = request.GetRequestStream())
					s.Write(bytes, 0, bytes.Length);
			}
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e)
			{
				response = e.Response as HttpWebResponse;
				if (response == null)
					throw;
			}
			using (response)
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
				return new Response { Status = (int)response.StatusCode, Headers = response.Headers, Body = reader.ReadToEnd() };
		}

		/// <summary>
		/// The hidden fields of an ASP.NET form (view state, event validation) to post it back.
		/// </summary>
		public static Dictionary<string, string> HiddenFields(string html)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			foreach (Match m in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
				fields[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
			return fields;
		}

		public void Dispose()
		{
			if (web != null && !web.HasExited)
			{
				web.StandardInput.WriteLine();
				if (!web.WaitForExit(20000))
					web.Kill();
			}
			Sql.Dispose();
			Attendant.Dispose();
		}
	}
}
