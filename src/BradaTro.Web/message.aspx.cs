/*
 * Shows one message: the ID and ConnectionID query values are parsed, a DAL connection is opened,
 * and the message is loaded with usersList's tokens. Its header and body are bound, and the
 * conversation pane shows only that message's thread. A print query value switches to print mode,
 * which hides the thread pane and the detail and utility panels. The page also loads the raw
 * internet headers on request and builds source.aspx links to view, forward or verify the message.
 * Forwarding carries a session-stored Guid. Any bad parameter goes through PrintError, which hides
 * the message controls and shows localized text.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using BradaTro.Ada.Elements;
using BradaTro.Ada.Security;
using BradaTro.Dal;
using BradaTro.Utilities;
using BradaTro.Utilities.RegExp;

using BradaTro.Web.Code;
using BradaTro.Web.UserControls;
using LANDETRO.Common.Web.Localization;


namespace BradaTro.Web
{
	/// <summary>
	/// Message details page
	/// </summary>
	public class message : System.Web.UI.Page
	{
		#region Private definitions

		/// <summary>
		/// Trace category for every Trace.WriteLine call on this page.
		/// </summary>
		private const string _cat = "WebMessage";			// trace category
		protected System.Web.UI.WebControls.Label txtError;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected BradaTro.Web.UserControls.Header Header1;
		protected BradaTro.Web.UserControls.ConnectionsList connectionsList;
		protected BradaTro.Web.UserControls.UsersList usersList;
		protected BradaTro.Web.UserControls.Conversations ctlThreads;
		protected BradaTro.Web.UserControls.MessageHeader ctlMessageHeader;
		protected BradaTro.Web.UserControls.InternetHeaders ctlInternetHeaders;
		protected BradaTro.Web.UserControls.MessageBody ctlMessageBody;
		/// <summary>
		/// Set in Page_Load from ConnectionID; FillData and ctlInternetHeaders_RebindCommand read
		/// it. It stays null when Page_Load returns early.
		/// </summary>
		private IDalConnection connection;
		/// <summary>
		/// Parsed from the ID query value and used by every DAL call and every source.aspx link on
		/// this page.
		/// </summary>
		private int messageId;
		#endregion

		protected System.Web.UI.WebControls.TextBox txtSendTo;
		/// <summary>
		/// Set by FillData; null after loading means the message was not found.
		/// </summary>
		private DalMessage emailMessage;
		protected System.Web.UI.WebControls.Panel plhUtils;
		protected System.Web.UI.WebControls.Panel plhDetails;
		protected System.Web.UI.WebControls.CustomValidator emailValidator;
		protected System.Web.UI.HtmlControls.HtmlAnchor lnkPrint;
		protected System.Web.UI.WebControls.Label txtPrint;
		protected System.Web.UI.WebControls.Label txtSource;
		protected System.Web.UI.HtmlControls.HtmlAnchor lnkSource;
		protected System.Web.UI.WebControls.ImageButton butSendImg;
		protected System.Web.UI.WebControls.LinkButton butSend;
		protected System.Web.UI.WebControls.RequiredFieldValidator reqEmail;
		protected System.Web.UI.WebControls.ImageButton butVerifyImg;
		protected System.Web.UI.WebControls.LinkButton butVerify;
		protected System.Web.UI.WebControls.PlaceHolder pnlVerify;
		/// <summary>
		/// True whenever the query string has a print value, whatever that value is.
		/// </summary>
		private bool printMode;

		#region Event Handlers

		/// <summary>
		/// Control initialization
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("Loading. SessionID: " + this.Session.SessionID +
				", user:" + this.User.Identity.Name + ", ip:" +
				this.Request.UserHostAddress, _cat);

			// The lists are bound on the first request, before SelectedConnection is assigned
			// below.
			if(!this.Page.IsPostBack)
			{	
				// bind lists
				connectionsList.DataBind();
				usersList.DataBind();
			}

			// parse params to get message ID
			string strID = Request.QueryString["ID"];
			// A missing or empty ID shows InvalidID and stops loading.
			if (strID == null || strID == "")
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}
			try
			{
				// Non-numeric or out-of-range text, such as "12a", throws here and leads to the
				// same InvalidID message.
				messageId = Convert.ToInt32(strID);
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			//parse connection ID
			string strConn = Request.QueryString["ConnectionID"];
			if (strConn == null || strConn == "")
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}
			int connID;
			try
			{
				// Parsing and creating the DAL connection share one catch, so a connection id the
				// helper rejects also shows InvalidID.
				connID = Convert.ToInt32(strConn);

				System.Diagnostics.Trace.WriteLine("Loading DAL", _cat);
				DalHelper dalH = new DalHelper(this.Context);
				connection = dalH.CreateDalConnection(connID);
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			// print mode
			string print = Request.QueryString["print"];
			// if there is an value - setup a print mode
			if (print != null)
				printMode = true;

			try
			{
				// A connection id the list does not accept as its selection also shows InvalidID.
				connectionsList.SelectedConnection = connID;
			}
			catch
			{
				PrintError(StringsProvider1.GetString(txtError, "InvalidID"));
				return;
			}

			System.Diagnostics.Trace.WriteLine(
				"MessageID: " + messageId + 
				", connection:" + connID,
				_cat);

			// Data is loaded only on the first request; postbacks rely on view state and on the
			// event handlers.
			if(!this.Page.IsPostBack)
			{
				Refresh();
			}

			// subscribe to events
			ctlThreads.MessageSelected += new BradaTro.Web.UserControls.Conversations.TreeClickHandler(this.ctlThreads_MessageSelected);
			ctlThreads.RebindMessages += new BradaTro.Web.UserControls.Conversations.MessagesRebindHandler(this.ctlThreads_RebindMessages);
			ctlThreads.RebindThreads += new BradaTro.Web.UserControls.Conversations.ThreadsRebindHandler(this.ctlThreads_RebindThreads);

			// Raw internet headers are loaded only when the headers control raises this command.
			ctlInternetHeaders.RebindCommand += new System.EventHandler(ctlInternetHeaders_RebindCommand);
		}

		///<summary>		
		///Required method for Designer support - do not modify
		///the contents of this method with the code editor.
		///</summary>		
		protected override void OnInit(EventArgs e)
		{
			// Attaches the handlers before base.OnInit, so Page_Load is attached before Load is
			// raised.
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
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.butVerifyImg.Click += new System.Web.UI.ImageClickEventHandler(this.butVerifyImg_Click);
			this.butVerify.Click += new System.EventHandler(this.butVerify_Click);
			this.butSendImg.Click += new System.Web.UI.ImageClickEventHandler(this.butSendImg_Click);
			this.butSend.Click += new System.EventHandler(this.butSend_Click);
			this.emailValidator.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.emailValidator_ServerValidate);
			this.Error += new System.EventHandler(this.message_Error);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		#region Display methods

		/// <summary>
		/// Main entry point into display logic
		/// Reload all data for controls from Dal
		/// </summary>
		private void Refresh()
		{
			System.Diagnostics.Trace.WriteLine("Refresh", _cat);

			// FillData must run first, since every step below reads emailMessage.
			FillData();

			// ensure that values were returned
			if (emailMessage == null)
			{
				PrintError(StringsProvider1.GetString(txtError, "NotFound"));
				return;
			}

			if (printMode)
			{
				System.Diagnostics.Trace.WriteLine("Print mode", _cat);

				// Print mode hides the header tabs and the thread pane and binds only the message
				// header and body.
				Header1.ShowTabs = false;
				Header1.Refresh();
				ctlThreads.Visible = false;

				this.RefreshHeader();
				this.RefreshBody();

				plhDetails.Visible = false;
				plhUtils.Visible = false;
			}
			else
			{
				this.RefreshThread();
				this.RefreshHeader();
				this.RefreshBody();

				// For message 42 on connection 3 this gives source.aspx?ID=42&ConnectionID=3.
				string strSrc = String.Format("source.aspx?ID={0}&ConnectionID={1}", emailMessage.MessageId, this.connectionsList.SelectedConnection);
				this.lnkSource.HRef = strSrc;
				// RawUrl already has a query string, so the result is, for example,
				// message.aspx?ID=42&ConnectionID=3&print=true.
				string strPrint = this.Request.RawUrl + "&print=true";
				this.lnkPrint.HRef = strPrint;

				// try to retrieve email, that shall be used as a sendto
				System.Diagnostics.Trace.WriteLine("Get user's email", _cat);
				// The forward field starts with the current user's primary email address.
				string strEmail = (BradaTro.Web.Code.AdaHelper.CurrentUser.Identity as AdaIdentity).PrimaryEmail;
				this.txtSendTo.Text = strEmail;

				// bind validator
				this.emailValidator.ErrorMessage = StringsProvider1.GetString(this.txtSendTo, "Invalid");
				this.reqEmail.ErrorMessage = StringsProvider1.GetString(this.txtSendTo, "Invalid");
				this.butSendImg.DataBind();

				// hide the verbose status message
				this.pnlVerify.Visible = false;
			}
		}

		/// <summary>
		/// load message details from Dal
		/// </summary>
		private void FillData()
		{
			int connection = this.connectionsList.SelectedConnection;
			System.Diagnostics.Trace.WriteLine("Fill data. " + 
				"Connection:" + connection + 
				", message:" + messageId, _cat);

			System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);
			bool faToken;
			// Uses GetAllTokens; a set faToken means only tokens[0] is passed, through the
			// single-token overload.
			AdaToken[] tokens = usersList.GetAllTokens(out faToken);
			if (!faToken)
			{
				System.Diagnostics.Trace.WriteLine("Tokens: " + tokens.Length, _cat);
				this.emailMessage = this.connection.GetMessage(messageId, tokens);
			}
			else
			{
				System.Diagnostics.Trace.WriteLine("FA token passed", _cat);
				this.emailMessage = this.connection.GetMessage(messageId, tokens[0]);
			}
		}

		/// <summary>
		/// bind thread data to threads control
		/// </summary>
		private void RefreshThread()
		{
			// Builds a one-element thread collection from the message's thread id and subject and
			// sets a count of 1, so the pane shows only this message's thread.
			DalThread th = new DalThread(); 
			th.ThreadId = emailMessage.ThreadId;
			th.Topic = emailMessage.Subject;
			DalThreadsCollection ths = new DalThreadsCollection();
			ths.Add(th);
			ctlThreads.ThreadsDataSource = ths;
			ctlThreads.ThreadsCount = 1;
			ctlThreads.DataBind();
		}

		/// <summary>
		/// bind message headers to ctlMessageHeader control
		/// </summary>
		private void RefreshHeader()
		{
			ctlMessageHeader.DataSource = emailMessage;
			ctlMessageHeader.DataBind();
		}

		/// <summary>
		/// bind message details to ctlMessageBody control
		/// </summary>
		private void RefreshBody()
		{
			ctlMessageBody.DataSource = emailMessage;
			if (printMode)
				ctlMessageBody.PrintMode = true;
			ctlMessageBody.DataBind();
		}

		#endregion


		#region Events from Conversations class

		/// <summary>
		/// reload all threads
		/// </summary>
		private void ctlThreads_RebindThreads(object sender, bool useCache)
		{
			// refresh message details
			FillData();

			// refresh threads
			RefreshThread();
		}

		/// <summary>
		/// reload all messages for thread
		/// </summary>
		private void ctlThreads_RebindMessages(object sender, int threadId)
		{
			int connection = this.connectionsList.SelectedConnection;
			System.Diagnostics.Trace.WriteLine("RebindMessages. " + 
				"Connection:" + connection + 
				", thread:" + threadId, _cat);

			CacheHelper cache = new CacheHelper(this.Context, connectionsList.SelectedConnection);
			DalMessagesDataSet ds = null;

			// always load - no caching in message view!
			{
				System.Diagnostics.Trace.WriteLine("Loading DAL", _cat);
				DalHelper dalH = new DalHelper(this.Context);
				IDalConnection dalc = dalH.CreateDalConnection(connection);

				System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);
				bool faToken;
				// Same token selection as FillData: the token array, or only tokens[0] when
				// faToken is set.
				AdaToken[] tokens = usersList.GetAllTokens(out faToken);
				if (!faToken)
				{
					System.Diagnostics.Trace.WriteLine("Tokens: " + tokens.Length, _cat);
					ds = dalc.GetMessagesDS(threadId, tokens);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("FA token passed", _cat);
					ds = dalc.GetMessagesDS(threadId, tokens[0]);
				}
			}
			// The dataset is disposed right after it is handed to the threads control.
			ctlThreads.MessagesDataSource = ds;
			ds.Dispose();
		}

		/// <summary>
		/// Message selected
		/// </summary>
		private void ctlThreads_MessageSelected(object sender, string strID)
		{
			// Same link format as the browse page, so the message page reloads for the selected
			// message.
			string strRedirect = "message.aspx?ID=" + strID + "&ConnectionID=" + connectionsList.SelectedConnection;
			System.Diagnostics.Trace.WriteLine("Message selected, redirect to: " + strRedirect, _cat);
			Response.Redirect(strRedirect);
		}

		#endregion

		/// <summary>
		/// Shows the error text and hides the message header, body, internet headers and utility
		/// panel; the thread pane and the lists are left as they are.
		/// </summary>
		private void PrintError(string strError)
		{
			txtError.Text = strError;
			txtError.Visible = true;
			ctlMessageHeader.Visible = false;
			ctlMessageBody.Visible = false;
			ctlInternetHeaders.Visible = false;
			plhUtils.Visible = false;
		}

		private void message_Error(object sender, System.EventArgs e)
		{
			// A LocalizedException is shown through its own overload; any other error shows only
			// its Message text.
			LANDETRO.Common.LocalizedException mae = Server.GetLastError() as LANDETRO.Common.LocalizedException;
			if (mae != null)
			{
				System.Diagnostics.Trace.WriteLine("Error: Application error : " + mae.Message, _cat);

				Server.ClearError();
				ErrorMessage.DisplayMessage(this.Page, mae);
			}
			else
			{
				System.Diagnostics.Trace.WriteLine("Unknown Error: " + Server.GetLastError().Message, _cat);

				Exception gex = Server.GetLastError() as Exception;
				Server.ClearError();
				ErrorMessage.DisplayMessage(this.Page, gex.Message);
			}
		}

		private void ctlInternetHeaders_RebindCommand(object sender, System.EventArgs e)
		{
			int connection = this.connectionsList.SelectedConnection;
			System.Diagnostics.Trace.WriteLine("InternetHeaders. Fill data. " + 
				"Connection:" + connection + 
				", message:" + messageId, 
				_cat);

			System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);
			bool faToken;
			AdaToken[] tokens = usersList.GetAllTokens(out faToken);
			// The stream and the splitter are declared outside the try so the outer finally can
			// close whichever of them was opened.
			Stream stream = null;
			bool sourceSanitized = false;
			string headers = null;
			MailSplitter mail1 = null;
			try
			{
				// get source stream for message
				if (!faToken)
				{
					System.Diagnostics.Trace.WriteLine("Tokens: " + tokens.Length, _cat);
					// The DAL returns the source stream, a sanitized flag and a headers string;
					// the headers string is replaced later by the splitter's headers.
					stream = this.connection.GetSourceStream(messageId, tokens, out sourceSanitized, out headers);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("FA token passed", _cat);
					stream = this.connection.GetSourceStream(messageId, tokens[0], out sourceSanitized, out headers);
				}

				// if there is no source - say sorry...
				if ( stream == null)
				{
					this.ctlInternetHeaders.HeadersText = StringsProvider1.GetString(this.ctlInternetHeaders, "NoSource");
					return;
				}

				// use helper to sanitize and normalize text to str
				SourceHelper helper = new SourceHelper(stream, sourceSanitized);
				try
				{
					Stream source = helper.DumpSource();
					stream.Close();		// should be closed by helper, but anyway

					// use MIME splitter to handle all possible email structures
					System.Diagnostics.Trace.WriteLine("Loading splitter", _cat);
					// The MIME splitter reads the normalized source and supplies the header block
					// whatever the email's structure.
					mail1 = new MailSplitter(source);
					headers = mail1.Headers;
					System.Diagnostics.Trace.WriteLine("Headers length: " + headers.Length, _cat);
					// Trims leading and trailing CR, LF, tab and space characters before display.
					this.ctlInternetHeaders.HeadersText = headers.Trim('\r', '\n', '\t', ' ');
				}
				finally
				{
					// The helper is disposed even when the splitter fails; the outer finally then
					// closes the splitter and the original stream.
					if (helper != null)
						helper.Dispose();
				}
			}
			finally
			{
				if (mail1 != null)
					mail1.Close();

				if (stream != null)
					stream.Close();
			}
		}

		private void butSend_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("Forward selected. To: " + this.txtSendTo.Text, _cat);
			// Page.IsValid combines reqEmail and emailValidator, so an empty or rejected address
			// only writes a trace line.
			if (this.Page.IsValid)
			{
				// The same Guid goes into the session under send_message and into the URL as guid,
				// so the receiving page can compare the two.
				Guid nonce = Guid.NewGuid();
				this.Session["send_message"] = nonce;
				string loc = String.Format(
					"source.aspx?ID={0}&ConnectionID={1}&SendTo={2}&guid={3}",
					this.messageId, this.connectionsList.SelectedConnection,
					Server.UrlEncode(this.txtSendTo.Text), nonce);
				Response.Redirect(loc, true);
			}
			else
			{
				System.Diagnostics.Trace.WriteLine("Address is invalid", _cat);
			}
		}

		private void emailValidator_ServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
		{
			// The address is valid only if the parser accepts it and LocalPart@Domain rebuilds
			// exactly the entered text. Input the parser accepts but would rebuild differently is
			// rejected.
			EmailAddress mail = new EmailAddress(args.Value);
			if (!mail.IsValid || mail.LocalPart + "@" + mail.Domain != args.Value)
			{
				args.IsValid = false;
				return;
			}
			else
				args.IsValid = true;
		}

		private void butSendImg_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// The image button runs the same send logic; the handler does not use the arguments.
			this.butSend_Click(null, null);
		}

		private void butVerify_Click(object sender, System.EventArgs e)
		{
			// Builds the verify link, for example source.aspx?ID=42&ConnectionID=3&verify=yes, and
			// ends the request at the redirect.
			string loc = String.Format(
				"source.aspx?ID={0}&ConnectionID={1}&verify=yes",
				this.messageId, this.connectionsList.SelectedConnection);
			Response.Redirect(loc, true);
		}

		private void butVerifyImg_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// The image button runs the same verify redirect.
			this.butVerify_Click(null, null);
		}
	}
}
