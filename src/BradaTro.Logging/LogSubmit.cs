/*
 * Turns a mail item, described by an Envelope, into a COM property bag and submits it to the DLE
 * archiver through a COM logging object. Init must run first: it creates and initializes that
 * logging object, which Process then reuses for every item. For each item, Process has helper
 * methods write headers, addresses, source, body, attachments and owners into a fresh bag, hands
 * the bag to the logger, and always releases the bag afterwards. Dispose, or the finalizer,
 * releases the shared logging object.
 */
using System;
using System.Runtime;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Configuration;
using BradaTro.Utilities;
using BradaTro.Enveloping;
using BradaTro.Exceptions;
using BradaTro.CS;
using BradaTro.Dle;


namespace BradaTro.Logging
{
	/// <summary>
	/// This filter sybmits item into LANDETRO DLE
	/// </summary>
	public class LogSubmit: ILogFilter, IDisposable
	{

		private const string _cat = "LogSubmit";

		// identifies archiver instance in DLE
		private const int LANDETRO_DLE_INSTANCE_ARCHIVER				= 0x28;
		// identifies archiver plugin in DLE
		private const int LANDETRO_DLE_PLUGIN_ARCHIVER				= 0x01;
		// email address types
		private const int LANDETRO_DLE_EMAIL_TYPE_FROM				= 0x00;
		private const int LANDETRO_DLE_EMAIL_TYPE_TO					= 0x01;
		private const int LANDETRO_DLE_EMAIL_TYPE_CC					= 0x02;
		private const int LANDETRO_DLE_EMAIL_TYPE_EFROM				= 0x03;
		private const int LANDETRO_DLE_EMAIL_TYPE_ETO				= 0x03;
		// BodyType identifiers
		private const string LANDETRO_DLE_BODY_TYPE_NONE				= "";
		/// <summary>
		/// AddBody picks one of these extensions from the body's BodyType and writes it under the
		/// TextType key; the empty NONE value is also used when no body file exists.
		/// </summary>
		private const string LANDETRO_DLE_BODY_TYPE_TEXT				= ".txt";
		private const string LANDETRO_DLE_BODY_TYPE_HTML				= ".htm";

