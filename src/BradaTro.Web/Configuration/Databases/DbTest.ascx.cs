/*
 * Runs the database checks of a setup wizard, one step per request, and shows each step's outcome.
 * DisplayPage takes the step named in the posted hidden field "step" and PerformStep runs it.
 * LoadStep then registers the next step's name with a startup script that posts the page straight
 * back, chaining Connection, CreateTables, CheckVersion, CheckSchema, Security, FullText and
 * Finished. A check that needs a decision stops the chain behind a question whose button makes
 * PerformStep switch to CreateFile, Upgrade or DeleteTables. Database work uses the host page's
 * configuration, impersonating the request user when the SQL settings ask for it, and InitPage
 * must run first.
 */
namespace BradaTro.Web.Configuration.Databases {
    using System;
    using System.IO;
    using System.Data;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
        
    using System.Security.Principal;
    using BradaTro.Web.Code;
    using BradaTro.Dal;
    
    using BradaTro.Exceptions;
    using LANDETRO.Common;
    using LANDETRO.Common.Web.Localization;


	/// <summary>
	/// Wizard page that has no settings of its own to save; its job is to leave the Next button
	/// disabled until every step has reached Finished.
	/// </summary>
	public class DbTest : System.Web.UI.UserControl, IDbWizardPage {
        #region Form Controls
        /// <summary>
        /// Each step has the same set of controls: a panel plhX that is shown when the step runs, a
        /// heading txtX, a result label txtXResult, and an error panel plhXError holding txtXError.
        /// PerformStep picks the set for the step it is running.
        /// </summary>
        protected System.Web.UI.WebControls.Label txtHeading;
        protected System.Web.UI.WebControls.Label txtConnection;
        protected System.Web.UI.WebControls.Label txtConnectionResult;
        protected System.Web.UI.WebControls.Label txtConnectionError;

        protected System.Web.UI.WebControls.Label txtUpgrade;
        protected System.Web.UI.WebControls.Label txtUpgradeResult;
        protected System.Web.UI.WebControls.Label txtFulltext;
        protected System.Web.UI.WebControls.Label txtFulltextResult;
        protected System.Web.UI.WebControls.Label txtFulltextError;
        protected System.Web.UI.WebControls.PlaceHolder plhFulltext;
        protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
        protected System.Web.UI.WebControls.Label txtUpgradeError;
        protected System.Web.UI.WebControls.Label txtUpgradeQuestion;
        protected System.Web.UI.WebControls.PlaceHolder plhUpgradeQuestion;
        protected System.Web.UI.WebControls.Button butUpgrade;
        protected System.Web.UI.WebControls.PlaceHolder plhConnectionError;
        protected System.Web.UI.WebControls.PlaceHolder plhUpgradeError;
        protected System.Web.UI.WebControls.PlaceHolder plhUpgrade;
        #endregion

        #region Classes
        /// <summary>
        /// Outcome of one step. Each name is also the key used to look up the localized text
        /// written into the step's result label, so renaming a member means renaming that string
        /// too.
        /// </summary>
        protected enum ResultType {
            NotRun,
            NA,
            Ok,
            Failed,
            Disabled,
        }

        /// <summary>
        /// Steps in the order they are normally run. Each name travels between requests as the text
        /// of the hidden field "step". Failure is never sent; PerformStep returns it to mean "stop
        /// here and wait for the user".
        /// </summary>
        private enum TestStep {
            Failure = -1,
            Connection,
            CreateFile,
            CreateTables,
            CheckVersion,
            Upgrade,
            CheckSchema,
            DeleteTables,
            Security,
            FullText,
            Finished,
        }
        #endregion

        #region Javascripts
        /// <summary>
        /// The {0} slot receives the page's postback call, so the script posts the form back as
        /// soon as the page loads.
        /// </summary>
        const string reloadScript = "<script language=JavaScript>{0};</script>";
        #endregion

        /// <summary>
        /// Set by InitPage. DisplayPage, and every configuration property below, read through it,
        /// so it must be set before any of them is used.
        /// </summary>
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
			this.Load += new System.EventHandler(this.Page_Load);
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();

        }
		#endregion

