/*
 * Runs the popup wizard that edits one data source location for the opener page. The first GET
 * renders only hidden fields and a script that copies the opener's configXml, configId and
 * configExchange values into them and posts back. That postback picks the step list, three steps
 * for the exchange path and two otherwise, and the starting step. All step controls are loaded in
 * OnInit and toggled visible, while the edited Location, its IMAP or ExOleDb sub-config and the
 * ExtraInfo table persist across postbacks in ViewState. Finish returns the location
 * base64-encoded to the opener's SaveConfigXml, and Delete calls the opener's Delete.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using BradaTro.CS;
using BradaTro.DS;

namespace BradaTro.Web.Configuration.Datasources
{
	/// <summary>
	///		Summary description for configuration.
	/// </summary>
	public class Configuration : System.Web.UI.Page, IDSHostPage
	{
		private const string _cat = "WebConfiguration";

		/// <summary>
		/// Step names; each maps to a user control file Name.ascx and to a control ID of
		/// ctlWizardStep plus the name.
		/// </summary>
		string[] stepsExchange = new string[] { "DSSelect", "ExchangeBrowse", "DSConfig" };
		string[] stepsCustom = new string[] { "DSSelect", "DSConfig" };
		/// <summary>
		/// Formatted with the client field references and the postback call, hence the doubled
		/// braces; it runs only when an opener window exists.
		/// </summary>
		private const string populateScript = @"
			<script language=javascript>
			if(window.opener!=null)
			{{
				{0}.value = window.opener.GetConfigXml();
				{1}.value = window.opener.GetConfigId();
				{2}.value = window.opener.GetConfigExchange();
				{3};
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
		/// <summary>
		/// {0} receives base64 text, which contains no quote characters, so it fits inside the
		/// single-quoted argument.
		/// </summary>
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
		protected System.Web.UI.WebControls.PlaceHolder plhWizardStep;
		protected System.Web.UI.WebControls.Button btnDelete;
		protected System.Web.UI.WebControls.Button btnPrev;
		protected System.Web.UI.WebControls.Button btnNext;
		protected System.Web.UI.WebControls.Button btnFinish;
		protected System.Web.UI.WebControls.Button btnCancel;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.HtmlControls.HtmlImage headerImage;

		private void PagesInit()
		{
			// Create controls
			plhWizardStep.Controls.Clear();
			
			// A Hashtable removes duplicate step names so each control is loaded once. Every step
			// starts hidden, and ShowPage or ShowPageOfControl later makes one visible.
			Hashtable pages = new Hashtable();
			foreach (string pageName in stepsExchange)
			{
				pages[pageName] = 1;
			}

			foreach (string pageName in stepsExchange)
			{
				pages[pageName] = 1;
			}

			foreach(object pageName in pages.Keys)
			{
				Control ctl = LoadControl(pageName.ToString()+".ascx");
				ctl.ID = "ctlWizardStep"+pageName;
				plhWizardStep.Controls.Add(ctl);
				((IDSWizardPage)ctl).InitPage(this);
				ctl.Visible = false;
			}
		}

		BradaTro.CS.Location config;
		BradaTro.DS.ImapLocation imapConfig;
		BradaTro.DS.ExOleDbLocation exOleDbConfig;
		Hashtable extraInfo;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// A request with rcbID only shows the step whose ID is a prefix of that value and
			// skips the wizard flow.
			if(Request.QueryString["rcbID"]!=null)
			{
				string rcbID = Request.QueryString["rcbID"];
				ShowPageOfControl(rcbID);
				return;
			}
			if(!Page.IsPostBack)
			{
				string frmID = "form1";
				// On the first GET the form's children are cleared, so the response carries just
				// the hidden fields and the populate script. The form's ClientID is captured for
				// the script's field references and defaults to form1.
				foreach(Control ctl in Page.Controls)
				{
					if(ctl is HtmlForm)
					{
						ctl.Controls.Clear();
						frmID = ctl.ClientID;
					}
				}
				Page.RegisterHiddenField("configXml","");
				Page.RegisterHiddenField("configId","");
				Page.RegisterHiddenField("configExchange","");
				string postBack = Page.GetPostBackEventReference(this, "");

				string script=String.Format(populateScript, frmID+".configXml", frmID+".configId", frmID+".configExchange", postBack);
				Page.RegisterStartupScript("populateFields",script);
			}
			else
			{
				//first time through
				if(Request.Form["configId"]!=null)
				{
					// Only the first postback, raised by the populate script, carries configId,
					// since later renders do not register that hidden field again.
					ViewState["configId"] = Request.Form["configId"];
					// Any non-empty configExchange selects the exchange step list; only "local"
					// sets the local flag.
					IsExchangeType = (Request.Form["configExchange"].Length>0);
					IsExchangeTypeLocal = (Request.Form["configExchange"] == "local");
					headerImage.DataBind();
					// New entries (-1) start at step 0 with delete disabled, while existing ones
					// jump to the last step. Example: an existing exchange entry gets StepIndex 2,
					// the DSConfig step.
					if(ViewState["configId"]!=null && ViewState["configId"].ToString()=="-1")
					{
						UpdateControls(false);
						ShowPage(0);
					}
					else
					{
						UpdateControls(true);
						StepIndex = PagesList.Length-1;
						ShowPage(StepIndex);
					}
					return;
				}

				// Load runs before the button click handlers, so the visible step's input is saved
				// before Next, Prev or Finish reads it. Postbacks from other controls just
				// redisplay the current step, while the button handlers call ShowPage themselves.
				PersistPage(StepIndex);
				if(Request.Form[btnNext.UniqueID]==null 
					&& Request.Form[btnPrev.UniqueID]==null 
					&& Request.Form[btnCancel.UniqueID]==null 
					&& Request.Form[btnFinish.UniqueID]==null)
				{
					ShowPage(StepIndex);
				}
			}
		}

		private int StepIndex
		{
			get
			{
				// Defaults to 0 until a value is stored in ViewState.
				if (ViewState["StepIndex"]==null) return 0;
				return (int)ViewState["StepIndex"];
			}
			set
			{
				ViewState["StepIndex"]=value;
			}
		}

		private string[] PagesList
		{
			get
			{
				// Reads the flag from ExtraInfo, which is kept in ViewState, so the step list set
				// on the first postback holds on later ones.
				if(IsExchangeType)
				{
					return stepsExchange;
				}
				return stepsCustom;
			}
		}
		/// <summary>
		/// Displays a page according to index of page
		/// </summary>
		/// <param name="iPageID"></param>
		private void ShowPage(int iPageID)
		{
			foreach (Control ctl in plhWizardStep.Controls)
			{
				IDSWizardPage wizardStep = ctl as IDSWizardPage;
				if (wizardStep!=null) 
				{
					if (ctl.ID=="ctlWizardStep"+PagesList[iPageID])
					{
						ctl.Visible = true;
						wizardStep.DisplayPage();
					}
					else
					{
						ctl.Visible = false;
					}
				}
			}
			
			// Finish replaces Next on the last step. Delete shows only on the first reachable
			// step: 0 for a new entry, or the last index for an existing one.
			btnFinish.Visible = StepIndex == PagesList.Length-1;
			btnNext.Visible = !(StepIndex == PagesList.Length-1);
			int firstPage=0;
			if(ViewState["configId"]!=null && ViewState["configId"].ToString()=="-1")
			{
				firstPage=0;
			}
			else
			{
				firstPage=PagesList.Length-1;
			}
			btnDelete.Visible = (StepIndex == firstPage);
		}
		private void ShowPageOfControl(String controlName)
		{
			foreach (Control ctl in plhWizardStep.Controls)
			{
				IDSWizardPage wizardStep = ctl as IDSWizardPage;
				if (wizardStep!=null) 
				{
					// Matches when the control's ID is a prefix of the given name.
					if (controlName.IndexOf(ctl.ID)==0)
					{
						ctl.Visible = true;
						wizardStep.DisplayPage();
					}
					else
					{
						ctl.Visible = false;
					}
				}
			}
		}

		/// <summary>
		/// Gets a control by id and call the persist method
		/// </summary>
		private void PersistPage(int iPageID)
		{
			Control ctl = this.Page.FindControl("ctlWizardStep"+PagesList[iPageID]);
			// A missing control is skipped; a found one must implement IDSWizardPage for the cast.
			if (ctl!=null) ((IDSWizardPage)ctl).PersistData();
		}
		/// <summary>
		/// Gets a control by id and call the validation method. Note: if control is not found the validation succeeds
		/// </summary>
		private bool ValidatePage(int iPageID)
		{
			Control ctl = this.Page.FindControl("ctlWizardStep"+PagesList[iPageID]);
			if (ctl!=null)
			{
				return ((IDSWizardPage)ctl).ValidatePage();
			}
			else 
			{
				// return true so the user can go to the next page
				return true;
			}
		}

		/// <summary>
		/// Load Config settings from the posted form.
		/// </summary>
		private BradaTro.CS.Location LoadInitialConfig()
		{
			string xml="";
			// Reverses the opener's encoding: base64 first, then UTF-16 text. Bad base64 leaves
			// xml empty, which falls through to a fresh location.
			if(Request.Form["configXml"]!=null && Request.Form["configXml"].Length>0)
			{
				try
				{
					byte[] bytes = Convert.FromBase64String(Request.Form["configXml"]);
					xml = System.Text.Encoding.Unicode.GetString(bytes);
				}
				catch(Exception)
				{
					xml="";
				}
			}
			if(xml.Length>0)
			{
				return BradaTro.CS.Location.LoadXml(xml);
			}
			else
			{
				// Default for a new entry: inactive, PublicFolder source, File type and an empty
				// name.
				BradaTro.CS.Location res = new BradaTro.CS.Location();
				res.Active = false;
				res.SourceType = LocationSourceType.PublicFolder;		
				res.Type = LocationType.File;
				res.DatasourceName = "";
				return res;
			}
		}

		private ExOleDbLocation GetGenericExOleDbConfig()
		{
			ExOleDbLocation res = new ExOleDbLocation();
			res.Mailbox = "";
			return res;
		}

		private ImapLocation GetGenericImapConfig()
		{
			ImapLocation res = new ImapLocation();
			res.Server = "";
			// 143 is the standard IMAP port without SSL, consistent with UseSSL false.
			res.Port = 143;
			res.User = "";
			res.Password = "";
			res.UseSSL = false;
			res.Mailbox = "";
			return res;
		}

		public BradaTro.CS.Location SourceConfig
		{
			get
			{
				if(config!=null)
				{
					return config;
				}
				// Resolution order: first the field cached for this request, then XML kept in
				// ViewState from an earlier postback, then the posted configXml. SaveViewState
				// writes the field back, so changes made through it carry over.
				string strConf = (string)ViewState["config"];
				if(strConf!=null)
				{
					this.config = BradaTro.CS.Location.LoadXml(strConf);
					return config;
				}
				config = LoadInitialConfig();
				return config;
			}
			set
			{
				config = value;
				this.ViewState["config"] = BradaTro.CS.Location.SaveXml(value);
			}
		}

		public bool IsExchangeType
		{
			get
			{
				// A missing key reads as false.
				if(ExtraInfo["Exchange"]!=null && ((bool)ExtraInfo["Exchange"])==true)
				{
					return true;
				}
				return false;
			}
			set
			{
				ExtraInfo["Exchange"]=value;
			}
		}
		public bool IsExchangeTypeLocal
		{
			get
			{
				if(ExtraInfo["islocal"]!=null && ((bool)ExtraInfo["islocal"])==true)
				{
					return true;
				}
				return false;
			}
			set
			{
				ExtraInfo["islocal"]=value;
			}
		}
		public BradaTro.DS.ExOleDbLocation ExOleDbConfig
		{
			get
			{
				if(exOleDbConfig!=null)
				{
					return exOleDbConfig;
				}	
			
				// attempt to extract the config
				if(SourceConfig.Type == LocationType.File && SourceConfig.Config!=null)
				{
					this.exOleDbConfig = BradaTro.DS.ExOleDbLocation.LoadXml(SourceConfig.Config.OuterXml);
					return exOleDbConfig;
				}
				else
				{
					string strConf = (string)ViewState["exOleDbConfig"];
					if(strConf!=null)
					{
						this.exOleDbConfig = BradaTro.DS.ExOleDbLocation.LoadXml(strConf);
					}
					else
					{
						this.exOleDbConfig = GetGenericExOleDbConfig();
					}
				}
				return exOleDbConfig;
			}
			set
			{
				this.exOleDbConfig = value;
				// make sure that the mailbox secition is not empty
				if(exOleDbConfig.Mailbox==null || exOleDbConfig.Mailbox=="")
				{
					if(ExtraInfo["Mailbox"]!=null)
					{
						exOleDbConfig.Mailbox = ExtraInfo["Mailbox"].ToString();
					}
				}
				// The settings are stored inside SourceConfig only for File locations, so Finish
				// carries them to the opener; otherwise they stay in ViewState under
				// exOleDbConfig.
				if(SourceConfig.Type == LocationType.File)
				{
					XmlDocument doc= new XmlDocument();
					doc.LoadXml(BradaTro.DS.ExOleDbLocation.SaveXml(exOleDbConfig));
					SourceConfig.Config = doc.DocumentElement;
				}
				else
				{
					this.ViewState["exOleDbConfig"]=BradaTro.DS.ExOleDbLocation.SaveXml(exOleDbConfig);
				}
			}
		}

		public BradaTro.DS.ImapLocation ImapConfig
		{
			get
			{
				if(imapConfig!=null)
				{
					return imapConfig;
				}	
			
				// attempt to extract the config
				if(SourceConfig.Type == LocationType.Imap && SourceConfig.Config!=null)
				{
					this.imapConfig = BradaTro.DS.ImapLocation.LoadXml(SourceConfig.Config.OuterXml);
					return imapConfig;
				}
				else
				{
					string strConf = (string)ViewState["imapConfig"];
					if(strConf!=null)
					{
						this.imapConfig = BradaTro.DS.ImapLocation.LoadXml(strConf);
					}
					else
					{
						this.imapConfig = GetGenericImapConfig();
					}
				}
				return imapConfig;
			}
			set
			{
				this.imapConfig = value;
				// Mirrors ExOleDbConfig: only Imap-type locations embed the settings in
				// SourceConfig.Config.
				if(SourceConfig.Type == LocationType.Imap)
				{
					XmlDocument doc= new XmlDocument();
					doc.LoadXml(BradaTro.DS.ImapLocation.SaveXml(value));
					SourceConfig.Config = doc.DocumentElement;
				}
				else
				{
					this.ViewState["imapConfig"]=BradaTro.DS.ImapLocation.SaveXml(value);
				}
			}
		}

		public Hashtable ExtraInfo
		{
			get
			{
				if(extraInfo!=null)
				{
					return extraInfo;
				}
				// The table itself is stored in ViewState by SaveViewState, so its keys and values
				// must be serializable as view state.
				if(ViewState["extraInfo"]!=null)
				{
					extraInfo = (Hashtable)ViewState["extraInfo"];
					return extraInfo;
				}
				else
				{
					extraInfo = new Hashtable();
				}
				return extraInfo;
			}
		}

		protected override object SaveViewState()
		{
			//persist the view state
			if(config!=null)
			{
				// Writes the cached config and ExtraInfo into ViewState before the base class
				// serializes it, so edits made through the fields since load are included.
				ViewState["config"]=  BradaTro.CS.Location.SaveXml(config);
			}
			if(extraInfo!=null)
			{
				ViewState["extraInfo"] = extraInfo;
			}
			return base.SaveViewState ();
		}

		private void UpdateControls(bool existing)
		{
			if(existing)
			{
				// Delete is enabled only for existing entries, since a new entry has nothing in
				// the opener to remove.
				btnDelete.Enabled=true;
			}
			else
			{
				btnDelete.Enabled=false;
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

			// Step controls are created on every request during Init, so their view state and
			// posted values can be restored before Load.
			PagesInit();
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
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

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Page.RegisterStartupScript("cancel",cancelScript);
		}

		private void btnDelete_Click(object sender, System.EventArgs e)
		{
			// Closes the popup and calls the opener's Delete, which marks configDelete and posts
			// the opener back.
			this.Page.RegisterStartupScript("delete",deleteScript);
		}

		private void btnNext_Click(object sender, System.EventArgs e)
		{
			// Next stops at the last step. A failed validation keeps StepIndex unchanged, so
			// ShowPage redisplays the same step.
			if (StepIndex >= (PagesList.Length-1)) return;
			if (ValidatePage(StepIndex)) StepIndex++;
			ShowPage(StepIndex);
		}

		private void btnPrev_Click(object sender, System.EventArgs e)
		{
			int firstPage=0;
			if(ViewState["configId"]!=null && ViewState["configId"].ToString()=="-1")
			{
				firstPage=0;
			}
			else
			{
				firstPage=PagesList.Length-1;
			}
			// Prev cannot go below the first reachable step; for an existing entry that is the
			// last step, so the index stays put.
			if (StepIndex > firstPage) StepIndex--;
			ShowPage(StepIndex);
		}

		private void btnFinish_Click(object sender, System.EventArgs e)
		{
			// Uses the same encoding as the opener: XML as UTF-16, then base64.
			byte[] bytes = System.Text.Encoding.Unicode.GetBytes(BradaTro.CS.Location.SaveXml(SourceConfig));
			string xml = System.Convert.ToBase64String(bytes);

			string script = String.Format(okScript,xml);

			this.Page.RegisterStartupScript("ok",script);
		}
	}
}
