using System;

namespace BradaTro.Ada.Security
{
	/// <summary>
	/// A directory group: name (DOMAIN\name), display name and directory ID.
	/// </summary>
	[Serializable]
	public class AdaGroup
	{
		private string name;
		private string displayName;
		private string guid;

		public AdaGroup(string name, string displayName, string guid)
		{
			this.name = name;
			this.displayName = displayName;
			this.guid = guid;
		}

		public string Name
		{
			get { return name; }
		}

		public string DisplayName
		{
			get { return displayName; }
		}

		public string Guid
		{
			get { return guid; }
		}
	}
}
