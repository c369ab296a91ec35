/*
 * Shows and edits general settings: the administrator email, the SMTP server and port, and the
 * license key, and displays the license status. The host calls InitPage first to store itself and
 * load the localized validator messages. DisplayPage binds the controls and refreshes the license
 * labels, and ValidatePage blocks saving when the license or the stored admin email is rejected.
 * PersistData copies the text boxes into the host's settings and licensing objects. CheckLicense
 * reads the stored key through an RCInformation instance while impersonating the request's Windows
 * user, then fills the status and mailbox labels.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Threading;
using System.Data;
using System.Security.Principal;

using BradaTro.CS;
using BradaTro.Licensing;
using BradaTro.Utilities.RegExp;

namespace BradaTro.Web.Configuration.Other
{
	/// <summary>
	///	Summary description for other.
	/// </summary>
	public class other : UserControl, IConfigurationPage
	{

        #region Logging information

        /// <summary>
        /// Trace category passed with each diagnostic message this control writes.
        /// </summary>
        private const string _cat="WebConfiguration";

        #endregion

        #region Private Properties
        /// <summary>
        /// Set by InitPage; Config, Licensing and ChangeDetected all go through it.
        /// </summary>
        private IHostPage hostPage;
		
		// filled from .aspx file
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.Label txtVersioning;
		protected System.Web.UI.WebControls.Label txtVersion;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.Label txtBuild;
		protected System.Web.UI.WebControls.Label Label3;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.WebControls.Label txtEmailOptions;
		protected System.Web.UI.WebControls.Label txtAdminEmail;
		protected System.Web.UI.WebControls.TextBox txtEmail;
		protected System.Web.UI.WebControls.Label txtServer;
		protected System.Web.UI.WebControls.TextBox txtSmtpServer;
		protected System.Web.UI.WebControls.Label txtPort;
		protected System.Web.UI.WebControls.TextBox txtSmtpPort;
		protected System.Web.UI.WebControls.RangeValidator portValidator;
		protected System.Web.UI.WebControls.RequiredFieldValidator portReqValidator;
		protected System.Web.UI.WebControls.RequiredFieldValidator serverReqValidator;
		protected System.Web.UI.WebControls.Label txtError;
		protected System.Web.UI.WebControls.Label txtLicensing;
		protected System.Web.UI.WebControls.Label txtKey;
		protected System.Web.UI.WebControls.TextBox txtLicKey;
		protected System.Web.UI.WebControls.Label txtStatus;
		protected System.Web.UI.WebControls.Label txtLicStatus;
		protected System.Web.UI.WebControls.Button butTestKey;
		protected System.Web.UI.WebControls.Label txtMailboxes;
		protected System.Web.UI.WebControls.Label txtLicMailboxes;
		protected System.Web.UI.WebControls.Label txtCurrent;
		protected System.Web.UI.WebControls.Label txtLicCurrent;
		protected System.Web.UI.WebControls.Label txtEmailNote;

        #endregion

        #region Event Handlers

        private void Page_Load(object sender, System.EventArgs e)
        {
            // Put user code to initialize the page here
        }

		#region Web Form Designer generated code
		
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
			this.butTestKey.Click += new System.EventHandler(this.butTestKey_Click);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);
		}
		
		#endregion

        #endregion

        #region Interface Implementation ( IConfigurationPage )

        public void InitPage(IHostPage host)
		{
			hostPage = host;
			// txtError gets its text here but stays hidden until ValidatePage rejects the address.
			txtError.Text = StringsProvider1.GetString(txtEmail, "Invalid");
 			serverReqValidator.ErrorMessage = StringsProvider1.GetString(txtSmtpServer, "Missing");
			portValidator.ErrorMessage = StringsProvider1.GetString(txtSmtpPort, "Invalid");
			portReqValidator.ErrorMessage = StringsProvider1.GetString(txtSmtpPort, "Missing");
		}

		public void DisplayPage()
		{
			this.DataBind();
			// Refreshes the license labels after binding; the validity result is ignored here.
			CheckLicense();
		}

		public bool ValidatePage()
		{
            // Check License
			if (!CheckLicense())
			{
                // Fails whenever the key was not confirmed valid, which includes an exception
                // thrown before validity was read.
                return false;
			}

            // Checks the address held in Config, not the text box, so it tests what PersistData
            // last stored. The address must parse and rebuild exactly from local part and domain.
            EmailAddress addr = new EmailAddress(Config.AdminEmail);
            if ((!addr.IsValid) || addr.LocalPart + "@" + addr.Domain != Config.AdminEmail)
            {
                txtError.Visible = true;
                return false;
            }

			return true;
		}


		public void PersistData()
		{
			// Compares before assigning so the host is told about a changed email, server or key.
			if (Config.AdminEmail != txtEmail.Text || Config.SmtpServer != txtSmtpServer.Text || Licensing.Key != txtLicKey.Text)
				hostPage.ChangeDetected();

			Config.AdminEmail = txtEmail.Text;
			Config.SmtpServer = txtSmtpServer.Text;
			// The previous port is kept to detect a change after parsing.
			int oldPort = Config.SmtpPort;
			try
			{
				// Non-numeric text or a value beyond Int32 falls back to port 25; "abc" and
				// "99999999999" both store 25.
				Config.SmtpPort = Int32.Parse(txtSmtpPort.Text);
			}
			catch (FormatException)
			{
				Config.SmtpPort = 25;
			}
			catch (OverflowException)
			{
				Config.SmtpPort = 25;
			}
			if (oldPort != Config.SmtpPort)
            {
				hostPage.ChangeDetected();
			}

			// A new key resets both evaluation notice timestamps to tick 0. This must run before
			// Key is overwritten, or the comparison would always find them equal.
			if (Licensing.Key != txtLicKey.Text)
			{
				Licensing.EvalExpiredSent = new DateTime(0);
				Licensing.EvalSent = new DateTime(0);
			}
			Licensing.Key = txtLicKey.Text;
		}

        #endregion

        #region Protected Methods

        /// <summary>
        /// Host-owned settings, usable only after InitPage.
        /// </summary>
        protected CSOther Config
		{
			get	{ return hostPage.Other; }
		}

		protected CSLicensing Licensing
		{
			get	{ return hostPage.Licensing; }
		}

        #endregion


        #region Private Methods

		/// <summary>
		/// Reads the stored license key, not the text box, and sets the license labels. It returns
		/// true only when the key was found valid.
		/// </summary>
		private bool CheckLicense()
		{
			// 
			// Check and initialize licensing object
			//
			bool incorrect = true;
            bool problem = false;
            bool evalMode = false;
			bool evalExpired = false;
			bool aboveLimit = false;
			bool graceExpired = false;
            bool unlimited = false;
            int evalDays = 0;
            int intNumUsers = 0;
			int userCount = 0;
			int countedTime = 0;

            string sFormat = "{0}";

			try
			{
				WindowsImpersonationContext wiContext = null;
				try
				{
					// The cast fails when the user's identity is not a WindowsIdentity; that
					// exception lands in the outer catch and marks a problem.
					wiContext = ((WindowsIdentity)Context.User.Identity).Impersonate();
					RCInformation base_info = new RCInformation();
					using (RCInformation info = base_info.CreateCustomInstance(Licensing.Key))
					{
						int iBuild = 0;
						int iHours = 0;
						info.SetParams(iBuild, ref iHours);
						if (info.IsLicKeyValid)
						{
							incorrect = false;
							intNumUsers = info.LicensedUsers;
							evalExpired = info.IsEvalExpired;

							// Obtain usage data from relay service
							try
							{
                                // A failure while reading usage figures does not invalidate the
                                // key: the usage text is cleared and the user limit is treated as
                                // not exceeded.
                                aboveLimit = info.IsAboveUserLimit;
								userCount = info.LastCountedUsers;
								countedTime = info.LastCountedTime;
								sFormat = StringsProvider1.GetString(txtLicCurrent, "FORMAT");
								txtLicCurrent.Text = string.Format(sFormat, countedTime, userCount);
							}
							catch
							{
								txtLicCurrent.Text = "";
								aboveLimit = false;
							}
							graceExpired = info.IsGracePeriodExpired;
							bool freeVersionExpired = info.IsFreeVersionExpired;
							evalMode = info.IsEvaluation;
							if (evalMode)
							{
								evalDays = info.EvaluationPeriod;
							}
							unlimited = info.IsUnlimited;
						}
						else
						{
							// Delay checking thread so RCClientTest can test free reg key
							Thread.Sleep(TimeSpan.FromSeconds(2));
						}
					}
				}
				finally
				{
					// Impersonation is undone even when reading the license throws.
					if (wiContext != null)
						wiContext.Undo();
				}
			}
			catch (Exception ex)
			{
				// Any error marks a problem, which takes precedence over every other status
				// message.
				problem = true;
                base.Trace.Warn("error", ex.Message, ex);
                System.Diagnostics.Trace.WriteLine("Error: lic: " + ex.Message, _cat);
			}

            // unlimited or number of users
            if (!unlimited)
            {
                // Shows the licensed mailbox count, or the unlimited text; the error and
                // invalid-key branches below blank it again.
                sFormat = StringsProvider1.GetString(txtLicMailboxes, "FORMAT");
                txtLicMailboxes.Text = string.Format(sFormat, intNumUsers);
            }
            else
            {
                txtLicMailboxes.Text = StringsProvider1.GetString(txtLicMailboxes, "UNLIMITED");
            }

			// working out license status
           	txtLicStatus.ForeColor = Color.Green;
            // Status is chosen in priority order: error, invalid key, above the user limit
            // (expired once the grace period is over), evaluation (expired, or days left),
            // otherwise registered.
            if (problem)
            {
                sFormat = StringsProvider1.GetString(txtLicStatus, "FORMATERROR");
                txtLicStatus.Text = string.Format(sFormat, "");
				txtLicStatus.ForeColor = Color.Red;
                txtLicMailboxes.Text = "";
            }
            else if (incorrect)
            {
                sFormat = StringsProvider1.GetString(txtLicStatus, "FORMATINCORRECT");
                txtLicStatus.Text = string.Format(sFormat, "");
				txtLicStatus.ForeColor = Color.Red;
                txtLicMailboxes.Text = "";
            }
            else if (aboveLimit)
            {
                if (graceExpired)
                {
                    txtLicStatus.Text = StringsProvider1.GetString(txtLicStatus, "EXPIRED");
					txtLicStatus.ForeColor = Color.Red;
                }
                else
                {
                    txtLicStatus.Text = StringsProvider1.GetString(txtLicStatus, "ABOVELIMIT");
					txtLicStatus.ForeColor = Color.Red;
                }
            }
            else if (evalMode)
            {
                if (evalExpired)
                {
                    txtLicStatus.Text = StringsProvider1.GetString(txtLicStatus, "EXPIRED");
					txtLicStatus.ForeColor = Color.Red;
                }
                else
                {
                    sFormat = StringsProvider1.GetString(txtLicStatus, "FORMATEVALUATION");
                    txtLicStatus.Text = string.Format(sFormat, evalDays);
                }
            }
            else
			{
                txtLicStatus.Text = StringsProvider1.GetString(txtLicStatus, "REGISTERED");
            }

            // Success
			return !incorrect;
		}

        private void butTestKey_Click(object sender, System.EventArgs e)
        {
           // Re-checks the stored key, not the typed one, so a new key is tested only after
           // PersistData has saved it.
           CheckLicense();
        }
        #endregion
	
	}
}
