using System;
using System.Xml.Serialization;

namespace BradaTro.Enveloping
{
	/// <summary>
	/// Email Signature class
	/// </summary>
	[System.Serializable]
	public class EmailSignature
	{
		#region Private variables
		/// <summary>
		/// Byte arrays are written to XML as base64 text by XmlSerializer.
		/// </summary>
		private	byte[] _certificate;
		private	byte[] _signature;
		#endregion

		#region Public properties
		/// <summary>
		/// X.509 public key certificate
		/// </summary>
		public byte[] Certificate
		{
			// Returns the stored array itself, so changes by the caller alter this signature.
			get {return _certificate;}	
			set {_certificate = value;}
		}

		/// <summary>
		/// The signature of the source
		/// </summary>
		public byte[]Signature
		{
			get {return _signature;}	
			set {_signature = value;}
		}
		#endregion
	}
}
