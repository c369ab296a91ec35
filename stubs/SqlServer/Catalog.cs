// Stand-in for SQL Server (a host that these machines lack): the SQL batches the product sends
// (matched by shape), sp_databases and sp_helpdb, and the old (MA2) archive the upgrade tool reads.
namespace SqlServer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using T = ColumnType;

	static class Catalog
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		/// <summary>The id of the archive engine's version row.</summary>
		const string VersionId = "0526523C-8E06-44ae-906A-790F2BD7D4ED";
		const string Db = @"(?:\[((?:[^\]]|\]\])*)\]\.(?:dbo)?\.)?(?:dbo\.)?";
		const string NotDone = @"where \[?id\]? not in\(select \[?id\]? from completedindexlist\)";

		static readonly Regex Version = R(@"^(if exists\(select name from sysobjects where name=n?'\w+_dle_db_version' and type='u'\)(?:begin )?)?"
			+ @"select (\*|version) from " + Db + @"\[?\w+_dle_db_version\]? where \[?id\]?='([^']*)'(?: end)?$");
		static readonly Regex CreateList = R(@"^if not exists\(select name from sysobjects where name=n?'completedindexlist' and type='u'\) ?create table completedindexlist\(.*\)$");
		static readonly Regex DeleteStates = R(@"^delete from completedindexlist where state='\w?'(?: or state='\w?')*$");
		static readonly Regex Release = R(@"^delete from completedindexlist where \[?id\]?=@id and state=''$");
		static readonly Regex CountLeft = R(@"^select convert\(float,count\(\[?id\]?\)\) ?from arc " + NotDone + "$");
		static readonly Regex TopLeft = R(@"^select top (\d+) \[?id\]? from arc " + NotDone + @" ?order by \[?id\]?$");
		static readonly Regex InsertLeft = R(@"^insert into completedindexlist select top (\d+) \[?id\]?,'' ?from arc " + NotDone + @" ?order by \[?id\]?$");
		static readonly Regex Headers = R(@"^select internet_headers from arc_headers where \[?id\]?=@id$");
		static readonly Regex Attachments = R(@"^select \[?filename\]?,attdata,compressed,datalength\(attdata\) ?from arc_att where \[?id\]?=@id$");
		static readonly Regex Bodies = R(@"^select type,body from arc_bodies where \[?id\]?=@id$");
		static readonly Regex Mark = R(@"^update " + Db + @"completedindexlist set state=@state where \[?id\]?=@id$");

		static Regex R(string pattern)
		{
			return new Regex(pattern, RegexOptions.CultureInvariant);
		}

		/// <summary>Comments dropped, whitespace folded (none around ( ) , =), lower case.</summary>
		static string Normalize(string sql)
		{
			string s = Regex.Replace(sql ?? "", @"--[^\n]*", " ");
			s = Regex.Replace(s, @"/\*.*?\*/", " ", RegexOptions.Singleline);
			s = Regex.Replace(s, @"\s+", " ").Trim().TrimEnd(';').Trim();
			return Regex.Replace(s, @" ?([(),=]) ?", "$1").ToLowerInvariant();
		}

		/// <summary>An SQL batch (or sp_executesql's statement, with its parameters in the context).</summary>
		public static void Batch(Ctx c, string sql)
		{
			string q = Normalize(sql);
			Match x;
			// SET and USE batches are accepted here and change nothing, unlike SQL Server, which
			// applies the option or switches the session's database.
			if (q.Length == 0 || Regex.IsMatch(q, @"^(set|use) ")) return;
			if (q == "select @@version")
				c.Set(new Column("", T.NVarChar)).Rows.Add(new object[] { "Microsoft SQL Server stand-in 10.0 (file store)" });
			else if ((x = Version.Match(q)).Success)
				VersionRow(c, x);
			else if (CreateList.IsMatch(q))
			{
				Db db = Old(c, null, false, false);
				if (db.Completed == null)
				{
					db.CreateCompleted();
					c.Change(db, () => { });
				}
			}
			else if (DeleteStates.IsMatch(q))
			{
				HashSet<string> states = new HashSet<string>(Regex.Matches(q, @"state='(\w?)'").Cast<Match>().Select(s => s.Groups[1].Value));
				Db db = Old(c, null, false);
				foreach (var row in db.Completed.Where(r => states.Contains(r.Value.Trim().ToLowerInvariant())).ToList())
					Set(c, db, row.Key, null);
			}
			else if (Release.IsMatch(q))
			{
				Db db = Old(c, null, false);
				double id = c.Double("@id");
				string state;
				if (db.Completed.TryGetValue(id, out state) && state.Trim().Length == 0) Set(c, db, id, null);
			}
			else if (CountLeft.IsMatch(q))
			{
				Db db = Old(c, null, true);
				c.Set(new Column("", T.Float)).Rows.Add(new object[] { (double)Left(db).Count() });
			}
			else if ((x = TopLeft.Match(q)).Success)
			{
				ResultSet rs = c.Set(new Column("id", T.Float));
				foreach (double id in Left(Old(c, null, true)).Take(int.Parse(x.Groups[1].Value, Inv)))
					rs.Rows.Add(new object[] { id });
			}
			else if ((x = InsertLeft.Match(q)).Success)
			{
				Db db = Old(c, null, true);
				foreach (double id in Left(db).Take(int.Parse(x.Groups[1].Value, Inv)).ToList())
					Set(c, db, id, "");
			}
			else if (Headers.IsMatch(q))
			{
				string dir = Ma2Message(c);
				ResultSet rs = c.Set(new Column("internet_headers", T.NVarChar));
				if (dir != null && File.Exists(Path.Combine(dir, "headers.txt")))
					rs.Rows.Add(new object[] { File.ReadAllText(Path.Combine(dir, "headers.txt")) });
			}
			else if (Attachments.IsMatch(q))
			{
				string dir = Ma2Message(c);
				ResultSet rs = c.Set(new Column("filename", T.NVarChar), new Column("attdata", T.VarBinaryMax), new Column("compressed", T.Bit), new Column("", T.Int));
				if (dir != null && Directory.Exists(Path.Combine(dir, "att")))
					foreach (string f in Directory.GetFiles(Path.Combine(dir, "att")).OrderBy(f => f, StringComparer.Ordinal))
					{
						byte[] data = File.ReadAllBytes(f);
						rs.Rows.Add(new object[] { Path.GetFileName(f), data, false, data.Length });
					}
			}
			else if (Bodies.IsMatch(q))
			{
				string dir = Ma2Message(c);
				ResultSet rs = c.Set(new Column("type", T.Int), new Column("body", T.VarBinaryMax));
				for (int type = 1; type <= 2 && dir != null; type++)
				{
					string f = Path.Combine(dir, type == 1 ? "body.txt" : "body.htm");
					if (!File.Exists(f)) continue;
					rs.Rows.Add(new object[] { type, File.ReadAllBytes(f) });
					break;
				}
			}
			else if ((x = Mark.Match(q)).Success)
			{
				Db db = Old(c, x.Groups[1].Success ? x.Groups[1].Value.Replace("]]", "]") : null, false);
				double id = c.Double("@id");
				if (db.Completed.ContainsKey(id)) Set(c, db, id, c.Str("@state") ?? "");
			}
			else
			{
				// Any batch that matches none of the shapes above fails with error 102 in this
				// stub, even valid T-SQL that SQL Server would run.
				string near = Regex.Replace((sql ?? "").Trim(), @"\s+", " ");
				throw new SqlError(102, 15, "Incorrect syntax near '" + (near.Length > 60 ? near.Substring(0, 60) + "..." : near)
					+ "' (a statement the stand-in does not know).");
			}
		}

		/// <summary>
		/// The version row of an old archive's version.txt: id and version for *, else version; no row
		/// without it. The table belongs to the previous versions: a database of the current schema has
		/// none (the web's wizard takes one that has it for a previous version).
		/// </summary>
		static void VersionRow(Ctx c, Match x)
		{
			Db db = x.Groups[3].Success ? c.Engine.Open(x.Groups[3].Value.Replace("]]", "]")) : c.Db;
			int? version = db == null || db.Version >= Procedures.Schema ? null : db.Version;
			bool star = x.Groups[2].Value == "*";
			if (x.Groups[1].Success && version == null) return;
			ResultSet rs = star ? c.Set(new Column("id", T.NVarChar), new Column("version", T.Int)) : c.Set(new Column("version", T.Int));
			if (version != null && string.Equals(x.Groups[4].Value, VersionId, StringComparison.OrdinalIgnoreCase))
				rs.Rows.Add(star ? new object[] { VersionId, version.Value } : new object[] { version.Value });
		}

		/// <summary>The database of an old-archive statement; SqlError 208 without arc (ma2/) or CompletedIndexList.</summary>
		static Db Old(Ctx c, string name, bool arc, bool list = true)
		{
			Db db = name == null ? c.Db : c.Engine.Open(name);
			if (db == null || arc && db.Ma2Ids() == null)
				throw new SqlError(208, 16, "Invalid object name '" + (arc ? "arc" : "CompletedIndexList") + "'.");
			if (list && db.Completed == null)
				throw new SqlError(208, 16, "Invalid object name 'CompletedIndexList'.");
			return db;
		}

		/// <summary>The old archive's ids not in CompletedIndexList, ascending.</summary>
		static IEnumerable<double> Left(Db db)
		{
			return db.Ma2Ids().Where(id => !db.Completed.ContainsKey(id));
		}

		/// <summary>Sets (or with null deletes) a CompletedIndexList row, undone with the transaction.</summary>
		static void Set(Ctx c, Db db, double id, string state)
		{
			SortedDictionary<double, string> list = db.Completed;
			string old;
			bool had = list.TryGetValue(id, out old);
			if (state == null) list.Remove(id); else list[id] = state;
			db.CompletedDirty = true;
			c.Reply.RowCount++;
			c.Change(db, () =>
			{
				if (had) list[id] = old; else list.Remove(id);
				db.CompletedDirty = true;
			});
		}

		/// <summary>The ma2/ folder of @id in the session's database, or null.</summary>
		static string Ma2Message(Ctx c)
		{
			double id = c.Double("@id");
			return c.Db == null ? null : c.Db.Ma2Dir(id);
		}

		// ---- catalogue ----

		public static void Databases(Ctx c)
		{
			ResultSet rs = c.Set(new Column("DATABASE_NAME", T.NVarChar), new Column("DATABASE_SIZE", T.Int), new Column("REMARKS", T.NVarChar));
			foreach (string name in c.Engine.DatabaseNames())
				rs.Rows.Add(new object[] { name, (int)(Bytes(Dir(c, name)) / 1024), null });
		}

		public static void HelpDb(Ctx c)
		{
			ResultSet rs = c.Set(new Column("name", T.NVarChar), new Column("db_size", T.NVarChar), new Column("owner", T.NVarChar), new Column("dbid", T.SmallInt),
				new Column("created", T.NVarChar), new Column("status", T.NVarChar), new Column("compatibility_level", T.TinyInt));
			short id = 1;
			foreach (string name in c.Engine.DatabaseNames())
			{
				string dir = Dir(c, name);
				DateTime created = dir == null ? DateTime.Today : SqlServer.Db.TablesMade(dir);
				// Owner is always "sa", status a fixed string and compatibility level always 100
				// in this stub, and db_size is the folder's file size; SQL Server's sp_helpdb
				// reports each database's own owner, status, level and file sizes.
				rs.Rows.Add(new object[] { name, Megabytes(dir), "sa", id++, created.ToString("MMM dd yyyy", Inv),
					"Status=ONLINE, Updateability=READ_WRITE, UserAccess=MULTI_USER", (byte)100 });
			}
		}

		static string Dir(Ctx c, string name)
		{
			Db db = c.Engine.Open(name);
			return db == null ? null : db.Dir;
		}

		static long Bytes(string dir)
		{
			if (dir == null || !Directory.Exists(dir)) return 0;
			return new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
		}

		/// <summary>A folder's size as the server shows it, e.g. "1.25 MB".</summary>
		public static string Megabytes(string dir)
		{
			return (Bytes(dir) / 1048576.0).ToString("0.00", Inv) + " MB";
		}
	}
}
