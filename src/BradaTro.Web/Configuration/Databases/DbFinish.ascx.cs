using System;
using BradaTro.CS;

namespace BradaTro.Web.Configuration.Databases
{
	/// <summary>
	/// Final wizard step. It sets only whether the store is visible.
	/// </summary>
	public class DbFinish : System.Web.UI.UserControl, IDbWizardPage
	{
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.CheckBox checkVisible;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;

		private IDbHostPage hostPage;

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

		public void InitPage(IDbHostPage host)
		{
			hostPage = host;
		}

		public void DisplayPage()
		{			
			this.DataBind();
		}

		public bool ValidatePage()
		{
			return true;
		}

		public void PersistData()
		{
			// Writes straight into the host's Database object. Nothing is kept on this control.
			Config.Visible = checkVisible.Checked;
		}

		/// <summary>
		/// Returns the config of the current database
		/// </summary>
		protected BradaTro.CS.Database Config
		{
			get
			{
				return hostPage.Config;
			}
		}
	}
}
