namespace BradaTro.CS
{
	using System;
	using System.Xml;

	/// <summary>
	/// A database waiting in the pool; Priority 1 is swapped in next.
	/// </summary>
	[Serializable()]
	public class PoolDatabase : Database
	{
		private int priority;

		public PoolDatabase()
		{
		}

		public PoolDatabase(XmlElement configArchive, XmlElement configBrowse, DatabaseType type, bool visible, string name, int priority)
			: base(type, name, visible, configArchive, configBrowse)
		{
			this.priority = priority;
		}

		public int Priority
		{
			set{ priority = value; }
			get{ return priority; }
		}
	}
}
