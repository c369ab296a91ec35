/*
 * Runs a multi-step database configuration wizard in a popup opened by another page. The first
 * request empties the form and posts back with the opener's configuration XML and id; after that,
 * the configuration and the current step live in view state. Step controls for Access and SQL
 * Server are created on every request and hidden, and ShowPage reveals the one at StepIndex in the
 * list for the database type. Each postback first lets the current step persist its inputs through
 * the IDbHostPage properties, then the button handlers validate and move. Finish returns the
 * configuration to the opener as base64 text.
 */
namespace BradaTro.Web.Configuration.Databases
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.IO;
	using System.Collections;
	using BradaTro.Dal;
	using BradaTro.Dal.Factory;

	/// <summary>
	///		Summary description for Configuration.
	/// </summary>
	public class Configuration : System.Web.UI.Page, IDbHostPage
	{
		private const string _cat = "WebConfiguration";
		/// <summary>
		/// {0} and {1} are client references to the hidden fields and {2} is a postback call;
		/// doubled braces become literal braces through String.Format, while cancelScript and
		/// deleteScript are never formatted and use single braces.
		/// </summary>
		private const string populateScript = @"
			<script language=javascript>
			if(window.opener!=null)
			{{
				{0}.value = window.opener.GetConfigXml();
				{1}.value = window.opener.GetConfigId();
				{2};
			}}
			</script>
		";
		private const string cancelScript = @"
			<script language=javascript>
				window.close();
			</script>
		";
		private const string deleteScript = @"
			<script language=javascript>
				window.close();
				if(window.opener!=null)
				{
					window.opener.Delete();
				}
			</script>
		";
		private const string okScript = @"
			<script language=javascript>
				window.close();
				if(window.opener!=null)
				{{
					window.opener.SaveConfigXml('{0}');
				}}
			</script>
		";
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.Button btnPrev;
		protected System.Web.UI.WebControls.Button btnNext;
		protected System.Web.UI.WebControls.Button btnCancel;
		protected System.Web.UI.WebControls.Button btnFinish;
		protected System.Web.UI.WebControls.Button btnDelete;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;

		//Complete configuration of current db
		private BradaTro.CS.Database config;
		/// <summary>
		/// Step names are user control file names and, prefixed with ctlWizardStep, control IDs;
		/// both lists share DbSelect, DbTest and DbFinish.
		/// </summary>
		private string[] stepsAccess = new string[]{"DbSelect","AccessBrowse","DbTest","DbFinish"} ;
		private string[] stepsMSSql = new string[]{"DbSelect","MSSqlBrowse","MSSqlDatabase","DbTest","MSSqlCredentials","MSSqlTest","DbFinish"} ;
		protected System.Web.UI.WebControls.PlaceHolder plhWizardStep;
		protected System.Web.UI.HtmlControls.HtmlImage headerImage;

		#region Pages

		/// <summary>
		/// Runs on every request so the dynamic step controls exist before view state and postback
		/// data are applied. The Hashtable only removes names shared by both lists; its key order
		/// does not matter because steps are later found by ID.
		/// </summary>
		private void PagesInit()
		{
			this.plhWizardStep.Controls.Clear();
			Hashtable pageTypes = new Hashtable();
			foreach(string page in stepsAccess)
				pageTypes[page] = 1;
			foreach(string page in stepsMSSql)
				pageTypes[page] = 1;
			foreach(string page in pageTypes.Keys)
			{
				Control uc = Page.LoadControl(page+".ascx");
				uc.ID = "ctlWizardStep" + page;
				this.plhWizardStep.Controls.Add(uc);
				((IDbWizardPage)uc).InitPage(this);
				// Each step has already received this host through InitPage and starts hidden
				// until ShowPage picks it.
				uc.Visible = false;
			}
		}

		#region Web Form Designer generated code

		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
			// Called after base.OnInit, so the step controls are recreated during Init on every
			// request.
			this.PagesInit();
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
			this.btnPrev.Click += new System.EventHandler(this.btnPrev_Click);
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		#endregion

		#region Properties

		/// <summary>
		/// Zero when view state has no value, which is the first step.
		/// </summary>
		private int StepIndex
		{
			get
			{
				if(this.ViewState["StepIndex"]==null)
					return 0;
				else
					return (int)this.ViewState["StepIndex"];
			}
			set
			{
				this.ViewState["StepIndex"] = value;
			}
		}

		protected BradaTro.CS.DatabaseType DbType
		{
			get
			{
				return Config.Type;
			}
		}

		/// <summary>
		/// Any type other than Access gets the SQL Server list: Access has 4 steps (last index 3),
		/// SQL Server has 7 (last index 6).
		/// </summary>
		private string[] PagesList
		{
			get
			{
				if(Config.Type == BradaTro.CS.DatabaseType.Access)
					return stepsAccess;
				else
					return stepsMSSql;
			}
		}

		#endregion

		#region Actions

		/// <summary>
		/// DisplayPage runs before the button states are set, so a step that clears EnableNext
		/// while displaying disables Next on this same request.
		/// </summary>
		private void ShowPage(int iPageID)
		{
			foreach(Control c in this.plhWizardStep.Controls)
			{
				IDbWizardPage hostedPage = c as IDbWizardPage;
				if(hostedPage != null)
				{
					if(c.ID  == "ctlWizardStep" + PagesList[iPageID])
					{
						c.Visible = true;
						hostedPage.DisplayPage();
					}
					else
						c.Visible = false;
				}
			}
			// Example: Access at StepIndex 3 enables Finish and disables Next; at StepIndex 1
			// Finish stays off unless the existing-database rule below applies.
			this.btnFinish.Enabled = (StepIndex == PagesList.Length-1);
			this.btnNext.Enabled = ((StepIndex != PagesList.Length-1)&&this.bEnableNext);
			// A configId of "-1" marks a new database; an existing one may finish straight from
			// the first step and is offered Delete there.
			bool newDatabase = ((this.ViewState["configId"]!=null)&&(this.ViewState["configId"].ToString() == "-1"));
			if((!newDatabase)&&(StepIndex == 0))
				this.btnFinish.Enabled = true;
			this.btnDelete.Visible = ((StepIndex == 0 )&& (!newDatabase));
		}

		private void ShowPageOfControl(string controlName)
		{
			foreach(Control c in this.plhWizardStep.Controls)
			{
				IDbWizardPage hostedPage = c as IDbWizardPage;
				if(hostedPage != null)
				{
					// Shows every step whose ID is a prefix of controlName, so the query value may
					// carry extra text after the ID; button states are left as they are.
					if(controlName.IndexOf(c.ID) == 0 )
					{
						c.Visible = true;
						hostedPage.DisplayPage();
					}
					else
						c.Visible = false;
				}
			}
		}

		private void PersistPage(int iPageID)
		{
			// Page.FindControl reaches the step because a PlaceHolder is not a naming container; a
			// missing control is skipped here and counts as valid in ValidatePage.
			Control c = this.FindControl("ctlWizardStep" + PagesList[iPageID]);
			if(c != null)
			{
				((IDbWizardPage)c).PersistData();
			}
		}

		private bool ValidatePage(int iPageID)
		{
			Control c = this.FindControl("ctlWizardStep" + PagesList[iPageID]);
			if(c != null)
				return ((IDbWizardPage)c).ValidatePage();
			else
				return true;
		}

		#endregion

		#region Configuration

		/// <summary>
		/// Rebuilt lazily from the XML in view state, or from LoadInitialConfig when there is none.
		/// The setter stores XML at once, and SaveViewState re-serializes the cached object so that
		/// in-place changes, like those made by the Access and SQL setters, survive the postback.
		/// </summary>
		public BradaTro.CS.Database Config
		{
			get
			{
				if(this.config == null)
				{
					string configXml = (string)this.ViewState["config"];
					if(configXml != null)
					{
						config = BradaTro.CS.Database.LoadXml(configXml);
					}
					else
					{
						config = LoadInitialConfig();
					}
				}
				return config;
			}
			set
			{
				this.config = value;
				this.ViewState["config"] = BradaTro.CS.Database.SaveXml(value);
			}
		}

		/// <summary>
		/// Each get parses a new object from the stored element, so callers must assign it back to
		/// keep changes. A non-Access type, a missing element or XML that fails to parse all yield
		/// the default Access configuration.
		/// </summary>
		public AccessConfiguration AccessConfigArchive
		{
			get
			{
				if((Config.Type == BradaTro.CS.DatabaseType.Access)&&(Config.ConfigArchive != null))
				{
					try
					{
						return AccessConfiguration.LoadAccessXml(Config.ConfigArchive.OuterXml);
					}
					catch
					{
					}
				}
				return GetGenericAccessConfig();
			}
			set
			{
				// Round-trips through a string to turn the serialized object into an XmlElement,
				// which is stored as the configuration's archive node.
				System.Xml.XmlDocument xx = new System.Xml.XmlDocument();
				xx.LoadXml(AccessConfiguration.SaveAccessXml(value));
				Config.ConfigArchive = xx.DocumentElement;
			}
		}

		public AccessConfiguration AccessConfigBrowse
		{
			get
			{
				if((Config.Type == BradaTro.CS.DatabaseType.Access)&&(Config.ConfigBrowse != null))
				{
					try
					{
						return AccessConfiguration.LoadAccessXml(Config.ConfigBrowse.OuterXml);
					}
					catch
					{
					}
				}
				return GetGenericAccessConfig();
			}
			set
			{
				System.Xml.XmlDocument xx = new System.Xml.XmlDocument();
				xx.LoadXml(AccessConfiguration.SaveAccessXml(value));
				Config.ConfigBrowse = xx.DocumentElement;
			}
		}

		/// <summary>
		/// Unlike the Access properties, this returns null when the type is not SQL Server or
		/// nothing valid is stored.
		/// </summary>
		public MSSqlConfiguration MSSqlConfigArchive
		{
			get
			{
				if((Config.Type == BradaTro.CS.DatabaseType.MSSql)&&(Config.ConfigArchive != null))
				{
					try
					{
						return MSSqlConfiguration.LoadMSSqlXml(Config.ConfigArchive.OuterXml);
					}
					catch
					{
					}
				}
				return null;
			}
			set
			{
				System.Xml.XmlDocument xx = new System.Xml.XmlDocument();
				xx.LoadXml(MSSqlConfiguration.SaveMSSqlXml(value));
				Config.ConfigArchive = xx.DocumentElement;
			}
		}

		public MSSqlConfiguration MSSqlConfigBrowse
		{
			get
			{
				if((Config.Type == BradaTro.CS.DatabaseType.MSSql)&&(Config.ConfigBrowse != null))
				{
					try
					{
						return MSSqlConfiguration.LoadMSSqlXml(Config.ConfigBrowse.OuterXml);
					}
					catch
					{
					}
				}
				return null;
			}
			set
			{
				System.Xml.XmlDocument xx = new System.Xml.XmlDocument();
				xx.LoadXml(MSSqlConfiguration.SaveMSSqlXml(value));
				Config.ConfigBrowse = xx.DocumentElement;
			}
		}

		/// <summary>
		/// A copy of the archive settings that always uses Windows impersonation with a blank login
		/// and password, cached as XML in view state under sqldbo.
		/// </summary>
		public MSSqlConfiguration MSSqlConfigDbo
		{
			get
			{
				if((Config.Type == BradaTro.CS.DatabaseType.MSSql)&&(this.ViewState["sqldbo"] != null))
				{
					try
					{
						return MSSqlConfiguration.LoadMSSqlXml((string)this.ViewState["sqldbo"]);
					}
					catch
					{
					}
				}
				MSSqlConfiguration q = null;
				// The archive getter parses afresh, so blanking the credentials below never
				// touches the stored archive. With nothing stored, a generic configuration is
				// written to archive and browse before the change, so those keep SQL Server
				// authentication while the returned copy switches to impersonation.
				if(this.MSSqlConfigArchive != null)
					q = this.MSSqlConfigArchive;
				else
				{
					q = GetGenericMSSqlConfig();
					this.MSSqlConfigArchive = q;
					this.MSSqlConfigBrowse = q;
				}
				q.AuthenticationType = MSSqlAuthentication.WindowsImpersonation;
				q.Login = "";
				q.Password = "";
				this.ViewState["sqldbo"] = MSSqlConfiguration.SaveMSSqlXml(q);
				return q;
			}
			set
			{
				this.ViewState["sqldbo"] = MSSqlConfiguration.SaveMSSqlXml(value);
			}
		}

		private Hashtable extraInfo = null;

		/// <summary>
		/// Built once per request, either from view state or empty, and written back by
		/// SaveViewState, so its values must be serializable into view state.
		/// </summary>
		public Hashtable ExtraInfo
		{
			get
			{
				if(extraInfo != null)
					return extraInfo;
				else if(this.ViewState["extraInfo"] != null)
				{
					extraInfo = (Hashtable)this.ViewState["extraInfo"];
					return extraInfo;
				}
				else
				{
					extraInfo = new Hashtable();
					return extraInfo;
				}
			}
		}

		/// <summary>
		/// Not kept in view state, so it is true at the start of every request unless a step clears
		/// it.
		/// </summary>
		bool bEnableNext = true;
		public bool EnableNext
		{
			get
			{
				return bEnableNext;
			}
			set
			{
				bEnableNext = value;
			}
		}

		/// <summary>
		/// Writes the config and ExtraInfo entries only when they were loaded on this request;
		/// otherwise the values already in view state carry over unchanged.
		/// </summary>
		protected override object SaveViewState()
		{
			if(config != null)
				this.ViewState["config"] = BradaTro.CS.Database.SaveXml(this.config);
			if(this.extraInfo != null)
				this.ViewState["extraInfo"] = extraInfo;
			return base.SaveViewState ();
		}

		/// <summary>
		/// Expects the posted configXml field to hold base64 of UTF-16 XML, the inverse of
		/// btnFinish_Click. A missing, empty or undecodable field gives a new visible SQL Server
		/// database; XML that decodes but fails to load is not caught here.
		/// </summary>
		private BradaTro.CS.Database LoadInitialConfig()
		{
			string configXml = "";
			if((this.Request.Form["configXml"]!=null)&&(this.Request.Form["configXml"].Length>0))
			{
				try
				{
					byte[] configBytes = Convert.FromBase64String(this.Request.Form["configXml"]);
					configXml = System.Text.Encoding.Unicode.GetString(configBytes);
				}
				catch
				{
					configXml = "";
				}
			}
			if(configXml.Length>0)
			{
				return BradaTro.CS.Database.LoadXml(configXml);
			}
			else
			{
				BradaTro.CS.Database db = new BradaTro.CS.Database();
				db.Type = BradaTro.CS.DatabaseType.MSSql;
				db.Visible = true;
				return db;
			}
		}

		/// <summary>
		/// The default file is a fixed relative path under the folder named by the ProductPath
		/// application setting.
		/// </summary>
		private BradaTro.Dal.AccessConfiguration GetGenericAccessConfig()
		{
			BradaTro.Dal.AccessConfiguration dalAccess = new BradaTro.Dal.AccessConfiguration();
			dalAccess.File = System.IO.Path.Combine(System.Configuration.ConfigurationSettings.AppSettings["ProductPath"],@"Databases\bradatro3db.mdb");
			return dalAccess;
		}

		private BradaTro.Dal.MSSqlConfiguration GetGenericMSSqlConfig()
		{
			BradaTro.Dal.MSSqlConfiguration q = new BradaTro.Dal.MSSqlConfiguration();
			q.Server = "";
			q.Database = "";
			q.AuthenticationType = MSSqlAuthentication.SqlServer;
			return q;
		}

		#endregion

		#region Buttons

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// Only closes the popup; nothing is sent to the opener.
			this.Page.RegisterStartupScript("cancel",cancelScript);
		}

		private void btnDelete_Click(object sender, System.EventArgs e)
		{
			// The opener's Delete is called after the close is requested, and only if an opener
			// exists.
			this.Page.RegisterStartupScript("delete",deleteScript);
		
		}

		/// <summary>
		/// Does nothing on the last step; a failed validation keeps the index but still redisplays
		/// the current step.
		/// </summary>
		private void btnNext_Click(object sender, System.EventArgs e)
		{
			if(StepIndex >= PagesList.Length-1)
				return;
			if(ValidatePage(StepIndex))
				StepIndex++;
			ShowPage(StepIndex);
		}

		private void btnPrev_Click(object sender, System.EventArgs e)
		{
			int newStepIndex = 0;
			if(StepIndex <= newStepIndex)
				return;
			StepIndex--;
			ShowPage(StepIndex);
		}

		private void btnFinish_Click(object sender, System.EventArgs e)
		{
			if(!ValidatePage(StepIndex))
				return;
			// Only the current step is validated, because earlier steps were persisted on their
			// own postbacks. Base64 contains only letters, digits, +, / and =, so it fits inside
			// the single-quoted script literal unchanged.
			byte[] configBytes = System.Text.Encoding.Unicode.GetBytes(BradaTro.CS.Database.SaveXml(Config));
			string serializer = Convert.ToBase64String(configBytes);
			string script = String.Format(okScript, serializer);
			this.Page.RegisterStartupScript("ok",script);
		}

		#endregion

		#region Page events

		void Page_Load(object sender, System.EventArgs e)
		{
			// An rcbID query string only switches the visible step and skips all other wizard
			// state handling.
			if(this.Request.QueryString["rcbID"]!=null)
			{
				string rcbID = this.Request.QueryString["rcbID"];
				this.ShowPageOfControl(rcbID);
			}
			else
			{
				if(!Page.IsPostBack)
				{
					// On the first request the form is emptied, and the startup script fills two
					// hidden fields from the opener and posts back at once, so the wizard itself
					// first appears on that postback. rcbID stays form1 when no form is found.
					string rcbID = "form1";
					foreach(System.Web.UI.Control c in this.Page.Controls)
					{
						if(c is System.Web.UI.HtmlControls.HtmlForm )
						{
							c.Controls.Clear();
							rcbID = c.ClientID;
						}
					}
					this.Page.RegisterHiddenField("configXml","");
					this.Page.RegisterHiddenField("configId","");
					string postback = this.Page.GetPostBackEventReference(this,"");
					string script = String.Format(populateScript,rcbID+".configXml",rcbID+".configId",postback);
					this.Page.RegisterStartupScript("populateFields",script);
					if(Request.QueryString["name"]!=null)
						this.ExtraInfo["defaultName"] = Request.QueryString["name"];
				}
				else
				{
					// Only the populate script posts configId, so this branch is the first wizard
					// display; Config is built from the posted configXml when view state holds
					// none.
					if(this.Request.Form["configId"]!=null)
					{
						this.ViewState["configId"] = this.Request.Form["configId"];
						this.headerImage.DataBind();
						if(this.Request.Form["configId"]=="-1")
						{
							this.ExtraInfo["newDatabase"] = true;
							this.ShowPage(0);
						}
						else
						{
							this.ExtraInfo["newDatabase"] = false;
							StepIndex = 0;
							ShowPage(StepIndex);
						}
					}
					else
					{
						// Load runs before button click handlers, so the current step's inputs are
						// saved before Next, Previous or Finish validates them. When none of those
						// buttons posted, for example on a tree click inside a step, no handler
						// will redraw, so the current step is shown here.
						this.PersistPage(StepIndex);
						if(
							(Request.Form[this.btnNext.UniqueID]==null)&&
							(Request.Form[this.btnPrev.UniqueID]==null)&&
							(Request.Form[this.btnCancel.UniqueID]==null)&&
							(Request.Form[this.btnFinish.UniqueID]==null))
							ShowPage(StepIndex);
					}
				}
			}
		}

		#endregion
	}
}
