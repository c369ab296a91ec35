namespace BradaTro.Tests.Web
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Xml;
	using System.Xml.Serialization;
	using BradaTro.CS;
	using BradaTro.Tests.Attendant;
	using BradaTro.Tests.Dal;

	/// <summary>
	/// As WebSiteFixture, with two archive databases: an Access one, active (its DAL reports its
	/// clause types without a database; everything else ends in its "no OleDb on Mono" error), and
	/// a SQL Server one on a port where no server answers.
	/// </summary>
	public class ArchivePagesFixture : IDisposable
	{
		public const int AccessId = 0;
		public const int SqlId = 1;
		public readonly AttendantFixture Attendant = new AttendantFixture();
		public readonly SilentSqlServer Sql = new SilentSqlServer();
		public readonly int Port;
		private readonly Process web;
		private readonly StringBuilder output = new StringBuilder();

		public ArchivePagesFixture()
		{
			try
			{
				XmlDocument access = new XmlDocument();
				access.LoadXml("<AccessDatabase xmlns=\"http://www.landetro.com/bradatro\"><File>" + Path.Combine(Attendant.Dir, "data/archive.mdb") + "</File></AccessDatabase>");
				XmlDocument sql = new XmlDocument();
				sql.LoadXml(Sql.Config);
				CSDatabases databases = new CSDatabases();
				databases.Databases = new Database[] {
					new Database(DatabaseType.Access, "Old archive", true, access.DocumentElement, access.DocumentElement),
					new Database(DatabaseType.MSSql, "Archive", true, sql.DocumentElement, sql.DocumentElement) };
				databases.ActiveDatabase = AccessId;
				using (Stream file = File.Create(Path.Combine(Attendant.Dir, "settings/BradaTro.Configuration.DALConnections.xml")))
					new XmlSerializer(typeof(CSDatabases)).Serialize(file, databases);

				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				Port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				string repo = Path.GetDirectoryName(new Uri(typeof(ArchivePagesFixture).Assembly.CodeBase).LocalPath);
				while (!File.Exists(Path.Combine(repo, "tools/web.sh")))
					repo = Path.GetDirectoryName(repo);
				ProcessStartInfo start = new ProcessStartInfo("/bin/sh", Path.Combine(repo, "tools/web.sh") + " " + Attendant.Dir + " " + Port);
				start.UseShellExecute = false;
				start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
				web = Process.Start(start);
				web.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
				web.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
				web.BeginOutputReadLine();
				web.BeginErrorReadLine();
				for (int i = 0; i < 120; i++)
				{
					Thread.Sleep(500);
					try
					{
						if (Request("GET", "aspnettest.ashx", null, null, null, null).Status == 401)
							return;
					}
					catch (WebException)
					{
					}
				}
				throw new Exception("The site did not start:\n" + output);
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// A browser session of the user that has passed the start-up checks default.htm runs.
		/// </summary>
		public CookieContainer SignIn(string user)
		{
			CookieContainer cookies = new CookieContainer();
			string loader = Request("GET", "default.htm", null, null, null, null).Body;
			foreach (Match check in Regex.Matches(loader, "\"(\\w+\\.ashx)"))
			{
				WebSiteFixture.Response r = Request("GET", check.Groups[1].Value, user, cookies, null, null);
				if (r.Status != 200)
					throw new Exception(check.Groups[1].Value + ": " + r.Status + " " + r.Body);
			}
			return cookies;
		}

		/// <summary>
		/// A request as a browser signed in as user ("DOMAIN\name:password") makes it; the form is
		/// posted url-encoded, or body as it is (with its content type); redirects are not followed.
		/// </summary>
		public WebSiteFixture.Response Request(string method, string path, string user, CookieContainer cookies, IDictionary<string, string> form, string[] body)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/archive/" + path);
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
				return new WebSiteFixture.Response { Status = (int)response.StatusCode, Headers = response.Headers, Body = reader.ReadToEnd() };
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
