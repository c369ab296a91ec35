/*
 * Loads a MIME message from a .NET stream into a CDO message and lets callers read its header
 * block and pull out attachments by position. The constructor opens the message, and Headers and
 * GetAttachment both read that shared object. Attachments are found by a depth-first walk over the
 * body part tree, counting named parts in order. Close releases the COM message.
 */
using System;
using System.IO;
using System.Diagnostics;

using ADODB;

namespace BradaTro.Utilities
{
	public class MailSplitter
	{
		private const string _cat = "MailSplit";
		#region Constructor
		public MailSplitter(System.IO.Stream strm)
		{
			try
			{
				Trace.WriteLine("Creating auxilary message...",_cat);
				_msg = new CDOEXLib.Message ();
				// The CDO data source opens from a COM IStream, so the managed stream is wrapped
				// first.
				System.Runtime.InteropServices.UCOMIStream stream = new ManagedIStream (strm);
				_msg.DataSource.OpenObject( stream, "IStream");
			}
			catch(Exception ex)
			{
				Trace.WriteLine(string.Format("ERROR: Exception occured while opening mail stream[{0}]",ex.Message),_cat);
				throw;
			}
		}
		#endregion

		#region Public Properties
		public string Headers
		{
			get
			{
				// Only a non-empty result is cached, so a message whose first line is blank is
				// read again on every call.
				if(_sHeaders.Length > 0)
					return _sHeaders;
				try
				{
					System.Text.StringBuilder strHeaders = new System.Text.StringBuilder();
					ADODB.Stream adoStrm = _msg.GetStream ();
					adoStrm.Position = 0 ;
					adoStrm.Type = StreamTypeEnum.adTypeText;
					adoStrm.Charset = "us-ascii";
					 
					while( true )
					{
						// -2 reads one line; the first empty line is the blank separator ending
						// the header block, so the body is never read.
						string strLine = adoStrm.ReadText(-2);
						if(strLine.Length == 0)
							break;
						strHeaders.AppendFormat("{0}\r\n",strLine);
					}

					_sHeaders = strHeaders.ToString();
					return _sHeaders;
				}
				catch(Exception ex)
				{
					Trace.WriteLine(string.Format("ERROR: Exception while retrieving the headers[{0}]",ex.Message),_cat);
					throw;
				}
			}
		}
		
		#endregion

		#region Public Methods
		/// <summary>
		/// id is zero-based in walk order: for a body part, then a.pdf, then a nested part holding
		/// b.png, id 0 gives a.pdf and id 1 gives b.png. Returns null when no part has that index.
		/// </summary>
		public System.IO.Stream GetAttachment( int id)
		{
			ADODB.Stream iStrm = null;
			int iCurIdx = 0;

			EnumerateAttachments( _msg.BodyPart, ref iCurIdx, id,  ref iStrm);

			if(iStrm != null)
			{
				// due to streaming issues must convert the attachment stream
				iStrm.Position = 0;
				// Rewinds and switches to binary so the content is read as bytes from the start.
				iStrm.Type = StreamTypeEnum.adTypeBinary;
				
				ADOStream attachmentStream = new ADOStream(iStrm);

				return attachmentStream;
			}
			else
				Trace.WriteLine("WARNING: Did not seem to have found the attachment", _cat);
			return null;
		}
		#endregion

		#region Private Members
		private CDOEXLib.IMessage _msg = null;
		private string _sHeaders = string.Empty;

		/// <summary>
		/// Returns false to stop the whole walk, because the target was found or an error occurred,
		/// and true to go on; iCurrentIdx carries the running count through the recursion.
		/// </summary>
		bool EnumerateAttachments(CDOEXLib.IBodyPart bodyPart, ref int iCurrentIdx, int iTargetIdx, ref ADODB.Stream resultStream)
		{
			string sFileName = bodyPart.FileName ;

			try
			{
				if(sFileName == string.Empty && bodyPart.ContentMediaType.ToLower() == "message/rfc822")
				{
					//an embedded message itself is considered an attachemnt, 
					//so give it a file name based on its subject
					CDOEXLib.Message message = new CDOEXLib.MessageClass();
					try
					{
						CDOEXLib.IDataSource dataSource = message.DataSource;
						dataSource.OpenObject(bodyPart, "IBodyPart");

						sFileName = message.Subject+".eml";
					}
					catch(Exception ex)
					{
						Trace.WriteLine("WARNING: Cannot process attached email. "+ex.Message, _cat);
						sFileName = "message.eml";
					}
					finally
					{
						if(System.Runtime.InteropServices.Marshal.IsComObject(message)) System.Runtime.InteropServices.Marshal.ReleaseComObject(message);
					}
				}

				// A named part counts as one attachment and its sub-parts are not walked, so an
				// embedded message yields a single .eml entry.
				if(sFileName != string.Empty)
				{
					//this is an attachment, so if it is our target
					//return the stream, else increment the idx, but don't bother returning
					if(iCurrentIdx == iTargetIdx)
					{
						try
						{
                            resultStream = bodyPart.GetDecodedContentStream ();
						}
						catch(Exception ex)
						{
							Trace.WriteLine(string.Format("WARNING: EnumerateAttachments: failed to get decoded stream[{0}], retrieving encoded one...",ex.Message),_cat);
							resultStream = bodyPart.GetStream ();
							Trace.WriteLine("EnumerateAttachments: failed to get decoded stream, retrieving encoded one...ok",_cat);
						}
						return false;
					}
					else
						++iCurrentIdx;
				}
				else
				{
					foreach( CDOEXLib.IBodyPart subPart in bodyPart.BodyParts)
					{
						if(!EnumerateAttachments(subPart, ref iCurrentIdx, iTargetIdx,  ref resultStream))
							return false;
					}
				}
			}
			catch(Exception ex)
			{
				// Any failure ends the walk, leaving resultStream unset unless the target was
				// already reached.
				Trace.WriteLine(string.Format("ERROR: EnumerateAttachments: failed to enumerate attachments[{0}]",ex.Message),_cat);
				return false;
			}
			return true;
		}
		#endregion

		#region Cleanup

		public void Close()
		{
			if(System.Runtime.InteropServices.Marshal.IsComObject(_msg)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_msg);
		}

		#endregion
	}
}
