/*
 * Wizard page that creates the archiving and browsing SQL logins and then tests both connections,
 * running one step per request. A hidden form field named step carries the current TestStep
 * between requests. DisplayPage either schedules the first step or runs the posted one through
 * PerformStep, and LoadStep stores the next step and registers a script that posts the page back
 * at once, so the steps run in sequence and each result appears as it completes. A failure stops
 * the chain and leaves the failed step in the field until the user acts, and Next is enabled only
 * once the posted step is Finished.
 */
namespace BradaTro.Web.Configuration.Databases
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Resources;
	using System.Security.Principal;
	using BradaTro.Ada.Authentication;
	using BradaTro.Dal;
	using BradaTro.Exceptions;
	using BradaTro.Web.Code;
	using LANDETRO.Common.Web.Localization;
	using BradaTro.ConfigurationServices;
	using BradaTro.ConfigurationServices.Glue.enUS;

	public class MSSqlTest : System.Web.UI.UserControl, IDbWizardPage
	{
		/// <summary>
		/// Wrapped around a postback reference, this posts the page back as soon as the browser
		/// runs it.
		/// </summary>
		private const string reloadScript="<script language=JavaScript>{0};</script>";

		protected System.Web.UI.WebControls.Label txtHeading;

		//Create login
		protected System.Web.UI.WebControls.Label txtCreateArchiving;
		protected System.Web.UI.WebControls.Label txtCreateArchivingResult;
		protected System.Web.UI.WebControls.Label txtCreateArchivingFailQuestion;
		protected System.Web.UI.WebControls.Button butCreateArchivingContinue;
		protected System.Web.UI.WebControls.PlaceHolder plhCreateArchivingFailQuestion;
		protected System.Web.UI.WebControls.PlaceHolder plhCreateArchiving;

		protected System.Web.UI.WebControls.Label txtCreateBrowsing;
		protected System.Web.UI.WebControls.Label txtCreateBrowsingResult;
		protected System.Web.UI.WebControls.Label txtCreateBrowsingFailQuestion;
		protected System.Web.UI.WebControls.Button butCreateBrowsingContinue;
		protected System.Web.UI.WebControls.PlaceHolder plhCreateBrowsingFailQuestion;
		protected System.Web.UI.WebControls.PlaceHolder plhCreateBrowsing;

		//Test Archiving
		protected System.Web.UI.WebControls.Label txtTestArchiving;
		protected System.Web.UI.WebControls.Label txtTestArchivingResult;
		protected System.Web.UI.WebControls.Label txtTestArchivingError;
		protected System.Web.UI.WebControls.PlaceHolder plhTestArchivingError;
		protected System.Web.UI.WebControls.PlaceHolder plhTestArchiving;

		protected System.Web.UI.WebControls.Label txtDone;

		//Test BrowseUser
		protected System.Web.UI.WebControls.Label txtTestBrowsing;
		protected System.Web.UI.WebControls.Label txtTestBrowsingResult;
		protected System.Web.UI.WebControls.Label txtTestBrowsingError;
		protected System.Web.UI.WebControls.PlaceHolder plhTestBrowsingError;
		protected System.Web.UI.WebControls.PlaceHolder plhTestBrowsing;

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
			// No posted step means the page is shown for the first time: every panel is hidden and
			// the first step that applies is scheduled, not run.
			if(Request.Form["step"]==null)
			{
				plhCreateArchiving.Visible=false;
				plhCreateBrowsing.Visible=false;
				plhTestArchiving.Visible=false;
				plhTestBrowsing.Visible=false;
				txtDone.Visible=false;

			
				// Login creation comes first for whichever account needs it; if neither does,
				// testing starts directly.
				if(CreateArchivingLogin)
					LoadStep(TestStep.CreateArchiving);
				else if(CreateBrowsingLogin)
					LoadStep(TestStep.CreateBrowsing);
				else
					LoadStep(TestStep.TestArchiving);
			}
			else
			{
				// Enum.Parse takes the posted name, such as TestArchiving; a name that is not a
				// TestStep member makes it throw.
				TestStep currStep=(TestStep)Enum.Parse(typeof(TestStep),Request.Form["step"]);
				if(currStep!=TestStep.Finished)
				{
					TestStep nextStep=PerformStep(currStep);			

					// On failure no reload script is registered, so the chain halts and the same
					// step is posted again on the user's next submit.
					if(nextStep!=TestStep.Failure)
						LoadStep(nextStep);
					else
						Page.RegisterHiddenField("step", currStep.ToString());
				}
				else
				{
					// Finished stays in the field so ValidatePage keeps returning true on later
					// postbacks.
					txtDone.Visible=true;
					Page.RegisterHiddenField("step", TestStep.Finished.ToString());
				}
			}
			// Set on every display, so Next stays disabled until the posted step is Finished.
			hostPage.EnableNext=ValidatePage();
		}

		public bool ValidatePage() 
		{
			return Request.Form["step"]!=null && (TestStep)Enum.Parse(typeof(TestStep),Request.Form["step"])==TestStep.Finished;
		}

		public void PersistData() 
		{
		}

		#endregion

		#region Properties
		/// <summary>
		/// A missing flag means create; a stored true only counts for SQL Server authentication, so
		/// other authentication types skip creation. CreateBrowsingLogin applies the same rule to
		/// the browsing account.
		/// </summary>
		protected bool CreateArchivingLogin
		{
			get { 
				return hostPage.ExtraInfo["createArchivingLogin"]==null || ((bool)hostPage.ExtraInfo["createArchivingLogin"] && hostPage.MSSqlConfigArchive.AuthenticationType==MSSqlAuthentication.SqlServer); 
			}
		}
		protected bool CreateBrowsingLogin
		{
			get { 
				return hostPage.ExtraInfo["createBrowsingLogin"]==null || ((bool)hostPage.ExtraInfo["createBrowsingLogin"] && hostPage.MSSqlConfigBrowse.AuthenticationType==MSSqlAuthentication.SqlServer); 
			}
		}
		protected MSSqlConfiguration ConfigArchiving
		{
			get { return hostPage.MSSqlConfigArchive; }
		}
		protected MSSqlConfiguration ConfigBrowsing
		{
			get { return hostPage.MSSqlConfigBrowse; }
		}
		protected MSSqlConfiguration SqlConfig
		{
			get { return hostPage.MSSqlConfigDbo; }
		}

		/// <summary>
		/// Member names double as string keys: PerformStep looks up res.ToString() to label the
		/// result.
		/// </summary>
		protected enum ResultType
		{
			NotRun,
			NA,
			Ok,
			Failed,
			Disabled
		}
		#endregion

		#region Steps
		private void LoadStep(TestStep step) 
		{
			Page.RegisterHiddenField("step",step.ToString());
			// The reference posts back to the page itself with an empty argument; the startup
			// script calls it on load.
			string postBackRef=Page.GetPostBackEventReference(Page,"");
			string script=string.Format(reloadScript,postBackRef);
			
			Page.RegisterStartupScript("refresh" , script);
		}

		/// <summary>
		/// Runs one step and returns the step to schedule next, or Failure. Only the two test steps
		/// have error labels, so an exception during login creation sets the result to Failed
		/// without showing details.
		/// </summary>
		private TestStep PerformStep(TestStep step) 
		{
			ResultType res=ResultType.Ok;
			System.Web.UI.WebControls.Label result=null;
			System.Web.UI.WebControls.Label errorTxt=null;
			System.Web.UI.WebControls.PlaceHolder errorPlh=null;
			TestStep nextStep=step;
			try 
			{ 
				// The Continue buttons let the user get past a failed creation. With step still
				// CreateArchiving, pressing butCreateArchivingContinue moves on to CreateBrowsing
				// if that login is wanted, otherwise to TestArchiving.
				if(Request.Form[butCreateArchivingContinue.UniqueID] != null) 
				{
					if(CreateBrowsingLogin)
						step=TestStep.CreateBrowsing;
					else
						step=TestStep.TestArchiving;
				}
				// Getting past a failed browsing creation goes straight to the archiving test.
				if(Request.Form[butCreateBrowsingContinue.UniqueID] != null) 
				{
					step=TestStep.TestArchiving;
				}
				switch(step) 
				{
					case TestStep.CreateArchiving:
						plhCreateArchiving.Visible=true;
						result=txtCreateArchivingResult;
						if(!CreateArchiving()) 
						{
							plhCreateArchivingFailQuestion.Visible=true;
							// NA marks a login that could not be created; the fail question with
							// its Continue button is shown instead of an error panel.
							res=ResultType.NA;
							nextStep=TestStep.Failure;
						}
						else
						{
							if(CreateBrowsingLogin)
								nextStep=TestStep.CreateBrowsing;
							else
								nextStep=TestStep.TestArchiving;
							res=ResultType.Ok;
						}
						break;
					case TestStep.CreateBrowsing:
						plhCreateBrowsing.Visible=true;
						result=txtCreateBrowsingResult;
						if(!CreateBrowsing()) 
						{
							plhCreateBrowsingFailQuestion.Visible=true;
							res=ResultType.NA;
							nextStep=TestStep.Failure;
						}
						else
						{
							nextStep=TestStep.TestArchiving;
							res=ResultType.Ok;
						}
						break;
					case TestStep.TestArchiving:
						plhTestArchiving.Visible=true;
						result=txtTestArchivingResult;
						errorTxt=txtTestArchivingError;
						errorPlh=plhTestArchivingError;
						if(!TestArchiving()) 
						{
							nextStep=TestStep.Failure;
							res=ResultType.Failed;
						}
						else
						{
							nextStep=TestStep.TestBrowsing;
							res=ResultType.Ok;
						}
						break;
					case TestStep.TestBrowsing:
						plhTestBrowsing.Visible=true;
						result=txtTestBrowsingResult;
						errorTxt=txtTestBrowsingError;
						errorPlh=plhTestBrowsingError;
						if(!TestBrowsing()) 
						{
							nextStep=TestStep.Failure;
							res=ResultType.Failed;
						}
						else
						{
							nextStep=TestStep.Finished;
							res=ResultType.Ok;
						}
						break;
				}
				// A test that returned false without throwing gets the generic Error text.
				if(res==ResultType.Failed && errorTxt!=null && errorPlh!=null)
				{
					errorPlh.Visible=true;
					errorTxt.Text=StringsProvider1.GetString(this,"Error");
				}
			}
			catch (LANDETRO.Common.LocalizedException ex) 
			{
				// Localized exceptions supply their own translated message; the general catch
				// below falls back to Message.
				res=ResultType.Failed;
				nextStep=TestStep.Failure;
				if(errorTxt!=null && errorPlh!=null)
				{
					errorPlh.Visible=true;
					string format=StringsProvider1.GetString(this,"ErrorFormat");
					errorTxt.Text=string.Format(format,ex.GetLocalizedMessage());
				}
			}
			catch (Exception ex) 
			{
				res=ResultType.Failed;
				nextStep=TestStep.Failure;
				if(errorTxt!=null && errorPlh!=null)
				{
					errorPlh.Visible=true;
					string format=StringsProvider1.GetString(this,"ErrorFormat");
					errorTxt.Text=string.Format(format,ex.Message);
				}
			}

			// Runs after the catches, so the result label is set even when the step threw; a test
			// that throws shows the Failed string.
			if(result!=null)
				result.Text=StringsProvider1.GetString(this,res.ToString());

			return nextStep;
		}

		/// <summary>
		/// The login is created over the dbo configuration's connection, not the archiving account
		/// being created; under Windows impersonation the call runs as the requesting user.
		/// </summary>
		private bool CreateArchiving()
		{
			try
			{
				DalHelper helper=new DalHelper(this.Context);
				IDalConnection conn=helper.CreateDalConnection(BradaTro.CS.DatabaseType.MSSql.ToString(),MSSqlConfiguration.SaveMSSqlXml(SqlConfig));
				if(SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation)
				{
					System.Security.Principal.WindowsImpersonationContext impersonation = null; 
					try
					{
						impersonation = ((WindowsIdentity)Context.User.Identity).Impersonate();
						conn.CreateArchivingUser(this.ConfigArchiving.Login, this.ConfigArchiving.Password);
					}
					finally 
					{
						impersonation.Undo();  
					}
				}
				else
				{
					conn.CreateArchivingUser(this.ConfigArchiving.Login, this.ConfigArchiving.Password);
				}
				return true;
			}
			catch(DalException)
			{
				// A DalException reaches PerformStep, which turns it into Failed; any other
				// exception becomes false, which PerformStep reports as NA with the fail question.
				throw;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same flow as CreateArchiving, creating the browsing login from ConfigBrowsing.
		/// </summary>
		private bool CreateBrowsing()
		{
			try
			{
				DalHelper helper=new DalHelper(this.Context);
				IDalConnection conn=helper.CreateDalConnection(BradaTro.CS.DatabaseType.MSSql.ToString(),MSSqlConfiguration.SaveMSSqlXml(SqlConfig));
				if(SqlConfig.AuthenticationType == MSSqlAuthentication.WindowsImpersonation)
				{
					System.Security.Principal.WindowsImpersonationContext impersonation = null; 
					try
					{
						impersonation = ((WindowsIdentity)Context.User.Identity).Impersonate();
						conn.CreateBrowsingUser(this.ConfigBrowsing.Login, this.ConfigBrowsing.Password);
					}
					finally 
					{
						impersonation.Undo();  
					}
				}
				else
				{
					conn.CreateBrowsingUser(this.ConfigBrowsing.Login, this.ConfigBrowsing.Password);
				}
				return true;
			}
			catch(DalException)
			{
				throw;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Tests with the archiving account's own configuration through CreateRemoteDalTest, where
		/// TestBrowsing uses CreateDalTest; a DalException propagates, and any other exception
		/// returns false.
		/// </summary>
		private bool TestArchiving()
		{
			try
			{
				DalHelper helper=new DalHelper(this.Context);
				IDalTest test=helper.CreateRemoteDalTest(BradaTro.CS.DatabaseType.MSSql.ToString(),MSSqlConfiguration.SaveMSSqlXml(ConfigArchiving));
				test.TestArchiving();				
				return true;
			}
			catch(DalException)
			{
				throw;
			}
			catch(Exception)
			{
				return false;
			}
		}

		private bool TestBrowsing()
		{
			try
			{
				DalHelper helper=new DalHelper(this.Context);
				// Tests with the browsing account's own configuration.
				IDalTest test=helper.CreateDalTest(BradaTro.CS.DatabaseType.MSSql.ToString(),MSSqlConfiguration.SaveMSSqlXml(ConfigBrowsing));
				test.TestBrowsing();				
				return true;
			}
			catch(DalException)
			{
				throw;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Values travel as names in the step field. Failure only signals that PerformStep did not
		/// succeed; DisplayPage never stores it and registers the current step instead.
		/// </summary>
		private enum TestStep
		{
			Failure=-1,
			CreateArchiving,
			CreateBrowsing,
			TestArchiving,
			TestBrowsing,
			Finished
		}
		#endregion

	}
}