		// DLE constants
		private const string LANDETRO_DLE_COMMON_ID					= "http://schemas.landetro.com/mailarchiver/dle/id/";
		private const string LANDETRO_DLE_ARC_Prefix					= "http://schemas.landetro.com/mailarchiver/dle/ARC/";
		/// <summary>
		/// Every ARC key is the shared prefix plus a field name. The Add* helpers write one value
		/// under each key into the property bag.
		/// </summary>
		private const string LANDETRO_DLE_ARC_Message_ID				= LANDETRO_DLE_ARC_Prefix + "MessageID";
		private const string LANDETRO_DLE_ARC_Date					= LANDETRO_DLE_ARC_Prefix + "Date";
		private const string LANDETRO_DLE_ARC_ArchDate				= LANDETRO_DLE_ARC_Prefix + "ArchDate";
		private const string LANDETRO_DLE_ARC_Priority				= LANDETRO_DLE_ARC_Prefix + "Priority";
		private const string LANDETRO_DLE_ARC_Size					= LANDETRO_DLE_ARC_Prefix + "Size";
		private const string LANDETRO_DLE_ARC_Clean_Subject			= LANDETRO_DLE_ARC_Prefix + "CleanSubject";
		private const string LANDETRO_DLE_ARC_Full_Subject			= LANDETRO_DLE_ARC_Prefix + "FullSubject";
		private const string LANDETRO_DLE_ARC_Thread_Index			= LANDETRO_DLE_ARC_Prefix + "ThreadIndex";
		private const string LANDETRO_DLE_ARC_Thread_ID				= LANDETRO_DLE_ARC_Prefix + "ThreadID";
		private const string LANDETRO_DLE_ARC_Encrypted				= LANDETRO_DLE_ARC_Prefix + "Encrypted";
		private const string LANDETRO_DLE_ARC_Signed					= LANDETRO_DLE_ARC_Prefix + "Signed";
		private const string LANDETRO_DLE_ARC_Emails					= LANDETRO_DLE_ARC_Prefix + "Emails";
		private const string LANDETRO_DLE_ARC_Text_Type				= LANDETRO_DLE_ARC_Prefix + "TextType";
		private const string LANDETRO_DLE_ARC_Body_Encoded			= LANDETRO_DLE_ARC_Prefix + "BodyEncoded";
		private const string LANDETRO_DLE_ARC_BodyData_FilePath		= LANDETRO_DLE_ARC_Prefix + "BodyData_FilePath";
		private const string LANDETRO_DLE_ARC_BodyData_InMemory		= LANDETRO_DLE_ARC_Prefix + "BodyData_InMemory";
		private const string LANDETRO_DLE_ARC_Source_Encoded			= LANDETRO_DLE_ARC_Prefix + "SourceEncoded";
		private const string LANDETRO_DLE_ARC_SourceData_FilePath	= LANDETRO_DLE_ARC_Prefix + "SourceData_FilePath";
		private const string LANDETRO_DLE_ARC_SourceData_InMemory	= LANDETRO_DLE_ARC_Prefix + "SourceData_InMemory";
		private const string LANDETRO_DLE_ARC_Compressed				= LANDETRO_DLE_ARC_Prefix + "Compressed";
		private const string LANDETRO_DLE_ARC_AttachCount			= LANDETRO_DLE_ARC_Prefix + "AttachCount";
		private const string LANDETRO_DLE_ARC_Attachments			= LANDETRO_DLE_ARC_Prefix + "Attachments";
		private const string LANDETRO_DLE_ARC_Owners					= LANDETRO_DLE_ARC_Prefix + "Owners";
		private const string LANDETRO_DLE_ARC_Body_Charset			= LANDETRO_DLE_ARC_Prefix + "BodyCharset";
		private const string LANDETRO_DLE_ARC_Signature				= LANDETRO_DLE_ARC_Prefix + "Signature";
		
		private DLELogClass dleLog; // COM object, initialized in Init method
		/// <summary>
		/// Starts true, so calling Dispose or running the finalizer before Init releases nothing.
		/// Init sets it to false.
		/// </summary>
		private bool disposed = true;


		public LogSubmit()
		{
		}

		public bool Init(string baseDir)
		{
			Trace.WriteLine("Init", _cat);
			disposed = false;

			// If the ProductPath setting is missing, Path.Combine throws ArgumentNullException
			// here, before the try block, so that failure is not wrapped in a LoggingException.
			string productPath = ConfigurationSettings.AppSettings["ProductPath"]; 
			productPath = Path.Combine(productPath, "registrykey.ini");
			try
			{
				Trace.WriteLine("Initializing DLE from: " + productPath, _cat);
				this.dleLog = new DLELogClass();
				// If Initialize throws, dleLog has already been assigned and disposed is already
				// false, so a later Dispose still releases the COM object.
				this.dleLog.Initialize(productPath, LANDETRO_DLE_INSTANCE_ARCHIVER);
				Trace.WriteLine("DLE initialized ok", _cat);
			}
			catch (COMException ex)
			{
				Trace.WriteLine("Error: failed to initialize DLE. Message:" + ex.Message, _cat);
				// Only COMException is translated into SubmitInitFailed. Other exceptions reach
				// the caller unchanged.
				throw new LoggingException(
					LogError.SubmitInitFailed,
					ex
					);
			}

			return true;
		}

