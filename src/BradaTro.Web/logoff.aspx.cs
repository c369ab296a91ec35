/*
 * Logs the user off when the page loads. It clears the ADA session through AdaHelper and resets
 * the local cache through CacheHelper, then shows a localized close button that shuts the browser
 * window.
 */
namespace BradaTro.Web
{
	using System;
	using System.Diagnostics;
	
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using LANDETRO.Common.Web.Localization;

	using BradaTro.Web.Code;

	/// <summary>
	/// Summary description for logoff.
	/// </summary>
	public class logoff : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label 				txtHeading;
		protected LANDETRO.Common.Web.Localization.StringsProvider 	StringsProvider1;
		protected System.Web.UI.HtmlControls.HtmlInputButton butClose;
        private const string _cat = "WebLogoff";
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Loading page
            System.Diagnostics.Trace.WriteLine("Loading. SessionID: "+Session.SessionID+", user:"+User.Identity.Name+", ip:"+Request.UserHostAddress, _cat);
			
			butClose.Attributes.Add("onclick", "javascript:window.close();");
			// The caption is fetched from StringsProvider1 for butClose with an empty key.
			butClose.Value = StringsProvider1.GetString(this.butClose, "");

			// Resetting ADA session
			AdaHelper ada = new AdaHelper(this.Context);
			ada.ResetAdaSession();

			// Resetting local cache
			CacheHelper cache = new CacheHelper(this.Context, 0);
			// Both resets run on every load of this page, postbacks included, since there is no
			// IsPostBack check.
			cache.DatabaseReset();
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
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			this.Load += new System.EventHandler(this.Page_Load);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
		}
		#endregion

	}
}
