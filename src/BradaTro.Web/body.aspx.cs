/*
 * Renders the body of a stored mail message, either as plain text wrapped in HTML or as HTML
 * passed through a scrubber. Page_Load checks ID and ConnectionID, opens the DAL connection,
 * selects it in connectionsList, then calls Display with the cp query value as target code page
 * and print=true as print mode. Display asks the DAL for the body stream using tokens from
 * usersList, picks the source charset, and hands off to DisplayHtml or DisplayText. Both write
 * straight to the response, after which Display closes the stream and ends the request.
 */
namespace BradaTro.Web
{
	using System;
	using System.IO;
	
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using LANDETRO.Common.Web.Localization;
	using LANDETRO.Common;
	
	using BradaTro.Dal;
	using BradaTro.Web.Code;
	using BradaTro.Web.UserControls;
    using BradaTro.Utilities;

	/// <summary>
	/// Summary description for body.
	/// </summary>
	public class body : System.Web.UI.Page
	{
		protected 	StringsProvider 				StringsProvider1;
        protected BradaTro.Web.UserControls.ConnectionsList connectionsList;
        protected BradaTro.Web.UserControls.UsersList      usersList;
		protected 	System.Web.UI.WebControls.Label 	txtError;
        /// <summary>
        /// Opened in Page_Load from ConnectionID; Display reads the body through it.
        /// </summary>
        private IDalConnection				connection;
        private int 						messageId;
        private const string _cat = "WebBody";
		
		private void Page_Load(object sender, System.EventArgs e)
		{
            // Loading page
            System.Diagnostics.Trace.WriteLine("Loading. SessionID: "+Session.SessionID
                +", user:"+User.Identity.Name
                +", ip:"+Request.UserHostAddress, _cat);

			// Bound first so usersList can supply tokens and connectionsList can take the selected
			// connection.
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
				// Non-numeric or out-of-range text throws here and is shown as InvalidID, ending
				// Page_Load.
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
				
				DalHelper helper = new DalHelper(this.Context);
                // Created inside the same try, so a failure opening the connection is also
                // reported as InvalidID.
                connection = helper.CreateDalConnection(nConnectionID);
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}
            // validate ID
            try
            {
                // Display reads the connection id back from this property, so it must be set
                // before Display runs.
                connectionsList.SelectedConnection = nConnectionID;
            }
            catch
            {
                PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
                return;
            }
            System.Diagnostics.Trace.WriteLine("MessageID: "+messageId+", connection:"+nConnectionID, _cat);

            // Display code page
            String cpParam = Request.QueryString["cp"];
            // Only the exact value "true" turns print mode on. cp is passed as given, null when
            // absent, and each display method supplies its own default.
            if (Request.QueryString["print"] != null && Request.QueryString["print"] == "true")
            {
                Display(cpParam, true);
            }
            else
            {
                Display(cpParam, false);
            }	
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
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
			this.Error += new System.EventHandler(body_Error);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
		}
		#endregion

			/// <summary>
		/// print error on width.
		/// </summary>
		/// <param name="strError">texrt to print</param>
		private void PrintError(string strError)
		{
			txtError.Text = strError;
			txtError.Visible = true;
		}

        /// <summary>
        /// Handle internal errors
        /// </summary>
		private void body_Error(object sender, System.EventArgs e)
		{
			// check if General error
			LocalizedException locEx = Server.GetLastError() as LocalizedException;

			// Our specific exceptions
			if (locEx != null)
			{
				System.Diagnostics.Trace.WriteLine("Error: Application error : "+locEx.Message, _cat);
				Server.ClearError();
				ErrorMessage.DisplayMessage(this.Page, locEx);
				return;
			}

			// display default
			System.Diagnostics.Trace.WriteLine("Unknown Error: "+Server.GetLastError().Message, _cat);
			// Get the exception object.
			Exception exc = Server.GetLastError();

			// Clear the error from the server.
			Server.ClearError();

			ErrorMessage.DisplayMessage(this.Page, exc.Message);
		}

