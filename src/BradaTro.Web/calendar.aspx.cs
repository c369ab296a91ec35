/*
 * Runs a date picker popup. The page binds its controls on first load only. When the user picks a
 * day, it registers a startup script that closes the window and passes the chosen date, together
 * with the control query value, to window.opener.DateUpdate.
 */
namespace BradaTro.Web
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Diagnostics;
	using LANDETRO.Common.Web.Localization;

	/// <summary>
	/// Summary description for calendar.
	/// </summary>
	public class calendar : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Calendar Calendar1;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		private const string strCat = "calendar";

		private void Page_Load(object sender, System.EventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("Loading. SessionID: "+Session.SessionID , strCat);

			// Put user code to initialize the page here
			if (!this.Page.IsPostBack)
			{
				this.DataBind();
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
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Calendar1.SelectionChanged += new System.EventHandler(this.Calendar1_SelectionChanged);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			this.Load += new System.EventHandler(this.Page_Load);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
		}
		#endregion

		private void Calendar1_SelectionChanged(object sender, System.EventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("date selected: "+Calendar1.SelectedDate, strCat);
			string value;
			string script;
			
			// date only if time is not shown
			if (Request["showtime"] == "false")
			{
				// showtime=false gives the date only; any other value, or none, keeps the time
				// part. Both formats follow the current culture.
				value = Calendar1.SelectedDate.ToShortDateString();
			}
			else
			{
				value = Calendar1.SelectedDate.ToString();
			}

			// The control name is JavaScript-string-encoded before it is placed inside the quoted
			// argument. The script runs when the page returned by the selection postback loads.
			script = @"
			<SCRIPT language=""javascript"">
			window.close();window.opener.DateUpdate('"+HttpUtility.JavaScriptStringEncode(Request["control"])+@"', '"+value+@"');
			</SCRIPT>
			";
			this.Page.RegisterStartupScript("OK", script);
		}

	}
}
