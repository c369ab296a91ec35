// Stand-in for SQL Server (a host that these machines lack): PerformQuery and PerformQueryFA, the
// search over the archive with the XML clauses the DAL sends (DalSearch serialized).
namespace SqlServer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Net;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Xml;
	using T = ColumnType;

	static class Search
	{
		/// <summary>One clause: its type, its operator (a leading "!" negates it) and its parameter.</summary>
		class Clause
		{
			public string Type, Operator, Parameter;
			public bool Not;
			Regex like;

			/// <summary>Whether the message passes; a clause of an unknown type filters nothing.</summary>
			public bool Match(Message m)
			{
				bool? r = Test(m);
				if (r == null) return !Known(Type);
				return Not ? !r.Value : r.Value;
			}

			static bool Known(string type)
			{
				return Array.IndexOf(Types, type) >= 0;
			}

			/// <summary>The comparison: true, false, or null (a NULL column, or an unknown type).</summary>
			bool? Test(Message m)
			{
				switch (Type)
				{
					case "mssql.subject": return Compare(m.Subject);
					case "mssql.messageid": return Compare(m.MessageId);
					case "mssql.from": return m.Addresses.Any(a => a.Type == 0 && Compare(Full(a)) == true);
					case "mssql.recipient": return m.Addresses.Any(a => (a.Type == 1 || a.Type == 2) && Compare(Full(a)) == true);
					case "mssql.attachment": return m.Attachments.Any(a => Compare(a.FileName) == true);
					case "mssql.sentdate": return m.Date.HasValue ? Op(m.Date.Value.Date.CompareTo(Date().Date)) : (bool?)null;
					case "mssql.sentdatetime": return m.Date.HasValue ? Op(m.Date.Value.CompareTo(Date())) : (bool?)null;
					case "mssql.fulltext.subject": return FullText(m.Subject);
					case "mssql.fulltext.body": return FullText(BodyText(m));
					default: return null;
				}
			}

			static string Full(Address a)
			{
				return (a.Name ?? "") + " <" + a.Email + ">";
			}

			bool? Compare(string v)
			{
				if (v == null) return null;
				if (Operator == "contains" || Operator == "freetext") return FullText(v);
				if (Operator != "like") return Op(string.Compare(v.TrimEnd(' '), (Parameter ?? "").TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
				if (like == null) like = Like(Parameter ?? "");
				return like.IsMatch(v);
			}

			/// <summary>The comparison operator applied to a comparison's result (strings: case-insensitive, trailing blanks ignored).</summary>
			bool Op(int order)
			{
				switch (Operator)
				{
					case "<": return order < 0;
					case ">": return order > 0;
					case "<=": return order <= 0;
					case ">=": return order >= 0;
					case "<>": return order != 0;
					default: return order == 0;
				}
			}

			DateTime Date()
			{
				DateTime d;
				// The parameter is always read with the invariant culture's rules. In SQL Server,
				// the session's DATEFORMAT and language decide how an ambiguous string such as
				// 01/02/2003 is read.
				if (!DateTime.TryParse(Parameter, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
					throw new SqlError(241, 16, "Conversion failed when converting date and/or time from character string.");
				return d;
			}

			/// <summary>
			/// CONTAINS and FREETEXT, approximated: CONTAINS takes words and "phrases" (a trailing *
			/// matches prefixes) joined by AND (the default), OR and AND NOT; FREETEXT matches any word.
			/// </summary>
			bool? FullText(string text)
			{
				if (text == null) return null;
				// All words of the text take part, stop words included, while SQL Server's
				// full-text index leaves stop words out.
				List<string> words = Regex.Matches(text.ToLowerInvariant(), @"\w+").Cast<Match>().Select(x => x.Value).ToList();
				string q = (Parameter ?? "").ToLowerInvariant();
				// FREETEXT matches here only when a query word appears unchanged in the text,
				// whereas SQL Server's FREETEXT also matches inflected forms and thesaurus
				// expansions.
				if (Operator == "freetext")
					return Regex.Matches(q, @"\w+").Cast<Match>().Any(x => words.Contains(x.Value));
				bool result = true, first = true;
				string join = "and";
				foreach (Match t in Regex.Matches(q, "\"([^\"]*)\"\\*?|&!|[&|!]|[^\\s\"&|!()]+"))
				{
					string s = t.Value;
					if (s == "and" || s == "&") { join = "and"; continue; }
					if (s == "or" || s == "|") { join = "or"; continue; }
					if (s == "not" || s == "!" || s == "&!") { join = "and not"; continue; }
					bool hit = Phrase(words, s.Trim('"'));
					result = first ? (join == "and not" ? !hit : hit) : join == "or" ? result || hit : join == "and" ? result && hit : result && !hit;
					first = false;
					join = "and";
				}
				// An empty search condition makes the clause false here, whereas SQL Server raises
				// an error for a null or empty full-text predicate.
				return !first && result;
			}

			static bool Phrase(List<string> words, string term)
			{
				bool prefix = term.EndsWith("*");
				string[] parts = Regex.Matches(term, @"\w+").Cast<Match>().Select(x => x.Value).ToArray();
				if (parts.Length == 0) return false;
				for (int i = 0; i + parts.Length <= words.Count; i++)
				{
					int j = 0;
					while (j < parts.Length && (prefix ? words[i + j].StartsWith(parts[j], StringComparison.Ordinal) : words[i + j] == parts[j])) j++;
					if (j == parts.Length) return true;
				}
				return false;
			}
		}

		static readonly string[] Types =
		{
			"mssql.subject", "mssql.messageid", "mssql.from", "mssql.recipient", "mssql.attachment", "mssql.sentdate",
			"mssql.sentdatetime", "mssql.fulltext.subject", "mssql.fulltext.body",
		};

		/// <summary>LIKE with ESCAPE '\': % any run, _ one character, [set] and [^set], \x the character x.</summary>
		static Regex Like(string p)
		{
			StringBuilder sb = new StringBuilder("^");
			for (int i = 0; i < p.Length; i++)
			{
				char ch = p[i];
				int close;
				if (ch == '\\' && i + 1 < p.Length) sb.Append(Regex.Escape(p[++i].ToString()));
				else if (ch == '%') sb.Append(".*");
				else if (ch == '_') sb.Append('.');
				else if (ch == '[' && (close = p.IndexOf(']', i + 2)) > 0)
				{
					string set = p.Substring(i + 1, close - i - 1);
					bool neg = set.StartsWith("^");
					sb.Append('[').Append(neg ? "^" : "").Append((neg ? set.Substring(1) : set).Replace(@"\", @"\\").Replace("[", @"\[").Replace("^", @"\^")).Append(']');
					i = close;
				}
				else sb.Append(Regex.Escape(ch.ToString()));
			}
			return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
		}

		/// <summary>The body as text: decoded by its charset, tags dropped from HTML.</summary>
		static string BodyText(Message m)
		{
			if (m.Body == null) return null;
			Encoding enc = Encoding.UTF8;
			try
			{
				if (!string.IsNullOrEmpty(m.Body.CharSet)) enc = Encoding.GetEncoding(m.Body.CharSet.Trim());
			}
			catch (ArgumentException)
			{
			}
			string text = enc.GetString(m.Body.Read(0, (int)m.Body.Length));
			if ((m.Body.TextType ?? "").Trim().ToLowerInvariant() == ".htm")
				text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
			return text;
		}

		static List<Clause> Parse(string xml)
		{
			List<Clause> clauses = new List<Clause>();
			if (string.IsNullOrWhiteSpace(xml)) return clauses;
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException e)
			{
				throw new SqlError(9400, 16, "XML parsing: " + e.Message);
			}
			foreach (XmlElement e in doc.GetElementsByTagName("Clause"))
			{
				Clause c = new Clause
				{
					Type = (Child(e, "Type") ?? "").Trim().ToLowerInvariant(),
					Operator = (Child(e, "Operator") ?? "=").Trim().ToLowerInvariant(),
					Parameter = Child(e, "Parameter"),
				};
				if (c.Operator.StartsWith("!"))
				{
					c.Not = true;
					c.Operator = c.Operator.Substring(1).Trim();
				}
				clauses.Add(c);
			}
			return clauses;
		}

		static string Child(XmlElement e, string name)
		{
			XmlNode n = e.ChildNodes.Cast<XmlNode>().FirstOrDefault(x => x.LocalName == name);
			return n == null ? null : n.InnerText;
		}

		/// <summary>The first @pageSize matches in the sort order, and @totalResults = all matches.</summary>
		public static void Run(Ctx c, bool fa)
		{
			Access acc = new Access(c, fa);
			List<Clause> clauses = Parse(c.Str("@clausesXml"));
			List<Message> hits = c.Db.Messages.Values.Where(m => acc.Sees(m) && clauses.All(x => x.Match(m))).ToList();
			string column = (c.Str("@sortColumn") ?? "").ToLowerInvariant();
			int sign = c.Bool("@sortDesc") ? -1 : 1;
			Comparison<Message> by;
			switch (column)
			{
				case "from": by = (a, b) => Text(Procedures.From(a), Procedures.From(b)); break;
				case "recipients":
				case "emailrecipients": by = (a, b) => Text(a.Recipients, b.Recipients); break;
				case "subject": by = (a, b) => Text(a.Subject, b.Subject); break;
				case "size": by = (a, b) => a.Size.CompareTo(b.Size); break;
				default: by = (a, b) => Nullable.Compare(a.Date, b.Date); break;
			}
			hits.Sort((a, b) =>
			{
				int r = by(a, b);
				return sign * (r != 0 ? r : a.Id.CompareTo(b.Id));
			});
			int size = c.Int("@pageSize"), page = Math.Max(1, c.Int("@pageNumber"));
			ResultSet rs = c.Set(new Column("ID", T.Int), new Column("ThreadID", T.Int), new Column("DT", T.DateTime), new Column("EmailRecipients", T.NVarChar),
				new Column("From", T.NVarChar), new Column("Subject", T.NVarChar), new Column("Size", T.Int));
			foreach (Message m in hits.Skip((page - 1) * size).Take(size))
				rs.Rows.Add(new object[] { m.Id, m.ThreadId, m.Date, m.Recipients, Procedures.From(m), m.Subject, m.Size });
			c.Out("@totalResults", hits.Count);
		}

		static int Text(string a, string b)
		{
			// Strings are ordered by ordinal comparison ignoring case, not by the database
			// collation as in SQL Server, so accented letters and punctuation can sort
			// differently.
			return a == null ? (b == null ? 0 : -1) : b == null ? 1 : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
		}
	}
}
