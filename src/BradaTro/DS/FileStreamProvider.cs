using System;
using System.Collections;
using System.IO;
using BradaTro.Utilities;

namespace BradaTro.DS
{
	/// <summary>
	/// Writes each message to DSTargetDir as a .tmp file, renamed to .raw (the Enveloper's
	/// pickup) on commit and deleted on rollback.
	/// </summary>
	public class FileStreamProvider : IStreamProvider
	{
		private string targetDir;
		private bool encodeStreams;
		private Hashtable paths = new Hashtable();

		public FileStreamProvider(string targetDir, bool encodeStreams)
		{
			this.targetDir = targetDir;
			this.encodeStreams = encodeStreams;
		}

		public Stream GetNewStream()
		{
			string path = Path.Combine(targetDir, Guid.NewGuid().ToString("N") + ".tmp");
			Stream stream = new ENStream(new FileStream(path, FileMode.CreateNew, FileAccess.Write), encodeStreams);
			paths[stream] = path;
			return stream;
		}

		public void CommitStream(Stream stream)
		{
			string path = Release(stream);
			if (path != null)
				File.Move(path, Path.ChangeExtension(path, ".raw"));
		}

		public void RollbackStream(Stream stream)
		{
			string path = Release(stream);
			if (path != null)
				File.Delete(path);
		}

		/// <summary>
		/// The provider may have closed the stream already (ImapProvider writes through a
		/// StreamWriter), so the file is found by the stream, not by the stream's state.
		/// </summary>
		private string Release(Stream stream)
		{
			string path = (string)paths[stream];
			paths.Remove(stream);
			stream.Close();
			return path;
		}
	}
}
