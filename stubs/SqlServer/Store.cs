// Stand-in for SQL Server (a host that these machines lack): the file store under the data folder.
//
// Plain UTF-8 text, one record a line, fields separated by tabs. In text fields \ tab CR LF are
// written \\ \t \r \n, and NULL is \N. Dates are yyyy-MM-dd HH:mm:ss.fff.
//   logins.txt                       login, password (the login sa is the server administrator)
//   <db>/                            a database; folder names match case-insensitively
//   <db>/roles.txt                   login, archiving|browsing
//   <db>/version.txt                 the schema version; present = the archive tables exist
//   <db>/threads.txt                 thread_id, topic
//   <db>/users.txt                   usrid, hash, name (usrid 0 is the FULLACCESS entry)
//   <db>/maintenance.txt             thread_id of each thread queued for Maintenance
//   <db>/fti.txt                     present once SetupFTI ran (the full-text clauses are offered)
//   <db>/messages/<id>/message.txt   one message: "column, value" lines for its arc row, then
//                                    "address, type, email, name", "owner, usrid, primary",
//                                    "attachment, attid, size, filename", "body, texttype, charset",
//                                    "source, compressed, signature" lines
//   <db>/messages/<id>/body, source  the body and the source bytes
//   <db>/CompletedIndexList.txt      id, state (the upgrade tool's bookkeeping in an old archive)
//   <db>/ma2/<id>/                   an old archive's message: headers.txt, body.txt or body.htm,
//                                    att/<file name>
namespace SqlServer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;

	/// <summary>Rows of arc_add, arc_owners, arc_att and arc_users.</summary>
	class Address { public byte Type; public string Email, Name; }
	class Owner { public int UsrId; public bool Primary; }
	class Attachment { public short AttId; public int Size; public string FileName; }
	class User { public int Id; public long Hash; public string Name; }

	/// <summary>A body or a source: its row, and its bytes in a file or, until saved, in Pending.</summary>
	class Blob
	{
		public string TextType, CharSet, Signature;
		public bool Compressed;
		public string Path;
		public MemoryStream Pending;

		public long Length
		{
			get { return Pending != null ? Pending.Length : File.Exists(Path) ? new FileInfo(Path).Length : 0; }
		}

		/// <summary>Bytes [offset, offset+size), cut at the end.</summary>
		public byte[] Read(long offset, int size)
		{
			long n = Math.Max(0, Math.Min(size, Length - offset));
			byte[] b = new byte[n];
			if (n == 0) return b;
			if (Pending != null)
				Array.Copy(Pending.GetBuffer(), offset, b, 0, n);
			else
				using (FileStream f = File.OpenRead(Path))
				{
					f.Position = offset;
					for (int got = 0, r; got < n && (r = f.Read(b, got, (int)n - got)) > 0; got += r) { }
				}
			return b;
		}
	}

	/// <summary>An arc row with its addresses, owners, attachments, body and source.</summary>
	class Message
	{
		public int Id, ThreadId, Priority, Size, AttachCount;
		public int? ParentId;
		public string MessageId, Subject, ThreadIndex, Recipients;
		public DateTime? Date;
		public DateTime ArchDate;
		public bool Encrypted, Signed;
		public readonly List<Address> Addresses = new List<Address>();
		public readonly List<Owner> Owners = new List<Owner>();
		public readonly List<Attachment> Attachments = new List<Attachment>();
		public Blob Body, Source;
		/// <summary>The open transaction that added it (null once committed).</summary>
		public Tx Tx;
	}

	/// <summary>One database folder: its archive tables (loaded on first use), roles and old-archive data.</summary>
	class Db
	{
		public static readonly Encoding Utf8 = new UTF8Encoding(false);
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

		public readonly string Name, Dir;
		public bool Loaded;
		public readonly SortedDictionary<int, Message> Messages = new SortedDictionary<int, Message>();
		public readonly Dictionary<int, string> Threads = new Dictionary<int, string>();
		public readonly SortedDictionary<int, User> Users = new SortedDictionary<int, User>();
		public readonly SortedSet<int> Queue = new SortedSet<int>();
		public bool Fti;
		public int NextId = 1;
		/// <summary>What Save writes: changed messages, the small tables, the CompletedIndexList.</summary>
		public readonly HashSet<Message> Dirty = new HashSet<Message>();
		public bool TablesDirty, CompletedDirty;
		SortedDictionary<double, string> completed;

		public Db(string name, string dir)
		{
			Name = name;
			Dir = dir;
		}

		string F(string file)
		{
			return System.IO.Path.Combine(Dir, file);
		}

		/// <summary>The schema version of version.txt; null when the archive tables do not exist.</summary>
		public int? Version
		{
			get
			{
				int v;
				string path = F("version.txt");
				if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, Inv, out v)) return v;
				if (Loaded) Unload();
				return null;
			}
			set { Write(F("version.txt"), new[] { value.Value.ToString(Inv) }); }
		}

		/// <summary>When the archive tables of the folder dir were made (version.txt written); the folder's time while there are none.</summary>
		public static DateTime TablesMade(string dir)
		{
			string version = System.IO.Path.Combine(dir, "version.txt");
			return File.Exists(version) ? File.GetLastWriteTime(version) : Directory.GetCreationTime(dir);
		}

		public bool TablesPresent
		{
			get { return Version != null && Directory.Exists(F("messages")) && File.Exists(F("threads.txt")) && File.Exists(F("users.txt")); }
		}

		/// <summary>Writes the missing empty tables and, if missing, version.txt.</summary>
		public void CreateTables(int version)
		{
			Directory.CreateDirectory(F("messages"));
			foreach (string t in new[] { "threads.txt", "users.txt", "maintenance.txt" })
				if (!File.Exists(F(t))) Write(F(t), new string[0]);
			if (Version == null) Version = version;
		}

		/// <summary>Removes the archive tables, blobs and version.txt (roles, ma2/ and CompletedIndexList stay).</summary>
		public void DeleteTables()
		{
			if (Directory.Exists(F("messages"))) Directory.Delete(F("messages"), true);
			foreach (string t in new[] { "threads.txt", "users.txt", "maintenance.txt", "fti.txt", "version.txt" })
				if (File.Exists(F(t))) File.Delete(F(t));
			Unload();
		}

		public void Unload()
		{
			Loaded = false;
			Messages.Clear();
			Threads.Clear();
			Users.Clear();
			Queue.Clear();
			Dirty.Clear();
			Fti = false;
			NextId = 1;
		}

		public void EnsureLoaded()
		{
			if (Loaded) return;
			Unload();
			foreach (string[] f in Read(F("threads.txt")))
				Threads[int.Parse(f[0], Inv)] = Un(f[1]);
			foreach (string[] f in Read(F("users.txt")))
				Users[int.Parse(f[0], Inv)] = new User { Id = int.Parse(f[0], Inv), Hash = long.Parse(f[1], Inv), Name = Un(f[2]) };
			foreach (string[] f in Read(F("maintenance.txt")))
				Queue.Add(int.Parse(f[0], Inv));
			Fti = File.Exists(F("fti.txt"));
			if (Directory.Exists(F("messages")))
				foreach (string d in Directory.GetDirectories(F("messages")))
					if (File.Exists(System.IO.Path.Combine(d, "message.txt")))
					{
						Message m = ReadMessage(d);
						Messages[m.Id] = m;
					}
			NextId = Messages.Count == 0 ? 1 : Messages.Keys.Max() + 1;
			Loaded = true;
		}

		public string BlobPath(int id, string kind)
		{
			return System.IO.Path.Combine(Dir, "messages", id.ToString(Inv), kind);
		}

		Message ReadMessage(string dir)
		{
			Message m = new Message();
			foreach (string[] f in Read(System.IO.Path.Combine(dir, "message.txt")))
			{
				string v = f.Length > 1 ? f[1] : "";
				switch (f[0])
				{
					case "id": m.Id = int.Parse(v, Inv); break;
					case "message_id": m.MessageId = Un(v); break;
					case "date": m.Date = Dt(v); break;
					case "archdate": m.ArchDate = Dt(v) ?? DateTime.MinValue; break;
					case "priority": m.Priority = int.Parse(v, Inv); break;
					case "size": m.Size = int.Parse(v, Inv); break;
					case "full_subject": m.Subject = Un(v); break;
					case "thread_index": m.ThreadIndex = Un(v); break;
					case "thread_id": m.ThreadId = int.Parse(v, Inv); break;
					case "parent_id": m.ParentId = v == @"\N" ? (int?)null : int.Parse(v, Inv); break;
					case "encrypted": m.Encrypted = v == "1"; break;
					case "signed": m.Signed = v == "1"; break;
					case "attach_count": m.AttachCount = int.Parse(v, Inv); break;
					case "recipients": m.Recipients = Un(v); break;
					case "address": m.Addresses.Add(new Address { Type = byte.Parse(v, Inv), Email = Un(f[2]), Name = Un(f[3]) }); break;
					case "owner": m.Owners.Add(new Owner { UsrId = int.Parse(v, Inv), Primary = f[2] == "1" }); break;
					case "attachment": m.Attachments.Add(new Attachment { AttId = short.Parse(v, Inv), Size = int.Parse(f[2], Inv), FileName = Un(f[3]) }); break;
					case "body": m.Body = new Blob { TextType = Un(v), CharSet = Un(f[2]) }; break;
					case "source": m.Source = new Blob { Compressed = v == "1", Signature = Un(f[2]) }; break;
				}
			}
			if (m.Body != null) m.Body.Path = BlobPath(m.Id, "body");
			if (m.Source != null) m.Source.Path = BlobPath(m.Id, "source");
			return m;
		}

		void WriteMessage(Message m)
		{
			List<string> l = new List<string>
			{
				"id\t" + m.Id.ToString(Inv), "message_id\t" + Es(m.MessageId), "date\t" + Es(m.Date), "archdate\t" + Es(m.ArchDate),
				"priority\t" + m.Priority.ToString(Inv), "size\t" + m.Size.ToString(Inv), "full_subject\t" + Es(m.Subject),
				"thread_index\t" + Es(m.ThreadIndex), "thread_id\t" + m.ThreadId.ToString(Inv),
				"parent_id\t" + (m.ParentId.HasValue ? m.ParentId.Value.ToString(Inv) : @"\N"),
				"encrypted\t" + B(m.Encrypted), "signed\t" + B(m.Signed), "attach_count\t" + m.AttachCount.ToString(Inv),
				"recipients\t" + Es(m.Recipients),
			};
			foreach (Address a in m.Addresses) l.Add(Row("address", a.Type.ToString(Inv), Es(a.Email), Es(a.Name)));
			foreach (Owner o in m.Owners) l.Add(Row("owner", o.UsrId.ToString(Inv), B(o.Primary)));
			foreach (Attachment a in m.Attachments) l.Add(Row("attachment", a.AttId.ToString(Inv), a.Size.ToString(Inv), Es(a.FileName)));
			if (m.Body != null) l.Add(Row("body", Es(m.Body.TextType), Es(m.Body.CharSet)));
			if (m.Source != null) l.Add(Row("source", B(m.Source.Compressed), Es(m.Source.Signature)));
			Directory.CreateDirectory(System.IO.Path.Combine(Dir, "messages", m.Id.ToString(Inv)));
			foreach (Blob b in new[] { m.Body, m.Source })
				if (b != null && b.Pending != null)
				{
					File.WriteAllBytes(b.Path, b.Pending.ToArray());
					b.Pending = null;
				}
			Write(System.IO.Path.Combine(Dir, "messages", m.Id.ToString(Inv), "message.txt"), l);
		}

		/// <summary>Writes what changed; messages of an open transaction wait for its commit.</summary>
		public void Save()
		{
			if (!Directory.Exists(Dir)) return;
			if (Loaded && TablesDirty && Version != null)
			{
				Write(F("threads.txt"), Threads.OrderBy(t => t.Key).Select(t => Row(t.Key.ToString(Inv), Es(t.Value))));
				Write(F("users.txt"), Users.Values.Select(u => Row(u.Id.ToString(Inv), u.Hash.ToString(Inv), Es(u.Name))));
				Write(F("maintenance.txt"), Queue.Select(t => t.ToString(Inv)));
				if (Fti && !File.Exists(F("fti.txt"))) Write(F("fti.txt"), new[] { "full-text clauses offered" });
				TablesDirty = false;
			}
			foreach (Message m in Dirty.ToList())
			{
				if (m.Tx != null) continue;
				Dirty.Remove(m);
				Message cur;
				if (Loaded && Messages.TryGetValue(m.Id, out cur) && cur == m) WriteMessage(m);
			}
			if (CompletedDirty && completed != null)
				Write(F("CompletedIndexList.txt"), completed.Select(c => Row(c.Key.ToString("R", Inv), Es(c.Value))));
			CompletedDirty = false;
		}

		/// <summary>The logins' roles in this database (roles.txt).</summary>
		public HashSet<string> Roles(string login)
		{
			return new HashSet<string>(Read(F("roles.txt")).Where(f => f.Length > 1 && string.Equals(Un(f[0]), login, StringComparison.OrdinalIgnoreCase)).Select(f => f[1].ToLowerInvariant()));
		}

		public void AddRole(string login, string role)
		{
			if (Roles(login).Contains(role)) return;
			List<string> lines = Read(F("roles.txt")).Select(f => string.Join("\t", f)).ToList();
			lines.Add(Row(Es(login), role));
			Write(F("roles.txt"), lines);
		}

		/// <summary>The CompletedIndexList table; null when it was not created.</summary>
		public SortedDictionary<double, string> Completed
		{
			get
			{
				if (completed == null && File.Exists(F("CompletedIndexList.txt")))
				{
					completed = new SortedDictionary<double, string>();
					foreach (string[] f in Read(F("CompletedIndexList.txt")))
						completed[double.Parse(f[0], Inv)] = f.Length > 1 ? Un(f[1]) : "";
				}
				return completed;
			}
		}

		public void CreateCompleted()
		{
			if (Completed != null) return;
			completed = new SortedDictionary<double, string>();
			CompletedDirty = true;
		}

		/// <summary>The ids of the old archive (the folders of ma2/); null when there is none.</summary>
		public List<double> Ma2Ids()
		{
			if (!Directory.Exists(F("ma2"))) return null;
			List<double> ids = new List<double>();
			foreach (string d in Directory.GetDirectories(F("ma2")))
			{
				double id;
				if (double.TryParse(System.IO.Path.GetFileName(d), NumberStyles.Float, Inv, out id)) ids.Add(id);
			}
			ids.Sort();
			return ids;
		}

		public string Ma2Dir(double id)
		{
			string d = F(System.IO.Path.Combine("ma2", id.ToString("R", Inv)));
			return Directory.Exists(d) ? d : null;
		}

		// ---- text form ----

		public static string Es(string s)
		{
			if (s == null) return @"\N";
			return s.Replace(@"\", @"\\").Replace("\t", @"\t").Replace("\r", @"\r").Replace("\n", @"\n");
		}

		static string Es(DateTime? d)
		{
			return d.HasValue ? d.Value.ToString(DateFormat, Inv) : @"\N";
		}

		public static string Un(string s)
		{
			if (s == null || s == @"\N") return null;
			if (s.IndexOf('\\') < 0) return s;
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
				char c = s[++i];
				sb.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c);
			}
			return sb.ToString();
		}

		static DateTime? Dt(string s)
		{
			return s == @"\N" ? (DateTime?)null : DateTime.ParseExact(s, DateFormat, Inv);
		}

		static string B(bool b)
		{
			return b ? "1" : "0";
		}

		static string Row(params string[] f)
		{
			return string.Join("\t", f);
		}

		static IEnumerable<string[]> Read(string path)
		{
			if (!File.Exists(path)) return new string[0][];
			return File.ReadAllLines(path, Utf8).Where(l => l.Length > 0).Select(l => l.Split('\t'));
		}

		/// <summary>Writes a file through a temporary one, so a crash leaves the old or the new.</summary>
		public static void Write(string path, IEnumerable<string> lines)
		{
			string tmp = path + ".tmp";
			File.WriteAllLines(tmp, lines, Utf8);
			if (File.Exists(path)) File.Delete(path);
			File.Move(tmp, path);
		}
	}
}
