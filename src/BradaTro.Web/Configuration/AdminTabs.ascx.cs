using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace BradaTro.Web.Configuration
{
	/// <summary>
	///		Summary description for AdminTabs.
	/// </summary>
	public class AdminTabs : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.DataList lstTabs;
		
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
			this.lstTabs.ItemDataBound += new System.Web.UI.WebControls.DataListItemEventHandler(this.lstTabs_ItemDataBound);
			this.lstTabs.SelectedIndexChanged += new System.EventHandler(this.lstTabs_SelectedIndexChanged);
		}
		#endregion

		public int CurrentTabID
		{
			get
			{
				return lstTabs.SelectedIndex;
			}
			set
			{
				// Values past the last tab clamp to the last index; negative values are passed
				// through unchanged.
				if(value>=lstTabs.Items.Count) {
					lstTabs.SelectedIndex = lstTabs.Items.Count - 1;
				} else {
					lstTabs.SelectedIndex = value;
				}
				// Rebinding is needed so ItemDataBound reapplies the active and inactive CSS
				// classes to every tab.
				lstTabs.DataBind();
			}
		}

		public ArrayList DataSource
		{
			set
			{
				lstTabs.DataSource = value;
			}

		}

		public event EventHandler IndexChanged;
		private void lstTabs_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(IndexChanged!=null)
				IndexChanged(this, e);
		}

		private void lstTabs_ItemDataBound(object sender, System.Web.UI.WebControls.DataListItemEventArgs e)
		{
			if(e.Item.ItemIndex==lstTabs.SelectedIndex) {
				// The first tab gets a Left suffix on its class so it can be styled as the
				// leftmost edge.
				e.Item.CssClass = "adminTabActive" + (e.Item.ItemIndex==0 ? "Left" : "");
			} else {
				e.Item.CssClass = "adminTabInactive" + (e.Item.ItemIndex==0 ? "Left" : "");
			}
		}

	}
}
