namespace BradaTro.CS
{
	/// <summary>
	/// The settings sections; each value is also the section's index and names its file.
	/// </summary>
	public enum CSType
	{
		Archiving,
		Security,
		DataSources,
		DALConnections,
		DatabasePool,
		Licensing,
		Other
	}

	/// <summary>
	/// ToString() is the DAL builder key (Type column of DalSettings.xml).
	/// </summary>
	public enum DatabaseType
	{
		MSSql,
		Access,
		// Same value as Access, declared after it so ToString() and the XML give "Access".
		MSAccess = Access
	}

	public enum ExcludeMode
	{
		Disabled,
		// archive unless an entry matches
		ExcludeIf,
		// archive only if an entry matches
		ExcludeIfNot
	}

	public enum ExcludeEntryType
	{
		EmailAddress,
		// Data is the user's GUID
		Account
	}

	/// <summary>
	/// ToString() is the data source builder key. File is the Exchange store read through ExOleDb.
	/// </summary>
	public enum LocationType
	{
		File,
		Imap
	}

	public enum LocationSourceType
	{
		Mailbox,
		PublicFolder
	}

	public enum EncryptionKeyType
	{
		Default,
		Custom
	}
}
