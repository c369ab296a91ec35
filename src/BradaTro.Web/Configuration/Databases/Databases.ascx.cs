/*
 * Manages the list of configured databases on a configuration page, where one database is active
 * and each can be shown or hidden. The grid is bound to the host's database collection, and edit,
 * add and statistics actions open a popup window. For edit and add, a database travels to the
 * popup as UTF-16 XML encoded in Base64 in hidden fields. The popup writes its result into another
 * hidden field and posts back, and DisplayPage applies that result before rebinding. ValidatePage
 * holds back a change of active database until the user confirms it, by comparing against the
 * index saved in ViewState on first display.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Web.UI.WebControls;
using BradaTro.CS;

namespace BradaTro.Web.Configuration.Databases
{
	public class Databases : System.Web.UI.UserControl, IConfigurationPage
	{
		private static readonly string _cat = "WebConfiguration";
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.Panel Panel1;
		protected System.Web.UI.WebControls.Button butAddNew;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.WebControls.DataGrid lstDatabases;
		private IHostPage hostPage;
	
		/// <summary>
		/// Opens the popup; {0} is filled with the resolved URL of the configuration page.
		/// </summary>
		private const string configWindowScript=@"
				<script language=JavaScript>
					window.open('{0}','configwin','height=500,top=100,left=200,width=600,status=yes,toolbar=no,menubar=no,location=no, resizable=yes, scrollbars=yes');
				</script>";
		/// <summary>
		/// Lets the popup read the encoded database and its row index from the hidden fields; an
		/// add sends an empty XML and the id -1.
		/// </summary>
		private const string configScript=@"
				<script language=JavaScript>
					function GetConfigXml()
					{
						if(document.getElementsByName('configXml')!=null)
							return document.getElementsByName('configXml')[0].value
						else
							return '';
					}
					function GetConfigId()
					{
						if(document.getElementsByName('configId')!=null)
							return document.getElementsByName('configId')[0].value
						else
							return -1;
					}
				</script>";
		/// <summary>
		/// Braces are doubled because this is a string.Format template: {0} is the result field
		/// name and {1} the postback call, so saving or deleting in the popup submits this page.
		/// </summary>
		private const string resultScript=@"
				<script language=JavaScript>
					function SaveConfigXml(xml)
					{{
						if(document.getElementsByName('{0}')!=null)
							document.getElementsByName('{0}')[0].value = xml;
						{1};
					}}

					function Delete()
					{{
						if(document.getElementsByName('configDelete')!=null)
							document.getElementsByName('configDelete')[0].value = 'yes';
						{1};
					}}
				</script>";
		private const string statsWindowScript=@"
				<script language=JavaScript>
					window.open('{0}','statswin','height=350,top=100,left=200,width=500,status=yes,toolbar=no,menubar=no,location=no, resizable=yes');
				</script>";
		protected System.Web.UI.WebControls.Label txtError;
		protected System.Web.UI.WebControls.Button btnConfirmChange;
		protected System.Web.UI.WebControls.Label txtNote;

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
			this.lstDatabases.ItemCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.lstDatabases_ItemCommand);
			this.lstDatabases.EditCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.lstDatabases_EditCommand);
			this.butAddNew.Click += new System.EventHandler(this.butAddNew_Click);
			this.btnConfirmChange.Click += new System.EventHandler(this.btnConfirmChange_Click);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		public void InitPage(IHostPage host)
		{
			hostPage = host;
		}

		public void DisplayPage()
		{
			// Keeps the active index from the first display so later postbacks can tell whether
			// the user changed it.
			if(ViewState["original_db"]==null)
				ViewState["original_db"] = Config.ActiveDatabase;

			// A non-empty pbXml or configDelete means the popup has just posted back, so the
			// result is merged in before the grid is rebound.
			if((Request.Form["pbXml"]!=null && Request.Form["pbXml"].Length>0) ||
				(Request.Form["configDelete"]!=null && Request.Form["configDelete"].Length>0))
				pbXml_TextChanged(null,null);
		
			lstDatabases.DataSource = Config.Databases;
			this.DataBind();
		}

		/// <summary>
		/// Checks, in order, that the active index is in range, that no two databases share a name,
		/// and that at least one is visible. It then returns false while the active database
		/// differs from the saved original, showing the confirm button instead.
		/// </summary>
		public bool ValidatePage()
		{
			// only one activated
			if(Config.ActiveDatabase<0 || Config.ActiveDatabase>=Config.Databases.Length)
			{
				txtError.Visible = true;
				txtError.Text = this.StringsProvider1.GetString(txtError,"NoActive");
				return false;
			}

			bool duplicates = false;
			Hashtable ht = new Hashtable();
			foreach(BradaTro.CS.Database db in Config.Databases)
			{
				if(ht[db.DatabaseName]==null)
					ht[db.DatabaseName] = 1;
				else
				{
					duplicates = true;
					break;
				}
			}
			if(duplicates)
			{
				txtError.Text = this.StringsProvider1.GetString(txtError,"Duplicate");
				txtError.Visible = true;
				return false;
			}
			
			// one visible
			bool foundVisible = true;
			foreach(BradaTro.CS.Database db in Config.Databases)
				if(db.Visible)
				{
					foundVisible = false;
					break;
				}

			if(foundVisible)
			{
				txtError.Visible = true;
				txtError.Text = this.StringsProvider1.GetString(txtError,"NoVisible");
				return false;
			}

			if(ViewState["original_db"]!=null && (int)ViewState["original_db"]!=Config.ActiveDatabase)
			{
				txtError.Visible = true;
				txtError.Text = this.StringsProvider1.GetString(txtError,"ConfirmChange");
				btnConfirmChange.Visible = true;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Copies the grid's radio and checkbox states back into the configuration and reports each
		/// difference to the host. If several radios were checked, the last row wins.
		/// </summary>
		public void PersistData()
		{
			int active = Config.ActiveDatabase;
			System.Web.UI.WebControls.RadioButton rb;
			System.Web.UI.WebControls.CheckBox cb;
			foreach(DataGridItem dg in this.lstDatabases.Items)
			{
				rb = dg.FindControl("rbActive") as RadioButton;
				if(rb!=null && rb.Checked)
				{
					Config.ActiveDatabase = dg.ItemIndex;
				}

				cb = dg.FindControl("checkVisible") as CheckBox;
				if(cb!=null)
				{
					if(Config.Databases[dg.ItemIndex].Visible!=cb.Checked)
						hostPage.ChangeDetected();
					Config.Databases[dg.ItemIndex].Visible = cb.Checked;
				}
			}

			if(active!=Config.ActiveDatabase)
				hostPage.ChangeDetected();
		}

		protected BradaTro.CS.CSDatabases Config
		{
			get { return hostPage.DalConnections; }
		}
		
		/// <summary>
		/// Returns the localized name of a row's database type. An index at or past the end is
		/// rejected here.
		/// </summary>
		protected string ResolveDatabaseType(int id)
		{
			if(Config.Databases.Length<=id)
				throw new ArgumentOutOfRangeException();
			return this.StringsProvider1.GetString(this.lstDatabases,Config.Databases[id].Type.ToString());
		}

		protected bool IsActiveDb(int id)
		{
			return (id==Config.ActiveDatabase);
		}

		private void lstDatabases_EditCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			if(Config.Databases.Length<=e.Item.ItemIndex)
				throw new ArgumentOutOfRangeException();

			// Put the config icon up
			string script=string.Format(configWindowScript,this.ResolveUrl("configuration.aspx"));

			// Put the config info up
			byte[] bytes;
			// Serializes the row's database to XML and then to UTF-16 bytes; pbXml_TextChanged
			// reverses these steps with the same encoding.
			bytes = System.Text.Encoding.Unicode.GetBytes(BradaTro.CS.Database.SaveXml(Config.Databases[e.Item.ItemIndex]));
			string result = Convert.ToBase64String(bytes);
			this.Page.RegisterHiddenField("configXml",result);
			this.Page.RegisterHiddenField("configId",e.Item.ItemIndex.ToString());
			this.Page.RegisterHiddenField("configDelete","");
			this.Page.RegisterClientScriptBlock("configGet",configScript);
			this.Page.RegisterStartupScript("configWindow",script);

			// Watch for the results
			this.Page.RegisterHiddenField("pbXml","");
			// Gives a script call that posts back to this control; the popup's result reaches
			// DisplayPage through this postback.
			string click = this.Page.GetPostBackEventReference(this,"");
			string resultScripted = string.Format(resultScript,"pbXml",click);
			this.Page.RegisterClientScriptBlock("configResults",resultScripted);
		}

		private void butAddNew_Click(object sender, System.EventArgs e)
		{
			// Put the config icon up
			string script=string.Format(configWindowScript,this.ResolveUrl("configuration.aspx"));

			this.Page.RegisterHiddenField("configXml","");
			// The id -1 tells pbXml_TextChanged to append the returned database instead of
			// replacing a row.
			this.Page.RegisterHiddenField("configId","-1");
			this.Page.RegisterClientScriptBlock("configGet",configScript);
			this.Page.RegisterStartupScript("configWindow",script);

			// Watch for the results
			this.Page.RegisterHiddenField("pbXml","");
			string click = this.Page.GetPostBackEventReference(this,"");
			string resultScripted = string.Format(resultScript,"pbXml",click);
			this.Page.RegisterClientScriptBlock("configResults",resultScripted);
		}

		/// <summary>
		/// Applies the popup result. A delete flag removes the row, an id of 0 or more replaces
		/// that row if it still exists, and -1 appends. Any exception during parsing is swallowed,
		/// so db stays null and nothing changes.
		/// </summary>
		private void pbXml_TextChanged(object sender, System.EventArgs e)
		{
			int editId = -1;
			BradaTro.CS.Database db = null;
			try
			{
				editId = int.Parse(Request.Form["configId"]);

				if(Request.Form["configDelete"]=="yes")
				{
					DeleteItem(editId);
					hostPage.ChangeDetected();
					return; // deleting item
				}

				string xml;
				byte[] bytes = Convert.FromBase64String(Request.Form["pbXml"]);
				xml = System.Text.Encoding.Unicode.GetString(bytes);
				db = BradaTro.CS.Database.LoadXml(xml);
			}
			catch{}
			
			if(db!=null)
			{
				if(editId>=0)
				{
					if(editId<Config.Databases.Length)
					{
						Config.Databases[editId] = db;
						hostPage.ChangeDetected();
					}
				}
				else
				{
					// Grows the array by one, copying the existing entries and putting the new
					// database last.
					BradaTro.CS.Database [] newArr;
					newArr = new BradaTro.CS.Database[Config.Databases.Length+1];
					Array.Copy(Config.Databases,newArr,Config.Databases.Length);
					newArr[Config.Databases.Length] = db;
					Config.Databases = newArr;
					hostPage.ChangeDetected();
				}
			}
		}

		private void DeleteItem(int id)
		{			
			if(id<0 || id>=Config.Databases.Length)
				return;

			// Rebuilds the array without the removed entry, so later entries move down one index.
			ArrayList arl = new ArrayList(Config.Databases);
			arl.RemoveAt(id);
			Config.Databases = (BradaTro.CS.Database[]) arl.ToArray(typeof(BradaTro.CS.Database));

			// currently active?
			if(Config.ActiveDatabase>=id)
				Config.ActiveDatabase--;

			int viewDb = -1;
			// internal state?
			if(ViewState["original_db"]!=null)
				viewDb = (int)ViewState["original_db"];

			// A removed original is marked -1, so ValidatePage asks for confirmation of any active
			// choice. An original after the removed row moves down with it.
			if(viewDb==id) // deleting already active db, 
				ViewState["original_db"] = -1;
			else if(viewDb>=id)
				ViewState["original_db"] = viewDb-1;
		}

		private void btnConfirmChange_Click(object sender, System.EventArgs e)
		{
			// Accepting the new active index as the original lets ValidatePage pass before the
			// host saves.
			ViewState["original_db"] = Config.ActiveDatabase;
			hostPage.InitiateSave();
		}

		private void lstDatabases_ItemCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			if(e.CommandName=="Stats")
			{
				if(Config.Databases.Length<=e.Item.ItemIndex)
					throw new ArgumentOutOfRangeException();

				// Put the config icon up
				string script=string.Format(statsWindowScript,this.ResolveUrl("stats.aspx"));

				// Put the config info up
				byte[] bytes;
				// Uses the same configXml field and reader script as editing, so the statistics
				// window reads the database the same way.
				bytes = System.Text.Encoding.Unicode.GetBytes(BradaTro.CS.Database.SaveXml(Config.Databases[e.Item.ItemIndex]));
				string result = Convert.ToBase64String(bytes);
				this.Page.RegisterHiddenField("configXml",result);
				this.Page.RegisterClientScriptBlock("configGet",configScript);
				this.Page.RegisterStartupScript("configWindow",script);
			}
		}
	}
}
