/*
 * Wizard page that collects the SQL Server logins for the archiving and browsing accounts and
 * writes them to the host page's configurations. The host calls InitPage first, then DisplayPage
 * to render, then PersistData to copy the form into MSSqlConfigArchive, MSSqlConfigBrowse and the
 * ExtraInfo flags, and ValidatePage checks those host values. Stored passwords are not written
 * back into the page: PreRender renders a placeholder in their place, and PersistData ignores that
 * placeholder so the saved password survives a round trip. Server and database for both accounts
 * always come from the dbo configuration.
 */
namespace BradaTro.Web.Configuration.Databases
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Resources;
	using BradaTro.Ada.Authentication;
	using BradaTro.Web.Code;
	using LANDETRO.Common.Web.Localization;
	using BradaTro.ConfigurationServices;
	using BradaTro.ConfigurationServices.Glue.enUS;
	using BradaTro.Dal;
	using System.Security.Principal;
	using System.Net.NetworkInformation;


	public class MSSqlCredentials : System.Web.UI.UserControl, IDbWizardPage
	{
		/// <summary>
		/// Rendered in place of a real password; PersistData treats a posted value equal to it as
		/// unchanged.
		/// </summary>
		private const string fakePassword = "[fake_password]";
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.Label txtHeadingArchiving;
		protected System.Web.UI.WebControls.Label txtLoginHeaderArchiving;
		protected System.Web.UI.WebControls.TextBox txtLoginArchiving;
		protected System.Web.UI.WebControls.Label txtPasswordHeaderArchiving;
		protected System.Web.UI.WebControls.TextBox txtPasswordArchiving;
		protected System.Web.UI.WebControls.Label txtHeadingBrowsing;
		protected System.Web.UI.WebControls.Label txtLoginHeaderBrowsing;
		protected System.Web.UI.WebControls.TextBox txtLoginBrowsing;
		protected System.Web.UI.WebControls.Label txtPasswordHeaderBrowsing;
		protected System.Web.UI.WebControls.TextBox txtPasswordBrowsing;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.WebControls.CheckBox checkCreateArchiving;
		protected System.Web.UI.WebControls.CheckBox checkCreateBrowsing;
		protected System.Web.UI.WebControls.Label txtRolesNote;
		protected System.Web.UI.WebControls.CheckBox checkSameCredentials;
		protected System.Web.UI.WebControls.PlaceHolder plhBrowsingCredentials;
		protected System.Web.UI.WebControls.Label txtError;
	

		/// <summary>
		/// Set by InitPage; every other wizard method and property dereferences it, so InitPage
		/// must be called first.
		/// </summary>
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
			this.checkCreateArchiving.CheckedChanged += new System.EventHandler(this.checkCreateArchiving_CheckedChanged);
			this.checkSameCredentials.CheckedChanged += new System.EventHandler(this.checkSameCredentials_CheckedChanged);
			this.checkCreateBrowsing.CheckedChanged += new System.EventHandler(this.checkCreateArchiving_CheckedChanged);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);
			this.PreRender += new System.EventHandler(this.MSSqlCredentials_PreRender);
		}
		#endregion


		#region Wizard Functions
		public void InitPage(IDbHostPage host)
		{
			hostPage=host;
		}

		public void DisplayPage() 
		{
			// Binding runs first, then UpdateControls sets the browsing fields' enabled state from
			// checkSameCredentials as it stands after binding.
			this.DataBind();
			UpdateControls();
		}

		public bool ValidatePage()
		{
			// Reads the host's configurations rather than the text boxes, so the user's input is
			// only checked once PersistData has copied it there.
			if(hostPage.MSSqlConfigArchive.Login.Length==0 || hostPage.MSSqlConfigBrowse.Login.Length==0)
			{
				this.txtError.Text=this.StringsProvider1.GetString(this.txtError,"NoName");
				this.txtError.Visible=true;
				return false;
			}

			// Logins match case-insensitively but passwords case-sensitively: archive Sa with
			// password x and browse sa with password y fails with SamePassword, while the same
			// password on both passes.
			if((string.Compare(hostPage.MSSqlConfigArchive.Login,hostPage.MSSqlConfigBrowse.Login, true)==0) && 
				(string.Compare(hostPage.MSSqlConfigArchive.Password,hostPage.MSSqlConfigBrowse.Password,false)!=0))
				{
					this.txtError.Text=this.StringsProvider1.GetString(this.txtError,"SamePassword");
					this.txtError.Visible=true;
					return false;
				}
			return true;
		}
		public void PersistData() 
		{
			MSSqlConfiguration archive=hostPage.MSSqlConfigArchive;
			MSSqlConfiguration browse=hostPage.MSSqlConfigBrowse;
			MSSqlConfiguration main=hostPage.MSSqlConfigDbo;

			// Both accounts point at the server and database chosen for the dbo configuration.
			archive.Server=main.Server;
			archive.Database=main.Database;
			archive.Login=txtLoginArchiving.Text;
			// The stored password is kept when the box still holds the placeholder or is disabled;
			// an untouched field posts [fake_password], so archive.Password is not overwritten.
			if(txtPasswordArchiving.Text!=fakePassword && txtPasswordArchiving.Enabled)
				archive.Password=txtPasswordArchiving.Text;
			hostPage.MSSqlConfigArchive=archive;

			// These flags are read back by the properties below and by MSSqlTest to decide which
			// logins to create.
			hostPage.ExtraInfo["sameCredentials"]=checkSameCredentials.Checked;
			hostPage.ExtraInfo["createArchivingLogin"]=checkCreateArchiving.Checked;

			// With shared credentials the browsing account copies every archiving value, including
			// the create flag, and the disabled browsing fields are not read.
			if(checkSameCredentials.Checked)
			{
				browse.Server=archive.Server;
				browse.Database=archive.Database;
				browse.Login=archive.Login;
				browse.Password=archive.Password;
				hostPage.ExtraInfo["createBrowsingLogin"]=hostPage.ExtraInfo["createArchivingLogin"];
			}
			else
			{
				browse.Server=main.Server;
				browse.Database=main.Database;
				browse.Login=txtLoginBrowsing.Text;
				if(txtPasswordBrowsing.Text!=fakePassword && txtPasswordBrowsing.Enabled)
					browse.Password=txtPasswordBrowsing.Text;
				hostPage.ExtraInfo["createBrowsingLogin"]=checkCreateBrowsing.Checked;
			}

			hostPage.MSSqlConfigBrowse=browse;

		}

		#endregion 


		protected MSSqlConfiguration ConfigArchiving
		{
			get { return hostPage.MSSqlConfigArchive; }
		}
		protected MSSqlConfiguration ConfigBrowsing
		{
			get { return hostPage.MSSqlConfigBrowse; }
		}
		/// <summary>
		/// A missing flag counts as true, so logins are created by default until PersistData stores
		/// a choice; CreateBrowsingLogin follows the same rule.
		/// </summary>
		protected bool CreateArchivingLogin
		{
			get { return hostPage.ExtraInfo["createArchivingLogin"]==null || (bool)hostPage.ExtraInfo["createArchivingLogin"]; }
		}
		protected bool CreateBrowsingLogin
		{
			get { return hostPage.ExtraInfo["createBrowsingLogin"]==null || (bool)hostPage.ExtraInfo["createBrowsingLogin"]; }
		}
		protected bool SameCredentials
		{
			get 
			{ 
				// A stored choice wins; before one exists, the answer is inferred from whether the
				// two logins already match, ignoring case.
				if(hostPage.ExtraInfo["sameCredentials"]!=null)
					return (bool)hostPage.ExtraInfo["sameCredentials"];
				if(string.Compare(hostPage.MSSqlConfigArchive.Login,hostPage.MSSqlConfigBrowse.Login,true)==0)
					return true;
				return false;
			}
		}


		private void UpdateControls()
		{
			// Checking the same-credentials box disables every browsing field, and unchecking it
			// enables them again.
			bool enable=checkSameCredentials.Checked;
			this.EnablePlaceHolder(this.plhBrowsingCredentials, !enable);
		}


		/// <summary>
		/// Recurses only into nested PlaceHolders; controls that are neither WebControls nor
		/// PlaceHolders, such as HTML controls or literals, are left as they are.
		/// </summary>
		private void EnablePlaceHolder(System.Web.UI.WebControls.PlaceHolder plh, bool enable)
		{
			foreach (System.Web.UI.Control ctl in plh.Controls)
			{
				System.Web.UI.WebControls.WebControl webControl = ctl as System.Web.UI.WebControls.WebControl;
				if (webControl != null)
				{
					webControl.Enabled = enable;
				}
				else
				{
					System.Web.UI.WebControls.PlaceHolder childPlh = ctl as System.Web.UI.WebControls.PlaceHolder;
					if (childPlh != null) 
						EnablePlaceHolder(childPlh, enable);
				}
			}
		}
		

		private string GetBrowsingWindowsAccount()
		{
			// Name of the Windows identity the current thread runs as.
			return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
		}


		private string GetArchivingWindowsAccount()
		{
			 return "LOCAL SYSTEM";
		}

		#region Event Handlers
		/// <summary>
		/// Also wired to checkCreateBrowsing; both checkboxes only refresh the enabled state.
		/// </summary>
		private void checkCreateArchiving_CheckedChanged(object sender, System.EventArgs e)
		{
			UpdateControls();
		}

		/// <summary>
		/// Runs on every render: a box that holds text gets the placeholder as its value attribute,
		/// while an empty box stays empty so it still shows that no password is set.
		/// </summary>
		private void MSSqlCredentials_PreRender(object sender, System.EventArgs e)
		{
			//Don't send the password to the client browser
			if(this.txtPasswordArchiving.Text.Length>0)
				this.txtPasswordArchiving.Attributes.Add("value", fakePassword);
			if(this.txtPasswordBrowsing.Text.Length>0)
				this.txtPasswordBrowsing.Attributes.Add("value", fakePassword);
		}

		private void checkSameCredentials_CheckedChanged(object sender, System.EventArgs e)
		{
			UpdateControls();
		}
		#endregion
	}
}
