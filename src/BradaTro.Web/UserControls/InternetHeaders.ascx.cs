/*
 * Shows a link that expands a panel of a message's internet headers and another link that
 * collapses it again. Expanding raises RebindCommand so the hosting page can supply HeadersText
 * before the header label is bound; collapsing only toggles visibility.
 */
namespace BradaTro.Web.UserControls
{
    using System;

    using BradaTro.Dal;

    public class InternetHeaders : System.Web.UI.UserControl
    {
            protected System.Web.UI.WebControls.LinkButton butShowHeaders;
    protected System.Web.UI.WebControls.Panel pnlHeaders;
    protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
    protected System.Web.UI.WebControls.Label txtHeadersText;
    protected System.Web.UI.WebControls.LinkButton txtInetHeadersLink;
    protected System.Web.UI.WebControls.Label txtInetHeaders;
        
        /// <summary>
        /// Raised with null event args; the subscriber is the one that sets HeadersText.
        /// </summary>
        public event System.EventHandler RebindCommand;
        private void OnRebindCommand()
        {
            // The null check is needed because raising an event with no handlers attached would
            // throw a NullReferenceException.
            if (RebindCommand != null)
			{
				RebindCommand(this, null);
			}		
		}

        #region Page Properties

        /// <summary>
        /// Starts empty, so expanding with no subscriber shows no header text.
        /// </summary>
        private string m_strHeaders = "";
		
        public string HeadersText
        {
            get
            {
                return m_strHeaders;
            }
            set
            {
                m_strHeaders = value;
            }
        }  
        
        #endregion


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
            this.butShowHeaders.Click += new System.EventHandler(this.butShowHeaders_Click);
            this.txtInetHeadersLink.Click += new System.EventHandler(this.txtInetHeadersLink_Click);
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
            this.Load += new System.EventHandler(this.Page_Load);

        }

        private void butShowHeaders_Click(object sender, System.EventArgs e)
        {
            butShowHeaders.Visible = false;
            pnlHeaders.Visible = true;

            // Must run before the label's DataBind, so the value the handler sets is the one that
            // gets bound.
            OnRebindCommand();

            txtHeadersText.DataBind();
        }

        private void txtInetHeadersLink_Click(object sender, System.EventArgs e)
        {
            butShowHeaders.Visible = true;
            // Hides the panel but keeps HeadersText as it was.
            pnlHeaders.Visible = false;
        }
    }
}
