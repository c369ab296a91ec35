/*
 * Serves one archived message, chosen by the ID and ConnectionID query parameters, in one of three
 * ways: streamed to the browser as an .eml download, forwarded by email as an attachment, or
 * checked against its stored HMAC signature. Page_Load parses the parameters into the connection,
 * messageId and messageSize fields, which Display, Send and Verify then read. Each mode loads the
 * message source through the DAL with tokens from the users list, and in the full-access case
 * passes only the first token. Sources may be gzip-compressed and are decompressed with
 * SharpZipLib where needed. Invalid parameters and missing messages are reported through
 * PrintError.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Serialization;

using BradaTro.Ada.Security;
using BradaTro.Dal;
using BradaTro.Enveloping;
using BradaTro.Web.Code;
using BradaTro.Web.UserControls;
using LANDETRO.Common;

using ICSharpCode.SharpZipLib.GZip;

using IXROREL.NS;

namespace BradaTro.Web
{
	public class source : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label txtError;

		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;

		protected BradaTro.Web.UserControls.ConnectionsList connectionsList;
		protected BradaTro.Web.UserControls.UsersList usersList;
		
		private const string _cat = "WebSource";
		/// <summary>
		/// DAL connection for the ConnectionID parameter, created in Page_Load and read by Display,
		/// Send and Verify.
		/// </summary>
		private IDalConnection connection;
		private int messageId;
		/// <summary>
		/// Value of the optional Size parameter; stays 0 when absent or unparseable, and Display
		/// then sends no Content-Length.
		/// </summary>
		private int messageSize;
		protected System.Web.UI.WebControls.Label txtResult;
		protected System.Web.UI.WebControls.Label txtBack;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Trace
			System.Diagnostics.Trace.WriteLine("Loading. SessionID: "+Session.SessionID+", user:"+User.Identity.Name+", ip:"+Request.UserHostAddress, _cat);
			
			// Both lists are bound before the parameters are examined, so the connection can be
			// selected afterwards and the users list can supply tokens.
			connectionsList.DataBind();
			usersList.DataBind();

			// Load messageId
			string sId = Request.QueryString["ID"];
			if (sId == "")
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}
			// A non-numeric or out-of-range ID ends the request with the InvalidID message.
			try
			{
				messageId = Convert.ToInt32(sId);
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// Load type
			string sType = Request.QueryString["ConnectionID"];
			// A missing ConnectionID gives the same InvalidID message as a bad message ID.
			if (sType == "")
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// Connect
			int connectionId;
			// Parsing the id and creating its DAL connection share one try, so a failure in either
			// is reported as InvalidID.
			try
			{
				connectionId = Convert.ToInt32(sType);

				System.Diagnostics.Trace.WriteLine("Loading DAL", _cat);
				DalHelper dalHelper = new DalHelper(this.Context);
				connection = dalHelper.CreateDalConnection(connectionId);
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// Load size
			string sSize = Request.QueryString["Size"];
			// Size is optional; a bad value is ignored and leaves messageSize at 0.
			if (sSize != "")
			{
				try
				{
					messageSize = Convert.ToInt32(sSize);
				}
				catch
				{
				}
			}

			// Initialize controls : select connection, load users
			try
			{
				// Any exception from selecting the connection is also reported as an invalid ID.
				connectionsList.SelectedConnection = connectionId;
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// Trace
			System.Diagnostics.Trace.WriteLine("MessageID: "+messageId+", connection:"+connectionId, _cat);

			// Is this a Send message or a display message?
			string strSendTo = Request.QueryString["SendTo"];
			// A SendTo parameter selects email forwarding; otherwise a Verify parameter selects
			// signature checking, and anything else a download.
			if (strSendTo != null)
			{
				// Security requires this request to have an extra parameter, 
				// for authentication. The token is just a handshake, printed
				// in a JavaScript confirmation box in send.aspx page before email
				// request is performed.
				string guid = Request.QueryString["guid"];
				// A missing or mismatching guid returns silently, so nothing is sent and no error
				// is shown.
				if (guid == null || guid.Length == 0)
					return;

				// Check the guid was issued by send.aspx
				if (Session["send_message"] == null)
					return;

				// Check the JavaScript-read guid matches our session.
				if (Session["send_message"].ToString() != guid)
					return;

				// 1. Get email address - from "strSendTo".
				string recipientEmail = strSendTo;

				// Send without processing user confirmation
				System.Diagnostics.Trace.WriteLine("Send requested to: "+recipientEmail, _cat);

				// 2. Load admin email from configuration
				System.Diagnostics.Trace.WriteLine("Loading sender from config", _cat);

				ConfigurationHelper chlp = new ConfigurationHelper(this.Context);
				string bradatroEmail = chlp.Other.AdminEmail;

				System.Diagnostics.Trace.WriteLine("Send from: "+bradatroEmail, _cat);

				// 3. Invoke sending code.
				Send(bradatroEmail, recipientEmail);

				// Removed once Send returns, so the same guid cannot start another send.
				Session.Remove("send_message");
			}
			else if (Request.QueryString["Verify"] != null
				&& Request.QueryString["SendTo"] != "")
			{
				// Trace
				System.Diagnostics.Trace.WriteLine("Verification requested", _cat);

				// Execute verification.
				Verify();
			}
			else
			{
				// Trace
				System.Diagnostics.Trace.WriteLine("Download requested", _cat);

				// Call query.
				Display();
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Error += new System.EventHandler(this.source_Error);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		/// <summary>
		/// Streams the message source to the client as an attachment and ends the response. A
		/// compressed source is passed through unchanged with a gzip Content-Encoding when the
		/// browser accepts gzip; otherwise it is decompressed on the fly.
		/// </summary>
		private void Display()
		{
			int connectionId = connectionsList.SelectedConnection;
			
			System.Diagnostics.Trace.WriteLine("Fill data. Connection:"+connectionId+", message:"+messageId, _cat);

			// Request tokens.
			System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);

			bool isFA;
			AdaToken[] tokens = usersList.GetAllTokens(out isFA);

			// Load mime content.
			Stream strContent = null;
			Stream strData = null;
			bool bContentCompressed = false;
			string strSignature = null;
			try
			{
				// In the full-access case only tokens[0] is passed, so the array must not be
				// empty.
				if (!isFA)
				{
					// Load source.
					System.Diagnostics.Trace.WriteLine("Tokens: "+tokens.Length, _cat);
					strContent = connection.GetSourceStream(messageId, tokens, out bContentCompressed, out strSignature);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("FA token passed", _cat);

					// Use only the FA admin token.
					strContent = connection.GetSourceStream(messageId, tokens[0], out bContentCompressed, out strSignature);
				}
				if (strContent == null)
				{
					PrintError(StringsProvider1.GetString(txtError, "NotFound"));
					return;
				}

				System.Diagnostics.Trace.WriteLine("Compressed: "+bContentCompressed, _cat);

				// Start the response with the attachment.
				Response.Buffer = false;
				Response.Clear();
				Response.ContentType = "application/octet-stream";
				Response.AddHeader("Content-Disposition", "attachment; filename=mailarchive_"+messageId+"_"+connectionId+".eml");

				// For decompression.
				bool decompressForBrowser = false;
				if (bContentCompressed)
				{
					// Check browser capabilities for gzip compressed content.
					String encodings = Request.Headers.Get("Accept-Encoding");
					// IndexOf finds "gzip" anywhere in the header, so a value such as "gzip,
					// deflate" qualifies.
					if (encodings != null && encodings.IndexOf("gzip")>= 0)
					{
						// Browser supports GZip - use this.
						Response.AppendHeader("Content-Encoding", "gzip");				
					
						decompressForBrowser = false;
					}	
					else
					{
						// Need to decompress.
						decompressForBrowser = true;						
					}
				}

                if (decompressForBrowser)
					strData = new GZipInputStream(strContent);
				else
					strData = strContent;

				// Write data.
				byte[] buffer = new byte[5120];
				
				// Append header with size - necessary in Flash.
				if (messageSize > 0)
					Response.AppendHeader("Content-Length", messageSize.ToString());

				// Loop.
				System.Diagnostics.Trace.WriteLine("Writing data", _cat);

				// Copies in 5120-byte chunks until Read returns 0 or the client disconnects.
				int read = strData.Read(buffer, 0, buffer.Length);
				while (read > 0 && Response.IsClientConnected)
				{
					// Write to output.
					Response.OutputStream.Write(buffer, 0, read);

					read = strData.Read(buffer, 0, buffer.Length);
				}
				System.Diagnostics.Trace.WriteLine("Done", _cat);
			}
			finally
			{
				// strData is closed first; when it wraps strContent for decompression, the
				// underlying stream is closed as well, and when both are the same stream it is
				// closed only once.
				if (strData != null)
				{
					strData.Close();
				}
				if (strData != strContent)
				{
					if (strContent != null)
						strContent.Close();
				}
			}
			// Response.End stops further page processing, so no page markup is appended to the
			// downloaded file.
			Response.Flush();
			Response.End();
		}

		/// <summary>
		/// Forwards the message source as a message/rfc822 attachment of a templated notification
		/// sent from bradatroEmail to recipientEmail. A compressed source is always decompressed
		/// here, whatever the browser accepts. The message subject and the selected user's display
		/// and account names fill the [SUBJECT] and [USER] placeholders. Work on the notification
		/// runs under the requesting user's Windows identity, and any exception there is traced and
		/// rethrown to source_Error.
		/// </summary>
		private void Send(string bradatroEmail, string recipientEmail)
		{
			System.Diagnostics.Trace.WriteLine("Send email as attachment", _cat);

			int connectionId = connectionsList.SelectedConnection;

			System.Diagnostics.Trace.WriteLine("Fill data. Connection:"+connectionId+", message:"+messageId, _cat);

			// Request tokens.
			System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);

			bool isFA;
			AdaToken[] tokens = usersList.GetAllTokens(out isFA);

			// Load content
			Stream strContent = null;
			Stream strData = null;
			bool bContentCompressed = false;
			string strSignature = null;
            try
			{
				DalMessage message;
				if (!isFA)
				{
					// Load source.
					System.Diagnostics.Trace.WriteLine("Tokens: "+tokens.Length, _cat);
					strContent = connection.GetSourceStream(messageId, tokens, out bContentCompressed, out strSignature);

					// Set subject.
					message = connection.GetMessage(messageId, tokens);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("FA token passed", _cat);

					// Use only the FA admin token.
					strContent = connection.GetSourceStream(messageId, tokens[0], out bContentCompressed, out strSignature);

					// Set subject.
					message = connection.GetMessage(messageId, tokens[0]);
				}
				// Both the source and the message record are required; the record supplies the
				// subject for the template.
				if (strContent == null || message == null)
				{			
					PrintError(StringsProvider1.GetString(txtError, "NotFound"));
					return;
				}

				System.Diagnostics.Trace.WriteLine("Compressed: "+bContentCompressed, _cat);

				if (bContentCompressed)
					strData = new GZipInputStream(strContent);
				else
					strData = strContent;
				
				// Load templates.
				Hashtable templates = new Hashtable();
				// These placeholders are replaced by ResolveTemplates only after the attachment
				// has been written.
				templates.Add("[SUBJECT]", message.Subject);
				templates.Add("[USER]", usersList.SelectedUser.DisplayName + " (" + usersList.SelectedUser.Name + ")");

				System.Diagnostics.Trace.WriteLine("Creating NS", _cat);

				// Impersonate user.
				try
				{
					WindowsImpersonationContext ctx = null;
					try
					{
						// The cast throws unless the request carries a Windows identity; the
						// notification code below runs as that user until Undo in the finally.
						ctx = ((System.Security.Principal.WindowsIdentity)this.User.Identity).Impersonate();
					
						using (NotificationObject no = new NotificationObject("http://templates.landetro.com/mailarchiver/forwardemail"))
						{
							// Message envelope.
							MessageEnvelope me = new MessageEnvelope();
							me.Sender = bradatroEmail;
							me.AddRecipient(recipientEmail);

							// Message attcahment.
							using (AttachmentObject ao = no.AddAttachment("message/rfc822", "mailarchive_"+messageId+"_"+connectionId+".eml"))
							{
							
								// Load content.
								byte[] buffer = new byte[512000];
								// Reads in 512000-byte chunks because ao.Write takes a whole array
								// with no length argument.
								int read = strData.Read(buffer, 0, buffer.Length);

								// Loop.
								while (read > 0 && Response.IsClientConnected)
								{
									// Write to output.
									if (read<buffer.Length)
									{
										// Special last case - truncate data.
										byte[] target = new byte[read];
										// A read shorter than the buffer is copied into an array
										// of exactly that size; for example, if each read fills
										// the buffer, a 1,200,000-byte message is written as
										// 512000, 512000 and then a 176000-byte copy.
										Array.Copy(buffer, target, read);
										ao.Write(target);
									}
									else
										ao.Write(buffer);

									read = strData.Read(buffer, 0, buffer.Length);
								}
						
								// Flush.
								ao.Flush();

								// Templates.
								no.ResolveTemplates(templates);

								// Submit for processing.
								no.Submit(me);

								// Feedback.
								txtResult.Text = String.Format(StringsProvider1.GetString(txtResult, "FORMAT"), recipientEmail);
							}
						}
					}
					finally
					{
						ctx.Undo();
					}
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine("Error: NS - "+ex.Message, _cat);
					// Rethrown after tracing so the page's Error handler shows the message.
					throw;
				}
				System.Diagnostics.Trace.WriteLine("Done", _cat);
			}
			finally
			{
				if (strData != null)
				{
					strData.Close();
				}
				if (strData != strContent)
				{
					if (strContent != null)
						strContent.Close();
				}
			}
		}

		/// <summary>
		/// Shows the error label and hides the result label; the rest of the page still renders
		/// normally.
		/// </summary>
		private void PrintError(string strError)
		{
			txtError.Text = strError;
			txtError.Visible = true;
			txtResult.Visible = false;
		}
		/// <summary>
		/// Same handling as the search page: the error is cleared and shown through ErrorMessage,
		/// with localized content when the exception is a LocalizedException.
		/// </summary>
		private void source_Error(object sender, System.EventArgs e)
		{
			LocalizedException lex = Server.GetLastError() as LocalizedException;
			if (lex != null)
			{
				System.Diagnostics.Trace.WriteLine("Error: Application error : "+lex.Message, _cat);
				
				Server.ClearError();
				ErrorMessage.DisplayMessage(this.Page, lex);
			}
			else
			{
				System.Diagnostics.Trace.WriteLine("Unknown Error: "+Server.GetLastError().Message, _cat);
				Exception ex = Server.GetLastError();
				
				Server.ClearError();
				ErrorMessage.DisplayMessage(this.Page, ex.Message);
			}
		}

		/// <summary>
		/// Recomputes an HMAC-SHA1 over the message source with the configured key and compares it
		/// to the signature stored with the message, an XML-serialized EmailSignature. Each failure
		/// ends in PrintError with its own message: no signature, unreadable signature, no admin
		/// rights or mismatch. The outer catch turns anything else into VerifyFailed. On success,
		/// the certificate bytes from the signature are decoded into the result text.
		/// </summary>
		private void Verify()
		{
			int connectionId = connectionsList.SelectedConnection;
			
			System.Diagnostics.Trace.WriteLine("Fill data. Connection:"+connectionId+", message:"+messageId, _cat);

			// Request tokens.
			System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);

			bool isFA;
			AdaToken[] tokens = usersList.GetAllTokens(out isFA);

			// Load mime content.
			Stream strContent = null;
			Stream strData = null;
			bool isCompressed = false;
			string strSignature = null;
			try
			{
				DalMessage message;
				if (!isFA)
				{
					// Load source.
					System.Diagnostics.Trace.WriteLine("Tokens: "+tokens.Length, _cat);
					strContent = connection.GetSourceStream(messageId, tokens, out isCompressed, out strSignature);

					// Set subject.
					message = connection.GetMessage(messageId, tokens);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("FA token passed", _cat);

					// Use only the FA admin token.
					strContent = connection.GetSourceStream(messageId, tokens[0], out isCompressed, out strSignature);

					// Set subject.
					message = connection.GetMessage(messageId, tokens[0]);
				}
				if (strContent == null || message == null)
				{
					PrintError(StringsProvider1.GetString(txtError, "NotFound"));
					return;
				}

				// We must have a signature.
				if (strSignature == null || strSignature == "")
				{
					System.Diagnostics.Trace.WriteLine("Warning: No signature present", _cat);
					PrintError(StringsProvider1.GetString(txtError, "VerifyNoSignature"));
					return;
				}

				System.Diagnostics.Trace.WriteLine("Compressed: "+isCompressed, _cat);
				// Create source, handle compression								
				if (isCompressed)
					strData = new GZipInputStream(strContent);
				else
					strData = strContent;

				// Parse signature data.
				System.Diagnostics.Trace.WriteLine("Reading signature", _cat);
				StringReader sr = null;
				EmailSignature es = null;
				try
				{
					sr = new StringReader(strSignature);

					// The reader refuses DTDs and resolves no external resources while the
					// signature XML is parsed.
					XmlReaderSettings settings = new XmlReaderSettings();
					settings.ProhibitDtd = true;
					settings.XmlResolver = null;

					XmlSerializer ser = new XmlSerializer ( typeof(EmailSignature) ) ;
					es = (EmailSignature)ser.Deserialize(XmlReader.Create(sr, settings));
				}
				catch (Exception ex)
				{
					// Ignore.
					System.Diagnostics.Trace.WriteLine("Error: Cannot read signature - "+ex.Message, _cat);
					PrintError(StringsProvider1.GetString(txtError, "VerifyFailed"));
					return;
				}
				finally
				{
					if (sr != null)
						sr.Close();
				}

				System.Diagnostics.Trace.WriteLine("Reading decryption key", _cat);
				byte[] key = null;
				try
				{
					// A SecurityException while reading the key is reported as VerifyNotAdmin, and
					// any other failure as VerifyFailed.
					ConfigurationHelper chlp = new ConfigurationHelper(this.Context);
					key = chlp.GetDecryptionKey();
				}
				catch (System.Security.SecurityException se)
				{
					System.Diagnostics.Trace.WriteLine("Warning: Not admin - "+se.Message, _cat);
					PrintError(StringsProvider1.GetString(txtError, "VerifyNotAdmin"));
					return;
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine("Error: Cannot read configuration - "+ex.Message, _cat);
					PrintError(StringsProvider1.GetString(txtError, "VerifyFailed"));
					return;
				}

				byte[] hash = null;
				try
				{
					// Verify.
					string strHasherName = "HMACSHA1";
					// When the source is compressed the hash runs over the decompressed stream, so
					// a match requires the stored signature to cover the uncompressed message.
					KeyedHashAlgorithm hasher = KeyedHashAlgorithm.Create(strHasherName);
					hasher.Key = key;

					System.Diagnostics.Trace.WriteLine("Computing hash...", _cat);

					// Compute hash on the content.
					hash = hasher.ComputeHash(strData);
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine("Error: Hashing error - "+ex.Message, _cat);
					PrintError(StringsProvider1.GetString(txtError, "VerifyFailed"));
					return;
				}

				// Verify hash.
				if (!CompareArrays(hash, es.Signature))
				{
					System.Diagnostics.Trace.WriteLine("Warning: verification failed", _cat);
					PrintError(StringsProvider1.GetString(txtError, "VerifyFailed"));
					return;
				}

				// If we reached this, the verification has passed.
				txtResult.Text = StringsProvider1.GetString(txtResult, "VERIFYOK");					
				// Show the certificate.
				txtResult.Text = String.Format(StringsProvider1.GetString(txtResult, "VERIFYOK"), System.Text.Encoding.Default.GetString(es.Certificate));

				System.Diagnostics.Trace.WriteLine("Done", _cat);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("Error: unknown error - "+ex.Message, _cat);
				PrintError(StringsProvider1.GetString(txtError, "VerifyFailed"));
			}
			finally
			{
				if (strData != null)
				{
					strData.Close();
				}
				if (strData != strContent)
				{
					if (strContent != null)
						strContent.Close();
				}
			}
		}

		/// <summary>
		/// Returns true only when both arrays have the same length and equal bytes at every index,
		/// stopping at the first difference. A null argument throws, which Verify's outer catch
		/// reports as VerifyFailed.
		/// </summary>
		private static bool CompareArrays(byte[] arr1, byte[] arr2)
		{
			if (arr1.Length != arr2.Length)
				return false;

			for (int i=0; i<arr1.Length; i++)
			{
				if (arr1[i] != arr2[i])
					return false;
			}

			return true;
		}
    }
}
