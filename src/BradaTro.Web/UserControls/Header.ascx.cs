namespace BradaTro.Web.UserControls
{
    using System;
    using BradaTro.Web.Code;

    public class Header : System.Web.UI.UserControl
    {
        protected PageTabs ctlPageTabs;
        
        #region Page Properties
        
        private string m_title = "" ;
        
        public string Title
        {
            get
            {
                return m_title;
            }
            set
            {
                m_title = value;
            }
        }
        
        private string m_tab = "";

        public string TabName 
        {
            get
            {
                return m_tab; 
            }
            set
            {
                m_tab = value;
            }
        }

        private bool m_showtabs = false;
        
        public bool ShowTabs
        {
            get
            {
                return m_showtabs;
            }
            
            set
            {
                m_showtabs = value;
            }
        }

        #endregion

        /// <summary>
        /// Tabs are shown or hidden here, so ShowTabs must be set before the Init event,
        /// declaratively or earlier in code, or Refresh called after it changes.
        /// </summary>
        private void Page_Init(object sender, System.EventArgs e)
        {
            ctlPageTabs.Visible = ShowTabs;
        }
        
        private void Page_Load(object sender, System.EventArgs e)
        {
            // TabName must be set before Load, because it is copied into the tabs control's
            // ViewState here.
            ctlPageTabs.CurrentTabName = TabName;
            ctlPageTabs.DataBind();
        }
        
        protected override void OnInit(EventArgs e)
        {
            // Codegen
			InitializeComponent();
            
            //base
            base.OnInit(e);
        }
        
        /// <summary>
        ///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
        {    
            this.Init += new System.EventHandler(this.Page_Init);
            this.Load += new System.EventHandler(this.Page_Load);
        }

        /// <summary>
        /// Re-runs the Init and Load steps by hand after ShowTabs or TabName change later in the
        /// request.
        /// </summary>
        public void Refresh()
        {
            this.Page_Init(null, null);
            this.Page_Load(null, null);
        }
    }
}
