/*
 * Adapts a .NET Stream to the COM IStream contract (UCOMIStream), so COM code can read, write,
 * seek, size and copy it. Every call goes straight to the wrapped stream, and each optional
 * out-count pointer is written only when it is not IntPtr.Zero. Revert, region locking and Clone
 * throw NotSupportedException. Close closes the wrapped stream itself.
 */
namespace BradaTro.Utilities
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;

	/// <summary>
	/// A COM IStream over a managed stream, for the mail objects that load from and save to one.
	/// </summary>
	public class ManagedIStream : UCOMIStream
	{
		private Stream stream;

		public ManagedIStream(Stream stream)
		{
			this.stream = stream;
		}

		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			int total = 0;
			int read;
			// Stream.Read may return fewer bytes than asked, so this loops until cb bytes are read
			// or Read returns 0 at the end; the reported count is below cb only at the end of the
			// stream.
			while (total < cb && (read = stream.Read(pv, total, cb - total)) > 0)
				total += read;
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt32(pcbRead, total);
		}

		public void Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			// Stream.Write writes all cb bytes or throws, so cb is reported as written.
			stream.Write(pv, 0, cb);
			if (pcbWritten != IntPtr.Zero)
				Marshal.WriteInt32(pcbWritten, cb);
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			// The plain cast works because the COM seek origins SET, CUR and END are 0, 1 and 2,
			// like SeekOrigin Begin, Current and End.
			long position = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
			if (plibNewPosition != IntPtr.Zero)
				Marshal.WriteInt64(plibNewPosition, position);
		}

		public void SetSize(long libNewSize)
		{
			stream.SetLength(libNewSize);
		}

		public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
			byte[] buffer = new byte[65536];
			long total = 0;
			int read;
			// Copies in chunks of at most 64 KiB; for cb = 100000 it reads 65536 and then 34464
			// bytes. Each chunk is written in full, so both counters report the same total.
			while (total < cb && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - total))) > 0)
			{
				pstm.Write(buffer, read, IntPtr.Zero);
				total += read;
			}
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt64(pcbRead, total);
			if (pcbWritten != IntPtr.Zero)
				Marshal.WriteInt64(pcbWritten, total);
		}

		public void Commit(int grfCommitFlags)
		{
			stream.Flush();
		}

		public void Revert()
		{
			throw new NotSupportedException();
		}

		public void LockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotSupportedException();
		}

		public void UnlockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotSupportedException();
		}

		public void Stat(out STATSTG pstatstg, int grfStatFlag)
		{
			pstatstg = new STATSTG();
			pstatstg.type = 2; // STGTY_STREAM
			// Length throws on an unseekable stream, so the size is 0 there; only type and size
			// are filled in.
			pstatstg.cbSize = stream.CanSeek ? stream.Length : 0;
		}

		public void Clone(out UCOMIStream ppstm)
		{
			throw new NotSupportedException();
		}

		public void Close()
		{
			stream.Close();
		}
	}
}
