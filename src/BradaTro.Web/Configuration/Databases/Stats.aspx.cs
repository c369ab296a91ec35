/*
 * Popup page that shows statistics for a database configuration held by the window that opened it.
 * The first request renders an empty form with a hidden configXml field and a script that fills it
 * from window.opener.GetConfigXml() and posts back. On that postback DataBind runs, and the
 * properties below decode the configuration, query statistics once and format the server and type
 * names. If the page was not opened from another window, the script does nothing and no data is
 * shown.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using BradaTro.ConfigurationServices;
using BradaTro.ConfigurationServices.Glue.enUS;
using BradaTro.Dal;
using BradaTro.CS;
using BradaTro.Ada.Elements;
using BradaTro.Ada.Exceptions;
using BradaTro.Ada.Services;
using BradaTro.Ada.Services.Security;
using LANDETRO.Common.Web.Localization;
using BradaTro.Web.Code;

namespace BradaTro.Web.Configuration.Databases
{
	public class Stats : System.Web.UI.Page
	{
		private const string _cat="WebStats";
		/// <summary>
		/// Braces are doubled for string.Format; {0} becomes the hidden field's script path and {1}
		/// the postback call.
		/// </summary>
		private const string populateScript=@"
			<script language=javascript>
			if(window.opener!=null)
			{{
				{0}.value = window.opener.GetConfigXml();
				{1};
			}}
			</script>
		";

		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.Label txtDbNameHeader;
		protected System.Web.UI.WebControls.Label txtDbName;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		private BradaTro.Dal.DalStats stats;
		private BradaTro.CS.Database dbConfig;
		/// <summary>
		/// Valid only after LoadStats has run, which is why SchemaOk calls it first.
		/// </summary>
		private bool schemaOk;

		private void Page_Load(object sender, System.EventArgs e)
		{
			if(!this.Page.IsPostBack)
			{
				// By modifing the page DOM tree we got some strange results, in fact
				// seams that DataBind() is no longer working, so we populate the
				// page fields first and finally we just clear the DOM to get 
				// clean HTML
				//**************************
				//    DOM MODIFICATION
				//**************************
                string formname="form1";
                // Only top-level controls are checked; the last HtmlForm found supplies the name
                // the script uses, and form1 is used when there is none.
                foreach (Control ctl in this.Page.Controls)
                {
                    if(ctl is HtmlForm)
                    {
                        ctl.Controls.Clear();
                        formname=ctl.ClientID;
                    }
                }
				// Empty at first; the startup script fills it before posting back, and
				// DatabaseConfig reads it.
				this.Page.RegisterHiddenField("configXml","");

				//Push the event
				string postBackRef=this.Page.GetPostBackEventReference(this,"");
			
				string script=string.Format(populateScript,formname+".configXml",postBackRef);
				this.Page.RegisterStartupScript("populateFields" , script);
			}
			else
			{
				// This is the postback from the startup script; configXml is now filled, so
				// binding can show the statistics.
				DataBind();
			}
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

		#region Stats loading & Configuration
		private DalStats LoadStats()
		{
			// Cached for the request, so the query runs once whether it succeeds or fails.
			if(stats!=null)
				return stats;

			DalHelper helper=new DalHelper(this.Context);
			try
			{
				IDalTest test=helper.CreateDalTest(DatabaseConfig.Type.ToString(),DatabaseConfig.ConfigBrowse.OuterXml);
				stats=test.GetStatistics();
				schemaOk=true;
			}
			catch{}

			// Any exception is swallowed and stats stays null; an empty DalStats with schemaOk
			// false then replaces it, so callers never get null.
			if(stats==null)
			{
				stats=new DalStats();
				schemaOk=false;
			}

			return stats;
		}

		protected DalStats Statistics
		{
			get{ return LoadStats(); } 
		}

		protected string DBType
		{
			get
			{
				return StringsProvider1.GetString(txtDbType, DatabaseConfig.Type.ToString());
			}
		}

		protected string ConnectionName
		{
			get
			{
				return DatabaseConfig.DatabaseName;
			}
		}

		protected string ServerName
		{
			get
			{
                // Access has no server, so the local machine name is shown through the
                // Local.FORMAT string.
                if(DatabaseConfig.Type==DatabaseType.Access)
                {
                    return string.Format(StringsProvider1.GetString(txtServer, "Local.FORMAT"), System.Environment.MachineName);
                }
                else
                {
                    MSSqlConfiguration conf = MSSqlConfiguration.LoadMSSqlXml(DatabaseConfig.ConfigBrowse.OuterXml);
                    // An empty or "." server means the local default instance and is shown as the
                    // machine name; Server "." on host DB01 displays the Local.FORMAT text filled
                    // with DB01.
                    if (conf != null && conf.Server != null && conf.Server.Length > 0 && conf.Server != ".")
                        return conf.Server;
                    else
                        return string.Format(StringsProvider1.GetString(txtServer, "Local.FORMAT"), System.Environment.MachineName);
                }
			}
		}

		protected bool SchemaOk
		{
			get
			{
				LoadStats();
				return schemaOk;
			}
		}

		protected BradaTro.CS.Database DatabaseConfig
		{
			get
			{
				if(dbConfig!=null)
					return dbConfig;

				string dbXml="";
				// The field holds Base64 of UTF-16 text (Encoding.Unicode); Base64 that fails to
				// decode is treated as no input.
				if(Request.Form["configXml"]!=null && Request.Form["configXml"].Length>0)
				{
					try
					{
						byte[] buffer=Convert.FromBase64String(Request.Form["configXml"]);
						dbXml=System.Text.Encoding.Unicode.GetString(buffer);
					}
					catch
					{
						dbXml="";
					}
				}

				// With no usable input a new Access configuration is returned and not stored in
				// dbConfig, so each call builds a new one.
				if(dbXml.Length==0)
				{
					BradaTro.CS.Database defaultConfig=new BradaTro.CS.Database();
					defaultConfig.Type=BradaTro.CS.DatabaseType.Access;
					return defaultConfig;
				}
				else
				{
					// Only a parsed configuration is cached for later calls.
					dbConfig=BradaTro.CS.Database.LoadXml(dbXml);
				}
				
				return dbConfig;
			}

		}
		#endregion

		protected System.Web.UI.WebControls.Label txtDbDateHeader;
		protected System.Web.UI.WebControls.Label txtDbDate;
		protected System.Web.UI.WebControls.Label txtDbSizeHeader;
		protected System.Web.UI.WebControls.Label txtDbSize;
		protected System.Web.UI.WebControls.Label txtMessageCountHeader;
		protected System.Web.UI.WebControls.Label txtMessageCount;
		protected System.Web.UI.WebControls.Label txtDbTypeHeader;
		protected System.Web.UI.WebControls.Label txtDbType;
		protected System.Web.UI.WebControls.Label txtFirstMessageHeader;
		protected System.Web.UI.WebControls.Label txtFirstMessage;
		protected System.Web.UI.WebControls.Label txtLastMessageHeader;
		protected System.Web.UI.WebControls.Label txtLastMessage;
		protected System.Web.UI.WebControls.Label txtDbSchemaHeader;
		protected System.Web.UI.WebControls.Label txtDbSchema;
		protected System.Web.UI.HtmlControls.HtmlImage headerImage;

		protected System.Web.UI.WebControls.Label txtConnectionNameHeader;
		protected System.Web.UI.WebControls.Label txtConnectionName;
        protected System.Web.UI.WebControls.Label txtServerHeader;
        protected System.Web.UI.WebControls.Label txtServer;	
	}
}
