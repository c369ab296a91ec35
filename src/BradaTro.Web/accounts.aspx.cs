/*
 * Shows message counts per account for the chosen connection in a grid. On first load, Refresh
 * binds the connection and user pickers and then calls FillData, which takes the counts from a
 * per-connection cache or, failing that, queries the data layer with tokens from the user picker,
 * fills in names from an identity lookup and saves the result back to the cache. FillData only
 * sets the grid's data source, so each caller binds the grid afterwards. Changing the connection
 * reuses cached counts, while the reset button always queries again.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using BradaTro.Ada.Elements;
using BradaTro.Ada.Security;
using BradaTro.Dal;
using BradaTro.Web.Code;
using BradaTro.Web.UserControls;
using LANDETRO.Common.Web.Localization;
using LANDETRO.Common;

namespace BradaTro.Web
{
	/// <summary>
	///		Summary description for accounts.
	/// </summary>
	public class accounts : System.Web.UI.Page
	{
		/// <summary>
		/// Trace category used by every trace line on this page.
		/// </summary>
		private const string _cat = "WebAccounts";
		#region Fields
			protected System.Web.UI.WebControls.Label txtAccounts;	
			protected System.Web.UI.WebControls.DataGrid dgUsers;
			protected System.Web.UI.WebControls.ImageButton butReset;
			protected System.Web.UI.WebControls.Label lblError;											
			protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
			protected BradaTro.Web.UserControls.UsersList usersList;
			protected BradaTro.Web.UserControls.ConnectionsList connectionsList;
		#endregion

		#region Methods
			private void Page_Load(object sender, System.EventArgs e)
			{
                System.Diagnostics.Trace.WriteLine("Loading. user:" + User.Identity.Name + ", ip:" + Request.UserHostAddress,_cat);
				if(!Page.IsPostBack)
				{
					Refresh();
				}
				// Wired on every request, postbacks included, because handlers are not kept
				// between requests.
				connectionsList.ConnectionChanged += new EventHandler(connectionsList_ConnectionChanged);
			}

			protected override  void OnInit(EventArgs e)
			{
				InitializeComponent();
				base.OnInit(e);
			}
			
			private void InitializeComponent()
			{    
				this.butReset.Click += new System.Web.UI.ImageClickEventHandler(this.butReset_Click);
				((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
				((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
				this.Error+= new EventHandler(this.accounts_Error);
				this.Load += new System.EventHandler(this.Page_Load);
			}

		private void Refresh()
		{
			System.Diagnostics.Trace.WriteLine("Refresh",_cat);
			// The connection and user lists are bound first because FillData reads the selected
			// connection and the users' tokens.
			connectionsList.DataBind();
			usersList.DataBind();
			FillData(true);
			this.dgUsers.DataBind();
		}

		/// <summary>
		/// The grid is not bound here, so each caller must call dgUsers.DataBind after this
		/// returns.
		/// </summary>
		private void FillData(bool useCache)
		{
			// This connection id selects both the cache entry and the data layer connection, so
			// each connection keeps its own counts.
			int currentConn = connectionsList.SelectedConnection;
			System.Diagnostics.Trace.WriteLine("Fill data. Connection:" + currentConn, _cat);			

			CacheHelper cache = new CacheHelper(Context,currentConn);
			DalMessagesCountCollection results = cache.LoadAccounts();
			// useCache false always queries the archive again and overwrites the cached counts.
			if(results==null || !useCache)
			{
                System.Diagnostics.Trace.WriteLine("Requesting DAL", _cat);

				DalHelper helper = new DalHelper(Context);
				IDalConnection conn = helper.CreateDalConnection(currentConn);

				System.Diagnostics.Trace.WriteLine("Requesting tokens", _cat);
				bool isFA;
				// With full access, isFA comes back true and the array holds a single full-access
				// token.
				AdaToken[] tokens = usersList.GetAllTokens(out isFA);

				results = new DalMessagesCountCollection();

				// A full-access token asks for totals across all accounts; otherwise counts are
				// fetched for the listed tokens only.
				if (!isFA)
				{
					System.Diagnostics.Trace.WriteLine("Tokens: " + tokens.Length, _cat);
					results = conn.GetMessagesCount(tokens);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("FA token passed", _cat);
					results = conn.GetMessageCountTotal(tokens[0]);
				}

				System.Diagnostics.Trace.WriteLine("Total results: " + results.Count, _cat);

				System.Diagnostics.Trace.WriteLine("Discovering identities", _cat);

				
				AdaHelper aHelper = new AdaHelper(Context);
				string[] guids = new string[results.Count];
				for(int i=0;i<results.Count;i++)
				{
					guids[i] = results[i].Guid;
					// Each name defaults to its guid, so accounts whose identity cannot be
					// resolved still show something.
					results[i].Name = results[i].Guid;
				}
				// Sorted by guid before the lookups below, which find entries by guid.
				results.SortByGuids();
				// Returned identities are matched back by guid, and an identity with no matching
				// count entry (position below zero) is skipped.
				AdaIdentity[] ids = aHelper.GetUsersByGuids(guids);
				for(int i=0;i<ids.Length;i++)
				{
					int pos = results.FindByGuid(ids[i].Guid);
					if(pos>=0)
					{
						DalMessagesCount mc = results[pos];
						mc.Name = ids[i].Name;
						mc.DisplayName = ids[i].DisplayName;
						mc.PrimaryEmail = ids[i].PrimaryEmail;
					}
					
				}
				// Resorted by display name only after names were filled in.
				results.SortByDisplayName();
				cache.SaveAccounts(results);
                System.Diagnostics.Trace.WriteLine("Saved to cache", _cat);
			}
			else
			{
                System.Diagnostics.Trace.WriteLine("UsersList: loaded from cache. Count:" + results.Count, _cat);
			}

			dgUsers.DataSource = results;
			System.Diagnostics.Trace.WriteLine("Completed", _cat);
			
		}

		/// <summary>
		/// Passing true means a connection already loaded in this cache shows its stored counts
		/// without a new query.
		/// </summary>
		private void connectionsList_ConnectionChanged(object sender, EventArgs e)
		{
			FillData(true);
			this.dgUsers.DataBind();			
		}

		private void accounts_Error(object sender, EventArgs e)
		{
			// A LocalizedException is shown with its localized content; any other error shows only
			// its raw Message text.
			LocalizedException le = Server.GetLastError() as LocalizedException;
			if (le != null)
			{
                System.Diagnostics.Trace.WriteLine("Error: Application error : " + le.Message, _cat);
				// The error is cleared so the page shows a message instead of the default error
				// page.
				Server.ClearError();
				ErrorMessage.DisplayMessage(Page, le);
			}
			else
			{
                System.Diagnostics.Trace.WriteLine("Unknown Error: " + Server.GetLastError().Message, _cat);
				Exception ex = Server.GetLastError();

				Server.ClearError();
				ErrorMessage.DisplayMessage(Page, ex.Message);
			}
		}

		/// <summary>
		/// Passing false skips the cache, so the counts are queried again and the cached copy is
		/// replaced.
		/// </summary>
		private void butReset_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			FillData(false);
			this.dgUsers.DataBind();
		}
		#endregion
	}
  
}
