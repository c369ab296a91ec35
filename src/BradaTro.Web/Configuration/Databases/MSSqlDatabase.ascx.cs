/*
 * Wizard page that lists the databases on the chosen SQL Server and stores the one the user picks
 * as the dbo configuration's database. DisplayPage loads the list into collection and binds it to
 * the grid. PersistData reads the checked radio button back and writes that row's data key to
 * MSSqlConfigDbo. ValidatePage then requires that name to be non-empty, and IsSelectedDb compares
 * a row index against it.
 */
namespace BradaTro.Web.Configuration.Databases
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Resources;
	using LANDETRO.Common.Web.Localization;
	using BradaTro.Dal;
	using BradaTro.Web.Code;
	using BradaTro.ConfigurationServices;
	using BradaTro.ConfigurationServices.Glue.enUS;
	using BradaTro.ConfigurationServices.Glue;

	public class MSSqlDatabase : System.Web.UI.UserControl, IDbWizardPage
	{
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.DataGrid lstDatabases;
		protected System.Web.UI.WebControls.Panel Panel1;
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
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion


		#region Wizard Functions
		public void InitPage(IDbHostPage host)
		{
			hostPage=host;
		}

		public void DisplayPage() 
		{
			LoadDatabases();
			lstDatabases.DataSource=collection;
			lstDatabases.DataBind();
		}

		public bool ValidatePage()
		{
			return hostPage.MSSqlConfigDbo.Database.Length>0;
		}

		public void PersistData() 
		{
			// Every row is scanned; if several buttons are checked the last one wins, and with
			// none checked the stored database is left unchanged.
			foreach(DataGridItem row in lstDatabases.Items)
			{
				RadioButton chkSelected=row.FindControl("rbSelected") as RadioButton; 
				if(chkSelected!=null && chkSelected.Checked)
				{
					MSSqlConfiguration conf=hostPage.MSSqlConfigDbo;
					// DataKeys holds the database name for each row, indexed like Items.
					conf.Database=lstDatabases.DataKeys[row.ItemIndex].ToString();
					hostPage.MSSqlConfigDbo=conf;
				}
			}
		}

		#endregion

		#region Properties
		protected MSSqlConfiguration Config
		{
			get { return hostPage.MSSqlConfigDbo; }
		}
		#endregion

		
		private void LoadDatabases() 
		{
			// The list is fetched at most once per control instance; after an error collection
			// stays null and the next call tries again.
			if(collection!=null)
				return;

			MSSqlConfiguration config=Config;
			// The listing query runs against master, which every SQL Server has, so it does not
			// depend on a database the user has not chosen yet.
			config.Database="master";
			SqlHelper helper=new SqlHelper(config);
		
			try 
			{
				// Under Windows impersonation the query runs as the requesting user's Windows
				// identity, and Undo restores the thread identity afterwards.
				if(config.AuthenticationType==MSSqlAuthentication.WindowsImpersonation) 
				{
					System.Security.Principal.WindowsImpersonationContext impersonation=null;
					try 
					{
						impersonation=((System.Security.Principal.WindowsIdentity)Context.User.Identity).Impersonate();
						collection=helper.GetSqlDatabases();
					}
					finally 
					{
						impersonation.Undo();
					}
				}
				else
				{
					collection=helper.GetSqlDatabases();
				}
			}
			catch(Exception ex)
			{
				// Failures are shown in txtError rather than thrown, formatted with the exception
				// message.
				txtError.Visible=true;
				txtError.Text=string.Format(StringsProvider1.GetString(txtError, "FORMAT"),ex.Message);
			}
		}

		protected bool IsSelectedDb(int id)
		{
			LoadDatabases();
			// An index at or past the end throws; with 3 databases, id 3 is rejected. Names
			// compare after ToLower, so Sales matches sales.
			if(collection.Count<=id)
				throw new ArgumentOutOfRangeException();
			return collection[id].Name.ToLower()==Config.Database.ToLower();
		}

		protected System.Web.UI.WebControls.Label txtError;
		BradaTro.Web.Code.SqlDatabaseCollection collection;
	}
}
