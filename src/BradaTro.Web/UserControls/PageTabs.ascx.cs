/*
 * Builds the site's navigation tabs for two data lists. The left list holds browse, search and
 * accounts, plus an administration tab for administrators; the right list holds log-off. Although
 * named Page_Init, the handler is wired to DataBinding, so the tab lists are rebuilt each time the
 * control is data-bound. The item handlers then fill each tab's hyperlink and mark the left tab
 * whose localized name matches CurrentTabName as active. Failures while building tabs, and errors
 * raised through the control's Error event, are cleared and replaced by the page-wide error panel
 * from ErrorMessage.
 */
namespace BradaTro.Web.UserControls
{
    using System;
    using System.Diagnostics;
    using System.Collections;
    using System.Web;
    using System.Web.UI;

    using LANDETRO.Common;    

    public class PageTabs : System.Web.UI.UserControl
    {
        private const string _cat = "PageTabs";
        
        #region aspnetTree declarations

        protected System.Web.UI.WebControls.DataList lstTabs;
        protected System.Web.UI.WebControls.DataList lstRightTabs;
        protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
        #endregion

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
            this.lstRightTabs.ItemDataBound += new System.Web.UI.WebControls.DataListItemEventHandler(this.lstRight_ItemDataBound);
            this.lstTabs.ItemDataBound += new System.Web.UI.WebControls.DataListItemEventHandler(this.lstTabs_ItemDataBound);
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
            this.Error += new System.EventHandler(this.PageTabs_Error);
            this.DataBinding += new System.EventHandler(this.Page_Init);
        }

        // Tabs
        public string CurrentTabName
        {
            get 
            { 
                // Kept in view state so the active tab survives postbacks; when unset it reads as
                // empty, which marks no tab active.
                if (this.ViewState["CurrentTab"]==null)
                    return string.Empty;    
                return this.ViewState["CurrentTab"].ToString();
            }
            
            set 
            { 
                this.ViewState["CurrentTab"] = value; 
            }
        }
        
        /// <summary>
        /// Name is the localized caption that is shown and compared for the active style; Url is an
        /// application-relative address.
        /// </summary>
        public class PageTab
        {
            public string Name = string.Empty;
            public string Url = string.Empty;

            public PageTab( string name, string url)
            {
                Name = name;
                Url = url;
            }
        }

        private void Page_Init(object sender, System.EventArgs e) //Databinding
        {
            // A hidden control skips building, so the lists get no new data source.
            if (this.Visible)
            {
                System.Diagnostics.Trace.WriteLine("Initializing", _cat);
            
                try
                {
                    //add left tabs
                    ArrayList leftTabs = new ArrayList();
                    // Captions come from StringsProvider, keyed by the list control and a resource
                    // name; the active-tab check uses the same lookup with CurrentTabName.
                    leftTabs.Add(new PageTab(StringsProvider1.GetString(this.lstTabs, "Browse"), "~/browse.aspx"));
                    leftTabs.Add(new PageTab(StringsProvider1.GetString(this.lstTabs, "Search"), "~/search.aspx"));
                    leftTabs.Add(new PageTab(StringsProvider1.GetString(this.lstTabs, "ListAccounts"), "~/accounts.aspx"));
                                        
                    //if user is admin, add admin tab
                    if (BradaTro.Web.Code.AdaHelper.IsAdministrator)
                    {
                        // The Administration tab is added only when AdaHelper reports an
                        // administrator.
                        System.Diagnostics.Trace.WriteLine("User is Administrator", _cat);
                        leftTabs.Add(new PageTab(StringsProvider1.GetString(this.lstTabs, "Administration"), "~/Configuration"));
                    }
                    //bind left tabs
                    this.lstTabs.DataSource = leftTabs;
                            
                    ArrayList rightTabs = new ArrayList();
                    rightTabs.Add(new PageTab(StringsProvider1.GetString(this.lstRightTabs, "Logoff"), "~/logoff.aspx"));
                            
                    // Only the sources are set here; the lists bind when DataBind goes on to the
                    // child controls after this DataBinding handler.
                    this.lstRightTabs.DataSource = rightTabs;
                    System.Diagnostics.Trace.WriteLine("Ready", _cat);
                }
                catch (LocalizedException le)
                {
                    System.Diagnostics.Trace.WriteLine("Error: Application error : " + le.Message, _cat);

					// The error is cleared before the message is drawn, and the header is not
					// rebound because showHeader is false.
					this.Server.ClearError();
                    ErrorMessage.DisplayMessage(this.Page, le, false);                
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("Unknown Error: " + ex.Message, _cat);

					this.Server.ClearError();
                    // Other exceptions show their plain message with event id 0, so no id is
                    // displayed.
                    ErrorMessage.DisplayMessage(this.Page, ex.Message, 0, false);                
                }                
            }
        }

        private void lstTabs_ItemDataBound(object s, System.Web.UI.WebControls.DataListItemEventArgs e)
        {
            // Items must be PageTab objects, and the item template must contain a HyperLink named
            // lnkTab, or the cast or the property set fails.
            PageTab tab = (PageTab)e.Item.DataItem;
            System.Web.UI.WebControls.HyperLink lnk = (System.Web.UI.WebControls.HyperLink)e.Item.FindControl("lnkTab");
            lnk.Text = tab.Name;
            // The tab is active when CurrentTabName, localized through the same provider, equals
            // its caption exactly (a case-sensitive compare); for example, "Search" resolves to
            // the Search caption and styles that tab tabActive.
            lnk.NavigateUrl = tab.Url;
            //apply corresponding styles    
            if ((CurrentTabName != "") && (String.Compare(this.StringsProvider1.GetString(lstTabs,CurrentTabName),tab.Name) == 0))
                e.Item.CssClass = "tabActive";
            else
                e.Item.CssClass = "tabInactive";
        }

        private void PageTabs_Error(object sender, System.EventArgs e)
        {
            // A LocalizedException shows its localized text and event id with the header; any
            // other error shows its plain message.
            if (this.Server.GetLastError() is LocalizedException)
            {
                LANDETRO.Common.LocalizedException agex = (LocalizedException)this.Server.GetLastError();
                System.Diagnostics.Trace.WriteLine("Error: Application error : " + agex.Message, _cat);

				this.Server.ClearError();
               	ErrorMessage.DisplayMessage(this.Page, agex);             
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("Unknown Error: " + this.Server.GetLastError().Message, _cat);

				// Captured before ClearError, since GetLastError returns null once the error is
				// cleared.
				Exception ex = this.Server.GetLastError();
                this.Server.ClearError();
                ErrorMessage.DisplayMessage(this.Page, ex.Message);                
            }

        }

        /// <summary>
        /// Page_Init runs here and again from the DataBinding event that DataBind raises, so the
        /// tab lists are built twice.
        /// </summary>
        public void Refresh()
        {
            this.Page_Init(null, null);
            this.DataBind();
        }

        private void lstRight_ItemDataBound(object sender, System.Web.UI.WebControls.DataListItemEventArgs e)
        {
            // Right tabs always get the inactive right style; CurrentTabName is not checked here.
            PageTab tab = (PageTab)e.Item.DataItem;
            System.Web.UI.WebControls.HyperLink lnk = (System.Web.UI.WebControls.HyperLink)e.Item.FindControl("lnkRightTab");
            lnk.Text = tab.Name;
            lnk.NavigateUrl = tab.Url;
            
            //apply corresponding styles    
            e.Item.CssClass = "tabInactiveRight";
        }
    }
}
