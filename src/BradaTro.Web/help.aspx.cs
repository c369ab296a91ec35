/*
 * Shows a help page whose body text is looked up from the type query value.
 */
namespace BradaTro.Web
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using LANDETRO.Common.Web.Localization;

	/// <summary>
	/// Summary description for help.
	/// </summary>
	public class help : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label 				txtHeading;
		protected System.Web.UI.WebControls.Label 				txtText;
		protected LANDETRO.Common.Web.Localization.StringsProvider 	StringsProvider1;
		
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

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			// Put Text if Query is specified
			if (Request.QueryString["type"] != null && 
				Request.QueryString["type"].Length > 0)
			{
				// type is used as the resource key for txtText in StringsProvider1. When type is
				// absent or empty, txtText keeps its existing text.
				txtText.Text = StringsProvider1.GetString(txtText,
					Request.QueryString["type"]);
			}
		}
	}
}