        protected System.Web.UI.WebControls.Label txtCheckVersion;
        protected System.Web.UI.WebControls.Label txtCheckVersionResult;
        protected System.Web.UI.WebControls.Label txtCheckVersionError;
        protected System.Web.UI.WebControls.PlaceHolder plhCheckVersionError;
        protected System.Web.UI.WebControls.PlaceHolder plhConnection;
        protected System.Web.UI.WebControls.Label txtCreateTables;
        protected System.Web.UI.WebControls.Label txtCreateTablesResult;
        protected System.Web.UI.WebControls.Label txtCreateTablesError;
        protected System.Web.UI.WebControls.PlaceHolder plhCreateTablesError;
        protected System.Web.UI.WebControls.PlaceHolder plhCreateTables;
        protected System.Web.UI.WebControls.PlaceHolder plhCheckVersion;
        #region InitVersion

        protected System.Web.UI.WebControls.Label txtCheckSchema;
        protected System.Web.UI.WebControls.Label txtCheckSchemaResult;
        protected System.Web.UI.WebControls.Label txtDeleteQuestion;
        protected System.Web.UI.WebControls.Button butDelete;
        protected System.Web.UI.WebControls.PlaceHolder plhDeleteQuestion;
        protected System.Web.UI.WebControls.Label txtCheckSchemaError;
        protected System.Web.UI.WebControls.PlaceHolder plhCheckSchemaError;
        protected System.Web.UI.WebControls.PlaceHolder plhCheckSchema;
        protected System.Web.UI.WebControls.PlaceHolder plhFulltextError;
        protected System.Web.UI.WebControls.Label txtDeleteObjects;
        protected System.Web.UI.WebControls.Label txtDeleteObjectsResult;
        protected System.Web.UI.WebControls.Label txtDeleteObjectsError;
        protected System.Web.UI.WebControls.PlaceHolder plhDeleteObjectsError;
        protected System.Web.UI.WebControls.PlaceHolder plhDeleteObjects;
        #endregion
        
        #region StateCreateArchive
        protected System.Web.UI.WebControls.Label txtDone;
        protected System.Web.UI.WebControls.Label txtCreateFileQuestion;
        protected System.Web.UI.WebControls.Button butCreateFile;
        protected System.Web.UI.WebControls.PlaceHolder plhCreateFileQuestion;
        protected System.Web.UI.WebControls.Label txtCreateFile;
        protected System.Web.UI.WebControls.Label txtCreateFileResult;
        protected System.Web.UI.WebControls.Label txtCreateFileError;
        protected System.Web.UI.WebControls.PlaceHolder plhCreateFileError;
        protected System.Web.UI.WebControls.PlaceHolder plhCreateFile;
        protected System.Web.UI.WebControls.Label txtSecurity;
        protected System.Web.UI.WebControls.Label txtSecurityResult;
        protected System.Web.UI.WebControls.Label txtSecurityError;
        protected System.Web.UI.WebControls.PlaceHolder plhSecurityError;
        protected System.Web.UI.WebControls.PlaceHolder plhSecurity;
        #endregion

        #region Primary Methods
        public void InitPage(IDbHostPage host) {
            hostPage = host;
        }
        
        /// <summary>
        /// The first request, which has no "step" field, hides every step panel and queues
        /// Connection. Later requests carry the step queued by the previous response.
        /// </summary>
        public void DisplayPage() {
            // Reset the display
            
            if (Request.Form["step"] == null) {
                // Hide all the step placeholders
                plhConnection.Visible = false;
                plhCreateFile.Visible = false;
                plhCreateTables.Visible = false;
                plhCheckVersion.Visible = false;
                plhUpgrade.Visible = false;
                plhCheckSchema.Visible = false;
                plhDeleteObjects.Visible = false;
                plhSecurity.Visible = false;
                plhFulltext.Visible = false;
                txtDone.Visible = false;
                
                // Only queues the step. Connection actually runs on the automatic postback that
                // the registered script triggers.
                LoadStep(TestStep.Connection);
            } else {
                // Run the specified step
                TestStep currentStep = (TestStep)Enum.Parse(typeof(TestStep), Request.Form["step"]);
                // A "step" value that names no TestStep makes Enum.Parse throw ArgumentException
                // here, before any step runs.
                if (currentStep != TestStep.Finished) {
                    TestStep nextStep = PerformStep(currentStep);
                    // On Failure no reload script is registered, so the chain halts. The hidden
                    // field is registered again with the stopped step, so a later button click
                    // posts back that same step, which PerformStep may then replace.
                    if (nextStep != TestStep.Failure) {
                        LoadStep(nextStep);
                    } else {
                        // Special case, we don't want to load this page, so register that variable here explicitly.
                        this.Page.RegisterHiddenField("step", currentStep.ToString());
                    }
                } else {
                    // Just loaded the finished step, don't reload
                    txtDone.Visible = true;
                    // Finished is registered again without a script, so later postbacks land back
                    // in this branch and the Next button stays enabled.
                    this.Page.RegisterHiddenField("step", TestStep.Finished.ToString());
                }
            }
            // Enable the next button only once all steps are finished
            hostPage.EnableNext = ValidatePage();
        }


