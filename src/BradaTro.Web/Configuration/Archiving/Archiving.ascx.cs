using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using BradaTro.CS;
using BradaTro.Web.Code;

namespace BradaTro.Web.Configuration.Archiving
{
	/// <summary>
	///		Configuration page for the archiving options.
	/// </summary>
	public class Archiving : UserControl, IConfigurationPage
	{
		private const string _cat = "WebConfiguration";
		protected Label txtDirection;
		protected DataGrid lstExceptions;
		protected Label txtHeading;
		protected Label txtOptions;
		protected CheckBox checkInbound;
		protected CheckBox checkOutbound;
		protected CheckBox checkInternal;
		protected CheckBox checkSource;
		protected CheckBox checkCompress;
		protected Label txtExceptions;
		protected RadioButton rbExcludeIf;
		protected RadioButton rbExcludeIfNot;
		protected Label txtNewException;
		protected TextBox txtNewData;
		protected Button butAddException;
		private IHostPage hostPage;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected Label txtSignatureOptions;
		protected Label txtPasswordHeader;
		protected TextBox txtPassword;
		protected RadioButton rbDefault;
		protected RadioButton rbCustom;
		protected PlaceHolder pnlPassword;
		/// <summary>
		/// Shown in the password box in place of the stored key. Posting it back unchanged means
		/// the key stays as it is.
		/// </summary>
		private const string fakePassword = "[fake_password]";
		protected PlaceHolder plhSignature;

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			this.InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.rbDefault.CheckedChanged += new EventHandler(rbDefault_CheckedChanged);
			this.rbCustom.CheckedChanged += new EventHandler(rbDefault_CheckedChanged);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.PreRender += new EventHandler(Archiving_PreRender);
		}
		#endregion

		/// <summary>
		/// Initialize the page
		/// </summary>
		/// <param name="host"></param>
		public void InitPage(IHostPage host)
		{
			this.hostPage = host;
		}

		/// <summary>
		/// Helper for getting the actual configuration
		/// </summary>
		protected CSArchiving Config
		{	
			get 
			{ 
				return hostPage.Archiving;
			}
		}

		/// <summary>
		/// Helper for getting the actual configuration
		/// </summary>
		protected CSSecurity ConfigSecurity
		{	
			get 
			{ 
				return hostPage.Security;
			}
		}

		/// <summary>
		/// Display IConfigurationPage
		/// </summary>
		public void DisplayPage()
		{
			// Binding comes first so the radio buttons hold their values before the password
			// controls are enabled or disabled.
			this.DataBind();
			this.UpdateControls();
		}

		/// <summary>
		/// Validating input from the controls
		/// </summary>
		/// <returns>Boolean</returns>
		public bool ValidatePage()
		{
			// Validation checks the selected key mode. When custom is selected, an empty box fails
			// the page.
			if (rbCustom.Checked)
			{
				if (txtPassword.Text == "")
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Persist the data in the control back into the backend
		/// </summary>
		public void PersistData()
		{
			// ChangeDetected is raised only for the three direction options. Source, compression
			// and password changes do not raise it.
			if (	this.Config.ArchiveIncoming != checkInbound.Checked
				||	this.Config.ArchiveOutgoing != checkOutbound.Checked
				||	this.Config.ArchiveInternal != checkInternal.Checked)
			{
				hostPage.ChangeDetected();
			}

			this.Config.ArchiveIncoming = checkInbound.Checked;
			this.Config.ArchiveOutgoing = checkOutbound.Checked;
			this.Config.ArchiveInternal = checkInternal.Checked;

			// Both are always forced on, and the checkSource and checkCompress boxes are never
			// read.
			this.Config.ArchiveSource  = true;
			this.Config.Compress       = true;

			if (rbCustom.Checked)
			{
				ConfigSecurity.KeyType = EncryptionKeyType.Custom;
				
				// Posting the placeholder or an empty box leaves the stored key unchanged. Any
				// other text replaces it.
				if (txtPassword.Text != fakePassword && txtPassword.Text != "")
				{
					ConfigSecurity.SetPDKey(txtPassword.Text);
				}
				
			}
			if (rbDefault.Checked)
			{
				ConfigSecurity.KeyType = EncryptionKeyType.Default;
			}
		}

		private void EnablePlaceHolder(PlaceHolder plh, bool enable)
		{
			foreach (Control c in plh.Controls)
			{
				WebControl wc = c as WebControl;
				if (wc != null)
				{
					wc.Enabled = enable;
				}
				else
				{
					PlaceHolder inPlace = c as PlaceHolder;
					if (inPlace != null)
						EnablePlaceHolder(inPlace, enable);
				}
			}
		}

		private void Archiving_PreRender(object sender, EventArgs e)
		{
			// The value attribute is written directly, so any text typed into the box is sent back
			// to the browser as the placeholder.
			if (txtPassword.Text.Length > 0)
			{
				txtPassword.Attributes.Add("value", fakePassword);
			}
			else
			{
				txtPassword.Attributes.Add("value", "");
			}

			// On the first render, custom mode shows the placeholder even though the box is empty,
			// signalling that a key exists. The ViewState marker then limits this to the first
			// request.
			if (ViewState["subsRequest"] == null)
			{
				if (rbCustom.Checked)
				{
					txtPassword.Attributes.Add("value", fakePassword);
				}
			}
			ViewState["subsRequest"] = 1;
		}

		private void UpdateControls()
		{
			bool custom = rbCustom.Checked;

			// Nested placeholders are walked recursively, so their controls are also enabled only
			// for the custom key.
			EnablePlaceHolder(pnlPassword, custom);
		}

		private void rbDefault_CheckedChanged(object sender, EventArgs e)
		{
			UpdateControls();
		}
	
	}
}