		/// <summary>
		/// Returns true both when the item is skipped and when it is logged. Failures surface as
		/// exceptions, never as false. The configuration argument is not read here.
		/// </summary>
		public bool Process(Envelope envelope, CSArchiving configuration)
		{
			Trace.WriteLine("Process", _cat);

			// ARCHIVING CHECK
			if (!envelope.Archive)
			{
				Trace.WriteLine("Item will not be archived", _cat);
				// Items not flagged for archiving skip the property bag and the DLE call entirely.
				return true;
			}

			DLEPropertyBagClass propertyBag = null;
			try
			{
				// PREPARE PROPERTY BAG

				Trace.WriteLine("Preparing property bag", _cat);

				try
				{
					propertyBag = new DLEPropertyBagClass();

					// add archive properties

					AddHeaders(envelope, propertyBag);
					// Each helper writes its own keys, so the order of these calls does not change
					// the bag's contents. A COMException from any of them aborts the whole item.
					AddAddresses(envelope, propertyBag);
					AddSource(envelope, propertyBag);
					AddBody(envelope, propertyBag);
					AddAttachments(envelope, propertyBag);
					AddOwners(envelope, propertyBag);

				}
				catch (COMException ex)
				{
					Trace.WriteLine("Error: failed to prepare DLE property bag. Message:" + ex.Message, _cat);
					// Other exception types, such as one from the ThreadIndex substring in
					// AddHeaders, are not caught here. They propagate unwrapped, though the
					// finally block still releases the bag.
					throw new LoggingException(
						LogError.SubmitFailed,
						ex
						);
				}

				// LOG INTO DLE

				Trace.WriteLine("Submitting item", _cat);
				try
				{
					this.dleLog.Log(propertyBag);
					Trace.WriteLine("Item logged", _cat);

				}
				catch (COMException ex)
				{
					Trace.WriteLine("Error: failed to submit. Message:" + ex.Message, _cat);
					throw new LoggingException(
						LogError.SubmitFailed,
						ex
						);
				}
			}
			finally
			{
				if (propertyBag != null)
				{
					int refCount = 0;
					do
					{
						// ReleaseComObject returns the remaining runtime-callable-wrapper count,
						// so looping until it reaches 0 drops every reference the runtime holds. A
						// non-COM object ends the loop at once.
						refCount = Marshal.IsComObject(propertyBag) ? Marshal.ReleaseComObject(propertyBag) : 0;
					}
					while (refCount > 0);
				}
			}
			Trace.WriteLine("Done", _cat);
			return true;
		}


		/// <summary>
		/// Only traces. The COM logger itself is released by Dispose, not here.
		/// </summary>
		public void Terminate()
		{
			Trace.WriteLine("Terminate", _cat);
		}

		/// <summary>
		/// Adds headers
		/// </summary>
		/// <param name="envelope">Envelope</param>
		/// <param name="propertyBag">Propery bag</param>
		private void AddHeaders(Envelope envelope, IDLEPropertyBag propertyBag)
		{
			Trace.WriteLine("Adding header fields", _cat);

			object obj;
			
			// provider for archiver
			obj = LANDETRO_DLE_PLUGIN_ARCHIVER;
			// Tags the bag with the archiver plugin id so the DLE routes it to that provider.
			propertyBag.Write(LANDETRO_DLE_COMMON_ID, ref obj);

			// MessageId
			obj = envelope.Header.MessageId;
			propertyBag.Write(LANDETRO_DLE_ARC_Message_ID, ref obj);

			// Full subject
			obj = envelope.Header.Subject;
			propertyBag.Write(LANDETRO_DLE_ARC_Full_Subject, ref obj);

			// clean subject
			obj = envelope.Header.ThreadSubject;
			propertyBag.Write(LANDETRO_DLE_ARC_Clean_Subject, ref obj);
					
			// ThreadIndex
			obj = envelope.Header.ThreadIndex;
			propertyBag.Write(LANDETRO_DLE_ARC_Thread_Index, ref obj);

			// ThreadID
			int threadId = GenerateCrc32Hash(
				envelope.Header.ThreadIndex.Substring(0, 44)
				);
			Trace.WriteLine("Thread ID:" + threadId, _cat);
			obj = threadId;
			propertyBag.Write(LANDETRO_DLE_ARC_Thread_ID, ref obj);

			// Date
			obj = envelope.Header.MessageDate;
			propertyBag.Write(LANDETRO_DLE_ARC_Date, ref obj);

			// ArchDate
			obj = DateTime.Now;
			// The archive date is the local time at submission, not a value taken from the
			// envelope.
			propertyBag.Write(LANDETRO_DLE_ARC_ArchDate, ref obj);

			// Priority
			obj = envelope.Header.Priority;
			propertyBag.Write(LANDETRO_DLE_ARC_Priority, ref obj);

			// Size
			obj = envelope.Header.Size;
			propertyBag.Write(LANDETRO_DLE_ARC_Size, ref obj);

			// Encrypted
			obj = envelope.Header.Encrypted;
			propertyBag.Write(LANDETRO_DLE_ARC_Encrypted, ref obj);

			// Signed
			obj = envelope.Header.Signed;
			propertyBag.Write(LANDETRO_DLE_ARC_Signed, ref obj);
		}



