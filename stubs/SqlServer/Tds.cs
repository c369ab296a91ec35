// Stand-in for SQL Server (a host that these machines lack): the TDS listener. It speaks the part of
// TDS 7.4 that Mono's SqlClient uses (no TLS, no MARS) and hands every request to the Engine.
namespace SqlServer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;

	/// <summary>Accepts connections on 127.0.0.1 and serves each on a thread of its own.</summary>
	public class TdsListener
	{
		private readonly Engine engine;
		private readonly TcpListener listener;
		private volatile bool stopped;

		public TdsListener(Engine engine, int port)
		{
			this.engine = engine;
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		/// <summary>The port listened on (the one the system chose when 0 was asked).</summary>
		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		public void Start()
		{
			listener.Start();
			Thread accept = new Thread(Accept);
			accept.IsBackground = true;
			accept.Start();
		}

		public void Stop()
		{
			stopped = true;
			listener.Stop();
		}

		private void Accept()
		{
			while (!stopped)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (Exception e)
				{
					if (stopped)
						return;
					Console.Error.WriteLine("SQL Server stand-in: accept failed: " + e.Message);
					Thread.Sleep(100);
					continue;
				}
				Thread serve = new Thread(new TdsConnection(engine, client).Serve);
				serve.IsBackground = true;
				serve.Start();
			}
		}
	}

	/// <summary>One client connection: reads TDS messages and answers each until the client leaves.</summary>
	internal class TdsConnection
	{
		/// <summary>SQL_Latin1_General_CP1_CI_AS (code page 1252), as sent in ENVCHANGE 7 and with every NVARCHAR.</summary>
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly Encoding Ansi = Encoding.GetEncoding(1252);
		private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
		private static readonly string[] ProcIds =
		{
			"", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec",
			"sp_cursorunprepare", "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql",
			"sp_prepare", "sp_execute", "sp_prepexec", "sp_prepexecrpc", "sp_unprepare"
		};
		/// <summary>PRELOGIN options VERSION 15.0.2000, ENCRYPTION 0x02 (not supported: no TLS at all), INSTOPT 0, MARS off.</summary>
		private static readonly byte[] PreLoginReply =
		{
			0x00, 0x00, 0x15, 0x00, 0x06, 0x01, 0x00, 0x1B, 0x00, 0x01, 0x02, 0x00, 0x1C, 0x00, 0x01, 0x04, 0x00, 0x1D, 0x00, 0x01, 0xFF,
			0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00
		};
		private static readonly string Server = Environment.MachineName;
		private static int lastSpid = 50;
		private static long lastTransaction;

		private readonly Engine engine;
		private readonly TcpClient client;
		private readonly NetworkStream stream;
		private readonly Session session = new Session();
		private readonly int spid = Interlocked.Increment(ref lastSpid);
		private bool loggedIn;
		private int packetSize = 4096;
		private byte packetId;
		/// <summary>The open transaction's descriptor, as sent in ENVCHANGE 8.</summary>
		private byte[] transaction;
		/// <summary>The procedure of the current RPC, named in an ERROR token.</summary>
		private string procedure = "";

		public TdsConnection(Engine engine, TcpClient client)
		{
			this.engine = engine;
			this.client = client;
			client.NoDelay = true;
			stream = client.GetStream();
		}

		public void Serve()
		{
			try
			{
				byte type;
				byte[] message;
				while ((message = Receive(out type)) != null && Answer(type, message))
					continue;
			}
			catch (IOException)
			{
				// the client went away
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("SQL Server stand-in: connection " + spid + ": " + e);
			}
			try
			{
				if (loggedIn)
					engine.Close(session);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("SQL Server stand-in: Close: " + e);
			}
			client.Close();
		}

		/// <summary>Answers one message; false ends the connection.</summary>
		private bool Answer(byte type, byte[] message)
		{
			BinaryWriter w = NewWriter();
			procedure = "";
			switch (type)
			{
				case 0x12:
					w.Write(PreLoginReply);
					Send(w);
					return true;
				case 0x10:
					return Login(message);
				case 0x06:
					// attention: the request it cancels has been answered already
					Done(w, 0xFD, 0x0020, 0, 0);
					Send(w);
					return true;
				case 0x01:
					return loggedIn && Execute(0xFD, Batch, message);
				case 0x03:
					return loggedIn && Execute(0xFE, Rpc, message);
				case 0x0E:
					return loggedIn && Execute(0xFD, TransactionRequest, message);
			}
			Console.Error.WriteLine("SQL Server stand-in: connection " + spid + ": unknown packet type 0x" + type.ToString("X2"));
			return false;
		}

		// ---- requests ----

		private bool Login(byte[] m)
		{
			// Only the login name, password and database are taken from LOGIN7, and its TDS
			// version, options and feature extensions are not read; SQL Server also accepts
			// integrated (SSPI) logins, which this stub cannot take.
			int requested = BitConverter.ToInt32(m, 8);
			string login = LoginText(m, 40, false), password = LoginText(m, 44, true), database = LoginText(m, 68, false);
			BinaryWriter w = NewWriter();
			try
			{
				engine.Login(session, login, password, database);
			}
			catch (Exception e)
			{
				Error(w, AsSqlError(e));
				Done(w, 0xFD, 0x0002, 0, 0);
				Send(w);
				return false;
			}
			loggedIn = true;
			int size = requested >= 512 && requested <= 32767 ? requested : 4096;
			EnvChange(w, 1, Text(session.Database), Text("master"));
			EnvChange(w, 7, Collation, new byte[0]);
			Token(w, 0xAD, t =>
			{
				t.Write((byte)1);
				t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
				BVarChar(t, "SQL Server stand-in");
				t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			});
			EnvChange(w, 4, Text(size.ToString(CultureInfo.InvariantCulture)), Text(packetSize.ToString(CultureInfo.InvariantCulture)));
			Done(w, 0xFD, 0, 0, 0);
			Send(w);
			packetSize = size;
			return true;
		}

		/// <summary>Runs a request; an error (SqlError, or any other exception as 50000) replaces its whole reply.</summary>
		private bool Execute(byte doneToken, Action<BinaryWriter, BinaryReader> request, byte[] message)
		{
			BinaryWriter w = NewWriter();
			try
			{
				BinaryReader r = new BinaryReader(new MemoryStream(message));
				r.BaseStream.Position = r.ReadInt32();   // ALL_HEADERS
				request(w, r);
			}
			catch (Exception e)
			{
				w = NewWriter();
				Error(w, AsSqlError(e));
				Done(w, doneToken, 0x0002, 0, 0);
			}
			Send(w);
			return true;
		}

		private void Batch(BinaryWriter w, BinaryReader r)
		{
			string sql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
			Reply reply = engine.Batch(session, sql) ?? new Reply();
			Sets(w, reply, 0xFD);
			bool count = reply.Sets.Count == 0 && reply.RowCount != 0;
			Done(w, 0xFD, count ? 0x0010 : 0, count ? 0xC5 : 0, count ? reply.RowCount : 0);
		}

		private void Rpc(BinaryWriter w, BinaryReader r)
		{
			int nameLength = r.ReadUInt16();
			if (nameLength == 0xFFFF)
			{
				int id = r.ReadUInt16();
				procedure = id < ProcIds.Length ? ProcIds[id] : "proc" + id;
			}
			else
				procedure = Unicode(r, nameLength);
			r.ReadUInt16();   // option flags
			List<Parameter> parameters = new List<Parameter>();
			List<TypeInfo> types = new List<TypeInfo>();
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				Parameter p = new Parameter { Name = Unicode(r, r.ReadByte()), Output = (r.ReadByte() & 0x01) != 0 };
				TypeInfo type = ReadTypeInfo(r, parameters.Count + 1);
				p.Value = Decode(type, ReadData(r, type));
				parameters.Add(p);
				types.Add(type);
			}
			Reply reply = engine.Call(session, procedure, parameters) ?? new Reply();
			Sets(w, reply, 0xFF);
			if (reply.Sets.Count == 0 && reply.RowCount != 0)
				Done(w, 0xFF, 0x0011, 0xC5, reply.RowCount);
			w.Write((byte)0x79);
			w.Write(reply.ReturnStatus);
			for (int i = 0; i < parameters.Count; i++)
			{
				if (!parameters[i].Output)
					continue;
				w.Write((byte)0xAC);
				w.Write((ushort)i);
				BVarChar(w, parameters[i].Name);
				w.Write((byte)0x01);
				w.Write(0);                 // UserType
				w.Write((ushort)0x0001);    // nullable
				w.Write(types[i].Raw);
				WriteData(w, types[i], Encode(types[i], parameters[i].Value));
			}
			Done(w, 0xFE, 0, 0, 0);
		}

		private void TransactionRequest(BinaryWriter w, BinaryReader r)
		{
			int request = r.ReadUInt16();
			// Only begin (5), commit (7) and rollback (8) are served, and anything else fails with
			// 50000. SQL Server also takes savepoint (9) and promote (6) requests, and applies the
			// isolation level and name a begin request carries, which this stub never reads.
			switch (request)
			{
				case 5:
					engine.Begin(session);
					transaction = BitConverter.GetBytes(Interlocked.Increment(ref lastTransaction));
					EnvChange(w, 8, transaction, new byte[0]);
					break;
				case 7:
					engine.Commit(session);
					EnvChange(w, 9, new byte[0], transaction ?? new byte[8]);
					break;
				case 8:
					engine.Rollback(session);
					EnvChange(w, 10, new byte[0], transaction ?? new byte[8]);
					break;
				default:
					throw new SqlError(50000, 16, "The stand-in does not take transaction manager request " + request + ".");
			}
			if (request != 5)
				transaction = null;
			Done(w, 0xFD, 0, 0, 0);
		}

		// ---- result sets ----

		/// <summary>Each set as COLMETADATA, ROWs and a DONE (batch) or DONEINPROC (RPC) with its row count.</summary>
		private static void Sets(BinaryWriter w, Reply reply, byte doneToken)
		{
			foreach (ResultSet set in reply.Sets)
			{
				TypeInfo[] types = new TypeInfo[set.Columns.Count];
				w.Write((byte)0x81);
				w.Write((ushort)types.Length);
				for (int i = 0; i < types.Length; i++)
				{
					types[i] = ColumnTypeInfo(set, i);
					w.Write(0);
					w.Write((ushort)0x0001);
					w.Write(types[i].Raw);
					BVarChar(w, set.Columns[i].Name);
				}
				foreach (object[] row in set.Rows)
				{
					w.Write((byte)0xD1);
					for (int i = 0; i < types.Length; i++)
						WriteData(w, types[i], Encode(types[i], i < row.Length ? row[i] : null));
				}
				Done(w, doneToken, 0x0011, 0xC1, set.Rows.Count);
			}
		}

		private static TypeInfo ColumnTypeInfo(ResultSet set, int column)
		{
			switch (set.Columns[column].Type)
			{
				case ColumnType.TinyInt: return MakeTypeInfo(0x26, 1);
				case ColumnType.SmallInt: return MakeTypeInfo(0x26, 2);
				case ColumnType.Int: return MakeTypeInfo(0x26, 4);
				case ColumnType.BigInt: return MakeTypeInfo(0x26, 8);
				case ColumnType.Bit: return MakeTypeInfo(0x68, 1);
				case ColumnType.Float: return MakeTypeInfo(0x6D, 8);
				case ColumnType.DateTime: return MakeTypeInfo(0x6F, 8);
				// A character column is described as nvarchar(4000), or as nvarchar(max) if any
				// row holds more than 4000 characters, so the type comes from the rows sent, not
				// from a declared column type as SQL Server reports it.
				case ColumnType.NVarChar:
					foreach (object[] row in set.Rows)
					{
						string s = column < row.Length ? row[column] as string : null;
						if (s != null && s.Length > 4000)
							return MakeTypeInfo(0xE7, 0xFFFF);
					}
					return MakeTypeInfo(0xE7, 8000);
				default:
					return MakeTypeInfo(0xA5, 0xFFFF);
			}
		}

		// ---- types and values ----

		/// <summary>A parameter's or column's TYPE_INFO: its type byte, max length, and the bytes as on the wire.</summary>
		private class TypeInfo
		{
			public byte Type;
			public int MaxLength;
			public byte[] Raw;
		}

		/// <summary>Types whose value has a 1-byte length (0 = NULL).</summary>
		private static bool ByteLength(byte type) => type == 0x26 || type == 0x68 || type == 0x6D || type == 0x6F;

		/// <summary>IMAGE, TEXT, NTEXT: a 4-byte max length, and a 4-byte length before the value.</summary>
		private static bool LongLength(byte type) => type == 0x22 || type == 0x23 || type == 0x63;

		/// <summary>Character types, which carry a collation.</summary>
		private static bool Collated(byte type) => type == 0xA7 || type == 0xAF || type == 0xE7 || type == 0xEF || type == 0x23 || type == 0x63;

		/// <summary>Types sent with a 2-byte length, or as PLP when their max length is 0xFFFF.</summary>
		private static bool ShortLength(byte type) => Collated(type) && !LongLength(type) || type == 0xA5 || type == 0xAD;

		private static bool Plp(TypeInfo t) => ShortLength(t.Type) && t.MaxLength == 0xFFFF;

		private static TypeInfo ReadTypeInfo(BinaryReader r, int ordinal)
		{
			long start = r.BaseStream.Position;
			TypeInfo t = new TypeInfo { Type = r.ReadByte() };
			// Only the integer, bit, float, datetime, character, binary and text families are
			// read. Parameters of types SQL Server accepts, such as uniqueidentifier, decimal,
			// numeric, date or datetime2, are refused here with error 8009.
			if (ByteLength(t.Type))
				t.MaxLength = r.ReadByte();
			else if (LongLength(t.Type))
				t.MaxLength = r.ReadInt32();
			else if (ShortLength(t.Type))
				t.MaxLength = r.ReadUInt16();
			else
				throw new SqlError(8009, 16, string.Format("The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter {0}: Data type 0x{1:X2} is unknown.", ordinal, t.Type));
			if (Collated(t.Type))
				r.ReadBytes(5);
			long end = r.BaseStream.Position;
			r.BaseStream.Position = start;
			t.Raw = r.ReadBytes((int)(end - start));
			return t;
		}

		private static TypeInfo MakeTypeInfo(byte type, int maxLength)
		{
			MemoryStream m = new MemoryStream();
			m.WriteByte(type);
			m.WriteByte((byte)maxLength);
			if (!ByteLength(type))
				m.WriteByte((byte)(maxLength >> 8));
			if (Collated(type))
				m.Write(Collation, 0, Collation.Length);
			return new TypeInfo { Type = type, MaxLength = maxLength, Raw = m.ToArray() };
		}

		/// <summary>A value's bytes in the type's length form (1-, 2- or 4-byte length, or PLP); null for NULL.</summary>
		private static byte[] ReadData(BinaryReader r, TypeInfo t)
		{
			int length;
			if (ByteLength(t.Type))
				return (length = r.ReadByte()) == 0 ? null : r.ReadBytes(length);
			if (LongLength(t.Type))
				return (length = r.ReadInt32()) == -1 ? null : r.ReadBytes(length);
			if (t.MaxLength != 0xFFFF)
				return (length = r.ReadUInt16()) == 0xFFFF ? null : r.ReadBytes(length);
			if (r.ReadUInt64() == ulong.MaxValue)
				return null;
			MemoryStream plp = new MemoryStream();
			while ((length = r.ReadInt32()) != 0)
				plp.Write(r.ReadBytes(length), 0, length);
			return plp.ToArray();
		}

		private static void WriteData(BinaryWriter w, TypeInfo t, byte[] data)
		{
			if (ByteLength(t.Type))
				w.Write((byte)(data == null ? 0 : data.Length));
			else if (LongLength(t.Type))
				w.Write(data == null ? -1 : data.Length);
			else if (t.MaxLength != 0xFFFF)
				w.Write((ushort)(data == null ? 0xFFFF : data.Length));
			else if (data == null)
				w.Write(ulong.MaxValue);
			else
			{
				w.Write((long)data.Length);
				if (data.Length > 0)
					w.Write(data.Length);
			}
			if (data != null)
				w.Write(data);
			if (data != null && Plp(t))
				w.Write(0);   // PLP terminator
		}

		private static object Decode(TypeInfo t, byte[] data)
		{
			if (data == null)
				return null;
			switch (t.Type)
			{
				case 0x26:
					switch (data.Length)
					{
						case 1: return data[0];
						case 2: return BitConverter.ToInt16(data, 0);
						case 4: return BitConverter.ToInt32(data, 0);
						default: return BitConverter.ToInt64(data, 0);
					}
				case 0x68: return data[0] != 0;
				case 0x6D: return data.Length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
				case 0x6F:
					if (data.Length == 4)
						return Epoch.AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
					return Epoch.AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds((int)(BitConverter.ToUInt32(data, 4) / 0.3 + 0.5));
				case 0xA7: case 0xAF: case 0x23:
					return Ansi.GetString(data);
				case 0xE7: case 0xEF: case 0x63:
					return Encoding.Unicode.GetString(data);
				default:
					return data;
			}
		}

		/// <summary>A value in the given type's bytes; null for null or DBNull. Values longer than a non-PLP type's max length are cut.</summary>
		private static byte[] Encode(TypeInfo t, object value)
		{
			if (value == null || value is DBNull)
				return null;
			byte[] data;
			switch (t.Type)
			{
				case 0x26:
					data = BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture));
					Array.Resize(ref data, t.MaxLength);
					return data;
				case 0x68:
					return new[] { (byte)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0) };
				case 0x6D:
					double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
					return t.MaxLength == 4 ? BitConverter.GetBytes((float)d) : BitConverter.GetBytes(d);
				case 0x6F:
					return DateTimeBytes(Convert.ToDateTime(value, CultureInfo.InvariantCulture), t.MaxLength);
				case 0xA7: case 0xAF: case 0x23:
					data = Ansi.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
					break;
				case 0xE7: case 0xEF: case 0x63:
					data = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
					break;
				default:
					data = (byte[])value;
					break;
			}
			if (ShortLength(t.Type) && !Plp(t) && data.Length > t.MaxLength)
				Array.Resize(ref data, t.MaxLength);
			return data;
		}

		/// <summary>DATETIME (days since 1900 and 1/300 s) or SMALLDATETIME (days and minutes).</summary>
		private static byte[] DateTimeBytes(DateTime value, int length)
		{
			if (length == 4)
			{
				int minutes = (int)Math.Round((value - Epoch).TotalMinutes);
				return new[] { (byte)(minutes / 1440), (byte)(minutes / 1440 >> 8), (byte)(minutes % 1440), (byte)(minutes % 1440 >> 8) };
			}
			long ticks = (value - Epoch).Ticks, day = (long)Math.Floor((double)ticks / TimeSpan.TicksPerDay);
			long time = (long)((ticks - day * TimeSpan.TicksPerDay) * 0.3 / TimeSpan.TicksPerMillisecond + 0.5);
			if (time >= 300 * 86400)
			{
				time = 0;
				day++;
			}
			byte[] data = new byte[8];
			BitConverter.GetBytes((int)day).CopyTo(data, 0);
			BitConverter.GetBytes((int)time).CopyTo(data, 4);
			return data;
		}

		// ---- tokens ----

		private static SqlError AsSqlError(Exception e)
		{
			SqlError error = e as SqlError;
			if (error != null)
				return error;
			Console.Error.WriteLine("SQL Server stand-in: " + e);
			return new SqlError(50000, 16, e.Message);
		}

		private void Error(BinaryWriter w, SqlError e)
		{
			Token(w, 0xAA, t =>
			{
				t.Write(e.Number);
				t.Write((byte)1);
				t.Write(e.Class);
				t.Write((ushort)e.Message.Length);
				t.Write(Encoding.Unicode.GetBytes(e.Message));
				BVarChar(t, Server);
				BVarChar(t, procedure);
				t.Write(1);
			});
		}

		private static void Done(BinaryWriter w, byte token, int status, int command, long count)
		{
			w.Write(token);
			w.Write((ushort)status);
			w.Write((ushort)command);
			w.Write(count);
		}

		/// <summary>ENVCHANGE; the values come with their 1-byte length (characters for B_VARCHAR, bytes for B_VARBYTE).</summary>
		private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
		{
			Token(w, 0xE3, t =>
			{
				t.Write(type);
				if (type == 7 || type >= 8)
					t.Write((byte)newValue.Length);
				t.Write(newValue);
				if (type == 7 || type >= 8)
					t.Write((byte)oldValue.Length);
				t.Write(oldValue);
			});
		}

		/// <summary>A B_VARCHAR's bytes: length in characters, then UTF-16.</summary>
		private static byte[] Text(string s)
		{
			MemoryStream m = new MemoryStream();
			BVarChar(new BinaryWriter(m), s ?? "");
			return m.ToArray();
		}

		/// <summary>A token with a 2-byte length before its body.</summary>
		private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
		{
			MemoryStream m = new MemoryStream();
			body(new BinaryWriter(m));
			w.Write(token);
			w.Write((ushort)m.Length);
			m.WriteTo(w.BaseStream);
		}

		private static void BVarChar(BinaryWriter w, string s)
		{
			w.Write((byte)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		private static string Unicode(BinaryReader r, int characters) => Encoding.Unicode.GetString(r.ReadBytes(characters * 2));

		/// <summary>A LOGIN7 string by its offset/length pair at the given place; the password's bytes are de-obfuscated.</summary>
		private static string LoginText(byte[] m, int at, bool password)
		{
			int offset = BitConverter.ToUInt16(m, at), length = BitConverter.ToUInt16(m, at + 2) * 2;
			byte[] data = new byte[length];
			Array.Copy(m, offset, data, 0, length);
			if (password)
			{
				for (int i = 0; i < length; i++)
				{
					int b = data[i] ^ 0xA5;
					data[i] = (byte)((b << 4) | (b >> 4));
				}
			}
			return Encoding.Unicode.GetString(data);
		}

		// ---- packets ----

		private static BinaryWriter NewWriter() => new BinaryWriter(new MemoryStream());

		/// <summary>Reads one message (its packets up to the one with EOM); null when the client has closed.</summary>
		private byte[] Receive(out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			while (true)
			{
				if (!Fill(header))
				{
					type = 0;
					return null;
				}
				type = header[0];
				int length = (header[2] << 8 | header[3]) - 8;
				if (length < 0)
					throw new IOException("bad TDS packet length");
				byte[] data = new byte[length];
				if (!Fill(data))
					throw new EndOfStreamException();
				message.Write(data, 0, data.Length);
				if ((header[1] & 0x01) != 0)
					return message.ToArray();
			}
		}

		/// <summary>Fills the buffer from the stream; false when it ends before the first byte.</summary>
		private bool Fill(byte[] buffer)
		{
			for (int done = 0, n; done < buffer.Length; done += n)
			{
				if ((n = stream.Read(buffer, done, buffer.Length - done)) == 0)
				{
					if (done == 0)
						return false;
					throw new EndOfStreamException();
				}
			}
			return true;
		}

		/// <summary>Sends the writer's bytes as one tabular-result message in packets of at most the negotiated size.</summary>
		private void Send(BinaryWriter w)
		{
			MemoryStream m = (MemoryStream)w.BaseStream;
			byte[] data = m.GetBuffer();
			int length = (int)m.Length, room = packetSize - 8;
			byte[] packet = new byte[packetSize];
			for (int at = 0; ; at += room)
			{
				int n = Math.Min(room, length - at);
				bool last = at + n >= length;
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				packet[4] = (byte)(spid >> 8);
				packet[5] = (byte)spid;
				packet[6] = ++packetId;
				Buffer.BlockCopy(data, at, packet, 8, n);
				stream.Write(packet, 0, n + 8);
				if (last)
					return;
			}
		}
	}
}
