using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using BradaTro.Ada.Elements;
using BradaTro.CS;
using BradaTro.Web.Code;

namespace BradaTro.Web.Configuration.Datasources
{
	using BradaTro.DS;

	/// <summary>
	/// Summary description for DSConfig.
	/// </summary>
	public class DSConfig : System.Web.UI.UserControl, IDSWizardPage
	{

		/// <summary>
		/// Fake string used to replace a password in the textbox
		/// </summary>
		private const string fakePassword = "[fake_password]";
		private const string _cat = "WebConfiguration";

		protected System.Web.UI.WebControls.Label			txtHeading;
		protected System.Web.UI.WebControls.Label			txtNameHeader;
		protected System.Web.UI.WebControls.TextBox			txtName;
		protected System.Web.UI.WebControls.CheckBox		checkActive;
		protected System.Web.UI.WebControls.RadioButton		rbExOleDb;
		protected System.Web.UI.WebControls.RadioButton		rbImap;
		protected System.Web.UI.WebControls.Label			txtImapServerHeader;
		protected System.Web.UI.WebControls.TextBox			txtImapServer;
		protected System.Web.UI.WebControls.Label			txtImapPortHeader;
		protected System.Web.UI.WebControls.TextBox			txtImapPort;
		protected System.Web.UI.WebControls.RangeValidator	rangePort;
		protected System.Web.UI.WebControls.RequiredFieldValidator reqPort;
		protected System.Web.UI.WebControls.CheckBox		checkImapSsl;
		protected System.Web.UI.WebControls.Label			txtImapUserHeader;
		protected System.Web.UI.WebControls.TextBox			txtImapUser;
		protected System.Web.UI.WebControls.Label			txtImapPasswordHeader;
		protected System.Web.UI.WebControls.TextBox			txtImapPassword;
		protected System.Web.UI.WebControls.Label			txtImapMailboxHeader;
		protected System.Web.UI.WebControls.TextBox			txtImapMailbox;
		protected System.Web.UI.WebControls.PlaceHolder		pnlImap;
		
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.WebControls.Button btnTest;
		protected System.Web.UI.WebControls.Label			txtResult;
		protected System.Web.UI.WebControls.Label			txtAccessHeading;
		protected System.Web.UI.WebControls.Label			txtError;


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
			((System.Web.UI.WebControls.CheckBox)(this.rbExOleDb)).CheckedChanged += new System.EventHandler(this.rbExOleDb_CheckedChanged);
			((System.Web.UI.WebControls.CheckBox)(this.rbImap)).CheckedChanged += new System.EventHandler(this.rbExOleDb_CheckedChanged);
			this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);
			this.PreRender +=new EventHandler(DSConfig_PreRender);
		}
		#endregion

		#region IDSWizardPage Members

		/// <summary>
		/// Called to provide necessary host data
		/// </summary>
		public void InitPage(IDSHostPage host)
		{
			hostPage = host;
		}

		/// <summary>
		/// Called to allow page to display itself
		/// </summary>
		public void DisplayPage()
		{
			DataBind();

			UpdateControls();
			// The default folder is only filled in when the box is empty, so a value the user has
			// typed survives a redisplay.
			if ( txtImapMailbox.Text == "" )
			{
				switch ( SourceConfig.SourceType )
				{
					case LocationSourceType.Mailbox:
						txtImapMailbox.Text = "INBOX";
						break;
					case LocationSourceType.PublicFolder:
						txtImapMailbox.Text = "Public Folders/";
						break;
				}
			}

			if ( IsExchangeLocation )
			{
				// Exchange types does not require name
				txtName.Enabled = false;

				// Direct store access is only offered when the chosen Exchange location is local.
				if ( !hostPage.IsExchangeTypeLocal )
				{
					// on a Gateway, it cannot access directly the Exchange store
					rbExOleDb.Enabled = false;
				}
				else
				{
					rbExOleDb.Enabled = true;
				}
			}
			else
			{
				txtName.Enabled = true;
				rbExOleDb.Enabled = false;

				if ( txtName.Text.Length == 0 )
					txtName.Text = StringsProvider1.GetString( txtName, "Default" );
				
			}

			if ( IsExchangeLocation )
			{
				// Mailbox and server are looked up again only if the browse page did not already
				// supply them, for example when the wizard is entered with an existing source.
				if ( hostPage.ExtraInfo["Mailbox"] == null || hostPage.ExtraInfo["Server"] == null )
				{
					// retrieve the information
					AdaHelper ada = new AdaHelper( Context );
					foreach ( BradaTro.Ada.Services.AdaExchangeLocation loc in ada.GetExchangeLocations() )
					{
						if ( String.Compare( loc.ADSPath, txtName.Text, true ) == 0 )
						{
							hostPage.ExtraInfo["Mailbox"] = loc.Email;
							hostPage.ExtraInfo["Server"] = loc.Server;
							break;
						}
					}
				}
			}

			// The server is filled in only when it is empty, so it never overwrites what the user
			// entered.
			if ( txtImapServer.Text == "" && hostPage.ExtraInfo["Server"] != null )
				txtImapServer.Text = hostPage.ExtraInfo["Server"].ToString();

		}

		/// <summary>
		/// Validate the page
		/// </summary>
		public bool ValidatePage()
		{
			// Validation opens a real connection, so moving past this page can take as long as the
			// server takes to answer.
			return TestConnection();
		}

		/// <summary>
		/// Ask to save data
		/// </summary>
		public void PersistData()
		{
			SourceConfig.Active = checkActive.Checked;
			SourceConfig.DatasourceName = txtName.Text;

			string password = "";

			// The stored password is kept when the box still shows the placeholder or is disabled;
			// otherwise whatever was typed replaces it, even an empty string.
			if ( txtImapPassword.Text != fakePassword && txtImapPassword.Enabled )
				// a new password has been typed
				// (The [fake_password] indicated that the password is unchanged)
				password = txtImapPassword.Text;
			else if ( ImapConfig != null )
					// use the cached password
				password = ImapConfig.Password;

			// The Exchange store settings are read before anything is written and handed back
			// unchanged, so saving this page never alters the selected mailbox.
			ExOleDbLocation cExOleDb = ExOleDbConfig;

			if ( rbImap.Checked )
				SourceConfig.Type = LocationType.Imap;
			else
				SourceConfig.Type = LocationType.File;

			// A new IMAP object is built on every save, so any field not copied here is lost
			// rather than carried over from the previous configuration.
			ImapLocation cImap = new ImapLocation();
			
			cImap.Server = txtImapServer.Text;
			// Throws on an empty or non-numeric port; the required and range validators are what
			// keep this from failing on a normal postback. They only run while IMAP is selected,
			// so otherwise the previous port is carried over.
			if ( rbImap.Checked )
				cImap.Port = Int32.Parse( txtImapPort.Text );
			else if ( ImapConfig != null )
				cImap.Port = ImapConfig.Port;
			cImap.UseSSL = checkImapSsl.Checked;
			cImap.User = txtImapUser.Text;
			cImap.Password = password;
			cImap.Mailbox = txtImapMailbox.Text;
			
			ImapConfig = cImap;
			ExOleDbConfig = cExOleDb;
		}

		#endregion

		#region Protected members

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

		/// <summary>
		/// Type of the service host is exchange
		/// </summary>
		protected bool IsExchangeLocation
		{
			get
			{
				return hostPage.IsExchangeType;
			}
		}

		/// <summary>
		/// Get the ExOleDb configuration
		/// </summary>
		protected ExOleDbLocation ExOleDbConfig
		{
			get
			{
				return hostPage.ExOleDbConfig;
			}
			set
			{
				hostPage.ExOleDbConfig = value;
			}
		}

		/// <summary>
		/// Get the ImapConfiguration (if any)
		/// </summary>
		protected ImapLocation ImapConfig
		{
			get
			{
				return hostPage.ImapConfig;
			}
			set
			{
				hostPage.ImapConfig = value;
			}
		}


		#endregion
		private void rbExOleDb_CheckedChanged(Object sender, EventArgs e)
		{
			// If the IMAP radio button is checked, all IMAP controls are enabled
			UpdateControls();
		}

		/// <summary>
		/// Enables every web control in the IMAP panel when IMAP is selected and disables them
		/// otherwise; controls that are not web controls are left alone.
		/// </summary>
		private void UpdateControls()
		{
			bool enabled = rbImap.Checked;

			foreach ( Control ctrl in pnlImap.Controls )
			{
				WebControl cImap = ctrl as WebControl;
				if ( cImap != null )
					cImap.Enabled = enabled;
			}
		}

		private void btnTest_Click(object sender, System.EventArgs e)
		{
			TestConnection();
		}


		/// <summary>
		/// Test the configuration
		/// </summary>
		private bool TestConnection()
		{
			// Without a source XML document there is nothing to test, so validation fails at once.
			if ( SourceConfig.Config == null ) return false;
			DSHelper cHelper = new DSHelper( Context );

			// Form values are saved before the test so the XML below reflects what the user has
			// just entered, not the last saved state.
			PersistData();

			string datasourceType = SourceConfig.Type.ToString();
			string datasourceXml = SourceConfig.Config.OuterXml;

			System.Diagnostics.Trace.WriteLine(String.Format( "Test connection, type: {0}", datasourceType ), _cat ); 

			// create the datasource object
			try
			{
				// Creating the data source and testing it are caught separately so the error
				// message uses a different format for each stage.
				cHelper.CreateTest( datasourceType, datasourceXml );
			}
			catch ( LANDETRO.Common.LocalizedException ex )
			{
				System.Diagnostics.Trace.WriteLine(String.Format( "Error: cannot create test (DS): {0}", ex.Message ), _cat  ); 
				txtError.Visible = true;
				string msg = String.Format( 
					StringsProvider1.GetString( txtError, "FORMAT_CREATE" ),
					ex.GetMessageEventLogID(), ex.GetLocalizedMessage() );
				txtError.Text = msg;
				return false;
			}
			catch ( Exception ex )
			{
				System.Diagnostics.Trace.WriteLine(String.Format( "Error: cannot create test (unknown): {0}", ex.Message ), _cat  ); 
				txtError.Visible = true;
				string msg = String.Format( 
					StringsProvider1.GetString( txtError, "FORMAT_CREATE" ),
					0, ex.Message );
				txtError.Text = msg;
				return false;
			}

			// test the datasource
			try
			{
				cHelper.Test();
				txtResult.Text = StringsProvider1.GetString( txtResult, "Ok" );
				txtResult.Visible = true;
				return true;
			}
			catch ( LANDETRO.Common.LocalizedException ex )
			{
				System.Diagnostics.Trace.WriteLine(String.Format( "Test failed (DS): {0}", ex.Message ), _cat ); 
				txtError.Visible = true;
				string msg;
				
				// When a wrapped cause exists its message is shown, as it is usually more specific
				// than the outer localized text.
				if ( ex.InnerException != null )
					msg = String.Format( 
						StringsProvider1.GetString( txtError, "FORMAT" ),
						ex.GetMessageEventLogID(), ex.InnerException.Message );
				else
				msg = String.Format( 
					StringsProvider1.GetString( txtError, "FORMAT" ),
					ex.GetMessageEventLogID(), ex.GetLocalizedMessage() );
				txtError.Text = msg;
				return false;
			}
			catch ( Exception ex )
			{
				System.Diagnostics.Trace.WriteLine(String.Format( "Test failed (unknown): {0}", ex.Message ), _cat ); 
				txtError.Visible = true;
				string msg = String.Format( 
					StringsProvider1.GetString( txtError, "FORMAT" ),
					0, ex.Message );
				txtError.Text = msg;
				return false;
			}
		}	

		/// <summary>
		/// A password field is not echoed back by ASP.NET, so the placeholder is written as the
		/// value attribute; on the next save, an unchanged placeholder means the password stays as
		/// it was.
		/// </summary>
		private void DSConfig_PreRender(object sender, EventArgs e)
		{
			// if there is a password set, use fakePassword to replace the 
			// existing password ( for security reasons )
			if ( txtImapPassword.Text.Length > 0 )
				txtImapPassword.Attributes.Add( "value", fakePassword );
		}
	}
}
