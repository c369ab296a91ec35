namespace BradaTro.Dal
{
	using System;
	using System.Data;

	/// <summary>
	/// A search result row (ID, ThreadID, DT, EmailRecipients, From, Subject, Size).
	/// </summary>
	[Serializable]
	public class DalSimpleMessage
	{
		private int messageId;
		private int threadId;
		private DateTime sentDate;
		private string recipients;
		private string from;
		private string subject = "";
		private int size;
		private int cachedDbId = -1;

		public DalSimpleMessage()
		{
		}

		public DalSimpleMessage(IDataReader reader, IDalConnection sourceConnection)
		{
			messageId = reader.GetInt32(reader.GetOrdinal("ID"));
			int i = reader.GetOrdinal("ThreadID");
			if ( ! reader.IsDBNull(i) )
				threadId = reader.GetInt32(i);
			i = reader.GetOrdinal("DT");
			if ( ! reader.IsDBNull(i) )
				sentDate = reader.GetDateTime(i);
			i = reader.GetOrdinal("EmailRecipients");
			if ( ! reader.IsDBNull(i) )
				recipients = reader.GetString(i);
			i = reader.GetOrdinal("From");
			if ( ! reader.IsDBNull(i) )
				from = reader.GetString(i);
			i = reader.GetOrdinal("Subject");
			if ( ! reader.IsDBNull(i) )
				subject = reader.GetString(i);
			i = reader.GetOrdinal("Size");
			if ( ! reader.IsDBNull(i) )
				size = Convert.ToInt32(reader.GetValue(i));
			if ( sourceConnection != null )
				cachedDbId = sourceConnection.GetDatabaseId();
		}

		public int MessageId
		{
			get { return messageId; }
			set { messageId = value; }
		}

		public int ThreadId
		{
			get { return threadId; }
			set { threadId = value; }
		}

		public DateTime SentDate
		{
			get { return sentDate; }
			set { sentDate = value; }
		}

		public string Recipients
		{
			get { return recipients; }
			set { recipients = value; }
		}

		public string From
		{
			get { return from; }
			set { from = value; }
		}

		public string Subject
		{
			get { return subject; }
			set { subject = value; }
		}

		public int Size
		{
			get { return size; }
			set { size = value; }
		}

		public int ConnectionId
		{
			get { return cachedDbId; }
			set { cachedDbId = value; }
		}
	}
}
