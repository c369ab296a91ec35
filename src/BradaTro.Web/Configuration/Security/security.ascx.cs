/*
 * Implements the security tab of the configuration host. It shows the configured group/manager
 * pairs in a grid and lets the administrator add or delete pairs and choose a full-access group,
 * using three combo boxes that load their items on demand. The host calls InitPage first, then
 * DisplayPage to render and PersistData on postback. All settings are read from and written to the
 * host's Security section. The sorted directory group list is loaded once per control instance and
 * reused by the display, resolve and combo handlers.
 */
using System;
using System.Text;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.Security.Principal;

using Telerik.WebControls;
using LANDETRO.Common.Web.Localization;

using BradaTro.Ada.Security;
using BradaTro.CS;
using BradaTro.Web.Code;

namespace BradaTro.Web.Configuration.Security
{
	/// <summary>
	/// Summary description for security.
	/// </summary>
	public class Security : System.Web.UI.UserControl, IConfigurationPage, IComparer
	{
		/// <summary>
		/// Trace category used by every diagnostic line this control writes.
		/// </summary>
		private const string _cat = "WebConfiguration";
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.Label txtFaOptions;
		protected System.Web.UI.WebControls.Label txtFaGroup;
		protected System.Web.UI.WebControls.Label txtManagementOptions;
		protected System.Web.UI.WebControls.Label txtManagementHeading;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;

		/// <summary>
		/// Created in InitPage; every directory lookup below depends on it, so InitPage must run
		/// first.
		/// </summary>
		AdaHelper ada;

		protected System.Web.UI.WebControls.DataGrid lstAccessGroups;
		protected System.Web.UI.WebControls.Panel pnlGrid;
		IHostPage hostPage;

		protected System.Web.UI.WebControls.Label txtNewGroup;
		protected System.Web.UI.WebControls.Label txtError;
		protected System.Web.UI.WebControls.Button butAddGroup;
		protected System.Web.UI.WebControls.Label txtNewManager;
		protected Telerik.WebControls.RadComboBox comboFaGroup;
		protected Telerik.WebControls.RadComboBox comboManager;
		protected Telerik.WebControls.RadComboBox comboGroup;

		/// <summary>
		/// Lazily filled and sorted by PopulateGroups; null until first needed in this request.
		/// </summary>
		AdaGroup[] groups;

