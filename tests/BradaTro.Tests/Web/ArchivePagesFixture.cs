namespace BradaTro.Tests.Web
{
	using System;
	using System.IO;
	using System.Net;
	using System.Security.Cryptography;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Xml;
	using System.Xml.Serialization;
	using BradaTro.Ada.Security;
	using BradaTro.CS;
	using BradaTro.Enveloping;

	/// <summary>
	/// WebSiteFixture with two archive databases: the SQL Server stand-in's, active, holding three
	/// messages written through the write procedures (Bob's thread of two: his mail with an
	/// attachment and Carol's signed HTML reply, which the administrator holds too; and Carol's
	/// mail to Alice), with the full-access token the shipped database holds; and an Access one
	/// (no OleDb on Mono: it ends in its own error).
	/// </summary>
	public class ArchivePagesFixture : WebSiteFixture
	{
		/// <summary>
		/// Indexes into the array Databases returns; the base constructor gets SqlId as the active
		/// index, so that array's order must match these two.
		/// </summary>
		public const int SqlId = 0;
		public const int AccessId = 1;
		public const string Alice = "3f6a8d2c1b9e4f70a5d3c2b1e0f9a8b7";
		public const string Bob = "7b2e9f4a6c1d4b3e8f0a9c8d7e6f5a4b";
		public const string Carol = "e4d3c2b1a0f94e8d9c7b6a5f4e3d2c1b";
		public const string Administrator = "9c1e5b2a7f3d4e8ab6c0d1f2a3b4c5d6";
		public const string ThreadIndex = "01C1D2E3F40A0B0C0D0E0F101112131415161718191A1B1C";
		/// <summary>
		/// Values Sql.Write returned for the three messages, set once in the constructor and read
		/// by tests.
		/// </summary>
		public readonly int Budget, Reply, Lunch;

		public ArchivePagesFixture() : base(Databases, SqlId)
		{
			CSCoordinator cs = new CSCoordinator();
			cs.Init(Path.Combine(Attendant.Dir, "settings"));
			AdaHashProvider hash = new AdaHashProvider(cs.Security.SecurityKey);
			// Each recipient's token is the provider's output for that id cast to long, so the
			// stored tokens follow from the security key loaded just above.
			Func<string, long> token = delegate(string id) { return (long)hash.GenerateToken(id); };

			Budget = Sql.Write(ThreadIndex, 11, "Budget 2026", "Budget 2026", new DateTime(2026, 3, 2, 9, 0, 0),
				new object[][] { new object[] { "bob@lab.local", 0, "Bob Baker" }, new object[] { "carol@lab.local", 1, "Carol Clark" } },
				new object[][] { new object[] { Bob, token(Bob), true }, new object[] { Carol, token(Carol), false } },
				new object[][] { new object[] { "figures.csv", 17 } }, "Please find the figures attached.", false,
				"From: Bob Baker <bob@lab.local>\r\nTo: Carol Clark <carol@lab.local>\r\nSubject: Budget 2026\r\nMIME-Version: 1.0\r\n" +
				"Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain\r\n\r\nPlease find the figures attached.\r\n" +
				"--b1\r\nContent-Type: text/csv\r\nContent-Disposition: attachment; filename=\"figures.csv\"\r\n\r\nitem,cost\r\npens,12\r\n--b1--\r\n");
			// signed as SignatureFilter signs, with the security key; the administrator holds a copy
			const string reply = "From: Carol Clark <carol@lab.local>\r\nTo: Bob Baker <bob@lab.local>\r\nSubject: RE: Budget 2026\r\nContent-Type: text/html\r\n\r\n<p>Thanks, <b>approved</b>.</p>\r\n";
			EmailSignature signature = new EmailSignature();
			signature.Certificate = Encoding.UTF8.GetBytes("SIMPLE SIGNATURE");
			// The HMAC covers the exact UTF-8 bytes of the reply text that is also stored below,
			// so changing that string changes what the signature covers.
			signature.Signature = new HMACSHA1(cs.Security.SecurityKey).ComputeHash(Encoding.UTF8.GetBytes(reply));
			StringWriter signatureXml = new StringWriter();
			new XmlSerializer(typeof(EmailSignature)).Serialize(signatureXml, signature);
			// The reply's thread index is ThreadIndex with five more bytes appended, so it begins
			// with the Budget message's index; its recipients add the Administrator constant, and
			// the serialized signature is passed as an extra final argument.
			Reply = Sql.Write(ThreadIndex + "0A0B0C0D0E", 11, "Budget 2026", "RE: Budget 2026", new DateTime(2026, 3, 3, 10, 0, 0),
				new object[][] { new object[] { "carol@lab.local", 0, "Carol Clark" }, new object[] { "bob@lab.local", 1, "Bob Baker" } },
				new object[][] { new object[] { Carol, token(Carol), true }, new object[] { Bob, token(Bob), false }, new object[] { Administrator, token(Administrator), false } },
				new object[0][], "<p>Thanks, <b>approved</b>.</p>", true, reply, signatureXml.ToString());
			// A separate thread index that shares only its first five bytes, 01C1D2E3F4, with the
			// Budget thread.
			Lunch = Sql.Write("01C1D2E3F4AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", 22, "Lunch on Friday", "Lunch on Friday", new DateTime(2026, 3, 4, 12, 0, 0),
				new object[][] { new object[] { "carol@lab.local", 0, "Carol Clark" }, new object[] { "alice@lab.local", 1, "Alice Archer" } },
				new object[][] { new object[] { Carol, token(Carol), true }, new object[] { Alice, token(Alice), false } },
				new object[0][], "Shall we meet at noon?", false,
				"From: Carol Clark <carol@lab.local>\r\nTo: Alice Archer <alice@lab.local>\r\nSubject: Lunch on Friday\r\n\r\nShall we meet at noon?\r\n");
		}

		private static Database[] Databases(WebSiteFixture site)
		{
			XmlDocument access = new XmlDocument();
			// The file path is concatenated into the XML as text, so the document names the Access
			// file inside the Attendant's data directory.
			access.LoadXml("<AccessDatabase xmlns=\"http://www.landetro.com/bradatro\"><File>" + Path.Combine(site.Attendant.Dir, "data/archive.mdb") + "</File></AccessDatabase>");
			XmlDocument archive = new XmlDocument();
			archive.LoadXml(site.Sql.ArchiveConfig);
			XmlDocument browse = new XmlDocument();
			browse.LoadXml(site.Sql.BrowseConfig);
			return new Database[] {
				new Database(DatabaseType.MSSql, "Archive", true, archive.DocumentElement, browse.DocumentElement),
				new Database(DatabaseType.Access, "Old archive", true, access.DocumentElement, access.DocumentElement) };
		}

		/// <summary>
		/// A browser session of the user that has passed the start-up checks default.htm runs.
		/// </summary>
		public CookieContainer SignIn(string user)
		{
			// The loader page is fetched without credentials or cookies, then each quoted name
			// ending in .ashx is requested in page order as the user, sharing one container so
			// cookies set by earlier checks reach later ones. The first status other than 200
			// throws with the check's name, status and body, so a returned container has passed
			// every listed check.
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
