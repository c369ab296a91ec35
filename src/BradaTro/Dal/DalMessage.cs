namespace BradaTro.Dal
{
	using System;
	using System.Data;
	using System.Xml.Serialization;

	/// <summary>
	/// Represents a mail message.
	/// </summary>
	[Serializable]
	public class DalMessage
	{
		/// <summary>
		/// Serialized with the message under [Serializable], so the IDalConnection implementation
		/// must itself be serializable for binary serialization to succeed.
		/// </summary>
		private IDalConnection sourceConnection;
		private DalAddressesCollection addresses;
		private DalBody body;
		private DalSource source;
		private DalAttachmentsCollection attachments;
		private int messageId;
		private string inetMessageId;
		private int parentId;
		private int threadId;
		private string subject;
		private DateTime sentDate;
		private DateTime archivedDate;
		private int size;
		private bool encrypted;
		private bool signed;
		/// <summary>
		/// -1 means no connection was supplied; it is also the value XML round trips keep if
		/// ConnectionId is absent.
		/// </summary>
		private int cachedDbId = -1;

		/// <summary>
		/// Initializes a new instance of the <see cref="DalMessage"/> class.
		/// </summary>
		public DalMessage ()
		{
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalMessage"/> class.
		/// </summary>
		/// <param name="sourceConnection"><code>IDalConnection</code> reference that is a souce of the message.</param>
		public DalMessage(IDalConnection sourceConnection)
		{
			this.sourceConnection = sourceConnection;
			// The database ID is read once here, so later changes on the connection are not
			// reflected.
			if ( sourceConnection != null )
				cachedDbId = sourceConnection.GetDatabaseId();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DalMessage"/> class.
		/// </summary>
		/// <param name="reader">An <code>IDataReader</code> object.</param>
		/// <param name="sourceConnection"><code>IDalConnection</code> reference that is a souce of the message.</param>
		public DalMessage(IDataReader reader, IDalConnection sourceConnection)
		{
			this.sourceConnection = sourceConnection;

			// ID, ArchDate, Size, Encrypted and Signed have no null checks and throw on NULL.
			messageId = reader.GetInt32(reader.GetOrdinal("ID"));
			int nInetMessageIDIndex = reader.GetOrdinal("InetMessageID");
			if ( ! reader.IsDBNull(nInetMessageIDIndex) )
				inetMessageId = reader.GetString(nInetMessageIDIndex);
			// A NULL parent or thread leaves 0, so 0 cannot be told apart from a stored 0.
			int nParentIndex = reader.GetOrdinal("ParentID");
			if ( ! reader.IsDBNull(nParentIndex) )
				parentId = reader.GetInt32(nParentIndex);
			int nThreadIndex = reader.GetOrdinal("ThreadID");
			if ( ! reader.IsDBNull(nThreadIndex) )
				threadId = reader.GetInt32(nThreadIndex);
			int nSubjectIndex = reader.GetOrdinal("Subject");
			if ( ! reader.IsDBNull(nSubjectIndex) )
				subject = reader.GetString(nSubjectIndex);
			// A NULL DT leaves SentDate at DateTime.MinValue.
			int nSentDateIndex = reader.GetOrdinal("DT");
			if ( ! reader.IsDBNull(nSentDateIndex) )
				sentDate = reader.GetDateTime(nSentDateIndex);
			archivedDate = reader.GetDateTime( reader.GetOrdinal("ArchDate") );
			size = reader.GetInt32( reader.GetOrdinal("Size") );
			encrypted = reader.GetBoolean( reader.GetOrdinal("Encrypted") );
			signed = reader.GetBoolean( reader.GetOrdinal("Signed") );

			// Taken after the columns are read, so a reader failure never queries the connection.
			if ( sourceConnection != null )
				cachedDbId = sourceConnection.GetDatabaseId();
		}

		/// <summary>
		/// Gets or sets an <code>DalAddressesCollection</code> object that contains
		/// address information of the message.
		/// </summary>
		public DalAddressesCollection Addresses
		{
			get { return addresses; }
			set { addresses = value; }
		}
		/// <summary>
		/// Gets or sets a <code>DalBody</code> object that contains the body of the message.
		/// </summary>
		public DalBody Body
		{
			get { return body; }
			set { body = value; }
		}
		/// <summary>
		/// Gets or sets an <code>DalAttachmentsCollection</code> object that contains 
		/// attachments of the message.
		/// </summary>
		public DalAttachmentsCollection Attachments
		{
			get { return attachments; }
			set { attachments = value; }
		}
		/// <summary>
		/// Gets or sets a <code>DalSource</code> object that contains the source of the message.
		/// </summary>
		public DalSource Source
		{
			get { return source; }
			set { source = value; }
		}
		/// <summary>
		/// Gets or sets an ID of the message.
		/// </summary>
		[XmlAttribute]
		public int MessageId
		{
			get { return messageId; }
			set { messageId = value; }
		}
		/// <summary>
		/// Gets or sets an InetMessageID of the message.
		/// </summary>
		public string InetMessageId
		{
			get { return inetMessageId; }
			set { inetMessageId = value; }
		}
		/// <summary>
		/// Gets or sets an ID of the parent message.
		/// </summary>
		public int ParentId
		{
			get { return parentId; }
			set { parentId = value; }
		}
		/// <summary>
		/// Gets or sets an ID of the thread of the message.
		/// </summary>
		public int ThreadId
		{
			get { return threadId; }
			set { threadId = value; }
		}
		/// <summary>
		/// Gets or sets a subject of the message.
		/// </summary>
		public string Subject
		{
			get { return subject; }
			set { subject = value; }
		}
		/// <summary>
		/// Gets or sets the sent date of the message.
		/// </summary>
		public DateTime SentDate
		{
			get { return sentDate; }
			set { sentDate = value; }
		}
		/// <summary>
		/// Gets or sets the archive date of the message.
		/// </summary>
		public DateTime ArchivedDate
		{
			get { return archivedDate; }
			set { archivedDate = value; }
		}
		/// <summary>
		/// Gets or sets a size of the message.
		/// </summary>
		public int Size
		{
			get { return size; }
			set { size = value; }
		}
		/// <summary>
		/// Gets or sets the encription flag.
		/// </summary>
		public bool Encrypted
		{
			get { return encrypted; }
			set { encrypted = value; }
		}
		/// <summary>
		/// Gets or sets the signature flag.
		/// </summary>
		public bool Signed
		{
			get { return signed; }
			set { signed = value; }
		}

		/// <summary>
		/// Gets <code>IDalConnection</code> reference that is a source of the message.
		/// </summary>
		[XmlIgnore]
		public IDalConnection SourceConnection
		{
			get { return sourceConnection; }
		}
		/// <summary>
		/// Gets or sets a cached database id.
		/// </summary>
		[XmlAttribute]
		public int ConnectionId
		{
			get { return cachedDbId; }
			set { cachedDbId = value; }
		}
	}
}
