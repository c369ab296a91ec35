/*
 * Lets an administrator edit the archiving exclusion list. The list has a mode, set by a checkbox
 * and two radio buttons, and a grid of entries that are either email addresses or accounts
 * identified by a GUID. The host page calls InitPage first, which stores the host and creates the
 * account helper. It then calls DisplayPage to bind the grid and fill the type picker, and
 * PersistData to write the mode back. Adding and deleting entries change the host's
 * Exclude.Entries list in the click handlers and call ChangeDetected, while the mode is written
 * only in PersistData.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Collections;
using System.ComponentModel;

using Telerik.WebControls;

using BradaTro.CS;
using BradaTro.Utilities.RegExp;
using BradaTro.Web.Code;
using BradaTro.Ada.Elements;
using BradaTro.Ada.Security;

namespace BradaTro.Web.Configuration.Exclude
{
    /// <summary>
    ///	Summary description for exclude.
    /// </summary>
    public class exclude : UserControl, IConfigurationPage, System.Collections.IComparer
    {
        #region Logging information

        /// <summary>
        /// Trace category passed with each diagnostic message this control writes.
        /// </summary>
        private const string _cat="WebConfiguration";

        #endregion

        #region UI Controls
 
		// filled from config file
		protected System.Web.UI.WebControls.Label txtHeading;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		
		// filled from .aspx file
		protected System.Web.UI.WebControls.RadioButton rbExcludeIf;
		protected System.Web.UI.WebControls.RadioButton rbExcludeIfNot;
		protected System.Web.UI.WebControls.DataGrid lstExceptions;
		protected System.Web.UI.WebControls.Panel pnlGrid;
		protected System.Web.UI.WebControls.Label txtNewException;
		protected Telerik.WebControls.RadComboBox comboNewType;
		protected System.Web.UI.WebControls.TextBox txtNewData;
		protected Telerik.WebControls.RadComboBox comboUsers;
		protected System.Web.UI.WebControls.Button butAddException;
		protected System.Web.UI.WebControls.Label txtError;

        #endregion

        #region Private Properties

        /// <summary>
        /// Set by InitPage; Config and every ChangeDetected call go through it, so no other member
        /// can run before InitPage.
        /// </summary>
        private IHostPage hostPage;
        protected System.Web.UI.WebControls.CheckBox checkExclude;
		/// <summary>
		/// Account helper bound to the request context in InitPage; it resolves GUID entries to
		/// names and lists accounts for the user picker.
		/// </summary>
		private AdaHelper ada;

        #endregion

        #region Event Handlers

        private void Page_Load(object sender, System.EventArgs e)
        {
            // Put user code to initialize the page here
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
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.lstExceptions.DeleteCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.lstExceptions_DeleteCommand);
			this.comboNewType.SelectedIndexChanged += new Telerik.WebControls.RadComboBoxSelectedIndexChangedEventHandler(this.comboNewType_SelectedIndexChanged);
			this.comboUsers.ItemsRequested += new Telerik.WebControls.RadComboBoxItemsRequestedEventHandler(this.comboUsers_ItemsRequested);
			this.butAddException.Click += new System.EventHandler(this.butAddException_Click);
			this.checkExclude.CheckedChanged += new System.EventHandler(this.checkExclude_CheckedChanged);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		
		#endregion

        #endregion

        #region Private Methods & Properties

	
		/// <summary>
		/// Reads the host's archiving settings on each access, so it is only usable after InitPage
		/// has stored the host.
		/// </summary>
		protected CSArchiving Config
		{
			get { return hostPage.Archiving;	}
		}


        #endregion

        #region Interface Implementation ( IConfigurationPage )

        public void InitPage(IHostPage host)
		{
			hostPage = host;
			ada = new AdaHelper(this.Context);
		}

		public void DisplayPage()
		{
			// When the request carries an rcbID query value, only the user picker is shown and the
			// method returns before any data binding.
			if (Request.QueryString["rcbID"] != null)
			{
				//search for user
				txtNewData.Visible = false;
				comboUsers.Visible = true; 
				return;
			}

			lstExceptions.DataSource = Config.Exclude.Entries;

            // Items are added only when the list is empty, so repeated calls do not duplicate the
            // two choices.
            if (comboNewType.Items.Count == 0)
            {
                RadComboBoxItem item1 = new RadComboBoxItem();
                item1.Value = ExcludeEntryType.EmailAddress.ToString();
                item1.Text = StringsProvider1.GetString(comboNewType, "Email");
                RadComboBoxItem item2 = new RadComboBoxItem();
                item2.Value = ExcludeEntryType.Account.ToString();
                item2.Text = StringsProvider1.GetString(comboNewType, "User");
                comboNewType.Items.Add(item1);
                comboNewType.Items.Add(item2);
                comboNewType.SelectedIndex	= 0; // 0= item1, 1=item2
                // Value and Text are set as well, so the picker shows the email choice before any
                // selection event fires.
                comboNewType.Value = item1.Value;
                comboNewType.Text = item1.Text;
			}
			comboUsers.LoadingMessage = StringsProvider1.GetString(comboUsers, "Loading");
			// Binds the grid to the entries assigned above, so it must come after the DataSource
			// assignment.
			this.DataBind();

			// Disable Controls
			rbExcludeIf.Enabled = checkExclude.Checked;
			rbExcludeIfNot.Enabled = checkExclude.Checked;
		}
		

		public bool ValidatePage()
		{
			return true;
		}


		public void PersistData()
		{
			// The old mode is kept so that ChangeDetected fires only on a real change.
			ExcludeMode mode = Config.Exclude.Mode;

			if (!checkExclude.Checked)
			{
				Config.Exclude.Mode = ExcludeMode.Disabled;
			}
			else
			{
				if (rbExcludeIf.Checked == true)
				{
					Config.Exclude.Mode = ExcludeMode.ExcludeIf;
				}

				// If both radio buttons are checked, this later assignment wins and the mode
				// becomes ExcludeIfNot.
				if (rbExcludeIfNot.Checked == true)
				{
					Config.Exclude.Mode = ExcludeMode.ExcludeIfNot;
				}

				// With exclusion on but no radio button chosen, the mode defaults to ExcludeIf.
				if (!rbExcludeIf.Checked && !rbExcludeIfNot.Checked)
				{
					Config.Exclude.Mode = ExcludeMode.ExcludeIf;
				}
			}
			
			if (mode != Config.Exclude.Mode)
				hostPage.ChangeDetected();
		}

        #endregion

        #region Protected Methods & Properties

		/// <summary>
		/// Returns the grid text for the entry at position id: the address itself for email
		/// entries, or "DisplayName (Name)" for accounts. For example, display name "Sales Team"
		/// and name "sales" give "Sales Team (sales)".
		/// </summary>
		protected string ResolveExcludeEntry(int id)
		{
			// Only an index at or past the end of the list is rejected here.
			if (Config.Exclude.Entries.Count <= id)
				throw new ArgumentOutOfRangeException();

			if (Config.Exclude.Entries[id].Type == ExcludeEntryType.EmailAddress)
				return Config.Exclude.Entries[id].Data;

			try
			{
                AdaIdentity account = ada.GetUserByGuid(Config.Exclude.Entries[id].Data);
				return string.Format("{0} ({1})", account.DisplayName, account.Name);
			}
			catch (Exception ex)
			{
				// Any lookup failure is traced as a warning and the raw GUID is shown instead, so
				// one unknown account does not break the grid.
				System.Diagnostics.Trace.WriteLine("Warning: Archiving ResolveEntry: "+ex.Message, _cat);
				return Config.Exclude.Entries[id].Data;
			}
		}


		/// <summary>
		/// Same resolution without tracing; Compare uses it while sorting, so each comparison
		/// repeats the account lookups.
		/// </summary>
		private string ResolveExcludeEntry(ExcludeEntry entry)
		{
			if (entry.Type == ExcludeEntryType.EmailAddress)
				return entry.Data;

			try
			{
				AdaIdentity account = ada.GetUserByGuid(entry.Data);
				return string.Format("{0} ({1})", account.DisplayName, account.Name);
			}
			catch (Exception)
			{
				return entry.Data;
			}
		}

        #endregion
        
        #region Local Event Handlers

 		private void comboNewType_SelectedIndexChanged(object o, Telerik.WebControls.RadComboBoxSelectedIndexChangedEventArgs e)
		{
			string selItem = comboNewType.Value;
			// comboNewType.Value holds the ExcludeEntryType name set in DisplayPage, so comparing
			// it with the enum's ToString picks the branch.
			if (selItem == (ExcludeEntryType.EmailAddress).ToString())
			{
				txtNewData.Text = "";
				txtNewData.Visible = true;
				comboUsers.Items.Clear();
				comboUsers.Visible = false;
			}
			else
			{
				// Account mode hides the text box and clears stale picker items so they are
				// requested again.
				txtNewData.Visible = false;
                comboUsers.Visible = true;
                comboUsers.Items.Clear();
			}
		}


		private void butAddException_Click(object sender, System.EventArgs e)
		{
			ExcludeEntry newEntry = new ExcludeEntry();
			string selItem = comboNewType.Value;

			if (selItem == (ExcludeEntryType.EmailAddress).ToString())
			{
				EmailAddress addr = new EmailAddress(txtNewData.Text.ToLower().Trim());
				if ( (!addr.IsValid) || (addr.LocalPart + "@" + addr.Domain).ToLower().Trim() != txtNewData.Text.ToLower().Trim())
				{
					txtError.Visible = true;
					txtError.Text = string.Format(StringsProvider1.GetString(txtError, "FORMAT"), StringsProvider1.GetString(txtError, "Invalid"));
					return;
				}

				newEntry.Type = ExcludeEntryType.EmailAddress;
				newEntry.Data = txtNewData.Text.ToLower().Trim();
			}

			else
			{
                // An account entry needs a selected GUID; without one the click does nothing and
                // shows no error.
                if (comboUsers.Value == null || comboUsers.Value.Length == 0)
                    return;

				newEntry.Type = ExcludeEntryType.Account;
				newEntry.Data = comboUsers.Value;
			}
			// Duplicates are found by Data alone across all entries, whatever their type.
			foreach (ExcludeEntry e1 in Config.Exclude.Entries)
			{
				if (e1.Data == newEntry.Data)
				{
					txtError.Visible = true;
					txtError.Text = string.Format(StringsProvider1.GetString(txtError, "FORMAT"), StringsProvider1.GetString(txtError, "Exists"));
					return;
				}
			}
            Config.Exclude.Entries.Add(newEntry);
            System.Diagnostics.Trace.WriteLine("Archiving - added type: " + newEntry.Type + ", data: " + newEntry.Data, _cat);

			// Sorting by resolved display text before rebinding keeps the grid's row order equal
			// to the list order, which the delete handler relies on.
			Config.Exclude.Entries.Sort(this);
			lstExceptions.DataSource = Config.Exclude.Entries;
			lstExceptions.DataBind();
			hostPage.ChangeDetected();
		}

		private void lstExceptions_DeleteCommand(object source, DataGridCommandEventArgs e)
		{
			// The grid's ItemIndex is used directly as the position in Entries, so the grid must
			// be bound to this same list in the same order.
			int id = e.Item.ItemIndex;
			if (Config.Exclude.Entries.Count <= id)
				throw new ArgumentOutOfRangeException();

			System.Diagnostics.Trace.WriteLine("Archiving - delete: " + id, _cat);
			Config.Exclude.Entries.RemoveAt(id);
			lstExceptions.DataSource = Config.Exclude.Entries;
			lstExceptions.DataBind();
			hostPage.ChangeDetected();
		}

		private void comboUsers_ItemsRequested(object o, Telerik.WebControls.RadComboBoxItemsRequestedEventArgs e)
        {
			// remove all items
			comboUsers.Items.Clear();
			try
			{
				// get all users
                AdaIdentity[] accounts = ada.GetAccounts();
				// Every account is fetched on each request, then filtered and paged in memory.
				System.Array.Sort(accounts, new UsersComparer());

				// Process text typed (filtering)
                System.Collections.ArrayList itemList = new System.Collections.ArrayList();
                // Filtering applies only to non-empty text without "("; text containing "(", such
                // as a full "DisplayName (Name)" value, returns the whole list.
                bool filter = (e.Text.Length > 0 && e.Text.IndexOf('(') < 0);
                RadComboBoxItem item1;
				string tmpstr;
                foreach (AdaIdentity user in accounts)
                {
                    item1 = new RadComboBoxItem();
					tmpstr = string.Format("{0} ({1})", user.DisplayName, user.Name);
					// The display text gets a space after each backslash. The "ft" attribute
					// instead doubles backslashes and turns apostrophes into &rsquo;. The Value is
					// the account GUID that becomes the new entry's Data.
					item1.Text = tmpstr.Replace("\\", "\\ ");
                    item1.Value = user.Guid;
					item1.CustomAttributes["ft"] = tmpstr.Replace("\\", "\\\\").Replace("\x27", "&rsquo;");
                    // Matching is a case-insensitive prefix test against the display text.
                    if (!filter || (item1.Text.ToLower().IndexOf(e.Text.ToLower()) == 0))
                        itemList.Add(item1);
                }
                // Returns at most 50 items per request, starting at e.NumberOfItems. With 120
                // matches and 100 already loaded, the end becomes 150 and is clipped to 120, so
                // items 100 to 119 are added and the message reports 120 of 120.
                int numberOfItemsPerRequest = 50;
                int startNumberOfItems = e.NumberOfItems;
                int endNumberOfItems = startNumberOfItems + numberOfItemsPerRequest;
                if (endNumberOfItems > itemList.Count)
                    endNumberOfItems = itemList.Count;

                for (int i = startNumberOfItems; i < endNumberOfItems; i++)
                {
                    RadComboBoxItem item = itemList[i] as RadComboBoxItem;
                    comboUsers.Items.Add(item);
                }
                if (itemList.Count > 0)
                    e.Message = string.Format(StringsProvider1.GetString(comboUsers, "FORMAT"), endNumberOfItems, itemList.Count);
                else
                    e.Message = StringsProvider1.GetString(comboUsers, "NoMatch");
			}
            catch
            {
				// Any failure while listing accounts is reported to the user as no match.
				e.Message = StringsProvider1.GetString(comboUsers, "NoMatch");
			}
			return;
		}
        #endregion

        #region Implementation of IComparer interface

		/// <summary>
		/// Orders ExcludeEntry objects by their resolved display text using String.Compare; if
		/// either argument is not an ExcludeEntry, the pair counts as equal.
		/// </summary>
		public int Compare(object objX, object objY)
		{
			ExcludeEntry entryX = objX as ExcludeEntry;
			ExcludeEntry entryY = objY as ExcludeEntry;
			if (entryX == null || entryY == null)
				return 0;

			return String.Compare(ResolveExcludeEntry(entryX), ResolveExcludeEntry(entryY));
		}

		#endregion

		private void checkExclude_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}
 	}
}
