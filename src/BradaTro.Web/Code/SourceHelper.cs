using System;
using System.IO;
using System.Diagnostics;
using System.Configuration;

using ICSharpCode.SharpZipLib.GZip;

using BradaTro.Utilities;

namespace BradaTro.Web.Code
{
	/// <summary>
	/// This is a helper class handling the viewing of the source
	/// </summary>
	public class SourceHelper : IDisposable
	{
		private const string _cat = "WebSource";
		private Stream sourceStream = null;
		private Stream finalStream = null;
		private Stream tempStream = null;
		private string tempFile = null;
		private string streamExt = ".tmp";

		/// <summary>
		/// Initializes a new SourceHelper class.
		/// </summary>
		/// <param name="sourceStream">The source of the content</param>
		/// <param name="compressed">A bool stating if the content needs decompressing</param>
		public SourceHelper(Stream sourceStream, bool compressed)
		{
			// The helper never closes sourceStream itself, only the decompressing wrapper it
			// creates here.
			this.sourceStream = sourceStream;
			if (compressed)
			{
				finalStream = new GZipInputStream(sourceStream);
			}
			else
			{
				finalStream = sourceStream;
			}
		}

		/// <summary>
		/// Copy the content to a temp file
		/// </summary>
		/// <returns></returns>
		public Stream DumpSource()
		{
			Trace.WriteLine("Helper: Dumping source to disk", _cat);

			tempStream = GetTempStream(out tempFile);
			Trace.WriteLine("Helper: Temp file name: " + tempFile, _cat);

			// 51200 bytes is a 50 KB copy buffer (50 × 1024).
			byte[] buffer = new byte[51200];

			int bytes = finalStream.Read(buffer, 0, buffer.Length);
			while (bytes > 0)
			{
				tempStream.Write(buffer, 0, bytes);
				bytes = finalStream.Read(buffer, 0, buffer.Length);
			}

			Trace.WriteLine("Dumping completed", _cat);
			tempStream.Flush();
			// Rewound so the caller reads the copied content from the start.
			tempStream.Position = 0;

			if (finalStream != sourceStream)
			{
				finalStream.Close();
			}
			// Nulling finalStream stops Dispose from closing the wrapper a second time.
			finalStream = null;
			// The helper keeps ownership of this stream. Dispose closes it and deletes the file,
			// so the caller must finish reading before disposing.
			return tempStream;
		}

		/// <summary>
		/// Helper for creating the temp file based on the settings
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		private Stream GetTempStream(out string fileName)
		{
			bool encodeStreams = false;
			string path;

			// Encoding is on only when the setting is exactly "true". A missing setting or any
			// other text means plain files.
			if (ConfigurationSettings.AppSettings["EncodeStreams"] == "true")
			{
				encodeStreams = true;
			}

			//generate filename
			path = ConfigurationSettings.AppSettings["TempPath"];
			do
			{
				// New GUID names are drawn until one is not on disk, because FileMode.Create would
				// overwrite an existing file.
				fileName = Path.Combine(path, Guid.NewGuid().ToString() + streamExt);
			}
			while (File.Exists(fileName));
	
			//create stream
			Trace.WriteLine("GetNewStream: " + fileName , _cat);
			FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
			ENStream enStream = new ENStream(stream, encodeStreams);
			return enStream;
		}

		#region IDisposable Members

		/// <summary>
		/// Free the streams and delete the temp file
		/// </summary>
		public void Dispose()
		{
			if (finalStream != sourceStream && finalStream != null)
			{
				finalStream.Close();
			}
			if (tempStream != null)
			{
				tempStream.Close();
			}
			// The file is deleted only after tempStream has been closed above, since an open
			// handle would block the delete.
			if (tempFile != null && tempFile.Length > 0)
			{
				File.Delete(tempFile);
			}
		}

		#endregion
	}
}
