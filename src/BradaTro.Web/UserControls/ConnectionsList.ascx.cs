/*
 * User control that lists the data connections from DalHelper in a RadComboBox and keeps the
 * chosen connection id in ViewState across postbacks. On data binding it loads the list once per
 * control instance and fills the combo. It then selects the connection DalHelper reports as
 * active, or the first one if the active id is not listed. A user choice in the combo stores the
 * new id and raises ConnectionChanged for the hosting page.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using BradaTro.Web.Code;

namespace BradaTro.Web.UserControls
{
	/// <summary>
	///		Summary description for ConnectionsList.
	/// </summary>
	public class ConnectionsList : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.Label txtHeading;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.HtmlControls.HtmlTable tblMain;
		protected Telerik.WebControls.RadComboBox comboConnections;

		/// <summary>
		/// Filled lazily by LoadConnections. Null means not loaded yet for this instance.
		/// </summary>
		private BradaTro.Dal.DalConnectionName[] connections = null;
		/// <summary>
		/// Active connection id returned together with the list by DalHelper.
		/// </summary>
		private int activeConnection;

		public event EventHandler ConnectionChanged;

		public int Width
		{
			get
			{
				if(ViewState["Width"]==null)
					return 100;
				// The stored value is parsed back from its string form. Without a stored value the
				// width is 100.
				return int.Parse(ViewState["Width"].ToString());
			}
			set
			{
				ViewState["Width"]=value;
			}
		}

		public string Align
		{
			get
			{
				if(ViewState["align"]==null)
					return "left";
				return ViewState["align"].ToString();
			}
			set
			{
				ViewState["align"]=value;
			}
		}

		public int SelectedConnection
		{
			get{
				// Returns 0 until a connection has been stored.
				if(ViewState["SelectedConnection"]==null)
					return 0;
				return int.Parse(ViewState["SelectedConnection"].ToString());
			}
			set
			{
				// -1 leaves the stored value unchanged. Any other id must be in the loaded list or
				// the setter throws. For example, setting 4 when only 1 and 2 exist throws.
				if(value == -1)
					return;
				LoadConnections();
				foreach(BradaTro.Dal.DalConnectionName conn in connections)
				{
					if(conn.Id == value)
					{
						ViewState["SelectedConnection"]=value;
						return;
					}
				}
				throw new ArgumentException("Invalid/insisible connection id", "value");
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.comboConnections.SelectedIndexChanged += new Telerik.WebControls.RadComboBoxSelectedIndexChangedEventHandler(this.comboConnections_SelectedIndexChanged);
			this.Load += new System.EventHandler(this.Page_Load);
			this.DataBinding += new System.EventHandler(this.ConnectionsList_DataBinding);
		}
        #endregion

		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		private void LoadConnections()
		{
			// Returns early once loaded, so later calls on the same instance do not query
			// DalHelper again.
			if(connections != null)
				return;
			DalHelper _helper = new DalHelper(this.Context);
			connections = _helper.GetConnectionsList(out activeConnection);
		}

		private void ConnectionsList_DataBinding(object sender, System.EventArgs e)
		{
			LoadConnections();
			// An empty array stands in for a null list, so the loop and Length test still run. The
			// combo is then left empty.
			if(connections == null)
			{
				connections = new BradaTro.Dal.DalConnectionName[0];
			}

			comboConnections.Items.Clear();
			SelectedConnection = -1;
			bool found = false;

			for(int i = 0; i<connections.Length; i++)
			{
				Telerik.WebControls.RadComboBoxItem item = new Telerik.WebControls.RadComboBoxItem();
				item.Text = connections[i].Name;
				item.Value = connections[i].Id.ToString();
				comboConnections.Items.Add(item);
				// A matching active id sets the stored selection, the index, the value and the
				// visible text together.
				if(connections[i].Id == activeConnection)
				{
					SelectedConnection = activeConnection;
					found = true;
					comboConnections.SelectedIndex = i;
					comboConnections.Value = SelectedConnection.ToString();
					comboConnections.Text = connections[i].Name;
				}
			}
			if(connections.Length > 0)
			{
				// Fallback when the active id is absent: the first connection becomes the
				// selection.
				if(!found)
				{
					SelectedConnection = connections[0].Id;
					comboConnections.Value = SelectedConnection.ToString();
					comboConnections.Text = connections[0].Name;
					comboConnections.SelectedIndex = 0;
				}
			}
		}

		private void OnConnectionChanged()
		{
			if(ConnectionChanged!=null)
			{
				ConnectionChanged(this, new EventArgs());
			}
		}

		private void comboConnections_SelectedIndexChanged(object o, Telerik.WebControls.RadComboBoxSelectedIndexChangedEventArgs e)
		{
			// Writes the item's string value straight to ViewState, so the setter's list lookup
			// does not run. The getter parses the value back with int.Parse.
			ViewState["SelectedConnection"] = comboConnections.SelectedItem.Value;
			OnConnectionChanged();
		}

		public void ResetList()
		{
			DalHelper _helper = new DalHelper(this.Context);
			// Only resets DalHelper's configuration. This instance's cached connections and the
			// combo items stay as they are until the control is rebuilt.
			_helper.ResetConfiguration();
		}

	}
}