        /// <summary>
        /// Reads the posted field, not the step just queued. Next therefore becomes enabled only on
        /// the request that arrives with "step" set to Finished, which is the one after FullText
        /// has run.
        /// </summary>
        public bool ValidatePage() {
            return Request.Form["step"] != null && (TestStep)Enum.Parse(typeof(TestStep), Request.Form["step"]) == TestStep.Finished;
        }

        public void PersistData() {
        }

        /// <summary>
        /// Stores the step name for the next postback and schedules an immediate postback. The
        /// script key "refresh" allows one such script per request.
        /// </summary>
        private void LoadStep(TestStep step) {
            this.Page.RegisterHiddenField("step", step.ToString());
            string postbackLink = this.Page.GetPostBackEventReference(this.Page, "");
            string script = string.Format(reloadScript, postbackLink);
            this.Page.RegisterStartupScript("refresh", script);
        }
        #endregion

        #region Wizard Helper Methods
        /// <summary>
        /// Database type chosen earlier in the wizard. Every helper below branches on it. Types
        /// other than MSSql and MSAccess fall through those branches.
        /// </summary>
        protected BradaTro.CS.DatabaseType Type {
            get {
                return hostPage.Config.Type;
            }
        }
        
        protected AccessConfiguration AccessConfig{
            get {
                return hostPage.AccessConfigArchive;
            }
        }

        protected MSSqlConfiguration SqlConfig {
            get {
                return hostPage.MSSqlConfigDbo;
            }
        }
        #endregion

