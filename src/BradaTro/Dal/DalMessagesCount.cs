namespace BradaTro.Dal
{
	using System;
	using System.Data;
	using System.Collections;

	/// <summary>
	/// Represents a message count.
	/// </summary>
	public class DalMessagesCount
	{		
		private IDalConnection sourceConnection;

		private string guid;
		private string name;
		private string displayName;
		private string primaryEmail;

		private int count;

		/// <summary>
		/// Initializes a new instance of the <see cref="DalMessagesCount"/> class.
		/// </summary>
		public DalMessagesCount()
		{
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalMessagesCount"/> class with the given parameters.
		/// </summary>
		/// <param name="guid">A guid.</param>
		/// <param name="displayName">A display name.</param>
		/// <param name="count">A message count.</param>
		/// <param name="sourceConnection">An <code>IDalConnection</code> object of the source connection.</param>
		public DalMessagesCount(string guid, string displayName, int count, IDalConnection sourceConnection)
		{
			this.guid = guid;
			this.displayName = displayName;
			this.count = count;
			this.sourceConnection = sourceConnection;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalMessagesCount"/> class.
		/// </summary>
		/// <param name="reader">An <code>IDataReader</code> object.</param>
		/// <param name="sourceConnection">An <code>IDalConnection</code> object of the source connection.</param>
		public DalMessagesCount(IDataReader reader, IDalConnection sourceConnection)
		{
			this.sourceConnection = sourceConnection;
			// The name column fills Guid, not Name; Name and PrimaryEmail stay null after this
			// constructor.
			guid = reader.GetString(reader.GetOrdinal("name"));
			// Set to empty rather than null, so display-name sorting places these entries with
			// other empty names.
			displayName = "";
			// cnt has no null check; a NULL count throws.
			count = reader.GetInt32(reader.GetOrdinal("cnt"));
		}

		/// <summary>
		/// Get or sets a guid.
		/// </summary>
		public string Guid
		{
			get { return guid; }
			set { guid = value; }
		}
		/// <summary>
		/// Gets or sets a display name.
		/// </summary>
		public string DisplayName
		{
			get { return displayName; }
			set { displayName = value; }
		}
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		/// <summary>
		/// Gets or sets the primary email.
		/// </summary>
		public string PrimaryEmail
		{
			get { return primaryEmail; }
			set { primaryEmail = value; }
		}
		/// <summary>
		/// Gets or sets a message count.
		/// </summary>
		public int Count
		{
			get { return count; }
			set { count = value; }
		}
		
		/// <summary>
		/// Gets a <code>IDalConnection</code> object of the source connection.
		/// </summary>
		public IDalConnection SourceConnection
		{
			get { return sourceConnection; }
		}
	}

	/// <summary>
	/// Compaires two <see cref="DalMessagesCount"/> objects by a display name.
	/// </summary>
	public class DalMessagesCountDisplayNameComparer : IComparer
	{
		/// <summary>
		/// Compares two <see cref="DalMessagesCount"/> objects by a display name.
		/// </summary>
		/// <param name="objX">The first object to compare.</param>
		/// <param name="objY">The second object to compare.</param>
		/// <returns>0, 1 or -1, if the first object is equal, greater than or less
		/// than the second one accordingly.</returns>
		public int Compare( object objX, object objY )
		{
			DalMessagesCount mcX = objX as DalMessagesCount;
			DalMessagesCount mcY = objY as DalMessagesCount;

			// A non-DalMessagesCount or null argument compares as equal to everything, which can
			// leave an inconsistent order in a sort.
			if ( mcX == null || mcY == null )
				return 0;
			else
				return string.Compare(mcX.DisplayName, mcY.DisplayName);
		}
	}

	/// <summary>
	/// Compaires two <see cref="DalMessagesCount"/> objects by a guid.
	/// </summary>
	public class DalMessagesCountGuidComparer : IComparer
	{
		/// <summary>
		/// Compares two <see cref="DalMessagesCount"/> objects by a guid.
		/// </summary>
		/// <param name="objX">The first object to compare.</param>
		/// <param name="objY">The second object to compare.</param>
		/// <returns>0, 1 or -1, if the first object is equal, greater than or less
		/// than the second one accordingly.</returns>
		public int Compare( object objX, object objY )
		{
			// Null arguments compare equal to anything instead of sorting first.
			if ( objX == null || objY == null )
				return 0;

			string strX = null;
			string strY = null;

			// Other objects compare by ToString(), so a plain guid string can be used as the key
			// for ArrayList.BinarySearch against a list sorted with this comparer.
			DalMessagesCount mcX = objX as DalMessagesCount;
			if ( mcX != null ) 
				strX = mcX.Guid;
			else 
				strX = objX.ToString();
			
			DalMessagesCount mcY = objY as DalMessagesCount;
			if ( mcY != null ) 
				strY = mcY.Guid;
			else 
				strY = objY.ToString();
			
			// Culture-sensitive and case-sensitive; a list must be sorted with this same comparer
			// for binary searches to find guids.
			return String.Compare(strX, strY);
		}
	}
}
