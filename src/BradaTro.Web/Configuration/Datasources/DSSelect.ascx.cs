using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using BradaTro.CS;
using BradaTro.Web.Code;

namespace BradaTro.Web.Configuration.Datasources
{
	/// <summary>
	/// Summary description for DSSelect.
	/// </summary>
	public class DSSelect : System.Web.UI.UserControl, IDSWizardPage
	{
	
		protected System.Web.UI.WebControls.Label			txtHeading;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.WebControls.RadioButton		rbExchangeSource;
		protected System.Web.UI.WebControls.RadioButton		rbCustomSource;

		protected System.Web.UI.WebControls.Label	rbExchangeSourceText;
		protected System.Web.UI.WebControls.Label	rbCustomSourceText;
		protected System.Web.UI.HtmlControls.HtmlGenericControl lbExchange;
		protected System.Web.UI.HtmlControls.HtmlGenericControl lbCustom;

		IDSHostPage		hostPage;

		private void Page_Load(object sender, System.EventArgs e)
		{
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
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		#region IDSWizardPage Members

		/// <summary>
		/// Called to provide necessary host data
		/// </summary>
		public void InitPage( IDSHostPage host )
		{
			hostPage = host;
		}

		/// <summary>
		/// Called to allow page to display itself
		/// </summary>
		public void DisplayPage()
		{
			// Only wizards on a single server can access Exchange directly.
			if ( !AdaHelper.IsLocalExchange )
			{
				rbExchangeSource.Enabled = false;
				lbExchange.Disabled = true;
				hostPage.IsExchangeType = false;
			}

			// Pointing the labels at the client IDs lets a click on the label text select the
			// matching radio button.
			lbExchange.Attributes[ "for" ] = rbExchangeSource.ClientID;
			lbCustom.Attributes[ "for" ] = rbCustomSource.ClientID;

			DataBind();
		}

		/// <summary>
		/// Validate the page
		/// </summary>
		public bool ValidatePage()
		{
			// always true
			return true;
		}

		/// <summary>
		/// Ask to save data
		/// </summary>
		public void PersistData()
		{
			// Each save replaces the source configuration with a new one, discarding anything an
			// earlier pass through the later pages had set. Exchange starts as a file type and
			// custom as IMAP.
			if ( rbExchangeSource.Checked )
			{
				// exchange datasource
				hostPage.IsExchangeType = true;
				BradaTro.CS.Location cLoc = new BradaTro.CS.Location();
				cLoc.Type = LocationType.File;
				hostPage.SourceConfig = cLoc;
			}
			else
			{
				hostPage.IsExchangeType = false;
				BradaTro.CS.Location cLoc = new BradaTro.CS.Location();
				cLoc.Type = LocationType.Imap;
				hostPage.SourceConfig = cLoc;			
			}
		}

		#endregion

		#region Protected members

		/// <summary>
		/// Type of the datasource is Exchange
		/// </summary>
		protected bool IsExchangeType
		{
			get
			{
				return hostPage.IsExchangeType;
			}
		}


		/// <summary>
		/// Source configuration held by the host page
		/// </summary>
		protected Location SourceConfig
		{
			get
			{
				return hostPage.SourceConfig;
			}
		}

		#endregion

	}
}