        #region Test Methods
        /// <summary>
        /// Runs one step and returns the step to queue next, or Failure. It shows the step's panel
        /// and writes the localized result text, and on error also the error message. A button in
        /// the posted form overrides the step that was passed in.
        /// </summary>
        private TestStep PerformStep(TestStep step) {
            ResultType result = ResultType.Ok;

            Label l1 = null;
            Label l2 = null;
            PlaceHolder p = null;

            // Starts equal to the incoming step, so an unmatched step falls through the default
            // case unchanged, with result Ok and no labels picked.
            TestStep nextStep = step;
            
            try {
                
                // If several buttons were posted, the later checks win: CreateFile beats
                // DeleteTables, which beats Upgrade.
                if (Request.Form[butUpgrade.UniqueID] != null)  {
                    step = TestStep.Upgrade;
                }
                if (Request.Form[butDelete.UniqueID] != null)  {
                    step = TestStep.DeleteTables;
                }
                if (Request.Form[butCreateFile.UniqueID] != null)  {
                    step = TestStep.CreateFile;
                }
                switch(step) {
                case TestStep.Connection:
                    plhConnection.Visible = true;
                    l1 = txtConnectionResult;
                    l2 = txtConnectionError;
                    p = plhConnectionError;

                    // Is it MSAccess and does it exist?
                    if (!VerifyConnection()) {
                        // Reached only for an MSAccess file that does not exist. The user is asked
                        // whether to create it, and the step counts as NA rather than Failed.
                        plhCreateFileQuestion.Visible = true;
                        result = ResultType.NA;
                        nextStep = TestStep.Failure;
                    } else {
                        // Both successful connection and a created file continue at CreateTables.
                        nextStep = TestStep.CreateTables;
                        result = ResultType.Ok;
                    }
                    break;
                
                case TestStep.CreateFile:
                    plhCreateFile.Visible = true;
                    l1 = txtCreateFileResult;
                    l2 = txtCreateFileError;
                    p = plhCreateFileError;

                    // Create the file on MsAccess.
                    if (!CreateFile()) {
                        nextStep = TestStep.Failure;
                        result = ResultType.Failed;
                    } else {
                        nextStep = TestStep.CreateTables;
                        result = ResultType.Ok;
                    }
                    break;

                case TestStep.CreateTables:
                    plhCreateTables.Visible = true;
                    l1 = txtCreateTablesResult;
                    l2 = txtCreateTablesError;
                    p = plhCreateTablesError;

                    // CheckPreviousVersions returns false when earlier data is detected, and also
                    // when the type is neither MSSql nor MSAccess. The exception is caught below
                    // and marks CreateTables as failed.
                    if (!CheckPreviousVersions())  {
                        throw new DalException(
                            DalError.ReEncryptionDataFoundOnDatabase
                        );
                    }

                    if (!CreateTables()) {
                        nextStep = TestStep.Failure;
                        result = ResultType.Failed;
                    } else {
                        nextStep = TestStep.CheckVersion;
                        result = ResultType.Ok;
                    }
                    break;
                    
                case TestStep.CheckVersion:
                    // Check the versions and if it fails, ask the user whether to upgrade
                    plhCheckVersion.Visible = true;
                    l1 = txtCheckVersionResult;
                    l2 = txtCheckVersionError;
                    p = plhCheckVersionError;
                    
                    // A version mismatch is not treated as an error. The upgrade question is shown
                    // and the chain waits for butUpgrade.
                    if (!CheckVersion()) {
                        plhUpgradeQuestion.Visible = true;
                        result = ResultType.NA;
                        nextStep = TestStep.Failure;
                    } else {
                        nextStep = TestStep.CheckSchema;
                        result = ResultType.Ok;
                    }
                    break;

                case TestStep.Upgrade:
                    // If the user decides to upgrade, perform the upgrade here otherwise step out.
                    plhUpgrade.Visible = true;
                    l1 = txtUpgradeResult;
                    l2 = txtUpgradeError;
                    p = plhUpgradeError;

                    // A successful upgrade skips CheckVersion and goes straight to CheckSchema.
                    if (!UpgradeDatabase()) {
                        nextStep = TestStep.Failure;
                        result = ResultType.Failed;
                    } else {
                        nextStep = TestStep.CheckSchema;
                        result = ResultType.Ok;
                    }
                    break;
                
                case TestStep.CheckSchema:
                    // Check schema, similer to CheckVersions 
                    plhCheckSchema.Visible = true;
                    l1 = txtCheckSchemaResult;
                    l2 = txtCheckSchemaError;
                    p = plhCheckSchemaError;

                    // A schema mismatch shows the delete question; clicking butDelete reruns the
                    // chain from DeleteTables.
                    if (!CheckSchema()) {
                        plhDeleteQuestion.Visible = true;
                        result = ResultType.NA;
                        nextStep = TestStep.Failure;
                    } else {
                        nextStep = TestStep.Security;
                        result = ResultType.Ok;
                    }
                    break;
                
                case TestStep.DeleteTables:
                    // Delete old tables. 
                    plhDeleteObjects.Visible = true;
                    l1 = txtDeleteObjectsResult;
                    l2 = txtDeleteObjectsError;
                    p = plhDeleteObjectsError;
                    
                    if (!DeleteTables()) {
                        nextStep = TestStep.Failure;
                        result = ResultType.Failed;
                    } else {
                        // These panels are hidden before the rerun from CreateTables, so that
                        // version, upgrade, schema and delete results are shown afresh rather than
                        // next to the results from before the delete.
                        plhCheckVersion.Visible = false;
                        plhUpgrade.Visible = false;
                        plhCheckSchema.Visible = false;
                        plhDeleteObjects.Visible = false;

                        nextStep = TestStep.CreateTables;
                        result = ResultType.Ok;
                    }
                    break;

                case TestStep.Security:
                    // Do any security updates if there are any.
                    plhSecurity.Visible = true;
                    l1 = txtSecurityResult;
                    l2 = txtSecurityError;
                    p = plhSecurityError;

                    if (!UpdateSecurity()) {
                        nextStep = TestStep.Failure;
                        result = ResultType.Failed;
                    } else {
                        nextStep = TestStep.FullText;
                        result = ResultType.Ok;
                    }
                    break;
                
                case TestStep.FullText:
                    // attempt to setup fulltext indexing. 
                    plhFulltext.Visible = true;
                    l1 = txtFulltextResult;
                    l2 = txtFulltextError;
                    p = plhFulltextError;
                    
                    // Full-text indexing is optional. Failure only marks the step Disabled, and
                    // the wizard still finishes.
                    if (!EnableFulltext()) {
                        nextStep = TestStep.Finished; 
                        result = ResultType.Disabled;
                    } else {
                        nextStep = TestStep.Finished;
                        result = ResultType.Ok;
                    }
                    break;

                default:
                    break;

                }
                
                // Only Failed outcomes show the generic "Error" text. NA and Disabled outcomes
                // show just their result label.
                if (result == ResultType.Failed && l2 != null && p != null) {
                    p.Visible = true;
                    l2.Text = StringsProvider1.GetString(
                        this, 
                        "Error"
                    );
                }
 
            } catch (LocalizedException exc) {
                // LocalizedException is caught before Exception so that its localized message is
                // shown. The general handler below shows the raw e.Message. If the throw happens
                // before the switch has picked l2 and p, no error panel is shown.
                result = ResultType.Failed;
                nextStep = TestStep.Failure;
                if (l2 != null && p != null) {
                    p.Visible = true;
                    string format = StringsProvider1.GetString(
                        this, 
                        "ErrorFormat"
                        );
                    l2.Text = string.Format(format,
                        exc.GetLocalizedMessage()
                        );
                }
            } catch (Exception e) {
                result = ResultType.Failed;
                nextStep = TestStep.Failure;
                if (l2 != null && p != null) {
                    p.Visible = true;
                    string format = StringsProvider1.GetString(
                        this, 
                        "ErrorFormat"
                        );
                    l2.Text = string.Format(format,
                        e.Message
                        );
                }
            }
            // Always runs, including after an exception. For example, a Failed outcome looks up
            // the string key "Failed" for the result label.
            if (l1 != null) {
                l1.Text = StringsProvider1.GetString(
                    this, 
                    result.ToString()
                    );
            }

            return nextStep;
        }

