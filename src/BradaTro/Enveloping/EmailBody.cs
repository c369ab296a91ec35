namespace BradaTro.Enveloping
{
	/// <summary>
	/// Email Body class
	/// </summary>
	[System.Serializable]
	public class EmailBody
	{
		#region Private variables
		/// <summary>
		/// Defaults to BodyType.None (0) until set.
		/// </summary>
		private	BodyType type;
		private	string file;
		/// <summary>
		/// When true, the content of File is Base64 encoded and must be decoded before use.
		/// </summary>
		private	bool encoded;
		private	string charset;		
		#endregion

		#region Constructor
		/// <summary>
		/// Parameterless constructor is needed by XmlSerializer to rebuild the body from XML.
		/// </summary>
		public EmailBody()
		{
		
		}
		#endregion
	
		#region Public properties
		/// <summary>
		/// Email body type
		/// </summary>
		public BodyType Type
		{
			get {return type;}	
			set {type=value;}
		}

		/// <summary>
		/// Path of file that contains body content
		/// </summary>
		public string File
		{
			get {return file;}	
			set {file=value;}
		}

		/// <summary>
		/// True if file is Base64 encoded
		/// </summary>
		public bool Encoded
		{
			get {return encoded;}	
			set {encoded=value;}
		}

		/// <summary>
		/// Email body character set
		/// </summary>
		public string Charset
		{
			get {return charset;}	
			set {charset=value;}
		}
		#endregion
	}
}
