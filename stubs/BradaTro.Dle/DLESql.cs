// Stand-in for the DLE archive engine (native COM), which cannot be had here: how it reaches an SQL
// Server archive database. DLEManageClass.Transfer writes each spooled item through the database's
// write procedures (the ones the upgrade tool's upload calls, CEmailUpload), one transaction per item;
// DLEManageDBClass calls the schema procedure DleSchema.
namespace BradaTro.Dle
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Data.SqlClient;
	using System.Globalization;
	using System.IO;
	using System.Security.Cryptography;
	using System.Text;
	using System.Xml;

	internal static class DleSql
	{
		/// <summary>The engine's database types: 1 SQL Server, 0 Access (no engine for it here).</summary>
		internal const int TypeSql = 1;
		internal const string Prefix = "http://schemas.landetro.com/mailarchiver/dle/ARC/";

		/// <summary>
		/// The connection string in the form the DAL builds it (MSSqlBuilder): a login or password that
		/// holds a double quote is wrapped in single quotes. Non-zero sspi gives Integrated Security,
		/// which Mono's SqlClient cannot do, so that connection fails on Open.
		/// </summary>
		internal static string ConnectionString(string server, string db, string user, string pwd, int sspi)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("server=\"{0}\";database=\"{1}\";", server, db);
			if (sspi != 0) sb.Append("Integrated Security=SSPI;");
			else sb.AppendFormat("uid={0};pwd={1};", Quote(user), Quote(pwd));
			return sb.ToString();
		}

		static string Quote(string v)
		{
			if (v == null) v = "";
			return v.IndexOf('"') != -1 ? "'" + v + "'" : "\"" + v + "\"";
		}
	}

	/// <summary>
	/// One spooled item read back: the properties of item.xml (as DLELogClass.Log wrote them, values
	/// in invariant text, booleans as True/False, dates round-trip) and the files copied beside it.
	/// </summary>
	internal class DleItem
	{
		readonly string dir;
		readonly Hashtable props = new Hashtable();

		internal DleItem(string dir)
		{
			this.dir = dir;
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(dir, DleSpool.ItemFile));
			foreach (XmlElement p in doc.SelectNodes("/DLEItem/Property")) props[p.GetAttribute("Name")] = p;
		}

		/// <summary>The ARC property's text; null (sent as NULL) when it is missing or was written as null.</summary>
		internal string Text(string name)
		{
			XmlElement p = (XmlElement)props[DleSql.Prefix + name];
			return p == null || p.GetAttribute("Null") == "true" ? null : p.InnerText;
		}

		internal int Int(string name)
		{
			string s = Text(name);
			return string.IsNullOrEmpty(s) ? 0 : int.Parse(s, CultureInfo.InvariantCulture);
		}

		internal bool Bool(string name)
		{
			string s = Text(name);
			return !string.IsNullOrEmpty(s) && bool.Parse(s);
		}

		internal object Date(string name)
		{
			string s = Text(name);
			return string.IsNullOrEmpty(s) ? null : (object)XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind);
		}

		/// <summary>The copy of a *_FilePath file in the item folder; null when there is none.</summary>
		internal string File(string name)
		{
			string s = Text(name);
			return string.IsNullOrEmpty(s) ? null : Path.Combine(dir, s);
		}

		/// <summary>The rows of a table property (Emails, Attachments, Owners), each as its column texts.</summary>
		internal ArrayList Rows(string name)
		{
			ArrayList rows = new ArrayList();
			XmlElement p = (XmlElement)props[DleSql.Prefix + name];
			if (p == null) return rows;
			foreach (XmlElement r in p.SelectNodes("Row"))
			{
				XmlNodeList v = r.SelectNodes("Value");
				string[] row = new string[v.Count];
				for (int i = 0; i < row.Length; i++) row[i] = v[i].InnerText;
				rows.Add(row);
			}
			return rows;
		}
	}

	/// <summary>
	/// Writes spooled items into an SQL Server archive database on one connection, each item in a
	/// transaction of its own: AddEmailMessage, AddEmailBody + UploadEmailBody, AddEmailAddress,
	/// AddEmailOwner, AddEmailSource + UploadEmailSource, AddEmailAttachment.
	/// </summary>
	internal class DleSqlWriter : IDisposable
	{
		const int Chunk = 65536;
		const int TypeSender = 0, TypeEnvelopeSender = 3;
		readonly SqlConnection conn;

		internal DleSqlWriter(string connectionString)
		{
			conn = new SqlConnection(connectionString);
			conn.Open();
		}

		internal bool Broken
		{
			get { return conn.State != ConnectionState.Open; }
		}

		public void Dispose()
		{
			conn.Dispose();
		}

		/// <summary>Writes the item and commits; on any failure rolls back and throws.</summary>
		internal void Write(DleItem item, DLECallBack cb)
		{
			using (SqlTransaction tx = conn.BeginTransaction())
			{
				try
				{
					Write(item, cb, tx);
					tx.Commit();
				}
				catch
				{
					try { tx.Rollback(); }
					catch (Exception) { }
					throw;
				}
			}
		}

		void Write(DleItem it, DLECallBack cb, SqlTransaction tx)
		{
			ArrayList emails = it.Rows("Emails");
			SqlCommand c = Proc(tx, "AddEmailMessage");
			Add(c, "@thread_id", SqlDbType.Int, 0, it.Int("ThreadID"));
			Add(c, "@thread_index", SqlDbType.VarChar, 500, it.Text("ThreadIndex"));
			Add(c, "@date", SqlDbType.DateTime, 0, it.Date("Date"));
			Add(c, "@priority", SqlDbType.Int, 0, it.Int("Priority"));
			Add(c, "@size", SqlDbType.Int, 0, it.Int("Size"));
			Add(c, "@full_subject", SqlDbType.VarChar, 255, it.Text("FullSubject"));
			Add(c, "@attach_count", SqlDbType.Int, 0, it.Int("AttachCount"));
			Add(c, "@encrypted", SqlDbType.Bit, 0, it.Bool("Encrypted"));
			Add(c, "@signed", SqlDbType.Bit, 0, it.Bool("Signed"));
			Add(c, "@recipients", SqlDbType.VarChar, 255, Recipients(emails));
			Add(c, "@archdate", SqlDbType.DateTime, 0, it.Date("ArchDate"));
			Add(c, "@message_id", SqlDbType.NVarChar, 255, it.Text("MessageID"));
			Add(c, "@clean_subject", SqlDbType.VarChar, 255, it.Text("CleanSubject"));
			SqlParameter id = Add(c, "@id", SqlDbType.Int, 0, null);
			id.Direction = ParameterDirection.Output;
			c.ExecuteNonQuery();
			int newId = (int)id.Value;

			// The body row is written even without a body; only its data then stays empty.
			c = Proc(tx, "AddEmailBody");
			Add(c, "@id", SqlDbType.Int, 0, newId);
			Add(c, "@texttype", SqlDbType.NVarChar, 4, it.Text("TextType") ?? "");
			Add(c, "@charset", SqlDbType.NVarChar, 50, it.Text("BodyCharset"));
			SqlParameter pointer = Add(c, "@pointer", SqlDbType.Binary, 16, null);
			pointer.Direction = ParameterDirection.Output;
			c.ExecuteNonQuery();
			Upload(tx, "UploadEmailBody", pointer.Value, it.File("BodyData_FilePath"), it.Bool("BodyEncoded"));

			c = Proc(tx, "AddEmailAddress");
			Add(c, "@id", SqlDbType.Int, 0, newId);
			SqlParameter email = Add(c, "@email", SqlDbType.VarChar, 255, null);
			SqlParameter type = Add(c, "@type", SqlDbType.TinyInt, 0, null);
			SqlParameter name = Add(c, "@name", SqlDbType.VarChar, 255, null);
			foreach (string[] r in emails)
			{
				email.Value = r[0];
				type.Value = byte.Parse(r[1], CultureInfo.InvariantCulture);
				name.Value = r[2];
				c.ExecuteNonQuery();
			}

			c = Proc(tx, "AddEmailOwner");
			Add(c, "@id", SqlDbType.Int, 0, newId);
			SqlParameter owner = Add(c, "@name", SqlDbType.VarChar, 255, null);
			SqlParameter hash = Add(c, "@hash", SqlDbType.VarChar, 255, null);
			SqlParameter primary = Add(c, "@primary", SqlDbType.Bit, 0, null);
			foreach (string[] r in it.Rows("Owners"))
			{
				owner.Value = r[0];
				hash.Value = cb.GetOwnerNameHashValue(r[0]).ToString(CultureInfo.InvariantCulture);
				primary.Value = bool.Parse(r[1]);
				c.ExecuteNonQuery();
			}

			// No source file: the source was not archived (SourceFilter) and gets no row.
			string source = it.File("SourceData_FilePath");
			if (source != null)
			{
				c = Proc(tx, "AddEmailSource");
				Add(c, "@id", SqlDbType.Int, 0, newId);
				Add(c, "@compressed", SqlDbType.Bit, 0, it.Bool("Compressed"));
				pointer = Add(c, "@pointer", SqlDbType.Binary, 16, null);
				pointer.Direction = ParameterDirection.Output;
				Add(c, "@signature", SqlDbType.NVarChar, 8000, it.Text("Signature"));
				c.ExecuteNonQuery();
				Upload(tx, "UploadEmailSource", pointer.Value, source, it.Bool("SourceEncoded"));
			}

			c = Proc(tx, "AddEmailAttachment");
			Add(c, "@id", SqlDbType.Int, 0, newId);
			SqlParameter attid = Add(c, "@attid", SqlDbType.Int, 0, null);
			SqlParameter file = Add(c, "@filename", SqlDbType.VarChar, 255, null);
			SqlParameter size = Add(c, "@attsize", SqlDbType.Int, 0, null);
			ArrayList atts = it.Rows("Attachments");
			for (int i = 0; i < atts.Count; i++)
			{
				string[] r = (string[])atts[i];
				attid.Value = i;
				file.Value = r[0];
				size.Value = int.Parse(r[1], CultureInfo.InvariantCulture);
				c.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Sends a file's data through the pointer in 64 KB chunks, the first flagged; a base64
		/// encoded file (the Enveloper's EncodeStreams) is decoded first, so the database holds the
		/// plain (or gzip) bytes.
		/// </summary>
		void Upload(SqlTransaction tx, string procedure, object pointer, string path, bool encoded)
		{
			if (path == null) return;
			SqlCommand c = Proc(tx, procedure);
			Add(c, "@pointer", SqlDbType.Binary, 16, pointer);
			SqlParameter first = Add(c, "@isfirstchunk", SqlDbType.Bit, 0, true);
			SqlParameter data = Add(c, "@data", SqlDbType.Image, 0, null);
			Stream s = new FileStream(path, FileMode.Open, FileAccess.Read);
			if (encoded) s = new CryptoStream(s, new FromBase64Transform(FromBase64TransformMode.IgnoreWhiteSpaces), CryptoStreamMode.Read);
			using (BinaryReader r = new BinaryReader(s))
			{
				for (byte[] b = r.ReadBytes(Chunk); b.Length > 0; b = r.ReadBytes(Chunk))
				{
					data.Value = b;
					c.ExecuteNonQuery();
					first.Value = false;
				}
			}
		}

		/// <summary>
		/// The emails of every address that is not a sender, joined by spaces; like the upgrade
		/// tool's GetRecipients it stops adding once 255 characters are passed (@recipients then
		/// keeps the first 255).
		/// </summary>
		static string Recipients(ArrayList emails)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string[] r in emails)
			{
				if (sb.Length > 255) break;
				int type = int.Parse(r[1], CultureInfo.InvariantCulture);
				if (type != TypeSender && type != TypeEnvelopeSender) sb.Append(r[0]).Append(' ');
			}
			return sb.ToString().Trim();
		}

		SqlCommand Proc(SqlTransaction tx, string procedure)
		{
			SqlCommand c = new SqlCommand(procedure, conn, tx);
			c.CommandType = CommandType.StoredProcedure;
			return c;
		}

		static SqlParameter Add(SqlCommand c, string name, SqlDbType type, int size, object value)
		{
			SqlParameter p = size > 0 ? c.Parameters.Add(name, type, size) : c.Parameters.Add(name, type);
			p.Value = value ?? DBNull.Value;
			return p;
		}
	}
}