        /// <summary>
        /// Returns false only when an MSAccess file is missing. Any other problem reaches
        /// PerformStep only as an exception thrown by Test. For other database types it returns
        /// true without testing anything.
        /// </summary>
        private bool VerifyConnection() {
            if (Type == BradaTro.CS.DatabaseType.MSSql) {
                DalHelper dalHelper = new DalHelper(this.Context);
                // The DAL test is built from the configuration serialized to XML, with the type
                // name as the provider key.
                IDalTest dalTest = dalHelper.CreateDalTest(Type.ToString(), MSSqlConfiguration.SaveMSSqlXml(SqlConfig));
                if (SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                    WindowsImpersonationContext imp = null;
                    try {
                        // The cast requires the request user to hold a WindowsIdentity; any other
                        // identity throws InvalidCastException. Undo in the finally block switches
                        // back from the impersonated identity.
                        imp = ((WindowsIdentity) this.Context.User.Identity).Impersonate();
                        dalTest.Test();
                    } finally {
                        imp.Undo();
                    }
                } else {
                    dalTest.Test();
                }                
            }

            if (Type == BradaTro.CS.DatabaseType.MSAccess) {
                // Check for file existance?
                if (!File.Exists(AccessConfig.File)) {
                    return false;
                }
                DalHelper dalHelper = new DalHelper(this.Context);
                IDalTest dalTest = dalHelper.CreateDalTest(BradaTro.CS.DatabaseType.MSAccess.ToString(), AccessConfiguration.SaveAccessXml(AccessConfig));
                dalTest.Test();
            }

            return true;
        }
        