		private void Page_Load(object sender, System.EventArgs e)
		{
		}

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
			this.comboFaGroup.ItemsRequested += new Telerik.WebControls.RadComboBoxItemsRequestedEventHandler(this.comboFaGroup_ItemsRequested);
			this.comboGroup.ItemsRequested += new Telerik.WebControls.RadComboBoxItemsRequestedEventHandler(this.comboGroup_ItemsRequested);
			this.butAddGroup.Click += new System.EventHandler(this.butAddGroup_Click);
			this.comboManager.ItemsRequested += new Telerik.WebControls.RadComboBoxItemsRequestedEventHandler(this.comboManager_ItemsRequested);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.lstAccessGroups.DeleteCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.lstAccessGroups_DeleteCommand);
			this.Load += new System.EventHandler(this.Page_Load);

		}

		#region IConfigurationPage Members

		/// <summary>
		/// Resolves through the host each time, so it only works after InitPage has stored the
		/// host.
		/// </summary>
		protected CSSecurity Config
		{
			get
			{
				return hostPage.Security;
			}
		}

		#region IConfigurationPage Members

		public void InitPage(IHostPage host)
		{
			hostPage = host;
			// The helper is built from the current HttpContext, so a new one is made for each
			// request.
			ada = new AdaHelper(Context);
		}

		public void DisplayPage()
		{
			// A combo box callback carries rcbID; the ItemsRequested handlers supply the data, so
			// full rendering is skipped.
			if(Request.QueryString["rcbID"]!=null) {
				return;
			}
		
			comboFaGroup.LoadingMessage = StringsProvider1.GetString(comboFaGroup, "Loading");
			comboGroup.LoadingMessage = StringsProvider1.GetString(comboGroup, "Loading");
			comboManager.LoadingMessage = StringsProvider1.GetString(comboManager, "Loading");

			lstAccessGroups.DataSource = Config.AccessGroups;
			// Binds the whole control, so the grid is filled from the AccessGroups array in its
			// stored order.
			DataBind();

			// Starts from the localized prompt and an empty value; these are replaced only when
			// the stored full-access group GUID matches a loaded directory group.
			comboFaGroup.Text = StringsProvider1.GetString(comboFaGroup, "Select");
			comboFaGroup.Value = "";
			if(Config.FullAccessGroup!=null 
				&& Config.FullAccessGroup.Length>0) {
				PopulateGroups();

				foreach(AdaGroup g in groups) {
					if(g.Guid==Config.FullAccessGroup) {
						// Shown as "DisplayName (Name)" with apostrophes replaced by &rsquo;.
						comboFaGroup.Text = string.Format("{0} ({1})", g.DisplayName, g.Name).Replace("'", "&rsquo;");
						comboFaGroup.Value = g.Guid;
						break;
					}
				}
			}
		}

		public bool ValidatePage()
		{
			return true;
		}

		public void PersistData()
		{
			// An empty combo value leaves the stored full-access group as it is. A change is
			// reported to the host only when the GUID actually differs.
			if(comboFaGroup.Value!=null && comboFaGroup.Value.Length>0) {
				if(Config.FullAccessGroup!=comboFaGroup.Value) {
					hostPage.ChangeDetected();
				}
				Config.FullAccessGroup = comboFaGroup.Value;
			}
		}
		#endregion

		#endregion
		#region Private helper functions

		/// <summary>
		/// Returns at once once loaded, so repeated calls within a request query the directory only
		/// once.
		/// </summary>
		private void PopulateGroups()
		{
			if(groups!=null) {
				return;
			}
			groups = ada.GetGroups();
			Array.Sort(groups, new GroupsComparer());
		}

		protected string ResolveGroupEntry(int id)
		{
			// Throws when id is at or past the end of AccessGroups.
			if(Config.AccessGroups.Length <= id) {
				throw new ArgumentOutOfRangeException();
			}

			PopulateGroups();
			
			// Matches by GUID and returns the group's Name. If no group matches, the raw GUID is
			// traced and returned instead.
			for(int i=0; i<groups.Length; i++)
			{
				if(Config.AccessGroups[id].Group == groups[i].Guid) {
					return string.Format("{0}", groups[i].Name);
				}
			}

			System.Diagnostics.Trace.WriteLine("Warning: Seculrity ResolveGroup not found: " + Config.AccessGroups[id].Group, _cat);
			

			return Config.AccessGroups[id].Group;
		}

		protected string ResolveUserEntry(int id)
		{
			if(Config.AccessGroups.Length <= id) {
				throw new ArgumentOutOfRangeException();
			}

			// Any lookup failure is traced, and the manager's raw GUID is shown in place of a
			// name.
			try
			{
				AdaIdentity user = ada.GetUserByGuid(Config.AccessGroups[id].Manager);
				return string.Format("{0} ({1})", user.DisplayName, user.Name);
			}
			catch(Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("Warning: Security ResolveUser: " + ex.Message, _cat);
			}
			return Config.AccessGroups[id].Manager;

		}

		/// <summary>
		/// Same lookup as above, but for a group passed in directly. Compare calls it for every
		/// comparison, so each comparison costs two directory lookups.
		/// </summary>
		protected string ResolveUserEntry(ManagedGroup group)
		{
			try
			{
				AdaIdentity user = ada.GetUserByGuid(group.Manager);
				return string.Format("{0} ({1})", user.DisplayName, user.Name);
			}
			catch(Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("Warning: Security ResolveUser: " + ex.Message, _cat);
			}
			return group.Manager;

		}

		protected string ResolveGroupEntry(ManagedGroup group)
		{
			// Unlike the index overload, an unmatched GUID is returned without tracing.
			PopulateGroups();
			
			for(int i=0; i<groups.Length; i++)
			{
				if(group.Group == groups[i].Guid) {
					return string.Format("{0}", groups[i].Name);
				}
			}

			return group.Group;
		}


		#endregion

		/// <summary>
		/// Add group
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void butAddGroup_Click(object sender, System.EventArgs e)
		{
			// Both a manager and a group must be chosen; otherwise the click does nothing and
			// shows no message.
			if(comboManager.Value==null || comboManager.Value.Length==0
				|| comboGroup.Value==null || comboGroup.Value.Length==0 ) {
				return;
			}
			ManagedGroup newGroup = new ManagedGroup();
			newGroup.Group = comboGroup.Value;
			newGroup.Manager = comboManager.Value;

			// A pair with the same group and manager already present shows the localized "exists"
			// error and adds nothing.
			foreach(ManagedGroup mg in Config.AccessGroups) {
				if(mg.Group==newGroup.Group && mg.Manager==newGroup.Manager) {
					txtError.Visible = true;
					txtError.Text = string.Format(StringsProvider1.GetString(txtError, "FORMAT"), StringsProvider1.GetString(txtError, "Exists"));
					return;
				}
			}
			// The array is grown by one, the old entries are copied, and the new pair is appended.
			// The result is then sorted by manager name through this control's Compare.
			ManagedGroup[] data = new ManagedGroup[Config.AccessGroups.Length +1];
			Array.Copy(Config.AccessGroups, data, Config.AccessGroups.Length);
			data[Config.AccessGroups.Length] = newGroup;

			/// sort it
			Array.Sort(data, this);

			// The new array replaces the section's value, and the grid is rebound so its item
			// indexes match the new order.
			Config.AccessGroups = data;

			lstAccessGroups.DataSource = Config.AccessGroups;
			lstAccessGroups.DataBind();

			hostPage.ChangeDetected();

			// Clears both combos so the next pair starts empty.
			comboManager.Value = "";
			comboGroup.Value = "";
			comboManager.Text = "";
			comboGroup.Text = "";
		}

		private void lstAccessGroups_DeleteCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			// The grid row index equals the AccessGroups index because the grid is always bound
			// directly to that array.
			int id = e.Item.ItemIndex;

			if(Config.AccessGroups.Length <= id) {
				throw new ArgumentOutOfRangeException();
			}

			System.Diagnostics.Trace.WriteLine("Security - delete: " + id, _cat);
			
			// The array is copied to an ArrayList, the entry is removed, and the result is
			// converted back to a typed array.
			ArrayList newArr = new ArrayList(Config.AccessGroups);
			newArr.RemoveAt(id);
			Config.AccessGroups = (ManagedGroup[])newArr.ToArray(typeof(ManagedGroup));
			lstAccessGroups.DataSource = Config.AccessGroups;
			lstAccessGroups.DataBind();

			hostPage.ChangeDetected();
		}

			#region Ajax Handling

		private void comboFaGroup_ItemsRequested(object o, RadComboBoxItemsRequestedEventArgs e)
		{
			comboFaGroup.Items.Clear();

			try
			{

				string defaultMessage = this.StringsProvider1.GetString(comboFaGroup, "Select");

				// Filtering is permitted only at the beginning (to avoid non-existent combinations)
				bool bMatch = e.Text.Length > 0 && e.Text!=defaultMessage && e.Text.IndexOf('(')<0;


				PopulateGroups();
				ArrayList items = new ArrayList();

				foreach(AdaGroup grp in groups) {
					RadComboBoxItem item = new RadComboBoxItem();
					// Each backslash becomes backslash-space in the display text, and the "ft"
					// attribute doubles backslashes in that text. For example, A\B becomes "A\ B"
					// and then "A\\ B".
					item.Text = string.Format("{0} ({1})", grp.DisplayName, grp.Name).Replace("\\", "\\ ");
					item.CustomAttributes["ft"] = item.Text.Replace("\\", "\\\\");
					
					item.Value = grp.Guid;

					if(!bMatch || item.Text.ToLower().IndexOf(e.Text.ToLower())==0) {
						items.Add(item);
					}
				}


				// Paging: e.NumberOfItems items are already on the client, and up to 50 more are
				// added. For example, with 50 already shown and 120 matches, endOffset is 100,
				// items 50 to 99 are added, and the message receives 100 and 120. With no matches,
				// endOffset is 0 and no message is set.
				int itemOffset = 50;
				int endOffset = e.NumberOfItems + itemOffset;
				if(endOffset>items.Count) {
					endOffset = items.Count;
				}
				if(endOffset>0) {
					for(int i = e.NumberOfItems; i < endOffset; i++)
					{
						RadComboBoxItem item = items[i] as RadComboBoxItem;
						this.comboFaGroup.Items.Add(item);
					}
					if(items.Count>0) {
						e.Message = string.Format(StringsProvider1.GetString(comboFaGroup, "FORMAT"), endOffset, items.Count);
					} else {
						e.Message = StringsProvider1.GetString(comboFaGroup, "NoMatch");
					}
				}
			} 
			catch(Exception ex)
			{
				// Any failure while building items is reported only as the localized "no match"
				// message.
				e.Message = StringsProvider1.GetString(comboFaGroup, "NoMatch");
				
			}
		}


		private void comboManager_ItemsRequested(object o, RadComboBoxItemsRequestedEventArgs e)
		{
			comboManager.Items.Clear();

			try
			{
				// Filtering is permitted only at the beginning (to avoid non-existent combinations)
				bool bMatch = e.Text.Length > 0 && e.Text.IndexOf('(')<0;


				// Accounts are fetched and sorted again on every callback; they are not cached
				// like groups.
				AdaIdentity[] users = ada.GetAccounts();
				Array.Sort(users, new UsersComparer());
				ArrayList items = new ArrayList();

				foreach(AdaIdentity user in users) {
					RadComboBoxItem item = new RadComboBoxItem();
					string temp = string.Format("{0} ({1})", user.DisplayName, user.Name);
					item.Text = temp.Replace("\\", "\\ ");

					item.Value = user.Guid;

					// The "ft" attribute is built from the unmodified text, with backslashes
					// doubled and apostrophes replaced by &rsquo;.
					item.CustomAttributes["ft"] = temp.Replace("\\", "\\\\").Replace("'", "&rsquo;");

					if(!bMatch || item.Text.ToLower().IndexOf(e.Text.ToLower())==0) {
						items.Add(item);
					}
				}


				int itemOffset = 50;
				int endOffset = e.NumberOfItems + itemOffset;
				if(endOffset>items.Count) {
					endOffset = items.Count;
				}
				if(endOffset>0) {
					for(int i = e.NumberOfItems; i < endOffset; i++)
					{
						RadComboBoxItem item = items[i] as RadComboBoxItem;
						this.comboManager.Items.Add(item);
					}
					if(items.Count>0) {
						e.Message = string.Format(StringsProvider1.GetString(comboManager, "FORMAT"), endOffset, items.Count);
					} else {
						e.Message = StringsProvider1.GetString(comboManager, "NoMatch");
					}
				}
			} 
			catch(Exception ex)
			{
				e.Message = StringsProvider1.GetString(comboManager, "NoMatch");
				
			}
		}

		private void comboGroup_ItemsRequested(object o, RadComboBoxItemsRequestedEventArgs e)
		{
			comboGroup.Items.Clear();

			try
			{
				// Filtering is permitted only at the beginning (to avoid non-existent combinations)
				bool bMatch = e.Text.Length > 0 && e.Text.IndexOf('(')<0;


				PopulateGroups();
				ArrayList items = new ArrayList();

				foreach(AdaGroup grp in groups) {
					RadComboBoxItem item = new RadComboBoxItem();
					item.Text = string.Format("{0} ({1})", grp.DisplayName, grp.Name).Replace("\\", "\\ ");
					// Unlike the full-access combo, this "ft" value also replaces apostrophes.
					item.CustomAttributes["ft"] = item.Text.Replace("\\", "\\\\").Replace("'", "&rsquo;");

					item.Value = grp.Guid;

					if(!bMatch || item.Text.ToLower().IndexOf(e.Text.ToLower())==0) {
						items.Add(item);
					}
				}
				// Uses the same 50-item paging as the other two handlers.
				int itemOffset = 50;
				int endOffset = e.NumberOfItems + itemOffset;
				if(endOffset>items.Count) {
					endOffset = items.Count;
				}
				if(endOffset>0) {
					for(int i = e.NumberOfItems; i < endOffset; i++)
					{
						RadComboBoxItem item = items[i] as RadComboBoxItem;
						this.comboGroup.Items.Add(item);
					}
					if(items.Count>0) {
						e.Message = string.Format(StringsProvider1.GetString(comboGroup, "FORMAT"), endOffset, items.Count);
					} else {
						e.Message = StringsProvider1.GetString(comboGroup, "NoMatch");
					}
				}
			} 
			catch(Exception ex)
			{
				e.Message = StringsProvider1.GetString(comboGroup, "NoMatch");
				
			}

		}

		#endregion

		#region IComparer Members

		/// <summary>
		/// Sort order used when pairs are added: by the resolved manager string, compared with
		/// string.Compare. Arguments that are null or not ManagedGroup compare as equal.
		/// </summary>
		public int Compare(object objX, object objY)
		{
			ManagedGroup first = objX as ManagedGroup;
			ManagedGroup second = objY as ManagedGroup;
			
			if(first==null || second==null) {
				return 0;
			}

			return string.Compare(this.ResolveUserEntry(first), this.ResolveUserEntry(second));
		}

		#endregion

	}
}