		/// <summary>
		/// Adds addresses
		/// </summary>
		/// <param name="envelope">Envelope</param>
		/// <param name="propertyBag">Propery bag</param>
		private void AddAddresses(Envelope envelope, IDLEPropertyBag propertyBag)
		{
			Trace.WriteLine("Adding addresses", _cat);

			object obj;
			// With no addresses, DBNull is written under the Emails key instead of an empty array.
			int count = envelope.Header.Addresses.Count;
			if (count == 0)
			{
				obj = DBNull.Value;
				Trace.WriteLine("Warning: No addresses found", _cat); 
			}
			else
			{
				// One row per address, with columns email, numeric Type and display name. For
				// example, two addresses give an object[2,3] with rows such as {email, 1, name}.
				object[,] emails = new object[count, 3];

				for( int i = 0; i < count; ++i )
				{
					EmailAddress address =	envelope.Header.Addresses[i];
					emails[i, 0] = address.Email;
					emails[i, 1] = (int) address.Type;
					emails[i, 2] = address.DisplayName;
				}

				obj = emails;
			}

			propertyBag.Write(LANDETRO_DLE_ARC_Emails, ref obj);
		}

		/// <summary>
		/// Adds source file
		/// </summary>
		/// <param name="envelope">Envelope</param>
		/// <param name="propertyBag">Propery bag</param>
		private void AddSource(Envelope envelope, IDLEPropertyBag propertyBag)
		{
			Trace.WriteLine("Adding source", _cat);

			object obj;
			// File.Exists returns false for a null, empty or missing path. Then both source data
			// keys get DBNull, and Compressed, SourceEncoded and Signature are not written at all.
			if (!File.Exists(envelope.Source.File))
			{
				obj = DBNull.Value;
				Trace.WriteLine("Source is not provided", _cat); 

				propertyBag.Write(LANDETRO_DLE_ARC_SourceData_FilePath, ref obj);
				propertyBag.Write(LANDETRO_DLE_ARC_SourceData_InMemory, ref obj);

				return; // no source was specified
			}

			Trace.WriteLine(
				"Source file: " + 
				envelope.Source.File + 
				" , compressed: " +
				envelope.Source.Compressed +
				" , encoded: " +
				envelope.Source.Encoded,
				_cat
				);

			// COMPRESSED
			obj = envelope.Source.Compressed;
			propertyBag.Write(LANDETRO_DLE_ARC_Compressed, ref obj);

			// SOURCE ENCODED
			obj = envelope.Source.Encoded;
			propertyBag.Write(LANDETRO_DLE_ARC_Source_Encoded, ref obj);

			// SOURCE FILE PATH
			obj = envelope.Source.File;
			// The source is passed by file path. The in-memory key is explicitly set to DBNull so
			// that only one of the two carries data.
			propertyBag.Write(LANDETRO_DLE_ARC_SourceData_FilePath, ref obj);
			obj = DBNull.Value;
			propertyBag.Write(LANDETRO_DLE_ARC_SourceData_InMemory, ref obj);

			// SIGNATURE

			obj = DBNull.Value;
			if (envelope.SourceSignature != null)
			{
				XmlTextWriter xmlWriter = null;
				try
				{
					XmlSerializer serializer = new XmlSerializer(
						typeof (EmailSignature)
						); 

					MemoryStream stream = new MemoryStream();
					// Serialization writes to an in-memory stream using the system default
					// encoding, and the same encoding decodes the bytes back to a string.
					xmlWriter = new XmlTextWriter(stream, Encoding.Default);

					serializer.Serialize(xmlWriter, envelope.SourceSignature);
					xmlWriter.Flush();

					// Mono's default encoding writes a byte order mark first, which the text does not keep.
					obj = Encoding.Default.GetString(stream.ToArray()).TrimStart('\uFEFF');
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Warning: Signature serialization failed - " + ex.ToString(), _cat);
					// A serialization failure only logs a warning and stores DBNull, so the item
					// is still submitted without a signature.
					obj = DBNull.Value;
				}
				finally
				{
					if (xmlWriter != null)
					{
						// Closing the writer also closes the underlying memory stream. The string
						// has already been taken from it by this point.
						xmlWriter.Close();
					}
				}
			}
			else
			{
				Trace.WriteLine("Warning: Signature not found", _cat);
			}
			propertyBag.Write(LANDETRO_DLE_ARC_Signature, ref obj);

		}