        /// <summary>
        /// Returns true when no previous versions are detected. It returns false for any type other
        /// than MSSql or MSAccess, because bRet keeps its initial value. Entry and result are
        /// written to trace under category _cat.
        /// </summary>
        private bool CheckPreviousVersions()  {
            System.Diagnostics.Trace.WriteLine("CheckPreviousVersions", _cat);
            bool bRet = false;
            if (Type == BradaTro.CS.DatabaseType.MSSql) {
                SqlHelper sqlHelper = new SqlHelper(SqlConfig);
                if (SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                    WindowsImpersonationContext imp = null;
                    try {
                        imp = ((WindowsIdentity) this.Context.User.Identity).Impersonate();
                        bRet = !sqlHelper.DetectPreviousVersions();
                    } finally {
                        imp.Undo();
                    }
                } else {
                    bRet = !sqlHelper.DetectPreviousVersions();
                }                
            }
            if (Type == BradaTro.CS.DatabaseType.MSAccess) {
                AccessHelper accessHelper = new AccessHelper(AccessConfig);
                bRet = !accessHelper.DetectPreviousVersions();
            }
            
            System.Diagnostics.Trace.WriteLine("Result: " + bRet, _cat);
            return bRet;
        }
        
        /// <summary>
        /// Runs only after the user answers the create-file question. It returns false for any type
        /// other than MSAccess, which PerformStep shows as a failed step.
        /// </summary>
        private bool CreateFile() {
            if (Type != BradaTro.CS.DatabaseType.MSAccess) {
                // Should never get here, how did the user do this.
                return false;
            }
            // File.Create throws an exception if the file exists.
            using (FileStream f = File.Create(AccessConfig.File)) {
            }
            // It's been specifically decided not to do anything else than creating the file.
            // DeleteAllTables will take care of cleaning the file, and DatabaseUpgrade will be called by DatabaseManager and that will call CreateTables.
            File.Delete(AccessConfig.File);
            // Success queues CreateTables, which works on the file path from AccessConfig.
            return true;
        }
        
        /// <summary>
        /// Will create the Dle Helper associated to the downloaded parameters.
        /// Note: This does not allow for impersonation since this is not Web related.
        /// </summary>
        /// <returns>Returns the Dle Helper set on the database information by the user.</returns>
        private DleHelper GetDleHelper() {
            if (Type == BradaTro.CS.DatabaseType.MSAccess) {
                return new DleHelper(AccessConfig);
            }
            if (Type == BradaTro.CS.DatabaseType.MSSql) {
                return new DleHelper(SqlConfig);
            }
            // For any other type this returns null. The using blocks accept null, but the helper
            // call that follows then throws, and PerformStep reports it as a failed step.
            return null;
        }

