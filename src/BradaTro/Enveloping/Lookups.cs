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
		Sender,
		Recipient, 
		CopyRecipient, 
		EnvelopeSender,
		EnvelopeRecipient,
		ExportOwner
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
		ExternalIn,
		ExternalOut,
		Internal,
		Both,
		Export
	}

	/// <summary>
	/// Email body type enum
	/// </summary>
	[System.Serializable]
	public enum  BodyType
	{
		/// <summary>
		/// None is what a new EmailBody reports until Type is set.
		/// </summary>
		None=0,
		Text=1,
		Html=2
	}
}
