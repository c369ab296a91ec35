// Stands in for the interfaces of Exchange CDO (CDOEXLib, a COM library) that the callers use;
// the classes behind them (Message.cs, BodyPart.cs) work over MimeKit.
namespace CDOEXLib
{
	using System.Collections;

	public enum CdoReferenceType
	{
		cdoRefTypeId = 0,
		cdoRefTypeLocation = 1
	}

	public interface IDataSource
	{
		/// <summary>Loads the message from an IStream ("IStream") or an embedded message
		/// part ("IBodyPart").</summary>
		void OpenObject(object source, string interfaceName);
		/// <summary>Writes the message into an IStream ("IStream").</summary>
		void SaveToObject(object destination, string interfaceName);
	}

	public interface IBodyPart
	{
		ADODB.Fields Fields { get; }
		string ContentMediaType { get; set; }
		string Charset { get; set; }
		string FileName { get; }
		IBodyParts BodyParts { get; }
		ADODB.Stream GetDecodedContentStream();
		ADODB.Stream GetStream();
	}

	/// <summary>Body parts, numbered from 1.</summary>
	public interface IBodyParts : IEnumerable
	{
		int Count { get; }
		IBodyPart this[int index] { get; }
		/// <summary>Adds an empty part at index (-1: at the end).</summary>
		IBodyPart Add(int index, object reserved);
	}

	public interface IMessage
	{
		IDataSource DataSource { get; }
		ADODB.Fields Fields { get; }
		IBodyPart BodyPart { get; }
		IBodyParts Attachments { get; }
		string TextBody { get; set; }
		string HTMLBody { get; set; }
		IBodyPart TextBodyPart { get; }
		IBodyPart HTMLBodyPart { get; }
		string Subject { get; set; }
		string From { get; set; }
		string To { get; set; }
		string CC { get; set; }
		string Sender { get; set; }
		System.DateTime SentOn { get; }
		bool MimeFormatted { get; set; }
		bool AutoGenerateTextBody { get; set; }
		ADODB.Stream GetStream();
		IBodyPart AddAttachment(string url, string userName, string password);
		IBodyPart AddRelatedBodyPart(string url, string reference, CdoReferenceType referenceType, string userName, string password);
	}
}
