/*
 * Lists the host page's data source locations in a grid and lets the user edit, add or delete them
 * through a popup wizard window. An edit or add click writes the chosen location into hidden
 * fields, as UTF-16 XML and then base64. It also registers scripts that open configuration.aspx
 * and expose getter functions for the popup to call. The popup returns by calling SaveConfigXml or
 * Delete, which fill the pbXml or configDelete field and post this control back; DisplayPage then
 * applies the result to Config.Locations before rebinding. InitPage must run first, since the
 * other members read the host page or the helper it stores.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace BradaTro.Web.Configuration.Datasources
{
	/// <summary>
	///		Summary description for Datasources.
	/// </summary>
	public class Datasources : System.Web.UI.UserControl , IConfigurationPage
	{
		private const string _cat = "WebConfiguration";

		/// <summary>
		/// Startup script that opens the wizard popup; String.Format fills {0} with the resolved
		/// URL of configuration.aspx.
		/// </summary>
		private const string configWindowScript =		@"
				<script language=JavaScript>
					window.open('{0}','dsConfigWin','height=500,top=100,left=200,width=600,status=yes,toolbar=no,menubar=no,location=no, resizable=yes, scrollbars=yes');
				</script>";
		/// <summary>
		/// Functions the popup calls on its opener to read the configXml, configId and
		/// configExchange hidden fields. This script is registered as is, not formatted, so its
		/// braces are single.
		/// </summary>
		private const string configScript =				@"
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
					function GetConfigExchange()
					{
						if(document.getElementsByName('configExchange')!=null)
							return document.getElementsByName('configExchange')[0].value
						else
							return '';
					}
				</script>";
		/// <summary>
		/// Callbacks the popup invokes when it closes. Braces are doubled because String.Format
		/// fills {0} with the result field name (pbXml) and {1} with the postback call, so each
		/// callback writes its field and then posts this control back.
		/// </summary>
		private const string resultScript =				@"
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


		protected System.Web.UI.WebControls.Label txtHeading;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		/// <summary>
		/// Set by InitPage; supplies DataSources and receives ChangeDetected notifications.
		/// </summary>
		IHostPage hostPage;
		protected System.Web.UI.WebControls.DataGrid lstDatasourcesOther;
		protected System.Web.UI.WebControls.Panel Panel1;
		protected System.Web.UI.WebControls.Button butAddOther;
		Code.AdaHelper ada;
		protected System.Web.UI.WebControls.Label txtNote;
		protected System.Web.UI.WebControls.Label txtError;
		/// <summary>
		/// Filled lazily by LoadExchangeLocations and reused for the rest of this instance's
		/// lifetime.
		/// </summary>
		private BradaTro.Ada.Services.AdaExchangeLocation[] exchangeLocations;//user's exchange locations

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
			this.lstDatasourcesOther.EditCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.lstDatasourcesOther_EditCommand);
			this.butAddOther.Click += new System.EventHandler(this.butAddOther_Click);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		#region Implementation IConfigurationPage

		/// <summary>
		/// Stores the host and builds the helper from the current context; DisplayPage,
		/// ValidatePage and PersistData all go through Config, so this must be called before them.
		/// </summary>
		public void InitPage(IHostPage host) 
		{
			hostPage = host;
			ada = new BradaTro.Web.Code.AdaHelper(Context);
		}

		public void DisplayPage()
		{
			// Either field is non-empty only on the postback raised by the popup's SaveConfigXml
			// or Delete callbacks. Applying the result before binding makes the grid show the
			// updated list.
			if((Request.Form["pbXml"]!=null && Request.Form["pbXml"].Length!=0) 
				||(Request.Form["configDelete"]!=null && Request.Form["configDelete"].Length!=0))
			{
				pbXml_TextChanged(null,null);
			}
			lstDatasourcesOther.DataSource = Config.Locations;
			lstDatasourcesOther.DataBind();
		}
		

		public bool ValidatePage()
		{
			bool result = true;

			//validate that each location name is unique
			Hashtable names = new Hashtable();
			// Rejects the list when two locations share a DatasourceName, and the first repeat
			// stops the scan. Example: for names A, B, A the third entry finds A already in the
			// table, so the localized Duplicate message is shown and false returned.
			foreach(BradaTro.CS.Location loc in Config.Locations)
			{
				if(names[loc.DatasourceName]==null)
				{
					names[loc.DatasourceName]=1;
				}
				else
				{
					// display error
					result = false;
					break;
				}
			}
			if(!result)
			{
				txtError.Text = StringsProvider1.GetString(txtError,"Duplicate");
				txtError.Visible = true;
				return false;
			}
			return true;
		}
		
		public void PersistData() 
		{
			// Grid rows were bound from Config.Locations, so each item's ItemIndex is the index of
			// its location. The host is told of a change only when a checkbox differs from the
			// stored Active flag.
			foreach (DataGridItem item in lstDatasourcesOther.Items)
			{
				CheckBox check = item.FindControl("checkEnableOther") as CheckBox;

				if(check!=null)
				{
					if(Config.Locations[item.ItemIndex].Active!=check.Checked)
					{
						hostPage.ChangeDetected();
					}
					Config.Locations[item.ItemIndex].Active = check.Checked;
				}
			}
		}

		#endregion

		/// <summary>
		/// All edits go through the host's object; add and delete replace its Locations array
		/// rather than resizing it.
		/// </summary>
		protected BradaTro.CS.CSDataSources Config
		{
			get
			{
				return hostPage.DataSources;
			}
		}
		/// <summary>
		/// Returns wether we access local or remote data
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		protected string ResolveAccessType(int id)
		{
			if(Config.Locations.Length<=id)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			// Looks up a localized label keyed by "Access." followed by the location's Type.
			return StringsProvider1.GetString(lstDatasourcesOther,"Access."+Config.Locations[id].Type);
		}
		/// <summary>
		/// Called to determine the dialog to use for the config
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		private bool IsExchangeLocation(int id)
		{
			if(Config.Locations.Length<=id)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			LoadExchangeLocations();
			// A location counts as exchange-backed when its DatasourceName equals the ADSPath of
			// one of the user's exchange locations.
			return FindExchangeLocationByPath(Config.Locations[id].DatasourceName)!=null;
		}
		/// <summary>
		/// Called to determine the dialog to use for the config
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		private bool IsExchangeLocationLocal(int id)
		{
			if(Config.Locations.Length<=id)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			LoadExchangeLocations();
			BradaTro.Ada.Services.AdaExchangeLocation loc = FindExchangeLocationByPath(Config.Locations[id].DatasourceName);
			// Returns false both when no exchange location matches and when the match is not
			// local.
			if(loc!=null)
			{
				if(loc.IsLocal)
				{
					return true;
				}
			}
			return false;
		}
		protected string ResolveType(int id)
		{
			if(IsExchangeLocation(id))
			{
				return StringsProvider1.GetString(lstDatasourcesOther,"Type.ExchangeSource");
			}
			return StringsProvider1.GetString(lstDatasourcesOther,"Type.OtherSource");
		}
		protected string ResolveName(int id)
		{
			if(Config.Locations.Length<=id)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			LoadExchangeLocations();
			BradaTro.Ada.Services.AdaExchangeLocation loc = FindExchangeLocationByPath(Config.Locations[id].DatasourceName);
			if(loc!=null)
			{
				// Exchange-backed rows display the matched location's Email instead of the raw
				// path.
				return loc.Email;
			}
			else
			{
				return Config.Locations[id].DatasourceName;
			}
		}
		protected string ResolveTypeIcon(int id)
		{
			if(Config.Locations.Length<=id)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			// Returns the icon key "store" for exchange-backed rows and "location" otherwise.
			if(IsExchangeLocation(id))
			{
				return "store";
			}
			return "location";
		}

		private void LoadExchangeLocations()
		{
			if(exchangeLocations==null)
			{
				// Queried only while the field is null, so repeated Resolve calls during one data
				// bind reach the helper once.
				exchangeLocations = ada.GetExchangeLocations();
			}
		}
		private BradaTro.CS.Location FindLocationByName(string name)
		{
			foreach(BradaTro.CS.Location loc in Config.Locations)
			{
				// Case-sensitive comparison (ignoreCase is false); returns the first match or
				// null.
				if(String.Compare(loc.DatasourceName,name,false)==0)
				{
					return loc;
				}
			}
			return null;
		}
		private BradaTro.Ada.Services.AdaExchangeLocation FindExchangeLocationByPath(string adsPath)
		{
			// Reads exchangeLocations directly, so callers run LoadExchangeLocations first. The
			// ADSPath match is exact and case-sensitive.
			foreach(BradaTro.Ada.Services.AdaExchangeLocation loc in exchangeLocations)
			{
				if(String.Compare(loc.ADSPath,adsPath)==0)
				{
					return loc;
				}
			}

			return null;
		}

		private void lstDatasourcesOther_EditCommand(object source, DataGridCommandEventArgs e)
		{
			if(Config.Locations.Length<=e.Item.ItemIndex)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			//This button is common for both datasource types, pass the current configuration,
			//use the edited location id field to show the appropriate tab
			string script = String.Format(configWindowScript,ResolveUrl("configuration.aspx"));
			// The location is saved as XML, encoded as UTF-16 bytes and then as base64, the same
			// encoding the popup's LoadInitialConfig decodes.
			byte[] bytes = System.Text.Encoding.Unicode.GetBytes(BradaTro.CS.Location.SaveXml(Config.Locations[e.Item.ItemIndex]));
			string xml = System.Convert.ToBase64String(bytes);
			Page.RegisterHiddenField("configXml",xml);
			// The row index travels as configId; pbXml_TextChanged reads it back from this field
			// on the return postback to know which entry to replace.
			Page.RegisterHiddenField("configId",e.Item.ItemIndex.ToString());
			// configExchange selects the popup's wizard path. Exchange-backed rows get "local" or
			// "remote", and other rows get an empty value, which the popup reads as the custom
			// path.
			if(IsExchangeLocation(e.Item.ItemIndex))
			{
				if(IsExchangeLocationLocal(e.Item.ItemIndex))
				{
					Page.RegisterHiddenField("configExchange","local");
				}
				else
				{
					Page.RegisterHiddenField("configExchange","remote");
				}
			}
			else
			{
				Page.RegisterHiddenField("configExchange","");
			}
			// Reset so that a later save is not taken for a delete.
			Page.RegisterHiddenField("configDelete","");
			Page.RegisterClientScriptBlock("configGet",configScript);
			Page.RegisterStartupScript("configWindow",script);
			// Empty here; SaveConfigXml fills it in the browser, and DisplayPage uses its
			// non-empty value to detect the return.
			Page.RegisterHiddenField("pbXml","");
			
			// Postback reference to this control, embedded as {1} so that either callback submits
			// the page.
			string postBack = Page.GetPostBackEventReference(this, "");
			string resScript = String.Format(resultScript,"pbXml",postBack);
			Page.RegisterClientScriptBlock("configResults",resScript);
		}

		private void butAddOther_Click(object sender, System.EventArgs e)
		{
			//This button is common for both datasource types, pass the current configuration,
			//use the edited location id field to show the appropriate tab
			string script = String.Format(configWindowScript,ResolveUrl("configuration.aspx"));
			Page.RegisterHiddenField("configXml","");
			// configId -1 marks a new entry. The popup starts at its first step with delete
			// disabled, and pbXml_TextChanged appends the result instead of replacing an entry.
			Page.RegisterHiddenField("configId","-1");
			// Any non-empty value makes the popup use its exchange step list; "true" is not
			// "local", so the popup's local flag stays false.
			Page.RegisterHiddenField("configExchange","true");
			Page.RegisterClientScriptBlock("configGet",configScript);
			Page.RegisterStartupScript("configWindow",script);
			Page.RegisterHiddenField("pbXml","");

			string postBack = Page.GetPostBackEventReference(this, "");
			string resScript = String.Format(resultScript,"pbXml",postBack);
			Page.RegisterClientScriptBlock("configResults",resScript);
		}

		private void pbXml_TextChanged(object sender, System.EventArgs e)
		{
			// load the config into a datasource
			int configId = -1;
			BradaTro.CS.Location loc= null;
			try
			{
				// configId comes from the hidden field registered when the popup was opened. A
				// failure in parsing, base64 or XML lands in the catch with loc still null, which
				// leaves the list unchanged.
				configId = Int32.Parse(Request.Form["configId"]);

				if(Request.Form["configDelete"]=="yes")
				{
					// A delete returns before any XML is read; DeleteItem ignores negative ids.
					DeleteItem(configId);
					hostPage.ChangeDetected();
					return;
				}
				byte[] bytes = System.Convert.FromBase64String(Request.Form["pbXml"]);
				string xml = System.Text.Encoding.Unicode.GetString(bytes);
				loc = BradaTro.CS.Location.LoadXml(xml);
			}
			catch(Exception)
			{
				
			}
			if(loc!=null)
			{
				// Example: with three locations, configId 1 overwrites index 1. With configId -1,
				// a four-slot array is built, the three locations are copied in, and the new one
				// goes at index 3.
				if(configId>=0)
				{
					//existing item
					Config.Locations[configId] = loc;
					hostPage.ChangeDetected();
				}
				else
				{
					//new item
					BradaTro.CS.Location[] newLocations = new BradaTro.CS.Location[Config.Locations.Length+1];
					Array.Copy(Config.Locations,newLocations,Config.Locations.Length);
					newLocations[Config.Locations.Length] = loc;
					Config.Locations = newLocations;
					hostPage.ChangeDetected();
				}
			}
		}

		private void DeleteItem(int id)
		{
			if(id<0)
			{
				return;
			}
			//create a new array for new locations
			ArrayList al = new ArrayList(Config.Locations);
			al.RemoveAt(id);
			Config.Locations = (BradaTro.CS.Location[])al.ToArray(typeof(BradaTro.CS.Location));
		}
	}
}
