using System;
using System.Xml.Serialization;

namespace BradaTro.Enveloping
{
	/// <summary>
	/// Email Header class
	/// </summary>
	[System.Serializable]
	public class EmailHeader
	{
		#region Private variables
		private EmailAddresses addresses;
		private String messageId;
		private String subject;
		private String threadSubject;
		private String threadIndex;
		/// <summary>
		/// Default is DateTime.MinValue when the date was never set.
		/// </summary>
		private DateTime messageDate;
		/// <summary>
		/// No range is enforced; any int is stored as given.
		/// </summary>
		private int priority;
		/// <summary>
		/// Plain int, so sizes above int.MaxValue bytes cannot be held.
		/// </summary>
		private int size;
		private bool signed;
		private bool encrypted;
		/// <summary>
		/// Defaults to EmailDirection.Unknown (0).
		/// </summary>
		private EmailDirection direction;
		#endregion

		#region Constructor
		public EmailHeader()
		{
			// Addresses is read-only, so this instance must exist for XmlSerializer to add Address
			// items to it.
			addresses = new EmailAddresses();
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Unique Message (or thread) id
		/// </summary>
		public String MessageId
		{ 
			get {return messageId;}
			set {messageId=value;}
		}

		/// <summary>
		/// Email subject
		/// </summary>
		public String Subject
		{ 
			get {return subject;}
			set {subject=value;}
		}

		/// <summary>
		/// The messages thread subject (modified subject)
		/// </summary>
		public string ThreadSubject
		{
			get {return threadSubject;}	
			set {threadSubject=value;}
		}

		/// <summary>
		/// This field hold the computed value that refers to the index of the message in queue's of 
		/// messages
		/// </summary>
		public string ThreadIndex
		{
			get {return threadIndex;}	
			set {threadIndex=value;}
		}

		/// <summary>
		///  Date message send/recieved
		/// </summary>
		public DateTime MessageDate
		{
			get {return messageDate;}	
			set {messageDate=value;}
		}

		/// <summary>
		/// Email priority
		/// </summary>
		public int Priority
		{
			get {return priority;}	
			set {priority=value;}
		}

		/// <summary>
		/// Message size
		/// </summary>
		public int Size
		{
			get {return size;}	
			set {size=value;}
		}

		/// <summary>
		/// Signed message flag
		/// </summary>
		public bool Signed
		{
			get {return signed;}	
			set {signed=value;}
		}

		/// <summary>
		/// Encrypted message flag
		/// </summary>
		public bool Encrypted
		{
			get {return encrypted;}	
			set {encrypted=value;}
		}

		/// <summary>
		/// Direction of email flow
		/// </summary>
		public EmailDirection Direction
		{
			get {return direction;}	
			set {direction=value;}
		}

		/// <summary>
		/// Other email addresses
		/// </summary>
		[XmlArrayItem("Address")]
		public EmailAddresses Addresses
		{
			// Getter only; items are added through EmailAddresses.Add.
			get {return addresses;}	
		}
		#endregion
	}
}
