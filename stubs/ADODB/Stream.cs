// Stands in for the ADO Stream object (ADODB, a COM library): an in-memory stream of bytes read
// and written either as binary or as text in a named charset.
namespace ADODB
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;

	public class Stream
	{
		private const int adReadAll = -1;
		private const int adReadLine = -2;

		private MemoryStream data;
		private StreamTypeEnum type = StreamTypeEnum.adTypeText;
		private string charset = "Unicode";
		private ObjectStateEnum state = ObjectStateEnum.adStateOpen;

		public Stream()
			: this(null)
		{
		}

		/// <summary>A stream opened over a copy of the given bytes, at position 0.</summary>
		public Stream(byte[] content)
		{
			data = new MemoryStream();
			if (content != null)
				data.Write(content, 0, content.Length);
			data.Position = 0;
		}

		public ObjectStateEnum State
		{
			get { return state; }
		}

		/// <summary>As in ADO, the type can only change at position 0.</summary>
		public StreamTypeEnum Type
		{
			get { return type; }
			set
			{
				CheckOpen();
				if (data.Position != 0 && value != type)
					throw new COMException("Operation is not allowed in this context.", unchecked((int)0x800A0C93));
				type = value;
			}
		}

		public string Charset
		{
			get { return charset; }
			set
			{
				CheckOpen();
				if (data.Position != 0)
					throw new COMException("Operation is not allowed in this context.", unchecked((int)0x800A0C93));
				GetEncoding(value);
				charset = value;
			}
		}

		public int Position
		{
			get { CheckOpen(); return (int)data.Position; }
			set { CheckOpen(); data.Position = value; }
		}

		public int Size
		{
			get { CheckOpen(); return (int)data.Length; }
		}

		/// <summary>The next count bytes (all when count is -1); DBNull at the end.</summary>
		public object Read(int count)
		{
			CheckType(StreamTypeEnum.adTypeBinary);
			int left = (int)(data.Length - data.Position);
			if (left == 0)
				return DBNull.Value;
			int n = count < 0 || count > left ? left : count;
			byte[] buffer = new byte[n];
			data.Read(buffer, 0, n);
			return buffer;
		}

		/// <summary>The next count characters, all (-1) or one line without its separator (-2);
		/// an empty string at the end.</summary>
		public string ReadText(int count)
		{
			CheckType(StreamTypeEnum.adTypeText);
			Encoding enc = GetEncoding(charset);
			byte[] buffer = data.GetBuffer();
			int pos = (int)data.Position;
			int end = (int)data.Length;
			if (pos >= end)
				return string.Empty;

			if (count == adReadLine)
			{
				byte[] lf = enc.GetBytes("\n");
				int unit = lf.Length;
				int i = pos;
				while (i + unit <= end && !Matches(buffer, i, lf))
					i += unit;
				int next = i + unit <= end ? i + unit : end;
				string line = enc.GetString(buffer, pos, Math.Min(i, end) - pos);
				data.Position = next;
				return line.TrimEnd('\r');
			}

			int window = end - pos;
			if (count >= 0 && (long)count * 4 < window)
				window = count * 4;
			string text = enc.GetString(buffer, pos, window);
			if (count >= 0 && text.Length > count)
			{
				text = text.Substring(0, count);
				window = enc.GetByteCount(text);
			}
			data.Position = pos + window;
			return text;
		}

		public void Write(object buffer)
		{
			CheckType(StreamTypeEnum.adTypeBinary);
			byte[] bytes = (byte[])buffer;
			data.Write(bytes, 0, bytes.Length);
		}

		public void WriteText(string text, StreamWriteEnum options)
		{
			CheckType(StreamTypeEnum.adTypeText);
			if (options == StreamWriteEnum.adWriteLine)
				text += "\r\n";
			byte[] bytes = GetEncoding(charset).GetBytes(text);
			data.Write(bytes, 0, bytes.Length);
		}

		/// <summary>Truncates the stream at the current position.</summary>
		public void SetEOS()
		{
			CheckOpen();
			data.SetLength(data.Position);
		}

		/// <summary>Hands the content on to the object the stream came from, if any.</summary>
		public virtual void Flush()
		{
			CheckOpen();
		}

		public void SaveToFile(string fileName, SaveOptionsEnum options)
		{
			CheckOpen();
			if (options == SaveOptionsEnum.adSaveCreateNotExist && File.Exists(fileName))
				throw new COMException("Write to file failed.", unchecked((int)0x800A0BBC));
			using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
				data.WriteTo(fs);
		}

		public void Close()
		{
			CheckOpen();
			state = ObjectStateEnum.adStateClosed;
		}

		/// <summary>The whole content, whatever the position (for the object that made it).</summary>
		protected byte[] ToArray()
		{
			return data.ToArray();
		}

		private static bool Matches(byte[] buffer, int at, byte[] pattern)
		{
			for (int k = 0; k < pattern.Length; k++)
				if (buffer[at + k] != pattern[k])
					return false;
			return true;
		}

		/// <summary>"Unicode" is ADO's name for UTF-16 little-endian.</summary>
		private static Encoding GetEncoding(string name)
		{
			if (string.Compare(name, "Unicode", true) == 0)
				return new UnicodeEncoding(false, false);
			return Encoding.GetEncoding(name);
		}

		private void CheckType(StreamTypeEnum wanted)
		{
			CheckOpen();
			if (type != wanted)
				throw new COMException("Operation is not allowed in this context.", unchecked((int)0x800A0C93));
		}

		private void CheckOpen()
		{
			if (state != ObjectStateEnum.adStateOpen)
				throw new COMException("Operation is not allowed when the object is closed.", unchecked((int)0x800A0E78));
		}
	}
}
