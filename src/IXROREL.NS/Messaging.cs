/*
 * Builds outgoing mail messages and their attachments and writes each finished message as an .eml
 * file into the SMTP pickup folder. MessageObject and AttachmentObject are public handles that
 * hold only an integer id. Each of their calls goes through MessagingSubsystem, which looks the id
 * up in one shared Hashtable under a ReaderWriterLock and forwards the call to the internal
 * Message or Attachment wrapper around the CDO objects. Messages and attachments take ids from one
 * counter and live in one table, so Write and Flush tell them apart by the stored type. The
 * expected order is create, set the bodies, headers and attachments, Submit, then Dispose to free
 * the id.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net.Mail;
using System.Xml.Xsl;
using CDOEXLib;
using ADODB;
using System.Runtime.InteropServices;
using System.Threading;

namespace IXROREL.NS
{
	//
	// Helper class to wrap CDOEXLib.IBodyPart
	//
	internal class Attachment : IDisposable
	{
		/// <summary>
		/// Decoded content stream of the body part; each Write appends at its current position.
		/// </summary>
		ADODB.Stream m_Stream;
		IBodyPart m_BodyPart;

		internal Attachment( CDOEXLib.Message msg, string sContentType, string sFileName )
		{
			// The body part is created empty and its content type is set by hand. For example,
			// "text/plain" and "a.txt" give text/plain;\r\n\tname="a.txt", a folded header whose
			// second line starts with a tab.
			m_BodyPart = ((IMessage)msg).AddAttachment( "", "", "" );
			m_BodyPart.Fields["urn:schemas:mailheader:content-type"].Value = sContentType + ";\r\n\tname=\"" + sFileName + "\"";
			// Commits the header before the content stream is opened.
			m_BodyPart.Fields.Update();

			m_Stream = m_BodyPart.GetDecodedContentStream();
			m_Stream.Position = 0;
		}

		//
		// automatic content type for the specified filename
		//
		internal Attachment( CDOEXLib.Message msg, string sFileName )
		{
			m_BodyPart = ((IMessage)msg).AddAttachment( sFileName, "", "" );
			m_Stream = m_BodyPart.GetDecodedContentStream();
			m_Stream.Position = 0;
		}

		internal void Write( string sData )
		{
			// ADO lets Type change only while Position is 0, so the first write decides whether
			// the stream is text or binary.
			if( m_Stream.Position == 0 )
			{
				m_Stream.Type = StreamTypeEnum.adTypeText;
			}
			m_Stream.WriteText( sData, StreamWriteEnum.adWriteLine );
		}

		internal void Write( string sData, bool bWriteLine )
		{
			if( m_Stream.Position == 0 )
			{
				m_Stream.Type = StreamTypeEnum.adTypeText;
			}
			m_Stream.WriteText( sData, bWriteLine ? StreamWriteEnum.adWriteLine : StreamWriteEnum.adWriteChar );
		}

		internal void Write( byte[] byData )
		{
			if( m_Stream.Position == 0 )
			{
				m_Stream.Type = StreamTypeEnum.adTypeBinary;
			}
			m_Stream.Write( byData );
		}

		internal void Flush()
		{
			m_Stream.Flush();
		}

		/// <summary>
		/// The getter maps a missing or null header value to "". The setter commits each change at
		/// once with Update.
		/// </summary>
		internal string this[string sHeader]
		{
			get
			{
				object o = m_BodyPart.Fields[sHeader].Value;
				string s = ( o == null ) ? null : o.ToString();
				if( s == null )
					s = "";

				return( s );
			}
			set
			{
				m_BodyPart.Fields[sHeader].Value = value;
				m_BodyPart.Fields.Update();
			}
		}

		/// <summary>
		/// Releases only this part's COM references; the parent CDO message stays alive.
		/// </summary>
		public void Dispose()
		{
			Marshal.ReleaseComObject( m_BodyPart );
			Marshal.ReleaseComObject( m_Stream );
		}
	}

	/// <summary>
	/// Public handle for an attachment registered in the messaging table. The constructor creates
	/// the attachment on message iMsgInstance, and every member forwards the new id to IAttManage.
	/// </summary>
	public class AttachmentObject : IDisposable
	{
		protected int _iInstance;
		protected IAttManage _attSubsystem;

		internal AttachmentObject( IAttManage attSubsystem, int iMsgInstance, string sContentType, string sFileName )
		{
			_attSubsystem = attSubsystem;
			_iInstance = _attSubsystem.AddAttachment( iMsgInstance, sContentType, sFileName );
		}
	
		public void Write( string sData )
		{
			_attSubsystem.Write( _iInstance, sData );
		}

		public void Write( string sData, bool bWriteLine )
		{
			_attSubsystem.Write( _iInstance, sData, bWriteLine );
		}

		public void Write( byte[] byData )
		{
			_attSubsystem.Write( _iInstance, byData );
		}

		public void Flush()
		{
			_attSubsystem.Flush( _iInstance );
		}

		public string this[string sHeader]
		{
			get
			{
				return( _attSubsystem.GetAttHeader( _iInstance, sHeader ) );
			}
			set
			{
				_attSubsystem.SetAttHeader( _iInstance, sHeader, value );
			}
		}

		/// <summary>
		/// Removes the id from the subsystem's table, so later calls on this handle cannot find the
		/// attachment.
		/// </summary>
		public void Dispose()
		{
			_attSubsystem.FreeInstance( _iInstance );
		}
	}

	public class CustomMessage
	{
		NotificationServices m_Host;
		internal CustomMessage( NotificationServices host )
		{
			m_Host = host;
		}

		public System.IO.StreamWriter GetStream()
		{
			return null;
		}

		public void CloseStream( StreamWriter sw )
		{
			sw.Close();
		}
	}

	//
	// Helper class to wrap CDOEXLib.Message
	//
	internal class Message : IDisposable
	{
		const string scHeadersNamespace = "urn:schemas:mailheader:";
		NotificationServices m_Host;
		private string m_sText = "";
		private string m_sHtml = "";
		/// <summary>
		/// StringDictionary stores keys in lowercase, so header names are written in lowercase and
		/// the ContainsKey check in Submit ignores case. For example, "Subject" from CDO matches
		/// urn:schemas:mailheader:subject.
		/// </summary>
		private StringDictionary m_Fields = new StringDictionary();
		
		/// <summary>
		/// AddAttachment in MessagingSubsystem reaches this CDO object directly to hang attachments
		/// on it.
		/// </summary>
		internal CDOEXLib.Message m_Message = new MessageClass();
		/// <summary>
		/// Opened lazily by the Write methods and released and cleared by Flush.
		/// </summary>
		internal ADODB.Stream m_MsgStream = null;

		internal Message( NotificationServices host )
		{
			m_Host = host;
			// Keeps CDO from deriving a plain-text part from HTMLBody.
			m_Message.AutoGenerateTextBody = false;
		}

		//
		// plain text content
		//
		internal string TextBody
		{
			get
			{
				return( m_sText );
			}
			set
			{
				m_sText = value;
			}
		}

		//
		// HTML formatted content
		//	
		internal string HTMLBody
		{
			get
			{
				return( m_sHtml );
			}
			set
			{
				m_sHtml = value;
			}
		}

		//
		// named header getter|setter
		//
		internal string this[string Header]
		{
			get
			{
				string s = m_Fields[Header];
				if( s == null )
					s = "";

				return( s );
			}
			set
			{
				m_Fields[Header] = value;
			}
		}

		// 
		// prepare to send pass it to cdosys
		//
		internal void Submit( MessageEnvelope env )
		{
			// copy html/txt bodies (if any)
			if( m_sHtml.Length > 0 )
			{
				// Bodies reach CDO only here, and only when not empty, so an empty string leaves
				// the CDO body as it is.
				m_Message.HTMLBody = m_sHtml;
			}
			if( m_sText.Length > 0 )
			{
				m_Message.TextBody = m_sText;
			}

			// Each Submit writes a new file named pickup path + "/" + _sSkipMe + a new Guid +
			// ".eml".
			using( StreamWriter sw = new StreamWriter( m_Host.GetPickupPath() + "/" + NotificationServices._sSkipMe + Guid.NewGuid().ToString() + ".eml" ) )
			{
				// write envelope
				sw.WriteLine( "x-sender:{0}", env.Sender );
				// Writes one x-receiver line per recipient, in order. The "x-smtp-envelope: end"
				// line closes the envelope block that comes before the real headers.
				foreach( string r in env.Recipients )
				{
					sw.WriteLine( "x-receiver:{0}", r );
				}
				sw.WriteLine( "x-smtp-envelope: end" );

				// write our headers
				foreach( DictionaryEntry de in m_Fields )
				{
					// Strips the urn:schemas:mailheader: prefix, so urn:schemas:mailheader:subject
					// becomes subject.
					string sHeader = de.Key.ToString().Substring( scHeadersNamespace.Length);
					sw.WriteLine( "{0}: {1}", sHeader, de.Value.ToString() );
				}

				// copy headers from message source without substitution
				ADODB.Stream msgsrc = m_Message.GetStream();
				msgsrc.Position = 0;
				msgsrc.Type = StreamTypeEnum.adTypeText;
				msgsrc.Charset = "us-ascii";

				// ReadText(-2) reads one line. The loop stops at the first empty line, which is
				// the blank line that ends CDO's header block.
				string line = msgsrc.ReadText( -2 );
				bool bEmit = false;
				while( line.Length > 0 )
				{
					// Lines starting with a space or tab continue the previous header. bEmit
					// carries that header's decision, so continuation lines of a header overridden
					// by m_Fields are dropped with it.
					if( (line[0]!=' ') && (line[0]!='\t') )
					{
						// Splits at the first colon only, so s[0] is the header name even when the
						// value contains colons.
						string[] s = line.Split(":".ToCharArray(),2);
						if( ! m_Fields.ContainsKey( scHeadersNamespace + s[0] ) )
						{
							bEmit = true;
							sw.WriteLine( line );
						}
						else
						{
							bEmit = false;
						}
					}
					else if( bEmit )
					{
						sw.WriteLine( line );
					}

					line = msgsrc.ReadText( -2 );
				}

				// emit blank line for internet headers separator
				sw.WriteLine();

				// copy body without substitution
				while( (line = msgsrc.ReadText( 51200 )).Length > 0 )
				{
					sw.Write( line );
				}
			}
		}

		//
		// append data to the message
		//
		internal void WriteLine( string sData )
		{
			// The first write opens CDO's message source at position 0 as us-ascii text. Later
			// writes continue on the same stream until Flush.
			if( m_MsgStream == null )
			{
				m_MsgStream = m_Message.GetStream();
				m_MsgStream.Position = 0;
				m_MsgStream.Type = StreamTypeEnum.adTypeText;
				m_MsgStream.Charset = "us-ascii";
			}
			m_MsgStream.WriteText( sData, StreamWriteEnum.adWriteLine );
		}

		//
		// append data to the message
		//
		internal void Write( string sData, bool bLine )
		{
			if( m_MsgStream == null )
			{
				m_MsgStream = m_Message.GetStream();
				m_MsgStream.Position = 0;
				m_MsgStream.Type = StreamTypeEnum.adTypeText;
				m_MsgStream.Charset = "us-ascii";
			}
			m_MsgStream.WriteText( sData, bLine?StreamWriteEnum.adWriteLine : StreamWriteEnum.adWriteChar );
		}

		//
		// write binary data to the message
		//
		internal void Write( byte[] byData )
		{
			if( m_MsgStream == null )
			{
				m_MsgStream = m_Message.GetStream();
				m_MsgStream.Position = 0;
				// The binary overload opens the stream as binary; whichever overload writes first
				// fixes the stream's type.
				m_MsgStream.Type = StreamTypeEnum.adTypeBinary;
			}

			m_MsgStream.Write( byData );
		}

		//
		// flush message
		//
		internal void Flush()
		{
			// Commits and releases the stream; the next Write opens a fresh one at position 0.
			if( m_MsgStream != null )
			{
				m_MsgStream.Flush();
				if( Marshal.IsComObject( m_MsgStream ) ) Marshal.ReleaseComObject( m_MsgStream );
				m_MsgStream = null;
			}
		}

		public void Dispose()
		{
			// Releases the CDO message; attachments released separately are not touched here.
			Marshal.ReleaseComObject( m_Message );
		}
	}

	//
	// Message Object
	//
	public class MessagingSubsystem : MarshalByRefObject, IAttManage
	{
		protected NotificationServices _host;
		/// <summary>
		/// Guards both _msgInstances and _iInstanceID.
		/// </summary>
		protected ReaderWriterLock _lock = new ReaderWriterLock(); 
		/// <summary>
		/// One counter shared by messages and attachments, so their ids come from the same
		/// sequence.
		/// </summary>
		protected	int	_iInstanceID = 0;
		/// <summary>
		/// Maps an id to either a Message or an Attachment.
		/// </summary>
		private Hashtable _msgInstances = new Hashtable();

		internal MessagingSubsystem( NotificationServices host )
		{
			_host = host;
		}

		/// <summary>
		/// A null lease keeps the remoted object alive for the life of the app domain.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		//
		// create and return new message object instance
		//
		public int CreateMessage()
		{
			int iNewInstance = 0;
			try
			{
				// Takes the writer lock because it changes the counter and the table; -1 waits
				// with no timeout.
				_lock.AcquireWriterLock( -1 );
				
				// generate new instance id
				if( _iInstanceID >= Int32.MaxValue ) 
				{
					_iInstanceID = 0;
				}
				iNewInstance = ++_iInstanceID;

				Message msg = new Message( _host );
				_msgInstances[iNewInstance] = msg;
			}
			finally
			{
				_lock.ReleaseWriterLock();
			}

			return( iNewInstance );
		}

		//
		// close message and release resources
		//
		public void FreeInstance( int iInstance )
		{
			try
			{
				_lock.AcquireWriterLock( -1 );
				// Removing an unknown id does nothing. The entry's COM objects are not disposed
				// here.
				_msgInstances.Remove( iInstance );
			}
			finally
			{
				_lock.ReleaseWriterLock();
			}
		}

		//
		// finalize message content and send it
		// to CDOSYS
		public void Submit( int iInstance, MessageEnvelope env )
		{
			try
			{
				_lock.AcquireReaderLock( -1 );
				// An unknown id yields null and the next call throws NullReferenceException;
				// finally still releases the lock.
				Message msg = (Message)_msgInstances[iInstance];
				msg.Submit( env );
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
		}

		//
		// getters and setters
		//
		public string GetHeader( int iInstance, string sHeader )
		{
			string sValue = string.Empty;
			try
			{
				_lock.AcquireReaderLock( -1 );
				Message msg = (Message)_msgInstances[iInstance];
				sValue = msg[sHeader];
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
			return( sValue );
		}

		public void SetHeader( int iInstance, string sHeader, string sValue )
		{
			try
			{
				_lock.AcquireReaderLock( -1 );
				Message msg = (Message)_msgInstances[iInstance];
				msg[sHeader] = sValue;
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
		}

		public string GetHtmlBody( int iInstance )
		{
			string sValue = string.Empty;
			try
			{
				_lock.AcquireReaderLock( -1 );
				Message msg = (Message)_msgInstances[iInstance];
				sValue = msg.HTMLBody;
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
			return( sValue );
		}

		public string GetTextBody( int iInstance )
		{
			string sValue = string.Empty;
			try
			{
				_lock.AcquireReaderLock( -1 );
				Message msg = (Message)_msgInstances[iInstance];
				sValue = msg.TextBody;
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
			return( sValue );
		}

		public void SetHtmlBody( int iInstance, string sBody )
		{
			try
			{
				_lock.AcquireReaderLock( -1 );
				Message msg = (Message)_msgInstances[iInstance];
				msg.HTMLBody = sBody;
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
		}

		public void SetTextBody( int iInstance, string sBody )
		{
			try
			{
				_lock.AcquireReaderLock( -1 );
				Message msg = (Message)_msgInstances[iInstance];
				msg.TextBody = sBody;
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
		}

		public int AddAttachment( int iInstance, string sContentType, string sFileName )
		{
			int iNewInstance = 0;
			try
			{
				_lock.AcquireWriterLock( -1 );
				// generate new instance id
				if( _iInstanceID >= Int32.MaxValue ) 
				{
					_iInstanceID = 0;
				}
				iNewInstance = ++_iInstanceID;

				// iInstance must name a Message. An attachment id makes this cast throw
				// InvalidCastException.
				Message msg = (Message)_msgInstances[iInstance];
				Attachment att = new Attachment( msg.m_Message, sContentType, sFileName );
				_msgInstances[iNewInstance] = att;
			}
			finally
			{
				_lock.ReleaseWriterLock();
			}

			return( iNewInstance );
		}

		public string GetAttHeader( int iInstance, string sHeader )
		{
			string sValue = string.Empty;
			try
			{
				_lock.AcquireReaderLock( -1 );
				// The id must name an Attachment, or the cast throws.
				Attachment att = (Attachment)_msgInstances[iInstance];
				sValue = att[sHeader];
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
			return( sValue );
		}

		public void SetAttHeader( int iInstance, string sHeader, string sValue )
		{
			try
			{
				_lock.AcquireReaderLock( -1 );
				Attachment att = (Attachment)_msgInstances[iInstance];
				att[sHeader] = sValue;
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
		}

		public void Flush( int iInstance )
		{
			try
			{
				_lock.AcquireReaderLock( -1 );
				// The stored type chooses the target: an Attachment if the as-cast succeeds,
				// otherwise the entry is treated as a Message.
				Attachment att = _msgInstances[iInstance] as Attachment;
				if( att != null )
				{
					att.Flush();
				}
				else
				{
					Message msg = (Message)_msgInstances[iInstance];
					msg.Flush();
				}
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
		}

		public void Write( int iInstance, string sData )
		{
			// The one-argument form writes a full line.
			Write( iInstance, sData, true );
		}

		public void Write( int iInstance, string sData, bool bLine )
		{
			try
			{
				_lock.AcquireReaderLock( -1 );
				Attachment att = _msgInstances[iInstance] as Attachment;
				if( att != null )
				{
					att.Write( sData, bLine );
				}
				else
				{
					Message msg = (Message)_msgInstances[iInstance];
					msg.Write( sData, bLine );
				}
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
		}

		public void Write( int iInstance, byte[] byData )
		{
			try
			{
				_lock.AcquireReaderLock( -1 );
				Attachment att = _msgInstances[iInstance] as Attachment;
				if( att != null )
				{
					att.Write( byData );
				}
				else
				{
					Message msg = (Message)_msgInstances[iInstance];
					msg.Write( byData );
				}
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
		}
	}

	//
	// Messaging subsystem exports message objects to the outside world
	// by means of the Messaging proxy which wraps this object
	//
	public class MessageObject : IDisposable
	{
		protected		int	_iInstance;
		private MessagingSubsystem _msgSubsystem;

	
		public MessageObject()
		{
			// Inside the Attendant the initialised instance; elsewhere a proxy to it.
			NotificationServices ns = NotificationServices._NS != null ? NotificationServices._NS : new NotificationServices();
			// Each MessageObject gets its own message id, and every member passes it back to the
			// subsystem.
			_msgSubsystem = ns.GetMessaging();
			_iInstance = _msgSubsystem.CreateMessage();
		}

		//
		// body getter|setter
		//
		public string HTMLBody
		{
			get
			{
				return( _msgSubsystem.GetHtmlBody( _iInstance ) );
			}
			set
			{
				_msgSubsystem.SetHtmlBody( _iInstance, value );
			}
		}

		public string TextBody
		{
			get
			{
				return( _msgSubsystem.GetTextBody( _iInstance ) );
			}
			set
			{
				_msgSubsystem.SetTextBody( _iInstance, value );
			}
		}

		//
		// getters and setters
		//
		public string this[string sHeader]
		{
			get
			{
				return( _msgSubsystem.GetHeader( _iInstance, sHeader ) );
			}
			set
			{
				_msgSubsystem.SetHeader( _iInstance, sHeader, value );
			}
		}
		public void Submit( MessageEnvelope env )
		{
			_msgSubsystem.Submit( _iInstance, env );
		}

		//
		// append data to the message
		//
		public void Write( string sData, bool bLine )
		{
			_msgSubsystem.Write( _iInstance, sData, bLine );
		}

		//
		// write binary data to the message
		//
		public void Write( byte[] byData )
		{
			_msgSubsystem.Write( _iInstance, byData );
		}

		public void Flush()
		{
			_msgSubsystem.Flush( _iInstance );
		}

		public AttachmentObject AddAttachment( string sContentType, string sFileName )
		{
			return new AttachmentObject( _msgSubsystem, _iInstance, sContentType, sFileName );
		}

		/// <summary>
		/// After this the id is gone, so Submit must come before Dispose.
		/// </summary>
		public void Dispose()
		{
			_msgSubsystem.FreeInstance( _iInstance );
		}
	}

	//
	// Custom SMTP envelope
	//
	[Serializable]
	public class MessageEnvelope
	{
		protected string m_sSender = "";
		/// <summary>
		/// Recipients are kept in order and duplicates are allowed; each one becomes its own
		/// x-receiver line.
		/// </summary>
		protected ArrayList m_Recipients = new ArrayList(5);

		public MessageEnvelope(){}

		public string Sender
		{
			get{
				return( m_sSender );
			}
			set{
				m_sSender = value;
			}
		}

		public string[] Recipients
		{
			get{
				// Returns a new array on each call; changing it does not change the envelope.
				return( (string[])m_Recipients.ToArray( typeof( string ) ) );
			}
		}

		public void AddRecipient( string sRecipient )
		{
			m_Recipients.Add( sRecipient );
		}

		public void ClearRecipients()
		{
			m_Recipients.Clear();
		}

		public void RemoveRecipient( string sRecipient )
		{
			// Removes only the first equal entry, and does nothing if none matches.
			m_Recipients.Remove( sRecipient );
		}

		public void RemoveRecipient( int iIndex )
		{
			// An index outside the list throws ArgumentOutOfRangeException.
			m_Recipients.RemoveAt( iIndex );
		}
	}
}
