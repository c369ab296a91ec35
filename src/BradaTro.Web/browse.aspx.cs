/*
 * Shows a user's mail connections, users, email list and paged conversation threads, and rebinds
 * them on the first plain request and whenever the selected connection or user changes. Page_Load
 * handles a LogOff query string, labels the current identity, hides the browser warning for recent
 * IE, and wires the child controls' events on every request. Thread pages and per-thread messages
 * are read through a CacheHelper built for the selected connection and keyed by the selected
 * user's Guid, and the DAL is asked only on a cache miss. The token flag from usersList picks
 * between the token-array and single-token DAL overloads. DAL errors are caught, cleared and shown
 * through ErrorMessage; other page errors go through browse_Error.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using BradaTro.Ada.Elements;
using BradaTro.Ada.Security;
using BradaTro.Dal;

using BradaTro.Web.Code;
using BradaTro.Web.UserControls;


namespace BradaTro.Web
{
	/// <summary>
	/// Main page of the interface
	/// </summary>
	public class  browse : System.Web.UI.Page
	{
		#region Private definitions
		/// <summary>
		/// Category passed to every Trace.WriteLine call on this page, so its trace output can be
		/// filtered as one group.
		/// </summary>
		private const string _cat = "WebBrowse";			// trace category
		protected System.Web.UI.WebControls.Label txtWelcome;
		protected System.Web.UI.WebControls.Label txtUser;
		protected System.Web.UI.WebControls.LinkButton butLoginChange;
		protected System.Web.UI.WebControls.Label txtBadBrowser;
		protected System.Web.UI.WebControls.LinkButton lnkReset;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected BradaTro.Web.UserControls.EmailsList emailsList;
		protected BradaTro.Web.UserControls.UsersList usersList;
		protected BradaTro.Web.UserControls.ConnectionsList connectionsList;
		protected BradaTro.Web.UserControls.Conversations ctlThreads;
		#endregion

		#region Event Handlers

		/// <summary>
		/// Control initialization
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("Loading. SessionID: " + this.Session.SessionID + 
				", user:" + this.User.Identity.Name + ", ip:" + 
				this.Request.UserHostAddress, _cat);

			// Second step of the logon change that butLoginChange_Click starts by redirecting here
			// with LogOff set to the current identity name.
			if (Request.QueryString["LogOff"] != null)	// logoff. fire authentication
			{
				// unauthenticated user requested logon change,
				// something's goes wrong
				if (Request.QueryString["LogOff"] == this.User.Identity.Name)
				{
					// The value still equals the signed-in name, so the request ends with status
					// 401 and the localized AuthFail text instead of resetting anything.
					Response.StatusCode = 401;
					Response.Clear();
					Response.Write(StringsProvider1.GetString(this, "AuthFail"));
					Response.End();
					return;
				}

				// perform logon change
				AdaHelper adaHelper = new AdaHelper(this.Context);
				// A different identity arrived, so the Ada session and the database cache are
				// reset before the page is shown again.
				adaHelper.ResetAdaSession();

				CacheHelper cache1 = new CacheHelper(this.Context, 0);
				cache1.DatabaseReset();

				System.Diagnostics.Trace.WriteLine("Login change succesfull", _cat);
				Response.Clear();
				// Redirects to the bare path so the LogOff parameter is dropped and the next load
				// takes the normal branch.
				Response.Redirect(this.Request.Path);	// redir to browse page
				return;
			}

			// ident is null when the current identity is not an AdaIdentity; txtUser then keeps
			// its markup text.
			AdaIdentity ident = AdaHelper.CurrentUser.Identity as AdaIdentity;
			if (ident != null)
			{
				txtUser.Text = String.Format("{0} ({1})", ident.DisplayName, ident.Name);
			}

			// check browser
			HttpBrowserCapabilities b = this.Request.Browser;
			// Only IE hides the warning: version 6 or later, or 5 with a minor version of at least
			// 0.5. IE 5.0 has MinorVersion 0, so the warning stays; any other browser keeps the
			// label as the markup renders it.
			if( b.Browser == "IE") 
			{
				// No warning for IE for now
				if(b.MajorVersion >= 6 || (b.MajorVersion == 5 && b.MinorVersion >= 0.5))
				{
					txtBadBrowser.Visible = false;			
				}
			}

			// A full rebind runs only on a first request without rcbID. Postbacks keep their data
			// from view state and rebind through the change events below.
			if (!this.Page.IsPostBack && Request.QueryString["rcbID"] == null)
			{
				Refresh();
			}

			// subscribe to events
			connectionsList.ConnectionChanged += new EventHandler(connectionsList_ConnectionChanged);
			usersList.UserChanged += new EventHandler(usersList_UserChanged);

			ctlThreads.MessageSelected += new BradaTro.Web.UserControls.Conversations.TreeClickHandler(this.ctlThreads_MessageSelected);
			ctlThreads.RebindMessages += new BradaTro.Web.UserControls.Conversations.MessagesRebindHandler(this.ctlThreads_RebindMessages);
			ctlThreads.RebindThreads += new BradaTro.Web.UserControls.Conversations.ThreadsRebindHandler(this.ctlThreads_RebindThreads);
		}

		///<summary>		
		///Required method for Designer support - do not modify
		///the contents of this method with the code editor.
		///</summary>		
		protected override void OnInit(EventArgs e)
		{
			// InitializeComponent runs before base.OnInit so that Page_Load and the other handlers
			// are attached before the page raises Init and Load.
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.butLoginChange.Click += new System.EventHandler(this.butLoginChange_Click);
			this.lnkReset.Click += new System.EventHandler(this.lnkReset_Click);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Error += new System.EventHandler(this.browse_Error);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		#region Event Handlers

		/// <summary>
		/// Sends the browser back to this page with LogOff set to the current name, which Page_Load
		/// handles.
		/// </summary>
		private void butLoginChange_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("Logoff requested", _cat);

			Response.Clear();
			string strRedirect = this.Request.Path + "?LogOff=" + 
				this.User.Identity.Name;
			Response.Redirect(strRedirect);
		}

		#endregion

		#region Display methods

		/// <summary>
		/// Main entry point into display logic
		/// Reload all data for controls from Dal
		/// </summary>
		private void Refresh()
		{
			// The two lists are bound first because RefreshEmails and RefreshThreads read
			// SelectedConnection and SelectedUser from them.
			System.Diagnostics.Trace.WriteLine("Refresh", _cat);
			connectionsList.DataBind();
			usersList.DataBind();

			RefreshEmails();
			RefreshThreads();
		}

		/// <summary>
		/// reload data for email list
		/// </summary>
		private void RefreshEmails()
		{
			// emailsList receives the current selection before its own DataBind, which loads its
			// data.
			int connection = connectionsList.SelectedConnection;
			AdaIdentity ident = usersList.SelectedUser;

			System.Diagnostics.Trace.WriteLine("RefreshEmails. " + 
				"User: " + ident + 
				", Connection: " + connection,
				_cat
				);

			// setup page variables, and call db
			emailsList.Connection = connection;
			emailsList.User = ident;
			emailsList.DataBind();
		}

		/// <summary>
		/// fill threads pane with information. Binds page index,
		/// total number of messages, data page and data source for child repeater
		/// </summary>
		private void RefreshThreads()
		{
			System.Diagnostics.Trace.WriteLine("RefreshThreads. " + 
				"Connection: " + connectionsList.SelectedConnection,
				_cat
				);

			int totalMessages;
			// CurrentPageIndex is zero-based and the cache and DAL pages are one-based, so index 0
			// asks for page 1.
			int numPage = ctlThreads.CurrentPageIndex + 1;
			int pageSize = ctlThreads.PageSize;
			CacheHelper cache = new CacheHelper(this.Context, connectionsList.SelectedConnection);
			// A cache entry is keyed by user Guid and page number; null means a miss.
			DalThreadsCollection threads = cache.LoadThreads(usersList.SelectedUser.Guid, numPage);
			if (threads == null)
			{	// no messages from cache, continue!
				bool faToken;
				// When faToken is set, only tokens[0] is used, through the single-token overload.
				AdaToken[] tokens = usersList.GetSelectedTokens(out faToken);
				if (!faToken)
				{
					System.Diagnostics.Trace.WriteLine("Tokens: " + tokens.Length, _cat);
					threads = GetThreads(connectionsList.SelectedConnection, tokens, numPage, pageSize, out totalMessages);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("FA token passed", _cat);
					threads = GetFAThreads(connectionsList.SelectedConnection, tokens[0], numPage, pageSize, out totalMessages);
				}
				// save to cache!
				cache.SaveThreads(threads, usersList.SelectedUser.Guid, numPage);
				cache.SaveThreadsCount(totalMessages, usersList.SelectedUser.Guid);
				System.Diagnostics.Trace.WriteLine("Threads saved to cache", _cat);
			}
			else
			{
				totalMessages = cache.LoadThreadsCount(usersList.SelectedUser.Guid);
				System.Diagnostics.Trace.WriteLine("Threads loaded from cache", _cat);
			}

			// The threads control gets the page and the total count before DataBind, so it can
			// build its pager from the count.
			ctlThreads.ThreadsDataSource = threads;
			ctlThreads.ThreadsCount = totalMessages;
			ctlThreads.DataBind();
		}

		#endregion 

		#region Database calls

		/// <summary>
		/// Connect to database to get threads collection
		/// </summary>
		private DalThreadsCollection GetThreads(int connectionId, AdaToken[] tokens, int page, int pageSize, out int totalThreads)
		{
			System.Diagnostics.Trace.WriteLine("GetThreads. " +
				"Connection:" + connectionId +
				", page:" + page + 
				", pagesize: " + pageSize
				, _cat);
			// The out parameter is set before the try so the catch blocks can return with a count
			// of 0.
			totalThreads = 0;
			try
			{
				System.Diagnostics.Trace.WriteLine("Loading DAL", _cat);
				DalHelper dalH = new DalHelper(this.Context);
				IDalConnection connection = dalH.CreateDalConnection(connectionId);
				DalThreadsCollection ret = connection.GetThreads(page, pageSize, tokens, out totalThreads);
				System.Diagnostics.Trace.WriteLine("Total threads: " + totalThreads, _cat);
				return ret;
			}
			catch (LANDETRO.Common.LocalizedException ae)
			{
				System.Diagnostics.Trace.WriteLine("Error: Application error : " + ae.Message, _cat);

				// The error is cleared and shown on the page, and null is returned, so
				// RefreshThreads still binds and the page renders.
				Server.ClearError();
				ErrorMessage.DisplayMessage(this.Page, ae);
				return null;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine("Unknown Error: " + e.Message, _cat);

				Server.ClearError();
				ErrorMessage.DisplayMessage(this.Page, e.Message);
				return null;
			}
		}

		/// <summary>
		/// Connect to database to get threads collection using FA ident
		/// </summary>
		private DalThreadsCollection GetFAThreads(int connectionId, AdaToken faToken, int page, int pageSize, out int totalThreads)
		{
			System.Diagnostics.Trace.WriteLine("GetFAThreads. " +
				"Connection:" + connectionId +
				", page:" + page + 
				", pagesize: " + pageSize
				, _cat);
			totalThreads = 0;
			try
			{
				System.Diagnostics.Trace.WriteLine("Loading DAL", _cat);
				DalHelper dalH = new DalHelper(this.Context);
				IDalConnection connection = dalH.CreateDalConnection(connectionId);
				DalThreadsCollection ret = connection.GetThreads(page, pageSize, faToken, out totalThreads);
				System.Diagnostics.Trace.WriteLine("Total threads: " + totalThreads, _cat);
				return ret;
			}
			catch (LANDETRO.Common.LocalizedException ae)
			{
				System.Diagnostics.Trace.WriteLine("Error: Application error : " + ae.Message, _cat);

				Server.ClearError();
				ErrorMessage.DisplayMessage(this.Page, ae);
				return null;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine("Unknown Error: " + e.Message, _cat);

				Server.ClearError();
				ErrorMessage.DisplayMessage(this.Page, e.Message);
				return null;
			}
		}

		#endregion 

		#region Events from Conversations class

		/// <summary>
		/// reload all threads
		/// </summary>
		private void ctlThreads_RebindThreads(object sender, bool useCache)
		{
			// With useCache false, the cached browsing data for the selected user is dropped, so
			// the RefreshThreads call below goes to the DAL.
			if (!useCache)
			{
				CacheHelper cache = new CacheHelper(this.Context, connectionsList.SelectedConnection);
				cache.ResetBrowsing(usersList.SelectedUser.Guid);
			}
			RefreshThreads();
		}

		/// <summary>
		/// reload all messages for thread
		/// </summary>
		private void ctlThreads_RebindMessages(object sender, int threadId)
		{
			int connection = connectionsList.SelectedConnection;
			System.Diagnostics.Trace.WriteLine("RebindMessages. " + 
				"Connection:" + connection + 
				", thread:" + threadId, 
				_cat);

			CacheHelper cache = new CacheHelper(this.Context, connectionsList.SelectedConnection);
			// Messages are cached per user Guid and thread id; null means a miss.
			DalMessagesDataSet messages = cache.LoadMessages(usersList.SelectedUser.Guid, threadId);

			if (messages == null)
			{	// no messages from cache, continue!

				System.Diagnostics.Trace.WriteLine("Loading DAL", _cat);
				DalHelper dalH = new DalHelper(this.Context);
				IDalConnection dalc = dalH.CreateDalConnection(connection);

				System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);
				bool faToken;
				AdaToken[] tokens = usersList.GetSelectedTokens(out faToken);
				if (!faToken)
				{
					System.Diagnostics.Trace.WriteLine("Tokens: " + tokens.Length, _cat);
					messages = dalc.GetMessagesDS(threadId, tokens);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("FA token passed", _cat);
					messages = dalc.GetMessagesDS(threadId, tokens[0]);
				}
				// save to cache!
				cache.SaveMessages(messages, usersList.SelectedUser.Guid, threadId);
				System.Diagnostics.Trace.WriteLine("Saved to cache", _cat);
			}
			else
			{
				System.Diagnostics.Trace.WriteLine("Loaded from cache", _cat);
			}
			ctlThreads.MessagesDataSource = messages;
			messages.Dispose();
		}

		/// <summary>
		/// Message selected
		/// </summary>
		private void ctlThreads_MessageSelected(object sender, string strID)
		{
			// Builds the link that message.aspx parses, for example
			// message.aspx?ID=42&ConnectionID=3.
			string strRedirect = "message.aspx?ID=" + strID + "&ConnectionID=" + connectionsList.SelectedConnection;
			System.Diagnostics.Trace.WriteLine("Message selected, redirect to: " + strRedirect, _cat);
			Response.Redirect(strRedirect);
		}

		#endregion

		private void browse_Error(object sender, System.EventArgs e)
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

		/// <summary>
		/// Rebinds the emails, resets the thread control and then reloads the threads, so the
		/// thread pane starts from a reset state for the new user.
		/// </summary>
		private void usersList_UserChanged(object sender, EventArgs e)
		{
			this.RefreshEmails();
			this.ctlThreads.ResetControls();
			this.RefreshThreads();
		}

		/// <summary>
		/// Same sequence as a user change, for the newly selected connection.
		/// </summary>
		private void connectionsList_ConnectionChanged(object sender, EventArgs e)
		{
			this.RefreshEmails();
			this.ctlThreads.ResetControls();
			this.RefreshThreads();
		}

		/// <summary>
		/// Full reset of the Ada session, the connection list and the database cache, ending with a
		/// redirect to the same URL.
		/// </summary>
		private void lnkReset_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("Full reset", _cat);
			AdaHelper adaHelper = new AdaHelper(this.Context);
			adaHelper.ResetAdaSession();

			connectionsList.ResetList();
			// The list is reset first, so the CacheHelper is built for the connection selected
			// after the reset.
			CacheHelper cache1 = new CacheHelper(this.Context, connectionsList.SelectedConnection);
			cache1.DatabaseReset();

			// endResponse is true, so the current request ends at the redirect.
			Response.Redirect(Request.RawUrl, true);
		}
	}
}
