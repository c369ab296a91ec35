/*
 * Hosts the administration configuration as seven tabs, each a user control implementing
 * IConfigurationPage. All seven are created on every request, and only the current one is visible.
 * The configuration root is read from CSCoordinator under the caller's Windows identity on first
 * use, then carried between postbacks as XML in ViewState. On each postback the current step
 * persists its data first, then a step is shown. Save persists the current step, validates all
 * steps, and writes every section back in one suspended save.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Principal;

using LANDETRO.Common.Web.Localization;
using LANDETRO.Common;
using BradaTro.Web.Controls;
using BradaTro.Web.Code;
using BradaTro.Ada.Authentication;

using BradaTro.CS;

namespace BradaTro.Web.Configuration
{
	/// <summary>
	/// Summary description for main.
	///		Hosts all configuration pages.
	/// </summary>
	public class main : System.Web.UI.Page, IHostPage
	{
		/// <summary>
		/// Trace category shared by all diagnostic lines on this page.
		/// </summary>
		private const string _cat = "WebConfiguration";

		/// a collection of items that will participate in the wizard
		private ArrayList WizardSteps = new ArrayList();

		protected System.Web.UI.WebControls.PlaceHolder plhWizardStep;
		protected System.Web.UI.WebControls.Label txtError;
		protected System.Web.UI.WebControls.Label txtResult;
		protected System.Web.UI.WebControls.Button btnOk;
		protected System.Web.UI.WebControls.Button btnCancel;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;

		//This is the dataset holding application configuration
		CSRoot root = null;
		protected BradaTro.Web.UserControls.Header Header1;
		protected System.Web.UI.WebControls.Label txtChanged;

		protected BradaTro.Web.Controls.ChangeTracker tracker;

		protected AdminTabs ctlAdminTabs;

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// PagesInit runs during Init so the step controls exist before postback data and
			// events are processed.
			base.OnInit(e);

			// Create the wizard steps, in order.
			PagesInit();
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Error += new System.EventHandler(this.main_Error);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion


		#region Load, display and persist wizard steps

		/// <summary>
		/// Tab titles and step paths must stay in the same order: tab i shows WizardSteps[i], whose
		/// control has the ID "ctlWizardStep" + i.
		/// </summary>
		private void PagesInit()
		{
			System.Diagnostics.Trace.WriteLine("Loading tabs", _cat);

			ArrayList chapters = new ArrayList();
			chapters.Add(StringsProvider1.GetString(ctlAdminTabs, "Archiving"));
			chapters.Add(StringsProvider1.GetString(ctlAdminTabs, "Exclude"));
			chapters.Add(StringsProvider1.GetString(ctlAdminTabs, "Databases"));
			chapters.Add(StringsProvider1.GetString(ctlAdminTabs, "Pool"));
			chapters.Add(StringsProvider1.GetString(ctlAdminTabs, "Datasources"));
			chapters.Add(StringsProvider1.GetString(ctlAdminTabs, "Security"));
			chapters.Add(StringsProvider1.GetString(ctlAdminTabs, "Other"));
			
			ctlAdminTabs.DataSource = chapters;
			ctlAdminTabs.DataBind();
			// During Init the page's ViewState is not yet restored, so StepIndex reads its default
			// 0 here; ShowPage sets the tab again later.
			ctlAdminTabs.CurrentTabID = StepIndex;
			ctlAdminTabs.IndexChanged+=new EventHandler(ctlAdminTabs_IndexChanged);

			// Add items to the wizard.
			WizardSteps.Add("Archiving/archiving.ascx");
			WizardSteps.Add("Exclude/exclude.ascx");
			WizardSteps.Add("Databases/databases.ascx");
			WizardSteps.Add("PoolSettings/PoolSettings.ascx");
			WizardSteps.Add("Datasources/datasources.ascx");
			WizardSteps.Add("Security/security.ascx");
			// The position in this list fixes each control's ID, so reordering also changes which
			// tab shows which control.
			WizardSteps.Add("Other/other.ascx");
			// Make sure the current step's page is loaded.
			LoadWizardStep();
		}

		// The current wizard step, maintained across postbacks.
		private int StepIndex 
		{
			get 
			{
				// Falls back to the first tab when nothing has been stored.
				if (ViewState["StepIndex"] != null) 
				{
					return (int)ViewState["StepIndex"];
				}
				return 0;
			}
			set 
			{
				ViewState["StepIndex"] = value;
			}
		}
		private void Page_Load(object sender, System.EventArgs e)
		{
			// print heading info
			System.Diagnostics.Trace.WriteLine(
				"Loading. SessionID: " + Session.SessionID +
				", user:" + User.Identity.Name +
				", ip:" + Request.UserHostAddress,
				_cat);

			// A non-administrator gets a 401 status and the localized failure text, and
			// Response.End stops the request.
			if(!BradaTro.Web.Code.AdaHelper.IsAdministrator) {
				System.Diagnostics.Trace.WriteLine(
					"Access denied",
					_cat);
				Response.StatusCode = 401;
				Response.Clear();
				Response.Write(StringsProvider1.GetString(this, "AuthFail"));
				Response.End();

			}

			// Combo callbacks only display the step that owns the requesting combo; persisting and
			// normal display are skipped.
			if(Request.QueryString["rcbID"]!=null) {
				System.Diagnostics.Trace.WriteLine(
					"Callback: " + Request.QueryString["rcbID"],
					_cat);

				string value = Request.QueryString["rcbID"];

				ShowPageOfControl(value);
				return;
			}

			if (this.Page.IsPostBack)
			{
				// Persisting runs in Load, before click and tab events, so Save and tab changes
				// both see the edited data.
				PersistPage(StepIndex);
			}
			// Display the current step.
			string eventTarget = Request.Form["__EVENTTARGET"];
			// When the tab control raised the postback, its IndexChanged handler shows the new
			// page, so the old step is not displayed here.
			if(eventTarget==null || eventTarget.IndexOf(ctlAdminTabs.UniqueID)!=0) { 
				ShowPage(StepIndex);
			}
		}

		/// <summary>
		/// Every step is recreated on every request with a stable ID, so FindControl in ShowPage,
		/// PersistPage and Save can locate it. Each step must implement IConfigurationPage and
		/// receives this page as its host.
		/// </summary>
		private void LoadWizardStep()
		{
			this.plhWizardStep.Controls.Clear();

			for(int j=0; j<WizardSteps.Count; j++)
			{
				Control page = this.Page.LoadControl((string)WizardSteps[j]);
				page.ID = "ctlWizardStep" + j;
				this.plhWizardStep.Controls.Add(page);
				((IConfigurationPage)page).InitPage(this);
				page.Visible = false;

			}

 		}

		private void ShowPage(int iPageID)
		{
			System.Diagnostics.Trace.WriteLine("Show page: " + iPageID, _cat);
			// Keeps the tab strip in step with the shown control; DisplayPage runs only for the
			// visible step.
			ctlAdminTabs.CurrentTabID = iPageID;
			for(int i=0; i<WizardSteps.Count; i++)
			{
				Control page = this.Page.FindControl("ctlWizardStep" + i);
				if(page!=null) {
					if(i==iPageID) 
					{
						page.Visible = true;
						((IConfigurationPage)page).DisplayPage();
					}
					else
					{
						page.Visible = false;
					}
				}
			}
		}

		/// <summary>
		/// The rcbID value is matched by prefix against control IDs; a value beginning with
		/// "ctlWizardStep5" shows step 5.
		/// </summary>
		private void ShowPageOfControl(string controlName)
		{
			foreach(Control c in plhWizardStep.Controls)
			{
				IConfigurationPage cfpage = (c as IConfigurationPage);
				if(cfpage!=null)
				{
					if(controlName.IndexOf(c.ID)==0)
					{
						c.Visible = true;
						cfpage.DisplayPage();
					}
					else
					{
						c.Visible = false;
					}
				}
			}
		}


		private void PersistPage(int iPageID)
		{
			System.Diagnostics.Trace.WriteLine("Persist page: " + iPageID, _cat);

			// Persist the changes made on the client side.
			Control page = this.Page.FindControl("ctlWizardStep" + iPageID);
			// A step that is not found is skipped silently.
			if(page!=null) 
			{
				((IConfigurationPage)page).PersistData();
			}
		}

		private void ctlAdminTabs_IndexChanged(object sender, EventArgs e)
		{
			// Just change the current page. Do not persist changes.
			StepIndex = ctlAdminTabs.CurrentTabID;
			ShowPage(StepIndex);			
		}

		#endregion


		#region Private helper functions

		/// <summary>
		/// Configuration root access property
		/// </summary>
		private CSRoot Root
		{
			get
			{
				// Order of sources: the field cached for this request, then the XML in ViewState,
				// then a fresh load from the store.
				if(root != null) {
					return root;
				}

				string xml = (string)ViewState["root"];

				if(xml==null)
				{
					root = LoadSettings();
					return root;
				}

				root = CSRoot.LoadXml(xml);

				return root;

			}
			set
			{
				root = value;
				// The setter serializes at once, so ViewState always matches the assigned root.
				ViewState["root"] = CSRoot.SaveXml(value);
			}
		}

		protected override object SaveViewState()
		{
			// Serializes the root back only when it was touched in this request, so edits made by
			// the step controls survive the next postback.
			if(root!=null) {
				ViewState["root"] = CSRoot.SaveXml(root);
			}
			return base.SaveViewState ();
		}


		private CSRoot LoadSettings()
		{
			try
			{
				// The store is read under the request user's Windows identity, and impersonation
				// is undone in finally even on failure.
				WindowsImpersonationContext impersonationContext = null; 
				try{
					// this assumes the requested priviledges are present
					// (because of IIS settings)
					impersonationContext = ((WindowsIdentity)Context.User.Identity).Impersonate();

					CSCoordinator mgr = CSCoordinator.CreateInstance();

					// Records the store timestamp in ViewState next to the loaded copy.
					ViewState["config_ts"] = mgr.Timestamp;
					
					return mgr.GetFullCopy();

				} finally {
					if(impersonationContext!=null) {
						impersonationContext.Undo();
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(
					"Error: Load settings - " + ex.Message,
					_cat);
				// Errors are traced and rethrown, so main_Error handles them.
				throw;
			}
		}

		#endregion

		#region Save button handling

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			Save();
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// Leaves without saving; unsaved changes are discarded.
			Response.Redirect("~/");
		}


		/// <summary>
		/// Returns false when a step fails validation or a localized or application exception
		/// occurs; any other exception propagates to main_Error.
		/// </summary>
		private bool Save()
		{
			txtChanged.Visible = false;
			try
			{
				// The current step is persisted first so its unsaved edits are included.
				PersistPage(StepIndex);
			
				for (int i = 0; i < WizardSteps.Count; i++)
				{
					Control page = this.Page.FindControl("ctlWizardStep" + i.ToString());
					// The first step that fails validation becomes the current tab and stops the
					// save.
					if(page!=null && !((IConfigurationPage)page).ValidatePage())
					{
						StepIndex = i;
						
						ShowPage(StepIndex);
						return false;
					}

				}

				try
				{
					WindowsImpersonationContext impersonationContext = null; 
					CSCoordinator mgr = null;
					try{
						// this assumes the requested priviledges are present
						// (because of IIS settings)
						impersonationContext = ((WindowsIdentity)Context.User.Identity).Impersonate();
						mgr = CSCoordinator.CreateInstance();
						// The sections are assigned between SuspendSave and CommitSave; any
						// failure calls RollbackSave and rethrows.
						mgr.SuspendSave();

						// prepare the data to be saved
						mgr.Archiving = this.Archiving;
						mgr.DataSources = this.DataSources;
						mgr.DalConnections = this.DalConnections;
						mgr.Security = this.Security;
						mgr.Licensing = this.Licensing;
						mgr.Other = this.Other;
						mgr.PoolConnections = this.Pool;

						mgr.CommitSave();

						// The stored timestamp is refreshed after a successful commit.
						ViewState["config_ts"] = mgr.Timestamp;

					} catch{
						if(mgr!=null) {
							mgr.RollbackSave();
						}
						throw;
					} finally {
						if(impersonationContext!=null) {
							impersonationContext.Undo();
						}
					}
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(
						"Error: Load settings - " + ex.Message,
						_cat);
					throw;
				}


				txtResult.Text = StringsProvider1.GetString(txtResult, "Saved");
				txtResult.Visible = true;

				// The header is refreshed after the result text is shown.
				Header1.Refresh();
				return true;
			}
			catch(LocalizedException ex)
			{
			// localized exception
				txtError.Visible = true;
				txtError.Text = ex.GetLocalizedMessage(); 

				System.Diagnostics.Trace.WriteLine(
					"Error: settings: " + ex.Message,
					_cat);
			
				return false;
			}
			catch(ApplicationException ex)
			{
				txtError.Visible = true;
				txtError.Text = string.Format(StringsProvider1.GetString(txtError, "FORMAT"), ex.Message);

				System.Diagnostics.Trace.WriteLine(
					"Error: settings: " + ex.Message,
					_cat);
			
				return false;
			}


		}

		private void main_Error(object sender, System.EventArgs e)
		{
			// Localized exceptions are shown with their own display; any other error shows only
			// its message. Both clear the server error first.
			LocalizedException ex1 = Server.GetLastError() as LocalizedException;
			if( ex1!=null)
			{
				System.Diagnostics.Trace.WriteLine(
					"Error: Application error : " + ex1.Message,
					_cat);
				Server.ClearError();
				BradaTro.Web.UserControls.ErrorMessage.DisplayMessage(this.Page, ex1);
			}
			else
			{
				System.Diagnostics.Trace.WriteLine(
					"Unknown Error: " + Server.GetLastError().Message,
					_cat);
				Exception ex = Server.GetLastError();
				Server.ClearError();
				BradaTro.Web.UserControls.ErrorMessage.DisplayMessage(this.Page, ex.Message);
			}
		}
		#endregion

		#region IHostPage Members

		public CSArchiving Archiving
		{
			get
			{
				// Each section comes from Root, so the first access in a request triggers loading.
				return Root.Archiving;
			}
		}

		public CSSecurity Security
		{
			get
			{
				return Root.Security;
			}
		}

		public CSDataSources DataSources
		{
			get
			{
				return Root.DataSources;
			}
		}

		public CSDatabases DalConnections
		{
			get
			{
				return Root.DalConnections;
			}
		}

		public CSLicensing Licensing
		{
			get
			{
				return Root.Licensing;
			}
		}

		public CSOther Other
		{
			get
			{
				return Root.Other;
			}
		}

		public CSDbPool Pool
		{
			get
			{
				return Root.PoolConnections;
			}
		}

		public void InitiateSave()
		{
			// Lets a step control start the same save as the OK button.
			Save();
		}

		public void ChangeDetected()
		{
			// Shows the unsaved-changes label; Save hides it again.
			txtChanged.Visible = true;
		}
		#endregion
	}
}
