using System;
using System.Xml.Serialization;

namespace BradaTro.Enveloping
{
	/// <summary>
	/// Email envelope
	/// </summary>
	[System.Serializable()]
	[System.Xml.Serialization.XmlRoot("BradaTroEnvelope",Namespace="http://www.vendor.example/bradatro",IsNullable=false)]
	public class Envelope
	{
		#region Variables
		/// <summary>
		/// Not marked for exclusion, so it is written to and read from the envelope XML like the
		/// other properties.
		/// </summary>
		private		bool				archive;
		private		EmailHeader			header;
		private		EmailBody			body;
		private		EmailSource			source;
		private		EmailAttachments	attachments;
		private		EmailUsers			owners;
		private		EmailSignature		signature;
		#endregion

		#region Constructor
		public Envelope()
		{
			// Attachments and Owners have getters only, so XmlSerializer fills these instances in
			// place instead of replacing them; they must exist before deserialization.
			attachments = new EmailAttachments();
			// Creating the list here means Owners is never null, even when the file lists no
			// users.
			owners = new EmailUsers();
		}
		#endregion

		#region Public properties
		/// <summary>
		/// True if we perform operation on Envelope in archive folder
		/// </summary>
		public bool Archive
		{
			get {return archive;}
			set {archive=value;}
		}

		/// <summary>
		/// Email header
		/// </summary>
		public EmailHeader Header { 
			get {return header;}
			set {header=value;}
		}

		/// <summary>
		/// Email body
		/// </summary>
		public EmailBody Body	  { 
			get {return body;}
			set {body=value;}
		}

		/// <summary>
		/// Email source
		/// </summary>
		public EmailSource Source	  { 
			get {return source;}
			set {source=value;}
		}

		/// <summary>
		/// Email attachments
		/// </summary>
		[XmlArrayItem("Attachment")]
		public EmailAttachments Attachments	  { 
			// No setter: callers add items to the returned collection rather than assigning a new
			// one.
			get {return attachments;}
		}

		/// <summary>
		/// Email Owners
		/// </summary>
		[XmlArrayItem("User")]
		public EmailUsers Owners	  { 
			get {return owners;}
		}

		/// <summary>
		/// Email signature
		/// </summary>
		public EmailSignature SourceSignature	  { 
			get {return signature;}
			set {signature=value;}
		}
		#endregion
		
		#region Public method

		/// <summary>
		/// Takes the path of load envelope and loads the serialized class
		/// </summary>
		/// <param name="path">The path of  the load</param>
		/// <returns>Email Envelope</returns>
		/// <exception cref="IOException">
		///  An I/O error has occurred.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		/// Unable to deserialize the class
		/// </exception>
		public static Envelope Load(string path) 
		{
			Envelope envelope;
			// The serializer is built again on every call; the type passed must be Envelope so the
			// XmlRoot name and namespace match the file.
			System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(Envelope));
			System.IO.FileStream s = null;
			try 
			{
				// FileMode.Open throws when the file does not exist; nothing is created on load.
				s = new System.IO.FileStream(path, System.IO.FileMode.Open);
				// A malformed file or wrong root element raises InvalidOperationException here.
				envelope = (Envelope)ser.Deserialize(s);	
			}
			finally 
			{
				if (s != null)
				{
					// Runs even when deserialization throws, so the file handle is never left
					// open.
					s.Close();
				}
			}
			return envelope;
		}

		/// <summary>
		/// Takes the path  of save Envelope and saves the serialized class
		/// </summary>
		/// <param name="path">The path to be saved in</param>
		/// <exception cref="IOException">
		/// An I/O error has occurred.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		/// Unable to serialize the class.
		/// </exception>
		public static void Save(string path, Envelope envelope) 
		{
			System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(Envelope));
			System.IO.TextWriter s = null;
			try 
			{
				// StreamWriter overwrites an existing file at path rather than appending.
				s = new System.IO.StreamWriter(path);
				// A partly written file stays on disk if serialization fails midway.
				ser.Serialize(s, envelope);
			}
			finally 
			{
				if (s != null)
				{
					// Flushes and closes; until then the XML may not be fully on disk.
					s.Close();
				}
			}
		}
		#endregion
	}
}
