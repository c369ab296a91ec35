// Stand-in for SQL Server (a host that these machines lack): the archive database's stored
// procedures (the DAL's, the tests', the write procedures of the upgrade tool and the archive engine,
// the logins and DleSchema), computed from the store.
namespace SqlServer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.IO;
	using T = ColumnType;

	static class Procedures
	{
		/// <summary>Roles that may execute a procedure; none means the administrator (sa) only.</summary>
		const int Archiving = 1, Browsing = 2;
		public const int Schema = 8;
		const string Clauses = "MSSQL.Subject,MSSQL.From,MSSQL.Recipient,MSSQL.MessageID,MSSQL.Attachment,MSSQL.SentDate,MSSQL.SentDateTime";
		const string FullTextClauses = ",MSSQL.FullText.Subject,MSSQL.FullText.Body";

		class Proc
		{
			public string Name;
			public int Roles;
			public Action<Ctx> Run;
		}

		static readonly Dictionary<string, Proc> all = new Dictionary<string, Proc>();

		static void Add(string name, int roles, Action<Ctx> run)
		{
			all[name.ToLowerInvariant()] = new Proc { Name = name, Roles = roles, Run = run };
		}

		static Procedures()
		{
			foreach (bool fa in new[] { false, true })
			{
				string s = fa ? "FA" : "";
				bool f = fa;
				Add("BrowseThreads" + s, Browsing, c => BrowseThreads(c, f));
				Add("BrowseMessages" + s, Browsing, c => BrowseMessages(c, f));
				Add("BrowseEmailMessage" + s, Browsing, c => BrowseMessage(c, f));
				Add("BrowseEmailBody" + s, Browsing, c => BrowseBlob(c, f, false));
				Add("BrowseEmailSource" + s, Browsing, c => BrowseBlob(c, f, true));
				Add("ReadEmailBody" + s, Browsing, c => ReadBlob(c, f, false));
				Add("ReadEmailSource" + s, Browsing, c => ReadBlob(c, f, true));
				Add("PerformQuery" + s, Browsing, c => Search.Run(c, f));
			}
			Add("SupportedClauses", Browsing, c => c.Out("@clauseList", c.Db.Fti ? Clauses + FullTextClauses : Clauses));
			Add("CalculateMessages", Browsing, CalculateMessages);
			Add("CalculateMessagesByOwners", Browsing, c => Counts(c, false));
			Add("CalculateMessagesTotal", Browsing, c => Counts(c, true));
			Add("TestBrowsing", Browsing, c => { });
			Add("TestArchiving", Archiving, c => { });
			Add("DatabaseStats", Archiving | Browsing, DatabaseStats);
			Add("Maintenance", Archiving, Maintenance);
			Add("AddEmailMessage", Archiving, AddMessage);
			Add("AddEmailAddress", Archiving, AddAddress);
			Add("AddEmailOwner", Archiving, AddOwner);
			Add("AddEmailAttachment", Archiving, AddAttachment);
			Add("AddEmailBody", Archiving, c => AddBlob(c, false));
			Add("AddEmailSource", Archiving, c => AddBlob(c, true));
			Add("UploadEmailBody", Archiving, c => Upload(c, false));
			Add("UploadEmailSource", Archiving, c => Upload(c, true));
			Add("SetupFTI", 0, SetupFti);
			Add("DumpUsers", 0, DumpUsers);
			Add("UpdateUser", 0, UpdateUser);
			Add("AddArchivingLogin", 0, c => AddLogin(c, "archiving"));
			Add("AddBrowsingLogin", 0, c => AddLogin(c, "browsing"));
		}

		/// <summary>Runs a procedure by its lower-case name: 2812 if the database lacks it, 229 if the login may not.</summary>
		public static void Run(Ctx c, string key, string sent)
		{
			if (key == "dleschema")
			{
				c.Procedure = "DleSchema";
				Permit(c, c.Procedure, Archiving);
				DleSchema(c);
				return;
			}
			Proc p;
			if (!all.TryGetValue(key, out p) || c.Db == null || c.Db.Version == null)
				throw new SqlError(2812, 16, "Could not find stored procedure '" + sent + "'.");
			c.Procedure = p.Name;
			Permit(c, p.Name, p.Roles);
			c.Db.EnsureLoaded();
			p.Run(c);
		}

		static void Permit(Ctx c, string name, int roles)
		{
			// sa passes every check, as a sysadmin login does in SQL Server. Any other login
			// passes only through the archiving or browsing role name the database records for it.
			// Unlike SQL Server, being the database owner, a db_owner member or the holder of an
			// explicit EXECUTE grant earns nothing here. In master, where Db is null, every login
			// other than sa is refused, DleSchema included.
			if (string.Equals(c.Session.Login, "sa", StringComparison.OrdinalIgnoreCase)) return;
			HashSet<string> mine = c.Db == null ? new HashSet<string>() : c.Db.Roles(c.Session.Login);
			if ((roles & Archiving) != 0 && mine.Contains("archiving") || (roles & Browsing) != 0 && mine.Contains("browsing")) return;
			throw new SqlError(229, 14, "The EXECUTE permission was denied on the object '" + name + "', database '" + c.Session.Database + "', schema 'dbo'.");
		}

		static Column C(string name, T type)
		{
			return new Column(name, type);
		}

		internal static string From(Message m)
		{
			Address a = m.Addresses.FirstOrDefault(x => x.Type == 0);
			return a == null ? null : a.Email;
		}

		// ---- browsing ----

		static void BrowseThreads(Ctx c, bool fa)
		{
			Access acc = new Access(c, fa);
			Db db = c.Db;
			var threads = db.Messages.Values.Where(acc.Sees).GroupBy(m => m.ThreadId)
				.Select(g => new { Id = g.Key, Count = g.Count(), Last = g.Max(m => m.Date) })
				.OrderByDescending(t => t.Last).ThenBy(t => t.Id).ToList();
			int size = c.Int("@pageSize"), page = Math.Max(1, c.Int("@pageNumber"));
			ResultSet rs = c.Set(C("ThreadID", T.Int), C("Topic", T.NVarChar), C("Count", T.Int), C("LastDate", T.DateTime));
			foreach (var t in threads.Skip((page - 1) * size).Take(size))
			{
				string topic;
				db.Threads.TryGetValue(t.Id, out topic);
				rs.Rows.Add(new object[] { t.Id, topic, t.Count, t.Last });
			}
			c.Out("@totalThreads", threads.Count);
		}

		/// <summary>A thread's visible messages by date; ParentID only when the parent is among them.</summary>
		static void BrowseMessages(Ctx c, bool fa)
		{
			Access acc = new Access(c, fa);
			int thread = c.Int("@thread_id");
			List<Message> ms = c.Db.Messages.Values.Where(m => m.ThreadId == thread && acc.Sees(m)).OrderBy(m => m.Date).ThenBy(m => m.Id).ToList();
			HashSet<int> ids = new HashSet<int>(ms.Select(m => m.Id));
			ResultSet rs = c.Set(C("ID", T.Int), C("ThreadID", T.Int), C("ParentID", T.Int), C("DT", T.DateTime),
				C("From", T.NVarChar), C("Recipients", T.NVarChar), C("Subject", T.NVarChar), C("Size", T.Int));
			foreach (Message m in ms)
			{
				object parent = m.ParentId.HasValue && m.ParentId != m.Id && ids.Contains(m.ParentId.Value) ? (object)m.ParentId.Value : null;
				rs.Rows.Add(new object[] { m.Id, m.ThreadId, parent, m.Date, From(m), m.Recipients, m.Subject, m.Size });
			}
		}

		/// <summary>The message, its addresses (envelope recipients only for primary owners and FA), its attachments.</summary>
		static void BrowseMessage(Ctx c, bool fa)
		{
			Access acc = new Access(c, fa);
			Message m = Visible(c, acc);
			ResultSet main = c.Set(C("ID", T.Int), C("InetMessageID", T.NVarChar), C("ParentID", T.Int), C("ThreadID", T.Int), C("Subject", T.NVarChar),
				C("DT", T.DateTime), C("ArchDate", T.DateTime), C("Size", T.Int), C("Encrypted", T.Bit), C("Signed", T.Bit));
			ResultSet addresses = c.Set(C("email", T.NVarChar), C("DisplayName", T.NVarChar), C("Type", T.TinyInt));
			ResultSet attachments = c.Set(C("AttID", T.SmallInt), C("FileName", T.NVarChar), C("AttSize", T.Int));
			if (m == null) return;
			main.Rows.Add(new object[] { m.Id, m.MessageId, m.ParentId, m.ThreadId, m.Subject, m.Date, m.ArchDate, m.Size, m.Encrypted, m.Signed });
			bool primary = acc.Primary(m);
			foreach (Address a in m.Addresses)
				if (a.Type != 4 || primary) addresses.Rows.Add(new object[] { a.Email ?? "", a.Name, a.Type });
			foreach (Attachment a in m.Attachments.OrderBy(x => x.AttId))
				attachments.Rows.Add(new object[] { a.AttId, a.FileName, a.Size });
		}

		static Message Visible(Ctx c, Access acc)
		{
			Message m;
			return c.Db.Messages.TryGetValue(c.Int("@id"), out m) && acc.Sees(m) ? m : null;
		}

		/// <summary>16 opaque bytes: "TXTP", the message id, the kind (1 body, 2 source).</summary>
		static byte[] Pointer(int id, bool source)
		{
			byte[] p = new byte[16];
			p[0] = (byte)'T'; p[1] = (byte)'X'; p[2] = (byte)'T'; p[3] = (byte)'P';
			BitConverter.GetBytes(id).CopyTo(p, 4);
			p[8] = (byte)(source ? 2 : 1);
			return p;
		}

		/// <summary>The blob a pointer names, if the session sees its message; SqlError 7101 otherwise.</summary>
		static Blob Pointed(Ctx c, byte[] p, bool source, out Message m)
		{
			m = null;
			if (p != null && p.Length == 16 && p[0] == 'T' && p[1] == 'X' && p[2] == 'T' && p[3] == 'P' && p[8] == (source ? 2 : 1)
				&& c.Db.Messages.TryGetValue(BitConverter.ToInt32(p, 4), out m) && c.Sees(m))
			{
				Blob b = source ? m.Source : m.Body;
				if (b != null) return b;
			}
			throw new SqlError(7101, 16, "Invalid text pointer.");
		}

		static void BrowseBlob(Ctx c, bool fa, bool source)
		{
			Message m = Visible(c, new Access(c, fa));
			Blob b = m == null ? null : source ? m.Source : m.Body;
			ResultSet rs = source ? c.Set(C("Compressed", T.Bit), C("Signature", T.NVarChar)) : c.Set(C("TextType", T.NVarChar), C("CharSet", T.NVarChar));
			c.Out("@pointer", b == null ? null : Pointer(m.Id, source));
			c.Out("@length", b == null ? null : (object)(int)b.Length);
			if (b != null)
				rs.Rows.Add(source ? new object[] { b.Compressed, b.Signature } : new object[] { b.TextType ?? "", b.CharSet });
		}

		/// <summary>READTEXT-like: one row holding bytes [@offset, @offset+@size) of the blob.</summary>
		static void ReadBlob(Ctx c, bool fa, bool source)
		{
			Message visible = Visible(c, new Access(c, fa)), m;
			Blob b = Pointed(c, c.Bytes("@pointer"), source, out m);
			ResultSet rs = c.Set(C("data", T.VarBinaryMax));
			if (visible == m) rs.Rows.Add(new object[] { b.Read(Math.Max(0, c.Int("@offset")), Math.Max(0, c.Int("@size"))) });
		}

		// ---- counts and statistics ----

		static void CalculateMessages(Ctx c)
		{
			long hash = c.Long("@hash");
			string email = (c.Str("@email") ?? "").Trim();
			Db db = c.Db;
			HashSet<int> users = new HashSet<int>(db.Users.Values.Where(u => u.Id != 0 && u.Hash == hash).Select(u => u.Id));
			int n = db.Messages.Values.Count(m => c.Sees(m) && m.Owners.Any(o => users.Contains(o.UsrId))
				&& m.Addresses.Any(a => string.Equals((a.Email ?? "").Trim(), email, StringComparison.OrdinalIgnoreCase)));
			c.Set(C("cnt", T.Int)).Rows.Add(new object[] { n });
		}

		/// <summary>name and cnt for each owner (of the hash list, or all after the FA check) with messages.</summary>
		static void Counts(Ctx c, bool fa)
		{
			Db db = c.Db;
			HashSet<long> hashes = fa ? null : Access.Parse(c.Str("@hashList"));
			if (fa) new Access(c, true);
			Dictionary<int, int> counts = new Dictionary<int, int>();
			foreach (Message m in db.Messages.Values.Where(c.Sees))
				foreach (int u in m.Owners.Select(o => o.UsrId).Distinct())
				{
					int n;
					counts.TryGetValue(u, out n);
					counts[u] = n + 1;
				}
			ResultSet rs = c.Set(C("name", T.NVarChar), C("cnt", T.Int));
			foreach (User u in db.Users.Values)
				if (u.Id != 0 && counts.ContainsKey(u.Id) && (fa || hashes.Contains(u.Hash)))
					rs.Rows.Add(new object[] { u.Name ?? "", counts[u.Id] });
		}

		static void DatabaseStats(Ctx c)
		{
			Db db = c.Db;
			// Only committed messages are counted, so a session inside an open transaction does
			// not see the messages its own transaction added. In SQL Server, by contrast, a
			// session always reads the rows its own transaction wrote.
			List<Message> ms = db.Messages.Values.Where(m => m.Tx == null).ToList();
			c.Set(C("DatabaseName", T.NVarChar), C("MessagesCount", T.Int), C("FirstDate", T.DateTime), C("LastDate", T.DateTime),
				C("DatabaseDate", T.NVarChar), C("DatabaseSize", T.NVarChar)).Rows.Add(new object[]
			{
				db.Name, ms.Count, ms.Count == 0 ? (object)null : ms.Min(m => m.Date), ms.Count == 0 ? (object)null : ms.Max(m => m.Date),
				Db.TablesMade(db.Dir).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
				Catalog.Megabytes(db.Dir)
			});
		}

		// ---- maintenance, users, logins ----

		/// <summary>Links each message of the queued threads to the message whose thread index is the longest proper prefix of its own.</summary>
		static void Maintenance(Ctx c)
		{
			Db db = c.Db;
			foreach (int thread in db.Queue.ToList())
			{
				List<Message> ms = db.Messages.Values.Where(m => m.ThreadId == thread).ToList();
				// A thread that holds any uncommitted message is skipped and stays in the queue
				// for a later run, even when the uncommitted message belongs to this session's own
				// transaction. SQL Server, under its default locking read committed, would instead
				// wait for the other transaction and would not wait on its own.
				if (ms.Any(m => m.Tx != null)) continue;
				foreach (Message m in ms)
				{
					string ti = m.ThreadIndex ?? "";
					Message parent = ms.Where(p => p != m && !string.IsNullOrEmpty(p.ThreadIndex) && p.ThreadIndex.Length < ti.Length
						&& ti.StartsWith(p.ThreadIndex, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.ThreadIndex.Length).FirstOrDefault();
					int? id = parent == null ? (int?)null : parent.Id;
					if (m.ParentId == id) continue;
					int? old = m.ParentId;
					m.ParentId = id;
					Message x = m;
					c.Change(db, () => x.ParentId = old);
					c.Touch(db, m);
				}
				db.Queue.Remove(thread);
				db.TablesDirty = true;
				c.Change(db, () => db.Queue.Add(thread));
			}
		}

		static void SetupFti(Ctx c)
		{
			Db db = c.Db;
			if (!db.Fti)
			{
				db.Fti = true;
				db.TablesDirty = true;
				c.Change(db, () => db.Fti = false);
			}
			c.Reply.ReturnStatus = 1;
		}

		static void DumpUsers(Ctx c)
		{
			ResultSet rs = c.Set(C("usrid", T.Int), C("name", T.NVarChar));
			foreach (User u in c.Db.Users.Values)
				if (u.Id != 0) rs.Rows.Add(new object[] { u.Id, u.Name ?? "" });
		}

		/// <summary>Stores a user's hash; usrid 0 (FULLACCESS) is added when missing.</summary>
		static void UpdateUser(Ctx c)
		{
			Db db = c.Db;
			int id = c.Int("@usrid");
			long hash = c.Long("@hash");
			User u;
			if (db.Users.TryGetValue(id, out u))
			{
				long old = u.Hash;
				u.Hash = hash;
				c.Change(db, () => u.Hash = old);
			}
			else if (id == 0)
			{
				db.Users[0] = new User { Id = 0, Hash = hash, Name = "FULLACCESS" };
				c.Change(db, () => db.Users.Remove(0));
			}
			else
				return;
			db.TablesDirty = true;
			c.Reply.RowCount = 1;
		}

		static void AddLogin(Ctx c, string role)
		{
			string login = c.Str("@loginName"), password = c.Str("@loginPass");
			if (string.IsNullOrEmpty(login) || login.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0)
				throw new SqlError(15007, 16, "'" + login + "' is not a valid login or you do not have permission.");
			c.Engine.SetLogin(login, password ?? "");
			c.Db.AddRole(login, role);
		}

		/// <summary>The archive engine's schema operations; return status 1 on success, 0 on failure.</summary>
		static void DleSchema(Ctx c)
		{
			string op = (c.Str("@op") ?? "").ToLowerInvariant();
			Db db = c.Db;
			bool ok = false;
			if (db != null)
				switch (op)
				{
					case "createtables": db.CreateTables(Schema); ok = true; break;
					case "checkversion": ok = db.Version == Schema; break;
					case "checkschema": ok = db.Version == Schema && db.TablesPresent; break;
					case "upgradedatabase":
						if (db.Version != null)
						{
							db.CreateTables(Schema);
							db.Version = Schema;
							ok = true;
						}
						break;
					case "deletetables": db.DeleteTables(); ok = true; break;
					default: throw new SqlError(50000, 16, "DleSchema: unknown operation '" + op + "'.");
				}
			c.Reply.ReturnStatus = ok ? 1 : 0;
		}

		// ---- writing ----

		/// <summary>The message of @id, if the session sees it; SqlError 547 (foreign key) otherwise.</summary>
		static Message Target(Ctx c)
		{
			Message m;
			int id = c.Int("@id");
			if (c.Db.Messages.TryGetValue(id, out m) && c.Sees(m)) return m;
			throw new SqlError(547, 16, "The INSERT statement conflicted with the FOREIGN KEY constraint on arc.id (" + id + ").");
		}

		/// <summary>A new message (@id output); its thread gets a row if new and is queued for Maintenance.</summary>
		static void AddMessage(Ctx c)
		{
			Db db = c.Db;
			Message m = new Message
			{
				Id = db.NextId++, ThreadId = c.Int("@thread_id"), ThreadIndex = c.Str("@thread_index"), Date = c.Date("@date"),
				Priority = c.Int("@priority"), Size = c.Int("@size"), Subject = c.Str("@full_subject"), AttachCount = c.Int("@attach_count"),
				Encrypted = c.Bool("@encrypted"), Signed = c.Bool("@signed"), Recipients = c.Str("@recipients"),
				ArchDate = c.Date("@archdate") ?? DateTime.Now, MessageId = c.Str("@message_id"), Tx = c.Tx,
			};
			string topic = c.Str("@clean_subject");
			db.Messages[m.Id] = m;
			c.Change(db, () => db.Messages.Remove(m.Id));
			c.Touch(db, m);
			if (c.Tx != null) c.Tx.Added.Add(m);
			int thread = m.ThreadId;
			if (!db.Threads.ContainsKey(thread))
			{
				db.Threads[thread] = topic;
				c.Change(db, () => { if (!db.Messages.Values.Any(x => x != m && x.ThreadId == thread)) db.Threads.Remove(thread); });
			}
			if (db.Queue.Add(thread)) c.Change(db, () => { if (!db.Messages.Values.Any(x => x != m && x.ThreadId == thread)) db.Queue.Remove(thread); });
			db.TablesDirty = true;
			c.Out("@id", m.Id);
		}

		static void AddAddress(Ctx c)
		{
			Message m = Target(c);
			Address a = new Address { Email = c.Str("@email") ?? "", Type = (byte)c.Int("@type"), Name = c.Str("@name") };
			m.Addresses.Add(a);
			c.Change(c.Db, () => m.Addresses.Remove(a));
			c.Touch(c.Db, m);
		}

		/// <summary>An owner by directory id: a user row (usrid ≥ 1) with the hash given as a decimal string.</summary>
		static void AddOwner(Ctx c)
		{
			Db db = c.Db;
			Message m = Target(c);
			string name = c.Str("@name");
			long hash = c.Long("@hash");
			bool primary = c.Bool("@primary");
			User u = db.Users.Values.FirstOrDefault(x => x.Id != 0 && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
			if (u == null)
			{
				u = new User { Id = Math.Max(1, db.Users.Count == 0 ? 1 : db.Users.Keys.Max() + 1), Hash = hash, Name = name };
				db.Users[u.Id] = u;
				c.Change(db, () => { if (!db.Messages.Values.Any(x => x.Owners.Any(y => y.UsrId == u.Id))) db.Users.Remove(u.Id); });
			}
			else if (u.Hash != hash)
			{
				long old = u.Hash;
				u.Hash = hash;
				c.Change(db, () => u.Hash = old);
			}
			db.TablesDirty = true;
			Owner o = m.Owners.FirstOrDefault(x => x.UsrId == u.Id);
			if (o == null)
			{
				o = new Owner { UsrId = u.Id, Primary = primary };
				m.Owners.Add(o);
				c.Change(db, () => m.Owners.Remove(o));
			}
			else if (primary && !o.Primary)
			{
				o.Primary = true;
				c.Change(db, () => o.Primary = false);
			}
			c.Touch(db, m);
		}

		static void AddAttachment(Ctx c)
		{
			Message m = Target(c);
			Attachment a = new Attachment { AttId = (short)c.Int("@attid"), FileName = c.Str("@filename"), Size = c.Int("@attsize") };
			m.Attachments.Add(a);
			c.Change(c.Db, () => m.Attachments.Remove(a));
			c.Touch(c.Db, m);
		}

		/// <summary>The body or source row, empty, and its @pointer for the uploads.</summary>
		static void AddBlob(Ctx c, bool source)
		{
			Db db = c.Db;
			Message m = Target(c);
			Blob b = new Blob { Path = db.BlobPath(m.Id, source ? "source" : "body"), Pending = new MemoryStream() };
			if (source)
			{
				b.Compressed = c.Bool("@compressed");
				b.Signature = c.Str("@signature");
			}
			else
			{
				b.TextType = c.Str("@texttype") ?? "";
				b.CharSet = c.Str("@charset");
			}
			Blob old = source ? m.Source : m.Body;
			if (source) m.Source = b; else m.Body = b;
			c.Change(db, () => { if (source) m.Source = old; else m.Body = old; });
			c.Touch(db, m);
			c.Out("@pointer", Pointer(m.Id, source));
		}

		/// <summary>Appends @data to the blob of @pointer; @isfirstchunk empties it first.</summary>
		static void Upload(Ctx c, bool source)
		{
			Message m;
			Blob b = Pointed(c, c.Bytes("@pointer"), source, out m);
			bool first = c.Bool("@isfirstchunk");
			byte[] data = c.Bytes("@data") ?? new byte[0];
			if (b.Pending == null)
			{
				b.Pending = new MemoryStream();
				if (!first && File.Exists(b.Path))
				{
					byte[] had = File.ReadAllBytes(b.Path);
					b.Pending.Write(had, 0, had.Length);
				}
				c.Change(c.Db, () => b.Pending = null);
			}
			else if (first)
				b.Pending.SetLength(0);
			b.Pending.Position = b.Pending.Length;
			b.Pending.Write(data, 0, data.Length);
			c.Touch(c.Db, m);
		}
	}

	/// <summary>Who sees what: messages with an owner whose hash is in @hashList, or all after the FA check of @hash.</summary>
	class Access
	{
		readonly Ctx c;
		readonly Db db;
		readonly bool fa;
		readonly HashSet<long> hashes;

		public Access(Ctx c, bool fa)
		{
			this.c = c;
			this.fa = fa;
			db = c.Db;
			if (fa)
			{
				User u;
				if (!db.Users.TryGetValue(0, out u) || u.Hash != c.Long("@hash"))
					throw new SqlError(50000, 16, "access denied");
			}
			else
				hashes = Parse(c.Str("@hashList"));
		}

		/// <summary>A comma-separated list of signed 64-bit decimals.</summary>
		public static HashSet<long> Parse(string list)
		{
			HashSet<long> set = new HashSet<long>();
			foreach (string s in (list ?? "").Split(','))
			{
				long h;
				if (s.Trim().Length == 0) continue;
				if (!long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out h))
					throw new SqlError(8114, 16, "Error converting data type varchar to bigint.");
				set.Add(h);
			}
			return set;
		}

		public bool Sees(Message m)
		{
			return c.Sees(m) && (fa || m.Owners.Any(Owns));
		}

		/// <summary>FA, or a primary ownership of the caller.</summary>
		public bool Primary(Message m)
		{
			return fa || m.Owners.Any(o => o.Primary && Owns(o));
		}

		bool Owns(Owner o)
		{
			User u;
			return o.UsrId != 0 && db.Users.TryGetValue(o.UsrId, out u) && hashes.Contains(u.Hash);
		}
	}
}
