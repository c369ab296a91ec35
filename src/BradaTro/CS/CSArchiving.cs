/*
 * Holds the archiving options as a serializable object of five flags and an ArchivingExclude, each
 * with a public getter and setter.
 */
namespace BradaTro.CS
{
	using System;

	[Serializable()]
	public class CSArchiving
	{
		/// <summary>
		/// Every flag starts true and Exclude starts as a new instance, so a fresh object has all
		/// options on and a non-null Exclude.
		/// </summary>
		private bool archiveIncoming = true;
		private bool archiveOutgoing = true;
		private bool archiveInternal = true;
		private bool archiveSource = true;
		private bool compress = true;
		private ArchivingExclude exclude = new ArchivingExclude();

		public bool ArchiveIncoming
		{
			set{ archiveIncoming = value; }
			get{ return archiveIncoming; }
		}

		public bool ArchiveOutgoing
		{
			set{ archiveOutgoing = value; }
			get{ return archiveOutgoing; }
		}

		public bool ArchiveInternal
		{
			set{ archiveInternal = value; }
			get{ return archiveInternal; }
		}

		public bool ArchiveSource
		{
			set{ archiveSource = value; }
			get{ return archiveSource; }
		}

		public bool Compress
		{
			set{ compress = value; }
			get{ return compress; }
		}

		public ArchivingExclude Exclude
		{
			// Accepts null, so callers cannot rely on Exclude being non-null once it has been set.
			set{ exclude = value; }
			get{ return exclude; }
		}
	}
}
