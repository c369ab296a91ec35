/*
 * Wizard step that sets a database's name and type on the host's current Database object.
 * DisplayPage fills the type list and a default name, and it enables the type list only for a new
 * database. PersistData then writes the text box and selection back.
 */
using System;
using BradaTro.CS;

namespace BradaTro.Web.Configuration.Databases
{
	public class DbSelect : System.Web.UI.UserControl, IDbWizardPage
	{
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.Label txtNameHeader;
		protected System.Web.UI.WebControls.TextBox txtDatabaseName;
		protected System.Web.UI.WebControls.Label txtTypeHeader;
		protected System.Web.UI.WebControls.DropDownList ddlDatabaseType;
		protected System.Web.UI.WebControls.Label txtNameNote;
		protected System.Web.UI.WebControls.Label txtAccessNote;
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

		/// <summary>
		/// Returns true if the database type can be modified
		/// </summary>
		protected bool EnableTypeSelection
		{
			// A missing "newDatabase" entry counts as new, so only an explicit false locks the
			// type.
			get
			{
				return hostPage.ExtraInfo["newDatabase"]==null ||
					(bool)hostPage.ExtraInfo["newDatabase"];
			}
		}

		public void DisplayPage()
		{
			// Items are added only while the list is empty, so repeated displays don't duplicate
			// them. MSSql is added first and is therefore the initial selection.
			if(ddlDatabaseType.Items.Count==0)
			{
				System.Web.UI.WebControls.ListItem li1 = new System.Web.UI.WebControls.ListItem();
				li1.Value = DatabaseType.Access.ToString();
				li1.Text = StringsProvider1.GetString(ddlDatabaseType,DatabaseType.Access.ToString());
				System.Web.UI.WebControls.ListItem li2 = new System.Web.UI.WebControls.ListItem();
				li2.Value = DatabaseType.MSSql.ToString();
				li2.Text = StringsProvider1.GetString(ddlDatabaseType,DatabaseType.MSSql.ToString());
				ddlDatabaseType.Items.AddRange(new System.Web.UI.WebControls.ListItem[]{li2,li1});
			}
			this.DataBind();

			// An existing name is kept. Otherwise the host's default name is used, or failing that
			// a localized format filled with the current time.
			if(txtDatabaseName.Text.Length==0)
			{
				if(hostPage.ExtraInfo["defaultName"]!=null)
					txtDatabaseName.Text = hostPage.ExtraInfo["defaultName"].ToString();
				else
					txtDatabaseName.Text = string.Format(StringsProvider1.GetString(txtDatabaseName,"Default.FORMAT"),DateTime.Now);
			}

			// Activate or desactivate database type stuff
			ddlDatabaseType.Enabled = EnableTypeSelection;
			
			// Notes
			if(ddlDatabaseType.SelectedValue == DatabaseType.Access.ToString())
				txtAccessNote.Visible = true;
			else
				txtAccessNote.Visible = false;
		}

		public bool ValidatePage()
		{
			// Checks the stored Database name, not the text box, so it sees whatever PersistData
			// last wrote.
			return Config.DatabaseName.Length>0;
		}

		public void PersistData()
		{
			Config.DatabaseName = txtDatabaseName.Text;
			// Works because each item's value is a DatabaseType name, and Enum.Parse converts it
			// back.
			Config.Type = (DatabaseType) Enum.Parse(typeof(DatabaseType),ddlDatabaseType.SelectedValue);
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
