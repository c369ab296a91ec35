/*
 * Builds a table of message counts per email address for the user kept in view state, and hands it
 * to the emails grid when the control is data-bound. On binding, PopulateEmails first tries a
 * cache keyed by the user's Guid. On a miss, or when ResetCache forces a refresh, it gets the
 * user's addresses and a token from AdaHelper and counts each address through a DAL connection
 * chosen by Connection. It adds a localized "Other" row for any surplus in the token's overall
 * count and saves the table back to the cache. User survives postbacks, but Connection lives only
 * in a field and must be set again on each request before binding.
 */
namespace BradaTro.Web.UserControls
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Data;
    using System.Web;
    using System.Collections;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    using BradaTro.Dal;
    using BradaTro.Dal.Factory;  

    using BradaTro.Web.Code;

    using BradaTro.Ada.Security;
    using BradaTro.Ada.Services;

    using LANDETRO.Common;
    
    public class EmailsList : System.Web.UI.UserControl
    {		
        private const string _cat = "WebBrowse";
        protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
        protected System.Web.UI.WebControls.DataGrid dgEmails;
		
        /// <summary>
        /// Maps each address to its int message count, plus an optional "Other" entry; it stays
        /// null for a wildcard Guid, so the grid then gets a null source.
        /// </summary>
        private Hashtable emailsCounts = null;

        private int connection;

        /// <summary>
        /// Reading this before it is set returns null, and PopulateEmails would then fail on
        /// User.Guid.
        /// </summary>
        public AdaIdentity User
        {
            get
            {
                return (AdaIdentity)ViewState["User"];
            }
            set
            {
                ViewState["User"] = value;
            }
        }

        public int Connection
        {
            get
            {
                return connection;
            }
            set
            {
                connection = value;
            }
        }

        private void Page_Load(object sender, System.EventArgs e)
        {
                    
        }

        protected override void OnInit(EventArgs e)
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
            this.Load += new System.EventHandler(this.Page_Load);
            this.DataBinding += new System.EventHandler(this.EmailsList_DataBinding);

        }

        /// <summary>
        /// Rebuilds the counts from the services and overwrites the cached copy whatever it held;
        /// it does not rebind the grid itself.
        /// </summary>
        public void ResetCache()
        {
            System.Diagnostics.Trace.WriteLine("UsersList: Reset", _cat);
            PopulateEmails(false);
        }

        private void PopulateEmails ( bool useCache )
        {
            System.Diagnostics.Trace.WriteLine("UsersList: populate", _cat);
            
            // Cleared first so that a wildcard Guid leaves the grid empty rather than showing the
            // previous result.
            emailsCounts = null;
            // A Guid of "*" or "%" is not treated as a single user, so nothing is loaded or
            // cached.
            if ( User.Guid == "*" || User.Guid == "%" )
            {
                return;
            }

            CacheHelper cache = new CacheHelper(this.Context, Connection);
            emailsCounts = cache.LoadEmailCounts(User.Guid);

            // With useCache false the cached table is loaded but then ignored, so the service
            // queries always run.
            if ( emailsCounts == null || !useCache)
            {
                System.Diagnostics.Trace.WriteLine("UsersList: Request ada", _cat);
                AdaHelper ada = new AdaHelper(this.Context);

                string[] emails = ada.GetEmailsByUser(User);
                // Starts at -1 cast to AdaToken; both branches below replace it.
                AdaToken token = (AdaToken)(Int64)(-1);
                // With full access the token comes from the principal AdaHelper builds for this
                // user; otherwise the token already on the identity is used.
                if (AdaHelper.IsFullAccess )
                {
                    AdaPrincipal adaPrincipal = ada.GetCustomPrincipal(User);
                    token = ((AdaIdentity)adaPrincipal.Identity).Token;
                }
                else
                {
                    token = User.Token;
                }

                System.Diagnostics.Trace.WriteLine("UsersList: Request dal", _cat);
                DalHelper dal = new DalHelper(this.Context);

                IDalConnection dalConnection = dal.CreateDalConnection(connection);
                emailsCounts = new Hashtable(emails.Length);

                int total = 0, count;

                foreach (string email in emails)
                {
                    count = dalConnection.GetMessagesCount(email, token);
                    // Hashtable.Add throws if the same address appears twice in the list.
                    emailsCounts.Add(email, count);
                    total += count;
                }
                System.Diagnostics.Trace.WriteLine("UsersList: Count - " + emailsCounts.Count, _cat);
                System.Diagnostics.Trace.WriteLine("UsersList: calculate total", _cat);
                
                 // Asks for the overall count for this token, and the first result entry is taken
                 // as the total across all addresses.
                 DalMessagesCountCollection totalCount =  dalConnection.GetMessagesCount(new AdaToken[]{token});
                 if (totalCount.Count>0)
				{
			        // Only a positive surplus adds an Other row. For example, per-address counts
			        // of 3 and 4 (total 7) against an overall 10 add Other = 3, while an overall
			        // count of 7 or less adds nothing.
			        if ( total < totalCount[0].Count )
						emailsCounts.Add(StringsProvider1.GetString(dgEmails, "Other"), totalCount[0].Count - total);
				}
				
                // Saved under the user's Guid, the same key LoadEmailCounts reads on the next
                // bind.
                cache.SaveEmailCounts(emailsCounts, User.Guid);
                System.Diagnostics.Trace.WriteLine("UsersList: saved to cache", _cat);
            }
            else
                System.Diagnostics.Trace.WriteLine("UsersList: loaded from cache. Count:"+ emailsCounts.Count, _cat);

        }

        /// <summary>
        /// Uses the cache when it can, then points the grid at the Hashtable, whose items bind as
        /// DictionaryEntry pairs of Key and Value.
        /// </summary>
        private void EmailsList_DataBinding(object sender, System.EventArgs e)
        {
            PopulateEmails(true);

            dgEmails.DataSource = emailsCounts;

        }
    }
}
