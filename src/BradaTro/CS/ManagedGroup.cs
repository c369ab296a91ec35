namespace BradaTro.CS
{
	using System;

	/// <summary>
	/// A group (GUID) and the user (GUID) who manages it.
	/// </summary>
	[Serializable()]
	public class ManagedGroup
	{
		private string group;
		private string manager;

		public string Group
		{
			set{ group = value; }
			get{ return group; }
		}

		public string Manager
		{
			set{ manager = value; }
			get{ return manager; }
		}
	}
}
