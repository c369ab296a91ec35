namespace BradaTro.Dal
{
	using System;
	using System.Data;

	/// <summary>
	/// Load statistics of an archive database; crosses remoting from the test objects.
	/// </summary>
	[Serializable]
	public class DalStats
	{
		private string databaseName = "";
		private int messagesCount;
		private DateTime firstDate;
		private DateTime lastDate;
		private string databaseDate = "";
		private string databaseSize = "";

		public DalStats()
		{
		}

		/// <summary>
		/// Reads the current row of the DatabaseStats procedure; columns it lacks keep their defaults.
		/// </summary>
		public DalStats(IDataReader reader)
		{
			for (int i = 0; i < reader.FieldCount; i++)
			{
				if (reader.IsDBNull(i))
					continue;
				switch (reader.GetName(i))
				{
					case "DatabaseName": databaseName = reader.GetValue(i).ToString(); break;
					case "MessagesCount": messagesCount = Convert.ToInt32(reader.GetValue(i)); break;
					case "FirstDate": firstDate = reader.GetDateTime(i); break;
					case "LastDate": lastDate = reader.GetDateTime(i); break;
					case "DatabaseDate": databaseDate = reader.GetValue(i).ToString(); break;
					case "DatabaseSize": databaseSize = reader.GetValue(i).ToString(); break;
				}
			}
		}

		public string DatabaseName
		{
			get { return databaseName; }
			set { databaseName = value; }
		}

		public int MessagesCount
		{
			get { return messagesCount; }
			set { messagesCount = value; }
		}

		public DateTime FirstDate
		{
			get { return firstDate; }
			set { firstDate = value; }
		}

		public DateTime LastDate
		{
			get { return lastDate; }
			set { lastDate = value; }
		}

		public string DatabaseDate
		{
			get { return databaseDate; }
			set { databaseDate = value; }
		}

		public string DatabaseSize
		{
			get { return databaseSize; }
			set { databaseSize = value; }
		}
	}
}
