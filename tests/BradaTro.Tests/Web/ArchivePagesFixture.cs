namespace BradaTro.Tests.Web
{
	using System;
	using System.IO;
	using System.Net;
	using System.Text.RegularExpressions;
	using System.Xml;
	using BradaTro.CS;

	/// <summary>
	/// WebSiteFixture with two archive databases: an Access one, active (its DAL reports its
	/// clause types without a database; everything else ends in its "no OleDb on Mono" error), and
	/// a SQL Server one on a port where no server answers.
	/// </summary>
	public class ArchivePagesFixture : WebSiteFixture
	{
		public const int AccessId = 0;
		public const int SqlId = 1;

		public ArchivePagesFixture() : base(Databases, AccessId)
		{
		}

		private static Database[] Databases(WebSiteFixture site)
		{
			XmlDocument access = new XmlDocument();
			access.LoadXml("<AccessDatabase xmlns=\"http://www.landetro.com/bradatro\"><File>" + Path.Combine(site.Attendant.Dir, "data/archive.mdb") + "</File></AccessDatabase>");
			XmlDocument sql = new XmlDocument();
			sql.LoadXml(site.Sql.Config);
			return new Database[] {
				new Database(DatabaseType.Access, "Old archive", true, access.DocumentElement, access.DocumentElement),
				new Database(DatabaseType.MSSql, "Archive", true, sql.DocumentElement, sql.DocumentElement) };
		}

		/// <summary>
		/// A browser session of the user that has passed the start-up checks default.htm runs.
		/// </summary>
		public CookieContainer SignIn(string user)
		{
			CookieContainer cookies = new CookieContainer();
			string loader = Request("GET", "default.htm", null, null, null).Body;
			foreach (Match check in Regex.Matches(loader, "\"(\\w+\\.ashx)"))
			{
				Response r = Request("GET", check.Groups[1].Value, user, cookies, null);
				if (r.Status != 200)
					throw new Exception(check.Groups[1].Value + ": " + r.Status + " " + r.Body);
			}
			return cookies;
		}
	}
}