		/// <summary>
		/// Adds body. If body is not specified, empty text value is stored into DLE PB
		/// </summary>
		/// <param name="envelope">Envelope</param>
		/// <param name="propertyBag">Propery bag</param>
		private void AddBody(Envelope envelope, IDLEPropertyBag propertyBag)
		{
			Trace.WriteLine("Adding body", _cat);
			object obj;

			// Without a body file, only the two body data keys and an empty TextType are written.
			// BodyEncoded and BodyCharset are left out.
			if (!File.Exists(envelope.Body.File))
			{
				Trace.WriteLine("Body is not provided", _cat); 

				// Body file is not specified
				obj = DBNull.Value;
				propertyBag.Write(LANDETRO_DLE_ARC_BodyData_FilePath, ref obj);
				propertyBag.Write(LANDETRO_DLE_ARC_BodyData_InMemory, ref obj);

				// empty body type
				obj = LANDETRO_DLE_BODY_TYPE_NONE;
				propertyBag.Write(LANDETRO_DLE_ARC_Text_Type, ref obj);
				return;
			}
			else
			{
				Trace.WriteLine("Body file: " + envelope.Body.File, _cat);
			}

			// BODY ENCODED
			obj = envelope.Body.Encoded;
			propertyBag.Write(LANDETRO_DLE_ARC_Body_Encoded, ref obj);

			// FILE PATH
			obj = envelope.Body.File;
			propertyBag.Write(LANDETRO_DLE_ARC_BodyData_FilePath, ref obj);
			// obj stays DBNull when it reaches the switch, so a BodyType value other than None,
			// Text or Html results in DBNull being written as TextType.
			obj = DBNull.Value;
			propertyBag.Write(LANDETRO_DLE_ARC_BodyData_InMemory, ref obj);

			// TYPE
			// type holds file extension for body depending on type
			switch (envelope.Body.Type)
			{
				case BodyType.None:
					obj = LANDETRO_DLE_BODY_TYPE_NONE;
					break;
				case BodyType.Text:
					obj = LANDETRO_DLE_BODY_TYPE_TEXT;
					break;
				case BodyType.Html:
					obj = LANDETRO_DLE_BODY_TYPE_HTML;
					break;
			}
			propertyBag.Write(LANDETRO_DLE_ARC_Text_Type, ref obj);

			// CHARSET
			obj = envelope.Body.Charset;
			propertyBag.Write(LANDETRO_DLE_ARC_Body_Charset, ref obj);
		}



