using System;
using System.Xml.Serialization;

namespace BradaTro.Enveloping
{
	/// <summary>
	/// Email source class
	/// </summary>
	[System.Serializable]
	public class EmailSource
	{
		#region Private properties
		private	string file;
		/// <summary>
		/// When true, the file content must be Base64 decoded before it is read as mail.
		/// </summary>
		private	bool encoded;
		/// <summary>
		/// When both flags are set, the order of decoding and decompressing is not fixed here.
		/// </summary>
		private	bool compressed;
		#endregion

		#region Public properties
		/// <summary>
		/// Path of file that contains email entry
		/// </summary>
		public string File
		{
			get {return file;}	
			set {file = value;}
		}

		/// <summary>
		/// True if email source is base64 encoded
		/// </summary>
		public bool Encoded
		{
			get {return encoded;}	
			set {encoded = value;}
		}

		/// <summary>
		/// True if email source is compressed 
		/// </summary>
		public bool Compressed
		{
			get {return compressed;}	
			set {compressed = value;}
		}
		#endregion
	}
}
