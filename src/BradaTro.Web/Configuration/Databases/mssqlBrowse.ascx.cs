/*
 * Lets the user edit the SQL Server connection settings kept in the host page's MSSqlConfigDbo.
 * DisplayPage copies the server name into a combo box, fills in the current user name and binds
 * the data. The server list is filled only when the combo box asks for items, from
 * SqlLocator.GetServers. The two radio buttons choose Windows impersonation or SQL Server login,
 * and UpdateControls enables the credential controls only for the SQL choice. PersistData turns
 * the edited text back into a server name and authentication type. PreRender puts a fixed constant
 * in the password box, and PersistData ignores that constant.
 */
namespace BradaTro.Web.Configuration.Databases {
    using System;
    using System.Data;
    using System.Data.SqlClient;
    
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    
    using LANDETRO.Common;
    using LANDETRO.Common.Web.Localization;

    using BradaTro.Web.Code;
    using BradaTro.Dal;
    using Telerik.WebControls;

	public class MSSqlBrowse : System.Web.UI.UserControl, IDbWizardPage {

        #region Form
        protected System.Web.UI.WebControls.Label txtHeading;
        protected System.Web.UI.WebControls.Label txtServerHeader;
        protected RadComboBox comboServers;
        protected System.Web.UI.WebControls.Label txtCredentialsHeading;
        protected System.Web.UI.WebControls.Label txtLoginHeader;
        protected System.Web.UI.WebControls.Label txtPasswordHeader;
        protected System.Web.UI.WebControls.TextBox txtLogin;
        protected System.Web.UI.WebControls.TextBox txtPassword;
        protected System.Web.UI.WebControls.RadioButton rbWindows;
        protected System.Web.UI.WebControls.RadioButton rbSql;
        protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
        protected System.Web.UI.WebControls.PlaceHolder plhSqlCredentials;

        protected System.Web.UI.WebControls.Label txtNotes;
        #endregion
        
        IDbHostPage hostPage;

        #region Event Handlers
		private void Page_Load(object sender, System.EventArgs e) {
		}
        #endregion
        
        #region Web Form Designer generated code
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		override protected void OnInit(EventArgs e)  {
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
		private void InitializeComponent() {    
            this.comboServers.ItemsRequested += new Telerik.WebControls.RadComboBoxItemsRequestedEventHandler(comboServers_ItemsRequested);
            this.rbWindows.CheckedChanged += new System.EventHandler(this.rbSql_CheckedChanged);
            this.rbSql.CheckedChanged += new System.EventHandler(this.rbSql_CheckedChanged);
            this.Load += new System.EventHandler(this.Page_Load);
            this.PreRender += new System.EventHandler(this.MSSqlBrowse_PreRender);
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();

        }
        #endregion
        #region Primary Methods
        public void InitPage(IDbHostPage host) {
            hostPage = host;
        }

        public void DisplayPage() {
            // The display text replaces apostrophes with &rsquo;, which PersistData reverses.
            // Value keeps the raw server name.
            comboServers.Text = hostPage.MSSqlConfigDbo.Server.Replace("'", "&rsquo;");
            comboServers.Value = hostPage.MSSqlConfigDbo.Server;
            rbWindows.Text = string.Format(
                StringsProvider1.GetString(rbWindows, "FORMAT"),
                AdaHelper.CurrentUser.Identity.Name
            );
            txtNotes.Text = string.Format(
                StringsProvider1.GetString(txtNotes, "FORMAT"),
                AdaHelper.CurrentUser.Identity.Name
            );
            
            this.DataBind();

            // Correct the UI enabled or disabled state
            UpdateControls();

        }

        /// <summary>
        /// This page never blocks the wizard's Next button.
        /// </summary>
        public bool ValidatePage() {
            return true;
        }

        public void PersistData() {
            MSSqlConfiguration cfg = hostPage.MSSqlConfigDbo;
            // This undoes the "\ " spacing added in comboServers_ItemsRequested and the &rsquo;
            // substitution, so ".\ SQLEXPRESS" becomes ".\SQLEXPRESS".
            cfg.Server = comboServers.Text.Replace("\\ ", "\\").Replace("&rsquo;", "'");
            cfg.Login = txtLogin.Text;
            // The stored password changes only when the box is enabled and holds something other
            // than fakePassword. Choosing Windows authentication, or leaving the box untouched,
            // keeps the old password.
            if (txtPassword.Text != fakePassword && txtPassword.Enabled)
                cfg.Password = txtPassword.Text;
            // Any state other than rbSql checked counts as Windows impersonation.
            if (rbSql.Checked) {
                cfg.AuthenticationType = MSSqlAuthentication.SqlServer;
            } else {
                cfg.AuthenticationType = MSSqlAuthentication.WindowsImpersonation;
            }
            hostPage.MSSqlConfigDbo = cfg;
        }
        #endregion
        
        #region Wizard Helper Methods
        protected MSSqlConfiguration Config {
            get {
                return hostPage.MSSqlConfigDbo;
            }
        }
        #endregion
        private const string fakePassword = "[fake_password]";
        #region Control
        /// <summary>
        /// Also reapplies the combo box's loading message. Controls in the credentials panel that
        /// are not WebControls are left unchanged.
        /// </summary>
        private void UpdateControls() {
            comboServers.LoadingMessage = StringsProvider1.GetString(
                comboServers,
                "Loading"                
            );
            bool active;
            active = rbSql.Checked;
            foreach (Control c in plhSqlCredentials.Controls) {
                WebControl w = c as WebControl;
                if (w != null) {
                    w.Enabled = active;
                }
            }
        }
        
        /// <summary>
        /// Both radio buttons share this handler, so either change reapplies the enabled state.
        /// </summary>
        private void rbSql_CheckedChanged(object sender, System.EventArgs e) {
            UpdateControls();
        }
        
        /// <summary>
        /// Clears the list first so that repeated requests do not add duplicates. A space is put
        /// after every backslash, so ".\SQLEXPRESS" shows as ".\ SQLEXPRESS". The "ft" attribute
        /// doubles the backslashes of that text, giving ".\\ SQLEXPRESS".
        /// </summary>
        private void comboServers_ItemsRequested(object o, RadComboBoxItemsRequestedEventArgs e) {
            comboServers.Items.Clear();

            string[] servers = SqlLocator.GetServers();
            foreach (string s in servers) {
                RadComboBoxItem r = new RadComboBoxItem();
                r.Text = s.Replace("\\", "\\ ");
                r.CustomAttributes["ft"] = r.Text.Replace("\\", "\\\\");
                comboServers.Items.Add(r);
            }
        }

        /// <summary>
        /// Runs after event handling. When the box holds text, a value attribute with fakePassword
        /// is rendered in place of that text.
        /// </summary>
        private void MSSqlBrowse_PreRender(object sender, System.EventArgs e) {
            if(txtPassword.Text.Length > 0) {
                txtPassword.Attributes.Add("value", fakePassword);
            }
        }
        #endregion
    }
}
