/*
 * Extends the default single-database site by writing XML-serialized settings files for four
 * configuration sections, then signing the administrator in. The base constructor has already
 * started the site before these files are written, and each section goes to the path SettingsFile
 * gives, so tests can read it back. The start-up checks run with administrator credentials into
 * the shared Cookies container; Post reuses that container and those credentials to submit a
 * page's form as a browser would, and Text reduces a response to its visible words for assertions.
 */
namespace BradaTro.Tests.Web
{
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Text.RegularExpressions;
	using System.Xml;
	using System.Xml.Serialization;
	using BradaTro.CS;
	using BradaTro.DS;
	using BradaTro.Tests.DS;

	/// <summary>
	/// The site of WebSiteFixture with the configuration service holding settings in every section
	/// (the database of WebSiteFixture on the SQL Server stand-in), the IMAP test host up,
	/// and an administrator signed in through the start-up checks.
	/// </summary>
	public class ConfigPagesFixture : WebSiteFixture
	{
		/// <summary>
		/// Basic-auth credentials in the DOMAIN\name:password form that Request encodes.
		/// </summary>
		public const string Administrator = @"LAB\administrator:administrator";
		public const string Bob = "7b2e9f4a6c1d4b3e8f0a9c8d7e6f5a4b";
		/// <summary>
		/// Filled by the start-up checks in the constructor and shared by every Post.
		/// </summary>
		public readonly CookieContainer Cookies = new CookieContainer();

		public ConfigPagesFixture()
		{
			ImapServer.EnsureStarted();
			CSArchiving archiving = new CSArchiving();
			archiving.ArchiveIncoming = true;
			archiving.ArchiveOutgoing = false;
			archiving.ArchiveInternal = true;
			archiving.Exclude.Mode = ExcludeMode.ExcludeIfNot;
			archiving.Exclude.Entries.Add(Entry(ExcludeEntryType.EmailAddress, "newsletter@example.com"));
			archiving.Exclude.Entries.Add(Entry(ExcludeEntryType.Account, Bob));
			Write("Archiving", archiving);

			CSOther other = new CSOther();
			other.AdminEmail = "archive-admin@lab.local";
			other.SmtpServer = "127.0.0.1";
			other.SmtpPort = 2525;
			Write("Other", other);

			Location imap = new Location();
			imap.Type = LocationType.Imap;
			imap.DatasourceName = "Journal mailbox";
			imap.Active = true;
			imap.Config = Element(ImapServer.Location("INBOX", "secret"));
			CSDataSources sources = new CSDataSources();
			sources.Locations = new Location[] { imap };
			Write("DataSources", sources);

			CSDbPool pool = new CSDbPool();
			pool.Databases = new PoolDatabase[] { new PoolDatabase(Element(Sql.ArchiveConfig), Element(Sql.BrowseConfig), DatabaseType.MSSql, true, "Pool A", 1) };
			pool.Schedule = new PoolSchedule("02:00", "2026-01-01", 3);
			pool.Enabled = "True";
			pool.NextSwapDate = "2030-01-01 02:00";
			Write("DatabasePool", pool);

			// Unlike ArchivePagesFixture.SignIn, the list is fixed here and no status is checked,
			// so a failing check does not stop the constructor.
			foreach (string check in new string[] { "remotingtest.ashx?param=x", "securitytest.ashx", "settingstest.ashx", "daltest.ashx", "cachetest.ashx" })
				Request("GET", check, Administrator, Cookies, null);
		}

		private static ExcludeEntry Entry(ExcludeEntryType type, string data)
		{
			ExcludeEntry entry = new ExcludeEntry();
			entry.Type = type;
			entry.Data = data;
			return entry;
		}

		private static XmlElement Element(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		public string SettingsFile(string section)
		{
			// For example, section Other maps to settings/BradaTro.Configuration.Other.xml under
			// the Attendant's directory.
			return Path.Combine(Attendant.Dir, "settings/BradaTro.Configuration." + section + ".xml");
		}

		private void Write(string section, object value)
		{
			// File.Create truncates an existing file, so each Write replaces the whole section.
			using (Stream file = File.Create(SettingsFile(section)))
				new XmlSerializer(value.GetType()).Serialize(file, value);
		}

		/// <summary>
		/// What a browser posts for the page's form: its hidden and text fields, checked boxes,
		/// selected options (disabled fields left out), then the event target and the extra fields.
		/// </summary>
		public Response Post(string path, string page, string target, IDictionary<string, string> extra)
		{
			// Later fields with the same name overwrite earlier ones, so in a radio group the last
			// checked button wins.
			Dictionary<string, string> form = new Dictionary<string, string>();
			foreach (Match input in Regex.Matches(page, "<input ([^>]*)>"))
			{
				Dictionary<string, string> a = new Dictionary<string, string>();
				// Only double-quoted name="value" attributes are read, with entities decoded; a
				// bare attribute with no value is not seen.
				foreach (Match attribute in Regex.Matches(input.Groups[1].Value, "(\\w+)=\"([^\"]*)\""))
					a[attribute.Groups[1].Value] = WebUtility.HtmlDecode(attribute.Groups[2].Value);
				string type = a.ContainsKey("type") ? a["type"] : "text";
				if (!a.ContainsKey("name") || a.ContainsKey("disabled") || type == "submit" || type == "image")
					continue;
				// Unchecked boxes and radios are left out; a checked one without a value posts
				// "on", so <input type="checkbox" name="chkA" checked="checked"> gives chkA=on,
				// while text, hidden and password fields without a value post an empty string.
				if ((type != "checkbox" && type != "radio") || a.ContainsKey("checked"))
					form[a["name"]] = a.ContainsKey("value") ? a["value"] : (type == "text" || type == "hidden" || type == "password" ? "" : "on");
			}
			foreach (Match select in Regex.Matches(page, "<select [^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
			{
				// Matches an option marked selected in either attribute order; only one of the two
				// groups captures, so joining them yields that option's value.
				Match option = Regex.Match(select.Groups[2].Value, "<option (?:selected=\"selected\" )?value=\"([^\"]*)\" selected|<option selected=\"selected\" value=\"([^\"]*)\"");
				if (!option.Success)
					option = Regex.Match(select.Groups[2].Value, "<option value=\"([^\"]*)\"");
				if (option.Success)
					form[select.Groups[1].Value] = WebUtility.HtmlDecode(option.Groups[1].Value + option.Groups[2].Value);
			}
			form["__EVENTTARGET"] = target;
			form["__EVENTARGUMENT"] = "";
			// Extra fields are applied last and override anything scraped from the page, including
			// the two event fields.
			if (extra != null)
				foreach (KeyValuePair<string, string> field in extra)
					form[field.Key] = field.Value;
			return Request("POST", path, Administrator, Cookies, form);
		}

		/// <summary>The page's text without tags and scripts.</summary>
		public static string Text(string page)
		{
			// Scripts are removed first so their code is dropped, and each tag becomes a space so
			// words from adjacent elements stay apart; entities are decoded only after tags are
			// gone, so an encoded &lt; stays as text. For example <p>a&amp;b</p><p>c</p> gives "
			// a&b c ".
			string text = Regex.Replace(Regex.Replace(page, "<script.*?</script>", "", RegexOptions.Singleline), "<[^>]+>", " ");
			return Regex.Replace(WebUtility.HtmlDecode(text), "\\s+", " ");
		}
	}
}
