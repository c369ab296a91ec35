/*
 * Streams one attachment of a stored mail message to the browser as a download. Page_Load reads
 * ID, ConnectionID and AID from the query string, opens a DAL connection and selects it in
 * connectionsList. Any parse or lookup failure shows the localized InvalidID text in txtError and
 * stops. Display fetches the message and its raw source with tokens from usersList, unpacks the
 * source through SourceHelper, has MailSplitter extract attachment AID, and writes it out in
 * chunks before ending the response.
 */
namespace BradaTro.Web
{
	using System;
	using System.IO;
	using System.Diagnostics;
	
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using LANDETRO.Common.Web.Localization;
	using LANDETRO.Common;
	
	using BradaTro.Dal;
	using BradaTro.Utilities;
	using BradaTro.Web.Code;
	using BradaTro.Web.UserControls;

	/// <summary>
	/// Summary description for attachment.
	/// </summary>
	public class attachment : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label 	txtError;
		protected 	StringsProvider 				StringsProvider1;
        protected BradaTro.Web.UserControls.ConnectionsList connectionsList;
        protected BradaTro.Web.UserControls.UsersList      usersList;
        /// <summary>
        /// Opened in Page_Load from ConnectionID and used by Display for both the message and the
        /// source lookups.
        /// </summary>
        private	IDalConnection				connection;
        private int 						messageId;
		/// <summary>
		/// Zero-based index, used both for message.Attachments and for the splitter.
		/// </summary>
		private int							attachmentId;
        private const string _cat = "WebAttachment";
		
