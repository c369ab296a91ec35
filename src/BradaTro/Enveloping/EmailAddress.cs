namespace BradaTro.Enveloping
{
	/// <summary>
	/// An address of the mail and the role it plays in it.
	/// </summary>
	[System.Serializable]
	public class EmailAddress
	{
		private string email;
		private string displayName;
		private AddressType type;

		public string Email
		{
			get {return email;}
			set {email=value;}
		}

		public string DisplayName
		{
			get {return displayName;}
			set {displayName=value;}
		}

		public AddressType Type
		{
			get {return type;}
			set {type=value;}
		}
	}
}