		/// <summary>
		/// Adds attachments
		/// </summary>
		/// <param name="envelope">Envelope</param>
		/// <param name="propertyBag">Propery bag</param>
		private void AddAttachments(Envelope envelope, IDLEPropertyBag propertyBag)
		{
			Trace.WriteLine("Adding attachments", _cat);

			object obj;
			
			// attachments count
			int count = envelope.Attachments.Count;
			// The count is written even when it is 0, so the DLE always receives AttachCount.
			obj = count;
			propertyBag.Write(LANDETRO_DLE_ARC_AttachCount, ref obj);
			if (count == 0)
			{
				obj = DBNull.Value;
				Trace.WriteLine("No attachments found", _cat);
			}
			else
			{
				// One row per attachment, with columns name and size. For example, three
				// attachments give an object[3,2].
				object[,] attachments = new object[count, 2];
				for( int i = 0; i < count; ++i )
				{
					EmailAttachment attachment = envelope.Attachments[i];
					attachments[i, 0] = attachment.Name;
					attachments[i, 1] = attachment.Size;
				}
				obj = attachments;
			}
			propertyBag.Write(LANDETRO_DLE_ARC_Attachments, ref obj);
		}

		/// <summary>
		/// Adds owners of the item
		/// </summary>
		/// <param name="envelope">Envelope</param>
		/// <param name="propertyBag">Propery bag</param>
		private void AddOwners(Envelope envelope, IDLEPropertyBag propertyBag)
		{
			Trace.WriteLine("Adding owners", _cat);

			object obj;
			int count = envelope.Owners.Count;
			if (count == 0)
			{
				obj = DBNull.Value;
				Trace.WriteLine("Warning: No owners found", _cat); 
			}
			else
			{
				// One row per owner, with columns Guid and IsPrimary flag. With no owners, DBNull
				// is written and only a warning is traced.
				object[,] owners = new object[count, 2];

				for( int i = 0; i < count; ++i )
				{
					EmailUser user = envelope.Owners[i];
					owners[i, 0] = user.Guid;
					owners[i, 1] = user.IsPrimary;
				}
				obj = owners;
			}
			propertyBag.Write(LANDETRO_DLE_ARC_Owners, ref obj);
		}


		/// <summary>
		/// Generates thread id
		/// </summary>
		/// <param name="source">Thread index part from the header</param>
		/// <returns>Hash value in integer</returns>
		private int GenerateCrc32Hash(string source)
		{
			UnicodeEncoding encoder = new UnicodeEncoding();
			// UnicodeEncoding produces UTF-16 little-endian bytes, two per character, so the
			// 44-character prefix hashes 88 bytes.
			byte[] value = encoder.GetBytes(source);

			Crc32Managed hasher = new Crc32Managed();
			byte[] hData = hasher.ComputeHash(value);
			

			int result = 0;

			// Assembles the hash bytes little-endian, with byte i shifted left by 8*i. For a
			// 4-byte hash {0x01,0x02,0x03,0x04}, the result is 0x04030201. A set top bit gives a
			// negative int.
			for (int i = 0; i < hData.Length; i++)
			{
				result += (hData[i] << i*8);
			}

			return result;
		}


	#region IDisposable and methods

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Both the explicit path and the finalizer release the COM logger the same way. Afterwards
		/// disposed is true, so repeated calls do nothing.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			// Free unmanaged resources such as COM objects here
			if (!disposed && dleLog != null)
			{
				int refCount = 0;
				do
				{
					// Repeats until the wrapper count reaches 0, so every runtime reference to the
					// logger is dropped before the field is cleared.
					refCount = Marshal.IsComObject(dleLog) ? Marshal.ReleaseComObject(dleLog) : 0;
				}
				while (refCount > 0);
				dleLog = null;
			}
			
			disposed = true;
		}


		~LogSubmit()
		{
			// Runs only if Dispose was never called, because Dispose suppresses finalization.
			Dispose(false);
		}


	#endregion
	}
}
