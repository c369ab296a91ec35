/*
 * Holds the DAL connection section: the configured archive databases, starting as an empty array,
 * and which one of them is active.
 */
namespace BradaTro.CS
{
	using System;

	[Serializable()]
	public class CSDatabases
	{
		private Database[] databases = new Database[0];
		// index into Databases; -1 while none is active
		private int activeDatabase = -1;

		public Database[] Databases
		{
			set{ databases = value; }
			get{ return databases; }
		}

		public int ActiveDatabase
		{
			set{ activeDatabase = value; }
			get{ return activeDatabase; }
		}
	}
}