        /// <summary>
        /// Get and display body.
        /// </summary>
        /// <param name="destCodePage"></param>
        /// <param name="printMode"></param>
        private void Display(string destCodePage, bool printMode)
        {
            // get connection id
            int nConnectionID = connectionsList.SelectedConnection;

            System.Diagnostics.Trace.WriteLine("Fill data. Connection:" + nConnectionID + ", message:" + this.messageId, _cat);

            // Getting all tokens
            System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);
            bool fa;
            BradaTro.Ada.Security.AdaToken[] authTokens;
            // GetAllTokens sets fa. When fa is true only the first token is sent to the DAL;
            // otherwise all tokens are sent.
            authTokens = usersList.GetAllTokens(out fa);

            // Calling Dal methods
            Stream rawData = null;
            BradaTro.Dal.DalBody body = null;
            if (!fa)
            {
                System.Diagnostics.Trace.WriteLine("Tokens: " + authTokens.Length, _cat);
                // Returns the content stream and fills body, whose Type and CharSet drive the
                // rendering below.
                rawData = connection.GetBodyStream(messageId, authTokens, out body);
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("FA token passed", _cat);
                rawData = connection.GetBodyStream(messageId, authTokens[0], out body);
            }
            
            // Checking that message and body returned
            if (body == null || rawData == null)
            {
                // return nothing
                return;
            }

