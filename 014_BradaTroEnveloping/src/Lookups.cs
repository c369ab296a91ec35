namespace BradaTro.Enveloping
{
	
	/// <summary>
	/// Addresses type
	/// </summary>
	[System.Serializable]
	public enum AddressType
	{
		/// <summary>
		/// Values are stored in XML by name, so renaming a member breaks reading older envelope
		/// files.
		/// </summary>
		From,
		To, 
		CC, 
		EFrom,
		ETo,
		EExportOwner
	}
	
	/// <summary>
	/// Email direction type
	/// </summary>
	[System.Serializable]
	public enum EmailDirection
	{
		/// <summary>
		/// Unknown is the default for a header whose direction was never set.
		/// </summary>
		Unknown=0,
		Inbound,
		Outbound,
		Internal,
		Mixed,
		Imported
	}

	/// <summary>
	/// Email body type enum
	/// </summary>
	[System.Serializable]
	public enum  BodyType
	{
		/// <summary>
		/// Empty is what a new EmailBody reports until Type is set.
		/// </summary>
		Empty=0,
		Txt=1,
		Html=2
	}
}