		private void Page_Load(object sender, System.EventArgs e)
		{
            // Loading page
            System.Diagnostics.Trace.WriteLine("Loading. SessionID: "+Session.SessionID+", user:"+User.Identity.Name+", ip:"+Request.UserHostAddress, _cat);

			// Both user controls are bound before any query value is checked, so they are ready
			// when SelectedConnection is set and when Display asks usersList for tokens.
			connectionsList.DataBind();
			usersList.DataBind();

			// validate ID
			string strID = Request.QueryString["ID"];
			if (strID == "")
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// calculate message id
			try
			{
				// Text such as "12a" or "99999999999" makes Convert.ToInt32 throw, and the catch
				// reports it as InvalidID. The first failure ends Page_Load, so Display never runs
				// with a partial set of ids.
				messageId = Convert.ToInt32(strID);
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// validate ID
			string strConnection = Request.QueryString["ConnectionID"];
			if (strConnection == "")
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// calculate connection id
			int nConnectionID;
			try
			{
				nConnectionID  = Convert.ToInt32(strConnection);
				System.Diagnostics.Trace.WriteLine("Loading DAL", _cat);
				
				// The connection is created inside the same try, so a connection id that fails
				// here is also reported as InvalidID.
				DalHelper helper = new DalHelper(this.Context);
                connection = helper.CreateDalConnection(nConnectionID);
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// validate AID
			string strAid = Request.QueryString["AID"];
			if (strAid == "")
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// calculate attachment id
			try
			{
				attachmentId = Convert.ToInt32(strAid);
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			try
			{
				// An exception from setting the selection is reported as InvalidID. Display reads
				// the connection id back from this property, not from the query string.
				connectionsList.SelectedConnection = nConnectionID;
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			System.Diagnostics.Trace.WriteLine("MessageID: "+messageId+" , attachid: "+attachmentId+", connection:"+nConnectionID, _cat);
			Display();
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs before base.OnInit so the Load and Error handlers are
			// attached before those events can fire.
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
		    this.Load += new EventHandler(Page_Load);
			this.Error += new System.EventHandler(attachment_Error);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();

		}
		#endregion

		/// <summary>
		/// Get and display attachment
		/// </summary>
		private void Display()
		{
			// get connection id
			int nConnectionID = connectionsList.SelectedConnection;

			System.Diagnostics.Trace.WriteLine("Fill data. Connection:"+nConnectionID+", message:"+this.messageId, _cat);

			// Getting all tokens
			System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);
			// GetAllTokens sets fa. When fa is true only authTokens[0] is passed to the DAL;
			// otherwise the whole array is passed.
			bool fa;
             BradaTro.Ada.Security.AdaToken[] authTokens;
			authTokens = usersList.GetAllTokens(out fa);
			
			// Calling structured methods
            DalMessage message;
			Stream rawSource;
            Stream rawAttachment;
            MailSplitter splitter;
            bool compressed;
            string sourceInfo;
            
            // Starting at null lets the finally block tell which objects were opened when an
            // exception cuts the try short.
            rawSource = null;
            compressed = false;
            sourceInfo = null;
            splitter = null;
            rawAttachment = null;

			try			
			{
				if (!fa)
				{
					System.Diagnostics.Trace.WriteLine("Tokens: "+authTokens.Length, _cat);
					message =  connection.GetMessage(this.messageId, authTokens);
					rawSource = connection.GetSourceStream(this.messageId, authTokens, out compressed, out sourceInfo);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("FA token passed", _cat);
					message =  connection.GetMessage(this.messageId, authTokens[0]);
					rawSource = connection.GetSourceStream(this.messageId, authTokens[0], out compressed, out sourceInfo);
				}

				// Checking that message and body returned
				if (rawSource == null || message == null)
				{
					// Returning here still runs the finally block, which closes rawSource if it
					// was obtained.
					PrintError(StringsProvider1.GetString(this.txtError, "NotFound"));
					return;
				}

				// Checking that attachmentId is correct
				if (this.attachmentId >= message.Attachments.Count)
				{
					// Only an index past the end is rejected. For example, AID=3 with three
					// attachments (indices 0 to 2) shows InvalidID.
					PrintError(StringsProvider1.GetString(this.txtError, "InvalidID"));
					return;
				}
                    
				System.Diagnostics.Trace.WriteLine("Attachment: "+message.Attachments[attachmentId].FileName+
					", compressed: "+compressed, _cat);

				// Creating unpacker
				using(SourceHelper unpacker = new SourceHelper(rawSource, compressed))
				{
					// unpacking
					Stream unpackedSource = unpacker.DumpSource();
					// After DumpSource returns, only unpackedSource is read, so the packed source
					// is closed here, before the splitter is built.
					rawSource.Close();

					System.Diagnostics.Trace.WriteLine("Loading splitter", _cat);
					
					// Creting splitter
					splitter = new MailSplitter(unpackedSource);
					
					// Loading attachment
					System.Diagnostics.Trace.WriteLine("Loading attachment: "+attachmentId, _cat);
					// The same index selects the file name from message.Attachments and the data
					// from the splitter, so both must list attachments in the same order.
					rawAttachment = splitter.GetAttachment(this.attachmentId);
					
					System.Diagnostics.Trace.WriteLine("Attachment size: "+rawAttachment.Length, _cat);
					
					// Formatting response
					Response.Buffer = false;
					// With buffering off, each chunk goes to the client as it is written. Clear
					// drops any output produced so far.
					Response.Clear();
					Response.ContentType			= "application/octet-stream";
					string encodedFileName = EncodeFileName(message.Attachments[this.attachmentId].FileName);
					Response.AddHeader			("Content-Disposition", "attachment; filename=\"" + 
						encodedFileName + "\"; filename*=UTF-8''" + encodedFileName);
					
					// Trying to config content-length
					if (rawAttachment.Length > 0)
					{
						// Content-Length is sent only for a positive length; an empty attachment
						// goes out without it.
						Response.AppendHeader("Content-Length",	rawAttachment.Length.ToString());
					}

					// sending attachment
					System.Diagnostics.Trace.WriteLine("Writing data", _cat);
					
					byte[] buf = new byte[5120];
					int bytesCount = rawAttachment.Read(buf, 0, buf.Length);
					
					// Copying stops at end of stream or as soon as the client disconnects.
					while (bytesCount > 0 && Response.IsClientConnected)
					{
						Response.OutputStream.Write(buf, 0, bytesCount);
						bytesCount = rawAttachment.Read(buf, 0, buf.Length);
					}
				}
			}
			finally
			{
				// releasing resources	
				if (rawAttachment != null) {rawAttachment.Close();}
				// Closed in reverse order of creation, whether the copy finished, returned early
				// or threw.
				if (splitter != null) {splitter.Close();}
				if (rawSource != null) {rawSource.Close();}
			}

            System.Diagnostics.Trace.WriteLine("Done", _cat);
			// Flush sends what remains, and End stops the request so the page markup is not
			// appended to the file. The early returns above skip this, so the page renders with
			// the error label instead.
			Response.Flush();
			Response.End();
		}

		/// <summary>
		/// print error on width.
		/// </summary>
		/// <param name="strError">texrt to print</param>
		private void PrintError(string strError)
		{
			// Callers return right after this call, so the page renders showing only this message.
			txtError.Text = strError;
			txtError.Visible = true;
		}

		/// <summary>
		/// Percent-encode a file name for the Content-Disposition header.
		/// </summary>
		private static string EncodeFileName(string fileName)
		{
			// Example: "my file (1).txt" becomes "my+file+(1).txt" from UrlEncode, then
			// "my%20file%20%281%29.txt" after the replacements. A null name is encoded as an empty
			// one.
			string encoded = HttpUtility.UrlEncode(fileName == null ? "" : fileName, System.Text.Encoding.UTF8);
			return encoded.Replace("+", "%20").Replace("'", "%27").Replace("(", "%28").Replace(")", "%29").Replace("*", "%2A");
		}

        /// <summary>
        /// A LocalizedException is shown with its localized content and any other exception by its
        /// message text. ClearError in both branches keeps ASP.NET from showing its default error
        /// page.
        /// </summary>
        private void attachment_Error(object sender, System.EventArgs e)
        {
            // check if General error
            LocalizedException locEx = Server.GetLastError()as LocalizedException;

            // Our specific exceptions
            if (locEx != null)
            {
                System.Diagnostics.Trace.WriteLine("Error: Application error : " + locEx.Message, _cat);
                Server.ClearError();
                ErrorMessage.DisplayMessage(this.Page, locEx);
                return;
            }

            // display default
            System.Diagnostics.Trace.WriteLine("Unknown Error: " + Server.GetLastError().Message, _cat);
            // Get the exception object.
            Exception exc = Server.GetLastError();

            // Clear the error from the server.
            Server.ClearError();

            ErrorMessage.DisplayMessage(this.Page, exc.Message);
        }

	}
}
