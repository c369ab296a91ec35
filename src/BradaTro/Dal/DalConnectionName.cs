namespace BradaTro.Dal
{
	using System;

	/// <summary>
	/// Id (position in the configured databases) and name of an archive database.
	/// </summary>
	[Serializable]
	public class DalConnectionName
	{
		private int id;
		private string name;

		public DalConnectionName()
		{
		}

		public DalConnectionName(int id, BradaTro.CS.Database database)
		{
			this.id = id;
			this.name = database.DatabaseName;
		}

		public int Id
		{
			get { return id; }
			set { id = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}
	}
}
