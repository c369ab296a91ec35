namespace BradaTro.Utilities
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>
	/// A write-only stream that takes text in one character set and writes it to the output in
	/// another. Closing it flushes what is pending; the output itself stays open (it belongs to
	/// the caller).
	/// </summary>
	public class CPStream : Stream
	{
		private Stream output;
		private Decoder decoder;
		private Encoder encoder;
		private bool closed = false;

		public CPStream(Stream output, string srcCharset, string dstCharset)
		{
			this.output = output;
			decoder = Encoding.GetEncoding(srcCharset).GetDecoder();
			encoder = Encoding.GetEncoding(dstCharset).GetEncoder();
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return !closed; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			Transcode(buffer, offset, count, false);
		}

		private void Transcode(byte[] buffer, int offset, int count, bool flush)
		{
			// decoder and encoder keep partial multi-byte sequences between calls
			char[] chars = new char[decoder.GetCharCount(buffer, offset, count, flush)];
			int charCount = decoder.GetChars(buffer, offset, count, chars, 0, flush);
			byte[] bytes = new byte[encoder.GetByteCount(chars, 0, charCount, flush)];
			int byteCount = encoder.GetBytes(chars, 0, charCount, bytes, 0, flush);
			// Mono's HTTP response stream refuses an empty write at offset 0
			if (byteCount > 0)
				output.Write(bytes, 0, byteCount);
		}

		public override void Flush()
		{
			output.Flush();
		}

		public override void Close()
		{
			if (!closed)
			{
				closed = true;
				Transcode(new byte[0], 0, 0, true);
				output.Flush();
			}
			base.Close();
		}

		public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
