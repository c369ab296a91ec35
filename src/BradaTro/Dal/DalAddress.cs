namespace BradaTro.Dal
{
	using System;
	using System.Data;		

	/// <summary>
	/// Represents a mail message address.
	/// </summary>
	public class DalAddress
	{
		private string email;
		private string displayName;
		private AddressType type;

		/// <summary>
		/// Initializes a new instance of the <see cref="DalAddress"/> class.
		/// </summary>
		public DalAddress ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DalAddress"/> class with the given parameters.
		/// </summary>
		/// <param name="email">An email address.</param>
		/// <param name="displayName">A display name corresponding to the address.</param>
		/// <param name="type">An <see cref="AddressType"/> value.</param>
		public DalAddress(string email, string displayName, AddressType type)
		{
			this.email = email;
			this.displayName = displayName;
			this.type = type;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DalAddress"/> class with a given <see cref="IDataReader"/>.
		/// </summary>
		/// <param name="reader">An <see cref="IDataReader"/> object containing address info.</param>
		public DalAddress(IDataReader reader)
		{
			// The email column is read without a null check, so a NULL value there throws instead
			// of leaving the field null.
			email = reader.GetString(reader.GetOrdinal("email"));
			int nDisplayNameIndex = reader.GetOrdinal("DisplayName");
			// A NULL display name is skipped and the field keeps its default of null.
			if ( !reader.IsDBNull(nDisplayNameIndex) )
				displayName = reader.GetString(nDisplayNameIndex);
			// The column must hold a single byte; GetByte throws if the provider returns a wider
			// integer type, and any byte value is cast even if AddressType has no member for it.
			type = (AddressType)reader.GetByte(reader.GetOrdinal("Type"));
		}

		/// <summary>
		/// Gets or sets an email address.
		/// </summary>
		public string Email
		{
			get { return email; }
			set { email = value; }
		}
		/// <summary>
		/// Gets or sets a display name corressponding to the address.
		/// </summary>
		public string DisplayName
		{
			get { return displayName; }
			set { displayName = value; }
		}
		/// <summary>
		/// Gets or sets the type of the address <see cref="AddressType"/> value.
		/// </summary>
		public AddressType Type
		{
			get { return type; }
			set { type = value; }
		}
	}
}
