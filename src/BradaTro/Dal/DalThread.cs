namespace BradaTro.Dal
{
	using System;
	using System.Data;

	/// <summary>
	/// Represents a conversation thread (a row of ThreadID, Topic, Count, LastDate).
	/// </summary>
	public class DalThread
	{
		private int threadId;
		private string topic = "";
		private int count;
		private DateTime lastDate;
		private int cachedDbId = -1;

		public DalThread()
		{
		}

		public DalThread(IDataReader reader, IDalConnection sourceConnection)
		{
			threadId = reader.GetInt32(reader.GetOrdinal("ThreadID"));
			int i = reader.GetOrdinal("Topic");
			if ( ! reader.IsDBNull(i) )
				topic = reader.GetString(i);
			i = reader.GetOrdinal("Count");
			if ( ! reader.IsDBNull(i) )
				count = Convert.ToInt32(reader.GetValue(i));
			i = reader.GetOrdinal("LastDate");
			if ( ! reader.IsDBNull(i) )
				lastDate = reader.GetDateTime(i);
			if ( sourceConnection != null )
				cachedDbId = sourceConnection.GetDatabaseId();
		}

		public int ThreadId
		{
			get { return threadId; }
			set { threadId = value; }
		}

		public string Topic
		{
			get { return topic; }
			set { topic = value; }
		}

		public int Count
		{
			get { return count; }
			set { count = value; }
		}

		public DateTime LastDate
		{
			get { return lastDate; }
			set { lastDate = value; }
		}

		public int ConnectionId
		{
			get { return cachedDbId; }
			set { cachedDbId = value; }
		}
	}
}