        /// <summary>
        /// Creates the schema through the DLE helper and returns its result. This method and the
        /// next four share one pattern: impersonation is started only for MSSql with
        /// WindowsImpersonation, and the finally block tests the same condition, so Undo runs only
        /// when impersonation was started. The helper is disposed after the identity is restored.
        /// </summary>
        private bool CreateTables() {
            bool bRet = false;
            using(DleHelper dleHelper = GetDleHelper()) {
                WindowsImpersonationContext imp = null;
                try {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp = ((WindowsIdentity) this.Context.User.Identity).Impersonate();
                    }
                    bRet = dleHelper.CreateTables();
                } finally {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp.Undo();
                    }
                }
            }
            return bRet;
        }
        
        /// <summary>
        /// Returns the helper's version check. False leads PerformStep to ask about upgrading.
        /// </summary>
        private bool CheckVersion() {
            bool bRet = false;
            using(DleHelper dleHelper = GetDleHelper()) {
                WindowsImpersonationContext imp = null;
                try {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp = ((WindowsIdentity) this.Context.User.Identity).Impersonate();
                    }
                    bRet = dleHelper.CheckVersion();
                } finally {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp.Undo();
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Runs the helper's upgrade. It is reached only through butUpgrade.
        /// </summary>
        private bool UpgradeDatabase() {
            bool bRet = false;
            using(DleHelper dleHelper = GetDleHelper()) {
                WindowsImpersonationContext imp = null;
                try {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp = ((WindowsIdentity) this.Context.User.Identity).Impersonate();
                    }
                    bRet = dleHelper.Upgrade();
                } finally {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp.Undo();
                    }
                }
            }
            return bRet;
        }
        
        /// <summary>
        /// Returns the helper's schema check. False leads PerformStep to ask about deleting the
        /// tables.
        /// </summary>
        private bool CheckSchema() {
            bool bRet = false;
            using(DleHelper dleHelper = GetDleHelper()) {
                WindowsImpersonationContext imp = null;
                try {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp = ((WindowsIdentity) this.Context.User.Identity).Impersonate();
                    }
                    bRet = dleHelper.CheckSchema();
                } finally {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp.Undo();
                    }
                }
            }
            return bRet;
        }
        
        /// <summary>
        /// Deletes the tables through the helper. It is reached only through butDelete, and on
        /// success the chain restarts at CreateTables.
        /// </summary>
        private bool DeleteTables() {
            bool bRet = false;
            using (DleHelper dleHelper = GetDleHelper()) {
                WindowsImpersonationContext imp = null;
                try {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp = ((WindowsIdentity) this.Context.User.Identity).Impersonate();
                    }
                    bRet = dleHelper.DeleteTables();
                } finally {
                    if (Type == BradaTro.CS.DatabaseType.MSSql && SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                        imp.Undo();
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Refreshes the tokens stored in the database, using the hash callback from AdaHelper. It
        /// reports success whenever UpdateTokens returns without throwing, and false for any type
        /// other than MSSql or MSAccess.
        /// </summary>
        private bool UpdateSecurity() {
            bool bRet = false;
            AdaHelper ada = new AdaHelper(this.Context);
            if (Type == BradaTro.CS.DatabaseType.MSSql) {
                DalHelper dalHelper = new DalHelper(this.Context);
                IDalConnection dalCon = dalHelper.CreateDalConnection(Type.ToString(), MSSqlConfiguration.SaveMSSqlXml(SqlConfig));
                if (SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                    WindowsImpersonationContext imp = null;
                    try {
                        imp = ((WindowsIdentity) this.Context.User.Identity).Impersonate();
                        dalCon.UpdateTokens(new HashCallbackDelegate(ada.HashCallback));
                    } finally {
                        imp.Undo();
                    }
                } else {
                    dalCon.UpdateTokens(new HashCallbackDelegate(ada.HashCallback));
                }
                bRet = true;
            }
            if (Type == BradaTro.CS.DatabaseType.MSAccess) {
                DalHelper dalHelper = new DalHelper(this.Context);
                IDalConnection dalCon = dalHelper.CreateDalConnection(BradaTro.CS.DatabaseType.MSAccess.ToString(), AccessConfiguration.SaveAccessXml(AccessConfig));
                dalCon.UpdateTokens(new HashCallbackDelegate(ada.HashCallback));
                bRet = true;
            }
            return bRet;
        }
        
        /// <summary>
        /// Returns what SetupFullTextIndex reports, or false for other database types. PerformStep
        /// turns false into Disabled, not into a failure.
        /// </summary>
        private bool EnableFulltext() {
            bool bRet = false;
            if (Type == BradaTro.CS.DatabaseType.MSSql) {
                DalHelper dalHelper = new DalHelper(this.Context);
                IDalConnection dalCon = dalHelper.CreateDalConnection(Type.ToString(), MSSqlConfiguration.SaveMSSqlXml(SqlConfig));
                if (SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation) {
                    WindowsImpersonationContext imp = null;
                    try {
                        imp = ((WindowsIdentity) this.Context.User.Identity).Impersonate();
                        bRet = dalCon.SetupFullTextIndex();
                    } finally {
                        imp.Undo();
                    }
                } else {
                    bRet = dalCon.SetupFullTextIndex();
                }
            }
            if (Type == BradaTro.CS.DatabaseType.MSAccess) {
                 DalHelper dalHelper = new DalHelper(this.Context);
                 IDalConnection dalCon = dalHelper.CreateDalConnection(BradaTro.CS.DatabaseType.MSAccess.ToString(), AccessConfiguration.SaveAccessXml(AccessConfig));
                 bRet = dalCon.SetupFullTextIndex();
            }
            return bRet;
        }
        #endregion

        #region Logging
        /// <summary>
        /// Trace category used by CheckPreviousVersions.
        /// </summary>
        private string _cat = "WebDbTests";
        #endregion
    }
}
