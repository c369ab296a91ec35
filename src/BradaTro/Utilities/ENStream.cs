namespace BradaTro.Utilities
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>
	/// A stream over a stored item. When encoded, what is written is stored as base64 text and
	/// what is read is decoded from it; otherwise it passes straight through.
	/// </summary>
	public class ENStream : Stream
	{
		private Stream inner;
		private bool encoded;
		// encoded: bytes written but not yet a full 3-byte group; bytes decoded but not yet read
		private byte[] pendingWrite = new byte[3];
		private int pendingWriteCount = 0;
		private byte[] decoded = new byte[0];
		private int decodedOffset = 0;
		private StringBuilder pendingChars = new StringBuilder();
		private long position = 0;

		public ENStream(Stream inner, bool encoded)
		{
			this.inner = inner;
			this.encoded = encoded;
		}

		public override bool CanRead { get { return inner.CanRead; } }
		public override bool CanSeek { get { return !encoded && inner.CanSeek; } }
		public override bool CanWrite { get { return inner.CanWrite; } }

		public override long Length
		{
			get
			{
				if (encoded)
					throw new NotSupportedException();
				return inner.Length;
			}
		}

		/// <summary>When encoded, only a rewind to 0 is possible (it ends what was written).</summary>
		public override long Position
		{
			get { return encoded ? position : inner.Position; }
			set
			{
				if (!encoded)
				{
					inner.Position = value;
					return;
				}
				if (value != 0)
					throw new NotSupportedException();
				FinishWrite();
				inner.Flush();
				inner.Position = 0;
				decoded = new byte[0];
				decodedOffset = 0;
				pendingChars.Length = 0;
				position = 0;
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (!encoded)
				return inner.Seek(offset, origin);
			if (offset != 0 || origin != SeekOrigin.Begin)
				throw new NotSupportedException();
			Position = 0;
			return 0;
		}

		public override void SetLength(long value)
		{
			if (encoded)
				throw new NotSupportedException();
			inner.SetLength(value);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (!encoded)
				return inner.Read(buffer, offset, count);

			int total = 0;
			while (total < count)
			{
				if (decodedOffset == decoded.Length && !DecodeMore())
					break;
				int n = Math.Min(count - total, decoded.Length - decodedOffset);
				Buffer.BlockCopy(decoded, decodedOffset, buffer, offset + total, n);
				decodedOffset += n;
				total += n;
			}
			position += total;
			return total;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (!encoded)
			{
				inner.Write(buffer, offset, count);
				return;
			}

			position += count;
			// complete the pending group first
			while (pendingWriteCount > 0 && pendingWriteCount < 3 && count > 0)
			{
				pendingWrite[pendingWriteCount++] = buffer[offset++];
				count--;
			}
			if (pendingWriteCount == 3)
			{
				WriteBase64(pendingWrite, 0, 3);
				pendingWriteCount = 0;
			}
			int whole = count - count % 3;
			if (whole > 0)
				WriteBase64(buffer, offset, whole);
			for (int i = whole; i < count; i++)
				pendingWrite[pendingWriteCount++] = buffer[offset + i];
		}

		public override void Flush()
		{
			inner.Flush();
		}

		public override void Close()
		{
			try
			{
				FinishWrite();
			}
			finally
			{
				inner.Close();
				base.Close();
			}
		}

		private void FinishWrite()
		{
			if (encoded && pendingWriteCount > 0)
			{
				WriteBase64(pendingWrite, 0, pendingWriteCount);
				pendingWriteCount = 0;
			}
		}

		private void WriteBase64(byte[] buffer, int offset, int count)
		{
			byte[] text = Encoding.ASCII.GetBytes(Convert.ToBase64String(buffer, offset, count));
			inner.Write(text, 0, text.Length);
		}

		/// <summary>Decodes the next block of base64 text; false at the end.</summary>
		private bool DecodeMore()
		{
			byte[] raw = new byte[8192];
			while (true)
			{
				int read = inner.Read(raw, 0, raw.Length);
				for (int i = 0; i < read; i++)
					if (!char.IsWhiteSpace((char)raw[i]))
						pendingChars.Append((char)raw[i]);

				int usable = read == 0 ? pendingChars.Length : pendingChars.Length - pendingChars.Length % 4;
				if (usable > 0)
				{
					string chunk = pendingChars.ToString(0, usable);
					pendingChars.Remove(0, usable);
					decoded = Convert.FromBase64String(chunk);
					decodedOffset = 0;
					if (decoded.Length > 0)
						return true;
				}
				if (read == 0)
					return false;
			}
		}
	}
}
