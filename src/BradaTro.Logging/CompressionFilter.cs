/*
 * Gzips the envelope's source file into a sibling file and, if that saves at least 5 percent,
 * points the envelope at the compressed copy. The source is read through ENStream, which decodes
 * it when Source.Encoded is set, so the archive holds compressed plain data. Init must run first,
 * because CompressDisk polls stopEvent and would otherwise fail at its first check. Terminate sets
 * that event, so a compression in progress stops between 2048-byte blocks. Process returns true on
 * every path except a rethrown unexpected exception, so compression problems never stop archiving.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using BradaTro.Enveloping;
using BradaTro.CS;
using BradaTro.Utilities;

namespace BradaTro.Logging
{
public class CompressionFilter : ILogFilter
{
	const string _cat = "LogFilters";
	string compressedExt = ".emc";
	/// <summary>
	/// Created by Init and set by Terminate. It is never reset, so after Terminate every later
	/// compression stops at once.
	/// </summary>
	ManualResetEvent stopEvent;

	public CompressionFilter()
	{
		// nothing to do
	}

	#region ILogFilter Members

	public bool Init(string baseDir)
	{
		stopEvent = new ManualResetEvent(false);

		return true;
	}

	public bool Process(Envelope envelope, CSArchiving configuration)
	{
		Trace.WriteLine("CompressionFilter - process", _cat);
		if (configuration.Compress == false)
		{
			Trace.WriteLine("Compression is disabled", _cat);
			return true;
		}

		string sourceFile = envelope.Source.File;
		// without source there is nothing to compress
		if (envelope.Source.File == "")
		{
			Trace.WriteLine("Source is not included", _cat);
			return true;
		}

		FileInfo fi = new FileInfo(sourceFile);
		if (fi.Exists == false)
		{
			Trace.WriteLine("Warning: source cannot be found", _cat);
			return true;
		}

		// The size on disk is recorded before compression and later compared with the gzip size to
		// judge the gain.
		int rawSize = (int)fi.Length;
		string compressedFile = "";
		int compressedSize;
		try 
		{
			// compress the source to disk
			if ( ! CompressDisk(sourceFile, envelope.Source.Encoded, out compressedFile, out compressedSize) )
			{
				Trace.WriteLine("Warning: compression failed", _cat);
				// A stopped or failed compression can leave a partial file, and that file is
				// removed here.
				File.Delete(compressedFile);
				return true;
			}

			Trace.WriteLine("Compression results. Source: " + rawSize + ", compressed: " + compressedSize, _cat);
			// check the efficiency, remove the compressed file if the gain is not enough
			if (rawSize <= 0 || ((long)(rawSize - compressedSize) * 100 / rawSize) < 5)
			{
				Trace.WriteLine("Compression is inefficient", _cat);
				File.Delete(compressedFile);
				return true;
			}
		}
		catch
		{
			Trace.WriteLine("Error: unknown compression error", _cat);
			File.Delete(compressedFile);
			throw;
		}

		// switch off the encoding, because the archive is ungziped first, then decoded 
		envelope.Source.Encoded = false;
		// flag for decompression
		envelope.Source.Compressed = true;
		// change the source, so the compressed data will be archived
		envelope.Source.File = compressedFile;

		return true;
	}

	public void Terminate()
	{
		if(stopEvent != null) stopEvent.Set();
	}

	#endregion

	/// <summary>
	/// The target has the same directory and base name with compressedExt, for example dir/msg.eml
	/// becomes dir/msg.emc. It returns false when stopped or on any exception, and the finally
	/// block still closes both files so the caller can delete the output.
	/// </summary>
	private bool CompressDisk(string sourceFile, bool encoded, out string compressedFile, out int iSize)
	{		
		bool bRet;
		// get the target filename
		compressedFile = Path.Combine(Path.GetDirectoryName(sourceFile), 
			Path.GetFileNameWithoutExtension(sourceFile) + compressedExt);

		Trace.WriteLine("On-disk compression. From:" + sourceFile + ", to: " + compressedFile, _cat);
		FileStream target=null;
		FileStream source=null;
		GZipOutputStream gz=null;
		ENStream input=null;
		iSize = 0;
		try
		{
			// A zero timeout only polls the event and never blocks.
			if(stopEvent.WaitOne(0,true)) 
			{
				Trace.WriteLine("Stop requested!", _cat);
				return false;
			}

			// CreateNew throws if the target already exists, which ends in the catch below and a
			// false result.
			target = new FileStream(compressedFile, FileMode.CreateNew, FileAccess.Write);
			source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 2048);
			input = new ENStream(source, encoded);

			byte[] data = new byte[2048];
			gz = new GZipOutputStream(target);
			int iCount=0;

			while((iCount = input.Read(data, 0, 2048)) > 0)
			{
				if(stopEvent.WaitOne(0,true)) 
				{
					Trace.WriteLine("Stop requested!", _cat);
					return false;
				}

				gz.Write(data, 0, iCount);
			}

			// Finish writes the gzip trailer without closing target, so the Seek below can still
			// read the final compressed length.
			gz.Finish();
			bRet = true;
			iSize = (int)target.Seek(0, SeekOrigin.End);
		}
		catch (Exception e)
		{
			Trace.WriteLine("Warning: disk compression failed: " + e.Message, _cat);
			bRet = false;
		}
		finally
		{
			if (target != null) { target.Close(); target=null; }
			if (input != null) { input.Close(); input=null; }
			gz = null;
		}

		return bRet;
	}

}

}