            // Writing body
            System.Diagnostics.Trace.WriteLine("Body type is: " + body.Type.ToString(), _cat);
            // A missing body or stream returns early, and so does an Empty body type. In these
            // cases the response is neither cleared nor ended, and the page renders its normal
            // markup.
            if (body.Type != BodyType.Empty)
            {
                // Discards any output written so far, so the response carries only the body.
                Response.Clear();
                try
                {
                    // define source encoding
                    String sourceCodePage = body.CharSet;
                    // A null or empty charset falls back to windows-1252.
                    if (sourceCodePage == null || sourceCodePage == "") sourceCodePage = "windows-1252";

                    System.Diagnostics.Trace.WriteLine("Source encoding: "+sourceCodePage, _cat);

                    // call appropriate display function
                    if (body.Type == BodyType.Html)
                    {
                        // Every type other than Html takes the text path.
                        DisplayHtml(rawData, sourceCodePage, destCodePage, printMode);
                    }
                    else
                    {
                        DisplayText(rawData, sourceCodePage, destCodePage, printMode);
                    }
                }
                finally
                {
                    // Runs even when a display method throws: the stream is closed, and
                    // Response.End stops the page so its own markup is not appended.
                    rawData.Close();
                    Response.Flush();
                    Response.End();
                }
            }
        }

        /// <summary>
        /// Display text Body
        /// </summary>
        /// <param name="inStream"></param>
        /// <param name="sourceCodePage"></param>
        /// <param name="destCodePage"></param>
        /// <param name="printMode"></param>
        private void DisplayText(Stream inStream, String sourceCodePage, String destCodePage, bool printMode)
        {
            System.Diagnostics.Trace.WriteLine("Writing plain data", _cat);

            // Text output defaults to utf-8 when no cp was given; DisplayHtml instead keeps the
            // source charset.
            if (destCodePage == null || destCodePage == "") destCodePage = "utf-8";
            System.Diagnostics.Trace.WriteLine("Destination encoding: " + destCodePage, _cat);

            Response.ContentType = "text/html";
            // GetEncoding throws for an unknown name such as cp=abc, and the exception reaches
            // body_Error.
            Response.ContentEncoding = System.Text.Encoding.GetEncoding(destCodePage);
            Response.Write("<html><head><meta HTTP-EQUIV=\"Content-Type\" Content=\"text-html; charset="
                + destCodePage + "\"></head><body><pre>");

            char[] buffer = new char[5120];
            int bytesRead = 0;
            // detectEncodingFromByteOrderMarks is true, so a byte order mark at the start of the
            // stream overrides sourceCodePage.
            System.IO.StreamReader sr = new StreamReader(inStream, System.Text.Encoding.GetEncoding(sourceCodePage), true);

            while ((bytesRead = sr.Read(buffer, 0, buffer.Length)) > 0)
            {
                string part = new string(buffer, 0, bytesRead);
                // Each chunk is HTML-encoded into Response.Output, so markup in a text body
                // appears literally inside the pre block; ContentEncoding then converts the
                // characters to the target code page.
                Server.HtmlEncode(part, Response.Output);
            }

            Response.Write("</pre></body></html>");
        }

        /// <summary>
        /// Display html body.
        /// </summary>
        /// <param name="inStream">input stream</param>
        /// <param name="sourceCodePage">source encoding</param>
        /// <param name="destCodePage">destination encoding</param>
        /// <param name="printMode">mode for scrubber</param>
        private void DisplayHtml(Stream inStream, String sourceCodePage, string destCodePage, bool printMode)
        {
            Response.ContentType = "text/html";

            // With no cp, the output keeps the body's own charset, so no conversion is requested.
            if (destCodePage == null || destCodePage== "") destCodePage = sourceCodePage;
            System.Diagnostics.Trace.WriteLine("Destination encoding: " + destCodePage, _cat);

            Response.ContentType = "text/html";
            // This GetEncoding call sits outside the try, so an unknown name goes to body_Error
            // instead of being swallowed below.
            Response.ContentEncoding = System.Text.Encoding.GetEncoding(destCodePage);

            try
            {
                // CPStream is built over the raw output stream with both code page names, and the
                // scrubber writes its result into it.
                using (CPStream converter = new CPStream(Response.OutputStream, sourceCodePage, destCodePage))
                {
                    // printMode selects ScrubberMode.Print; otherwise ScrubberMode.Normal is used.
                    using (ScrubHelper scrubber = new ScrubHelper(printMode ? ScrubberMode.Print : ScrubberMode.Normal))
                    {
                        // try scrubber first
                        if (!scrubber.ScrubStream(inStream, converter, out bool scrubberWarning))
                        {
                            System.Diagnostics.Trace.WriteLine("Warning: Scrubber failed, writing as text", _cat);
                            // When ScrubStream reports failure, the input is shown as escaped text
                            // instead.
                            WriteEncoded(inStream, sourceCodePage);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures while converting or scrubbing are only traced. The client keeps
                // whatever was already written, and Display still closes the stream and ends the
                // response.
                System.Diagnostics.Trace.WriteLine("Error: stream failed, message: " + e.Message, _cat);
            }
        }

        /// <summary>
        /// Decodes the stream with the source charset (a byte order mark wins) and writes it
        /// HTML-encoded inside pre. It writes through Response.Output and its ContentEncoding, not
        /// through CPStream.
        /// </summary>
        private void WriteEncoded(Stream inStream, String sourceCodePage)
        {
            char[] buffer = new char[5120];
            int charsRead;
            StreamReader sr = new StreamReader(inStream, System.Text.Encoding.GetEncoding(sourceCodePage), true);
            Response.Write("<pre>");
            while ((charsRead = sr.Read(buffer, 0, buffer.Length)) > 0)
            {
                Server.HtmlEncode(new string(buffer, 0, charsRead), Response.Output);
            }
            Response.Write("</pre>");
        }

        private void WriteStream(Stream inStream, Stream outStream)
        {
            byte[] buffer = new byte[1024];
            System.Diagnostics.Trace.WriteLine("Writing started", _cat);
            int bytesRead = inStream.Read(buffer, 0, buffer.Length);
            while (bytesRead > 0)
            {
                outStream.Write(buffer, 0, bytesRead);
                bytesRead = inStream.Read(buffer, 0, buffer.Length);
            }
            System.Diagnostics.Trace.WriteLine("Done", _cat);
        }
	}
}
