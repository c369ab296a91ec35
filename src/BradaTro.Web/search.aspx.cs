/*
 * Builds a multi-clause search page over archived messages. For the selected connection it loads
 * the clause control types that connection supports. It recreates QueryClause user controls in
 * plhClauses to match the ClauseCount kept in view state. It turns their input into DalClause
 * objects for a paged query. The clauses are recreated on every request, postbacks included, while
 * fields are bound only on the first request or when a clause is added or reset. Results go to the
 * SearchResults control, whose paging and sorting state flow back into ExecuteQuery through its
 * RebindCommand event. Changing the connection clears the results and resets every clause to the
 * new connection's clause types.
 */
namespace BradaTro.Web
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Data;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Configuration;
	using System.Diagnostics;

	using BradaTro.Ada.Authentication;
	using BradaTro.Ada.Security;
	using BradaTro.Dal;
	using BradaTro.Web.Code;
	using BradaTro.Web.UserControls;

	public class search : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label txtJournalSearch;
		protected System.Web.UI.WebControls.PlaceHolder plhClauses;
		protected System.Web.UI.WebControls.Button btnPerformQuery;
		protected System.Web.UI.WebControls.Button btnAddClause;
		protected System.Web.UI.WebControls.Button btnRemoveClause;
		
		protected System.Web.UI.WebControls.Label txtResults;
		protected System.Web.UI.WebControls.Label txtResultsOverflow;
		protected System.Web.UI.WebControls.Label lblError;
		protected System.Web.UI.WebControls.TextBox txtEmpty;
		protected System.Web.UI.HtmlControls.HtmlTable tblResults;
		
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		
		protected BradaTro.Web.UserControls.ConnectionsList connectionsList;
		protected BradaTro.Web.UserControls.SearchResults ctlResults;
		
		/// <summary>
		/// Trace category passed to every trace write on this page.
		/// </summary>
		private const string _cat = "WebSearch";
		/// <summary>
		/// Clause control types for the selected connection, sorted by SearchControlHolderComparer
		/// and shared by every QueryClause built during this request; filled lazily by
		/// DisplayClauses or btnAddClause_Click, and rebuilt on each request since it is an
		/// instance field.
		/// </summary>
		private SearchControlHolder[] searchClauses;

		private void Page_Load(object sender, System.EventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("Loading. SessionID: "+Session.SessionID+", user:"+User.Identity.Name+", ip:"+Request.UserHostAddress, _cat);

			// On the first request the connection list is bound before any clause is built,
			// because LoadSearchControls reads its SelectedConnection; with a single clause there
			// is nothing to remove.
			if (!Page.IsPostBack) 
			{
				Refresh();

				if (ClauseCount < 2)
					btnRemoveClause.Enabled = false;
			}

			// Runs on postbacks too: dynamically added clause controls must exist again on every
			// request so ASP.NET can restore their posted values and raise their events.
			DisplayClauses();

			// Fields are bound here only once; on postbacks LoadFields is called only for a clause
			// added by AddClause(true) or reset by ResetSearchControls.
			if (!Page.IsPostBack) 
			{
				BindQueryFieldTypes();
			}

            // Event registrations.
			connectionsList.ConnectionChanged+=new EventHandler(connectionsList_ConnectionChanged);
			ctlResults.RebindCommand+=new EventHandler(ctlResults_RebindCommand);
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
			this.btnPerformQuery.Click += new System.EventHandler(this.btnPerformQuery_Click);
			this.btnAddClause.Click += new System.EventHandler(this.btnAddClause_Click);
			this.btnRemoveClause.Click += new System.EventHandler(this.btnRemoveClause_Click);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Error += new System.EventHandler(this.search_Error);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		/// <summary>
		/// Raised by the results control for a rebind such as a page or sort change; unlike the
		/// query button it keeps the current page index.
		/// </summary>
		private void ctlResults_RebindCommand(object sender, EventArgs e)
		{
			// Rebind to the last results.
			RefreshResults();
		}

		private void Refresh()
		{
			System.Diagnostics.Trace.WriteLine("Refresh", _cat);

			connectionsList.DataBind();
		}

		/// <summary>
		/// Raised when another connection is chosen: old results are cleared and hidden, and every
		/// clause is reset, because the available clause types come from the new connection's DAL.
		/// </summary>
		private void connectionsList_ConnectionChanged(object sender, EventArgs e)
		{
			// Reset results.
			ctlResults.DataSource = null;
			ctlResults.MessagesCount = 0;
			ctlResults.DataBind();
			tblResults.Visible = false;

			ResetSearchControls();
		}

		/// <summary>
		/// Asks the selected connection's DAL for the clause type names it supports and loads a
		/// search control for each through ControlsHelper. Types with no matching control are
		/// traced and skipped, so the result may be shorter than the list of types, or empty. The
		/// holders are sorted before they are returned.
		/// </summary>
		private SearchControlHolder[] LoadSearchControls()
		{
			int connection = connectionsList.SelectedConnection;
			System.Diagnostics.Trace.WriteLine("Loading search controls", _cat);

			ControlsHelper ctlHelper = new ControlsHelper();

			System.Diagnostics.Trace.WriteLine("Loading DAL", _cat);
			DalHelper dalHelper = new DalHelper(this.Context);
			BradaTro.Dal.IDalConnection dalConn = dalHelper.CreateDalConnection(connection);

			// Find supported control types.
			string[] clauseTypes = dalConn.GetSupportedClauseTypes();

			ArrayList controls = new ArrayList(clauseTypes.Length);

			ISearchControl searchControl;
			SearchControlHolder controlHolder;
			foreach (string strType in clauseTypes)
			{
				System.Diagnostics.Trace.WriteLine("Search type: "+strType, _cat);

				// Load control.
				searchControl = ctlHelper.LoadControl(strType, this);
				if (searchControl == null)
				{
					System.Diagnostics.Trace.WriteLine("Control not found for: "+strType, _cat);
					continue;
				}

				controlHolder = new SearchControlHolder(searchControl);
				controls.Add(controlHolder);
			}

			controls.Sort(new SearchControlHolderComparer());

			return (SearchControlHolder[])controls.ToArray(typeof(SearchControlHolder));
		}

		private void ResetSearchControls()
		{
			for (int i=0; i<plhClauses.Controls.Count; i++)
			{
				QueryClause clause = plhClauses.Controls[i] as QueryClause;
				if (clause != null)
				{
					// LoadSearchControls runs once per clause, so each clause receives its own
					// freshly built array.
					clause.Reset(LoadSearchControls(), true);
					// The first clause hides its boolean connector, as there is no preceding
					// clause for it to join.
					if (i == 0)
						clause.DisplayBoolean = false;
				}
			}
		}

		#region Query handling.

		/// <summary>
		/// Number of clause rows to recreate, kept in view state so it survives postbacks; 1 until
		/// first set. The add and remove handlers keep it between 1 and 4.
		/// </summary>
		protected int ClauseCount
		{
			get
			{
				if (ViewState["ClauseCount"]==null)
					return 1;
				else
					return (int)ViewState["ClauseCount"];
			}
			set
			{
				ViewState["ClauseCount"] = value;
			}
		}

		/// <summary>
		/// Recreates ClauseCount clause controls without binding their fields.
		/// </summary>
		private void DisplayClauses()
		{
			if (searchClauses == null)
				searchClauses = LoadSearchControls();

			for (int i=0; i<ClauseCount; i++)
				AddClause(false);
		}

		private void BindQueryFieldTypes()
		{
			for (int i=0; i<plhClauses.Controls.Count; i++)
			{
				QueryClause clause = plhClauses.Controls[i] as QueryClause;
				if (clause != null)
				{
					clause.LoadFields(true);
					if (i == 0)
						clause.DisplayBoolean = false;
				}
			}
		}

		/// <summary>
		/// Loads a QueryClause user control, hands it the shared searchClauses array and appends it
		/// to plhClauses; if the loaded control is not a QueryClause, nothing is added. With
		/// bindData the fields are loaded at once, which a clause added after the page's first
		/// binding needs.
		/// </summary>
		private void AddClause(bool bindData)
		{
			// Load clause control.
			QueryClause clause = Page.LoadControl("~/UserControls/QueryClause.ascx") as QueryClause;
			if (clause == null)
				return;

			// configure clause.
			clause.Initialize(searchClauses);

			// add to placeholder.
			plhClauses.Controls.Add(clause);

			if (bindData)
				clause.LoadFields(true);
		}

		/// <summary>
		/// A new query always starts from the first page.
		/// </summary>
		private void btnPerformQuery_Click(object sender, System.EventArgs e)
		{
			// Reset results pager.
			ctlResults.CurrentPageIndex = 0;
			RefreshResults();
		}

		/// <summary>
		/// Runs ExecuteQuery with the results control's sort, page and size. The pager index is
		/// zero-based while the DAL page number is one-based, hence the +1, and SortAscending is
		/// inverted into the sortDesc flag. Any exception shows lblError inside tblResults and
		/// skips binding; a null result, meaning no clause was built, hides the table instead.
		/// </summary>
		private void RefreshResults()
		{
			int count = 0;
			DalSimpleMessagesCollection results;
			try
			{
				results = this.ExecuteQuery(
					ctlResults.SortField,
					!ctlResults.SortAscending,
					ctlResults.CurrentPageIndex+1,
					ctlResults.PageSize, out count);
				if (results == null)
				{
					ctlResults.DataSource = null;
					tblResults.Visible = false;
					return;
				}

				ctlResults.DataSource = results;
			}
			catch (LANDETRO.Common.LocalizedException lex)
			{
				tblResults.Visible = true;
				// FORMAT2 also receives the inner exception's message as a second argument.
				if (lex.InnerException == null)
					lblError.Text = String.Format(StringsProvider1.GetString(lblError, "FORMAT"), lex.Message)+"<br/><br/>";
				else
					lblError.Text = String.Format(StringsProvider1.GetString(lblError, "FORMAT2"),
						lex.Message,
						lex.InnerException.Message)+"<br/><br/>";
				System.Diagnostics.Trace.WriteLine("Warning. Execute query: "+lex.GetLocalizedMessage(), _cat);

				return;
			}
			catch (Exception ex)
			{
				tblResults.Visible = true;
				lblError.Text = String.Format(StringsProvider1.GetString(lblError, "FORMAT"), ex.Message)+"<br/><br/>";
				System.Diagnostics.Trace.WriteLine("Warning. Execute query: "+ex.Message, _cat);

				return;
			}

			// Search limit.
			int limit = 500;
			// The pager count is capped at the SearchLimit app setting, 500 when unset, while
			// txtResults still shows the real total. For example, with the default limit and 730
			// matches the overflow label is shown, MessagesCount becomes 500 and txtResults
			// reports 730.
			if (ConfigurationSettings.AppSettings["SearchLimit"]!=null)
				limit = int.Parse(ConfigurationSettings.AppSettings["SearchLimit"].ToString());

			if (count > limit)
			{
				txtResultsOverflow.Text = String.Format(StringsProvider1.GetString(txtResultsOverflow, "FORMAT"), limit);
				txtResultsOverflow.Visible = true;

				// Set new count.
				ctlResults.MessagesCount = limit;
			}
			else
			{
				txtResultsOverflow.Visible = false;
				ctlResults.MessagesCount = count;
			}
			txtResults.Text = String.Format(StringsProvider1.GetString(txtResults, "FORMAT"), count);

			tblResults.Visible = true;

			ctlResults.ConnectionId = connectionsList.SelectedConnection;
			ctlResults.DataBind();
		}
		
		/// <summary>
		/// Returns null without opening the DAL when no clause produced a DalClause. Full-access
		/// users query with the single full-access token taken from AdaHelper; other users query
		/// with all of the current user's tokens. total receives the match count reported by the
		/// DAL, which RefreshResults uses for the labels and the pager.
		/// </summary>
		private DalSimpleMessagesCollection ExecuteQuery(string strSort, bool sortDesc, int pageNumber, int pageSize, out int total)
		{
			int connection = connectionsList.SelectedConnection;
			System.Diagnostics.Trace.WriteLine("ExecuteQuery. Connection: "+connection, _cat);
			total = 0;

            AdaHelper ah = new AdaHelper( this.Context );
            
			// Build clauses.
			DalClause[] clauses = BuildClauses();
			System.Diagnostics.Trace.WriteLine("Total clauses: "+clauses.Length, _cat);

			// No usable clause means no query; RefreshResults then hides the results table.
			if (clauses.Length == 0)
				return null;

			// Load DAL.
			System.Diagnostics.Trace.WriteLine("Loading DAL", _cat);
			DalHelper dalHelper = new DalHelper(this.Context);
			BradaTro.Dal.IDalConnection dalConn = dalHelper.CreateDalConnection(connection);

			DalSimpleMessagesCollection messages = null;

			// Check whether user is FA.
			if (AdaHelper.IsFullAccess)
			{
				System.Diagnostics.Trace.WriteLine("User is FA", _cat);

				// Perform FA query.
                // Important: use the Full access token obtained from the access control connection!
				AdaToken token = ah.FullAccessToken;

				// Perform search.
				messages = dalConn.PerformQuery(clauses, strSort, sortDesc, pageNumber, pageSize, token, out total);
			}
			else
			{
				System.Diagnostics.Trace.WriteLine("User is not FA", _cat);

                // Non-full-access searches pass every token of the current user instead of one
                // token.
                AdaToken[] tokens = ah.CurrentUserTokens;

				System.Diagnostics.Trace.WriteLine("Tokens collected: "+tokens.Length, _cat);

				// Perform search.
				messages = dalConn.PerformQuery(clauses, strSort, sortDesc, pageNumber, pageSize, tokens, out total);
			}
			System.Diagnostics.Trace.WriteLine("Search completed. Total results: "+total, _cat);
			return messages;
		}

		/// <summary>
		/// Collects a DalClause from every QueryClause in the placeholder, in display order;
		/// clauses whose BuildClause returns null are dropped, so the array may be empty.
		/// </summary>
		private DalClause[] BuildClauses()
		{
			System.Diagnostics.Trace.WriteLine("Building clauses", _cat);

			// Go through all clauses.
			ArrayList clauses = new ArrayList(plhClauses.Controls.Count);
			for (int i=0; i<plhClauses.Controls.Count; i++)
			{
				QueryClause qc = plhClauses.Controls[i] as QueryClause;
				if (qc != null)
				{
					DalClause clause = qc.BuildClause();
					if (clause != null)
						clauses.Add(clause);
				}
			}

			System.Diagnostics.Trace.WriteLine("Clauses built: "+clauses.Count, _cat);

			return (DalClause[])clauses.ToArray(typeof(DalClause));
		}

		#endregion

		/// <summary>
		/// Page-level error handler: a localized exception is shown with its localized content and
		/// any other exception by its message. The error is cleared in both cases, so the default
		/// error handling does not take over.
		/// </summary>
		private void search_Error(object sender, System.EventArgs e)
		{
			LANDETRO.Common.LocalizedException lex = Server.GetLastError() as LANDETRO.Common.LocalizedException;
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
		/// The count is raised before the control is created so the next request recreates the same
		/// number of clauses. Adding is disabled once the count reaches four.
		/// </summary>
		private void btnAddClause_Click(object sender, System.EventArgs e)
		{
			ClauseCount++;

			if (searchClauses == null)
				searchClauses = LoadSearchControls();
			
			AddClause(true);

			btnRemoveClause.Enabled = true;
			if (ClauseCount == 4)
				btnAddClause.Enabled = false;
		}

		/// <summary>
		/// Removes the last clause from the placeholder and from the count together, never going
		/// below one clause, then re-enables the buttons that fit the new count.
		/// </summary>
		private void btnRemoveClause_Click(object sender, System.EventArgs e)
		{
			if (ClauseCount > 1)
			{
				ClauseCount--;
				plhClauses.Controls.RemoveAt(plhClauses.Controls.Count-1);
			}

			if (ClauseCount < 2)
				btnRemoveClause.Enabled = false;
			if (ClauseCount < 4)
				btnAddClause.Enabled = true;
		}
	}
}
