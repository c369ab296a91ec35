// Stand-in for SQL Server (a host that these machines lack): the engine that answers the calls of
// the TDS listener by real work on the file store under the data folder (Store.cs). One lock
// serializes the calls; the procedures are in Procedures.cs and Search.cs, the SQL batches and the
// catalogue in Catalog.cs.
namespace SqlServer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	public class Engine
	{
		readonly object sync = new object();
		readonly string dataDir;
		readonly Dictionary<string, Db> dbs = new Dictionary<string, Db>(StringComparer.OrdinalIgnoreCase);

		public Engine(string dataDir)
		{
			this.dataDir = Path.GetFullPath(dataDir);
			Directory.CreateDirectory(this.dataDir);
		}

		/// <summary>Checks a LOGIN7's login and password and opens its database ("" means master); fills the session.</summary>
		public void Login(Session session, string login, string password, string database)
		{
			lock (sync)
			{
				string pw;
				if (login == null || !Logins().TryGetValue(login, out pw) || pw != (password ?? ""))
					throw new SqlError(18456, 14, "Login failed for user '" + login + "'.");
				string db = string.IsNullOrEmpty(database) ? "master" : DatabaseName(database);
				if (db == null)
					throw new SqlError(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
				session.Login = login;
				session.Database = db;
				session.Transaction = null;
			}
		}

		/// <summary>An RPC: a procedure by name (as sent: "dbo.X", "[dbo].[X]", "X"; sp_executesql by that name) and its parameters.</summary>
		public Reply Call(Session session, string procedure, List<Parameter> parameters)
		{
			lock (sync)
				return Run(session, parameters, c =>
				{
					string name = (procedure ?? "").Trim();
					name = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']', ' ').ToLowerInvariant();
					switch (name)
					{
						case "sp_executesql":
							Catalog.Batch(c, parameters.Count > 0 ? parameters[0].Value as string : null);
							break;
						case "sp_databases": Catalog.Databases(c); break;
						case "sp_helpdb": Catalog.HelpDb(c); break;
						default: Procedures.Run(c, name, procedure); break;
					}
				});
		}

		/// <summary>An SQL batch.</summary>
		public Reply Batch(Session session, string sql)
		{
			lock (sync)
				return Run(session, new List<Parameter>(), c => Catalog.Batch(c, sql));
		}

		public void Begin(Session session)
		{
			lock (sync)
				if (session.Transaction == null) session.Transaction = new Tx();
		}

		public void Commit(Session session)
		{
			lock (sync)
			{
				Tx tx = session.Transaction as Tx;
				if (tx == null)
					throw new SqlError(3902, 16, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
				session.Transaction = null;
				foreach (Message m in tx.Added) m.Tx = null;
				foreach (Db db in tx.Touched) db.Save();
			}
		}

		public void Rollback(Session session)
		{
			lock (sync)
			{
				if (session.Transaction == null)
					throw new SqlError(3903, 16, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
				Undo(session);
			}
		}

		/// <summary>The connection closed: an open transaction is rolled back.</summary>
		public void Close(Session session)
		{
			lock (sync)
				if (session.Transaction is Tx) Undo(session);
		}

		void Undo(Session session)
		{
			Tx tx = (Tx)session.Transaction;
			session.Transaction = null;
			for (int i = tx.Undo.Count - 1; i >= 0; i--) tx.Undo[i]();
			foreach (Message m in tx.Added) m.Tx = null;
			foreach (Db db in tx.Touched)
			{
				db.Dirty.RemoveWhere(m => tx.Added.Contains(m));
				db.Save();
			}
		}

		Reply Run(Session session, List<Parameter> parameters, Action<Ctx> body)
		{
			Ctx c = new Ctx(this, session, parameters);
			try
			{
				body(c);
			}
			catch (SqlError)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new SqlError(50000, 16, "The stand-in failed: " + e.GetType().Name + ": " + e.Message);
			}
			finally
			{
				if (c.Tx == null)
					foreach (Db db in c.Touched) db.Save();
			}
			return c.Reply;
		}

		// ---- logins and databases ----

		string LoginsFile
		{
			get { return Path.Combine(dataDir, "logins.txt"); }
		}

		Dictionary<string, string> Logins()
		{
			Dictionary<string, string> l = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (File.Exists(LoginsFile))
				foreach (string line in File.ReadAllLines(LoginsFile, Db.Utf8))
				{
					int tab = line.IndexOf('\t');
					if (tab > 0) l[Db.Un(line.Substring(0, tab))] = Db.Un(line.Substring(tab + 1));
				}
			return l;
		}

		/// <summary>Adds a server login or changes its password (logins.txt).</summary>
		internal void SetLogin(string login, string password)
		{
			Dictionary<string, string> l = Logins();
			l[login] = password;
			Db.Write(LoginsFile, l.Select(p => Db.Es(p.Key) + "\t" + Db.Es(p.Value)));
		}

		/// <summary>master and the database folders.</summary>
		internal List<string> DatabaseNames()
		{
			List<string> names = Directory.GetDirectories(dataDir).Select(Path.GetFileName)
				.Where(n => !string.Equals(n, "master", StringComparison.OrdinalIgnoreCase))
				.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
			names.Insert(0, "master");
			return names;
		}

		/// <summary>The name of an existing database as stored, or null.</summary>
		string DatabaseName(string name)
		{
			return DatabaseNames().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The database of that name; null for master (no archive); SqlError 911 when missing.</summary>
		internal Db Open(string name)
		{
			string real = DatabaseName(name ?? "");
			if (real == null)
				throw new SqlError(911, 16, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
			if (real == "master") return null;
			Db db;
			if (!dbs.TryGetValue(real, out db) || db.Name != real || !Directory.Exists(db.Dir))
				dbs[real] = db = new Db(real, Path.Combine(dataDir, real));
			return db;
		}
	}

	/// <summary>An open transaction: how to undo its changes, the databases it touched, the messages it added.</summary>
	class Tx
	{
		public readonly List<Action> Undo = new List<Action>();
		public readonly HashSet<Db> Touched = new HashSet<Db>();
		public readonly List<Message> Added = new List<Message>();
	}

	/// <summary>One call: the session, its parameters, the reply, and the databases it changed.</summary>
	class Ctx
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		public readonly Engine Engine;
		public readonly Session Session;
		public readonly List<Parameter> Params;
		public readonly Reply Reply = new Reply();
		public readonly HashSet<Db> Touched = new HashSet<Db>();
		/// <summary>The procedure's name, for errors.</summary>
		public string Procedure = "";
		Db db;
		bool dbOpen;

		public Ctx(Engine engine, Session session, List<Parameter> parameters)
		{
			Engine = engine;
			Session = session;
			Params = parameters ?? new List<Parameter>();
		}

		/// <summary>The session's database; null for master.</summary>
		public Db Db
		{
			get
			{
				if (!dbOpen) db = Engine.Open(Session.Database);
				dbOpen = true;
				return db;
			}
		}

		public Tx Tx
		{
			get { return Session.Transaction as Tx; }
		}

		/// <summary>Records a change: undone on rollback inside a transaction, saved after the call otherwise.</summary>
		public void Change(Db d, Action undo)
		{
			if (Tx != null)
			{
				Tx.Undo.Add(undo);
				Tx.Touched.Add(d);
			}
			else
				Touched.Add(d);
		}

		/// <summary>Marks a message to be written.</summary>
		public void Touch(Db d, Message m)
		{
			d.Dirty.Add(m);
			Change(d, () => { });
		}

		/// <summary>Committed messages and those of the session's own transaction.</summary>
		public bool Sees(Message m)
		{
			return m.Tx == null || m.Tx == Tx;
		}

		public ResultSet Set(params Column[] columns)
		{
			ResultSet rs = new ResultSet(columns);
			Reply.Sets.Add(rs);
			return rs;
		}

		Parameter Find(string name)
		{
			return Params.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>A parameter's value (null for NULL); SqlError 201 when it was not sent.</summary>
		public object Value(string name)
		{
			Parameter p = Find(name);
			if (p == null)
				throw new SqlError(201, 16, "Procedure or function '" + Procedure + "' expects parameter '" + name + "', which was not supplied.");
			return p.Value;
		}

		public int Int(string name)
		{
			object v = Value(name);
			return v == null ? 0 : Convert.ToInt32(v, Inv);
		}

		/// <summary>A bigint, also from a decimal string (the owners' hashes).</summary>
		public long Long(string name)
		{
			object v = Value(name);
			long l;
			if (v == null) return 0;
			if (!(v is string)) return Convert.ToInt64(v, Inv);
			if (!long.TryParse(((string)v).Trim(), NumberStyles.Integer, Inv, out l))
				throw new SqlError(8114, 16, "Error converting data type varchar to bigint.");
			return l;
		}

		public double Double(string name)
		{
			object v = Value(name);
			return v == null ? 0 : Convert.ToDouble(v, Inv);
		}

		public bool Bool(string name)
		{
			object v = Value(name);
			string s = v as string;
			return s != null ? s.Trim() == "1" || s.Trim().ToLowerInvariant() == "true" : v != null && Convert.ToBoolean(v, Inv);
		}

		public string Str(string name)
		{
			object v = Value(name);
			return v == null ? null : v is byte[] ? Db.Utf8.GetString((byte[])v) : Convert.ToString(v, Inv);
		}

		public DateTime? Date(string name)
		{
			object v = Value(name);
			return v == null ? (DateTime?)null : Convert.ToDateTime(v, Inv);
		}

		public byte[] Bytes(string name)
		{
			return Value(name) as byte[];
		}

		/// <summary>Sets an output parameter, if it was sent.</summary>
		public void Out(string name, object value)
		{
			Parameter p = Find(name);
			if (p != null) p.Value = value;
		}
	}
}
