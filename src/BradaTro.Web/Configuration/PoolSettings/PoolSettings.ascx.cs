/*
 * Manages a pool of databases and its swap schedule inside a configuration page, reading and
 * writing them through the host's Pool object. The buttons and grid commands register hidden
 * fields and scripts. These scripts open a popup window and define functions that put Base64
 * UTF-16 XML into pbXml or pbSchXml and then post back. The next DisplayPage call applies those
 * posted values before redrawing. Grid rows are sorted by Priority, and row index plus one is used
 * as that priority throughout, so priorities are expected to run 1..n without gaps. PersistData
 * copies the grid's Visible checkboxes back into the pool.
 */
namespace BradaTro.Web.Configuration.PoolSettings
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Collections;
	using BradaTro.CS;
	using System.IO;
	using System.Xml.Serialization;

	/// <summary>
	/// InitPage must run before any member that reads Config, since Config goes through the stored
	/// host.
	/// </summary>
	public class PoolSettings : System.Web.UI.UserControl, IConfigurationPage
	{
		#region Shared Script Variables:
		const string _cat = "WebConfiguration";

		//+==========================================================================
		//
		// String configWindowScript
		//
		// Synopsis:	javascript for open a new configuration setting window.
		//
		//+==========================================================================
		private const string configWindowScript = @"
				<script language=JavaScript>
					window.open('{0}','configwin','height=500,top=100,left=200,width=600,status=yes,toolbar=no,menubar=no,location=no, resizable=yes, scrollbars=yes');
				</script>";

		//+==========================================================================
		//
		// String configScript
		//
		// Synopsis:	javascript for get the configuration setting xml.
		//
		//+==========================================================================
		private const string configScript = @"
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

		//+==========================================================================
		//
		// String resultScript
		//
		// Synopsis:	javascript for save the configuration setting xml.
		//
		//+==========================================================================
		private const string resultScript = @"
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
		//+==========================================================================
		//
		// String configWindowSchScript
		//
		// Synopsis:	javascript for open a new schedule setting window.
		//
		//+==========================================================================
		private const string configWindowSchScript = @"
				<script language=JavaScript>
					window.open('{0}','schwin','height=350,top=100,left=200,width=450,status=yes,toolbar=no,menubar=no,location=no,resizable=no');
				</script>";

		//+==========================================================================
		//
		// String configSchScript
		//
		// Synopsis:	javascript for get the schedule setting xml.
		//
		//+==========================================================================
		private const string configSchScript = @"
				<script language=JavaScript>
					function GetConfigSchXml()
					{
						if(document.getElementsByName('configSchXml')!=null)
							return document.getElementsByName('configSchXml')[0].value
						else
							return '';
					}
					function GetConfigEnabled()
					{
						if(document.getElementsByName('configEnabled')!=null)
							return document.getElementsByName('configEnabled')[0].value
						else
							return '';
					}
				</script>";

		//+==========================================================================
		//
		// String resultSchScript
		//
		// Synopsis:	javascript for save the schedule setting xml.
		//
		//+==========================================================================
		private const string resultSchScript = @"
				<script language=JavaScript>
					function SaveConfigSchXml(xml, enabled)
					{{
						if(document.getElementsByName('{0}')!=null)
							document.getElementsByName('{0}')[0].value = xml;
						if(document.getElementsByName('{1}')!=null)
							document.getElementsByName('{1}')[0].value = enabled;
						{2};
					}}
				</script>";

		//+==========================================================================
		//
		// String statsWindowScript
		//
		// Synopsis:	javascript for open a new statistics window.
		//
		//+==========================================================================
		private const string statsWindowScript = @"
				<script language=JavaScript>
					window.open('{0}','statswin','height=350,top=100,left=200,width=500,status=yes,toolbar=no,menubar=no,location=no, resizable=yes');
				</script>";
		#endregion

		#region members
		private IHostPage hostPage;
		/// <summary>
		/// dt, dv and dr are rebuilt by each BindDataGrid call and carry nothing between requests.
		/// </summary>
		private DataTable dt;
		private DataView dv;
		private DataRow dr;
		/// <summary>
		/// Scratch value shared by the lookup loops, which first find an entry's DatabaseName by
		/// Priority and then search again by that name.
		/// </summary>
		private string dbName;
		#endregion

		#region Controls
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.Label txtEnabled;
		protected System.Web.UI.WebControls.Label txtActive;
		protected System.Web.UI.WebControls.Label Time;
		protected System.Web.UI.WebControls.Label NSD;
		protected System.Web.UI.WebControls.Label txtNSD;
		protected System.Web.UI.WebControls.Label txtDay;
		protected System.Web.UI.WebControls.Label txtSchedulePattern;
		protected System.Web.UI.WebControls.Label txtScheduleHeader;
		protected System.Web.UI.WebControls.Panel SchPanel;
		protected System.Web.UI.WebControls.Button btnAddSchedule;
		protected System.Web.UI.WebControls.DataGrid lstDatabases;
		protected System.Web.UI.WebControls.Panel Panel1;
		protected System.Web.UI.WebControls.ImageButton btnUp;
		protected System.Web.UI.WebControls.ImageButton btnDown;
		protected System.Web.UI.WebControls.Button btnAddNew;
		protected System.Web.UI.WebControls.Label txtNote;
		protected System.Web.UI.WebControls.Label txtError;
		protected System.Web.UI.WebControls.Button btnChangeSch;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		#endregion

		#region Generated Code
		protected override void OnInit(EventArgs e)
		{
			// Handlers are attached during Init, before ASP.NET raises the postback events for the
			// grid and buttons.
			InitializeComponent();
			base.OnInit(e);
		}

		/// <summary>
		/// btnDown is wired to btnUp_Click as well; that handler tells the two apart by sender.
		/// </summary>
		private void InitializeComponent()
		{    
			this.btnChangeSch.Click += new System.EventHandler(this.btnChangeSch_Click);
			this.btnAddSchedule.Click += new System.EventHandler(this.btnAddSchedule_Click);
			this.lstDatabases.ItemCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.lstDatabases_ItemCommand);
			this.lstDatabases.EditCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.lstDatabases_EditCommand);
			this.lstDatabases.ItemDataBound += new System.Web.UI.WebControls.DataGridItemEventHandler(this.lstDatabases_ItemDataBound);
			this.btnUp.Click += new System.Web.UI.ImageClickEventHandler(this.btnUp_Click);
			this.btnDown.Click += new System.Web.UI.ImageClickEventHandler(this.btnUp_Click);
			this.btnAddNew.Click += new System.EventHandler(this.btnAddNew_Click);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
		}
		#endregion

		//+==========================================================================
		//
		// InitPage()
		//
		// Synopsis:	Initialize the Web Property Sheet User Control.
		//
		//+==========================================================================
		public void InitPage(IHostPage host)
		{
			hostPage = host;
		}

		//+==========================================================================
		//
		// void DisplayPage();
		//
		// Synopsis:	Update the control status to display the pool settings.
		//
		//+==========================================================================
		public void DisplayPage()
		{
			// Applies a pending database add, edit or delete before anything is drawn. It also
			// runs when only configDelete is filled, because Delete() sets that field without
			// filling pbXml.
			if ((Request.Form["pbXml"] != null && Request.Form["pbXml"].Length>0) || (Request.Form["configDelete"] != null && Request.Form["configDelete"].Length>0)) {
				pbXml_TextChanged(null,null);
			}
			// Schedule changes are applied next, so that GetScheduleData below reads the updated
			// NextSwapDate and Enabled values.
			if ((Request.Form["pbSchXml"] != null && Request.Form["pbSchXml"].Length>0)) {
				pbSchXml_TextChanged(null,null);
			}

			//set tooltips
			btnChangeSch.ToolTip = StringsProvider1.GetString(btnChangeSch,"AltText");
			btnAddSchedule.ToolTip = StringsProvider1.GetString(btnAddSchedule,"AltText");
			btnAddNew.ToolTip = StringsProvider1.GetString(btnAddNew,"AltText");
			btnUp.ToolTip = StringsProvider1.GetString(btnUp,"AltText");
			btnDown.ToolTip = StringsProvider1.GetString(btnDown,"AltText");

			// Runs after the posted changes so the panel and grid show them. BindDataGrid replaces
			// the grid rows that the handlers above indexed.
			GetScheduleData();
			BindDataGrid();

		}

		//+==========================================================================
		//
		// bool ValidatePage();
		//
		// Synopsis:	validate all controls.
		//
		//+==========================================================================
		public bool ValidatePage()
		{
			// If a schedule is set then check that at least one database is added to the pool
			if (Config.NextSwapDate != "" && Config.NextSwapDate != null && Config.Databases.Length <= 0 && Convert.ToBoolean(Config.Enabled)) {
				// Reached only when a NextSwapDate exists, the pool is empty and Enabled parses as
				// true; a disabled schedule with no databases passes.
				txtError.Visible = true;
				txtError.Text = StringsProvider1.GetString(txtError,"NoDatabases");
				return false;
			}
			return true;
		}
		
		//+==========================================================================
		//
		// void PersistData();
		//
		// Synopsis:	store all changes into configuration file.
		//
		//+==========================================================================
		public void PersistData()
		{
			//Called when it's time to copy the user input in memory so
			//it can then be saved to the settings.
			CheckBox checkVisible;
			int p, i;
			// Each row's DataKey is compared with Priority, and the matching pool entry takes the
			// row's checkbox state. The inner loop is bounded by the grid row count, so it relies
			// on one grid row per pool entry.
			foreach (DataGridItem dgi in lstDatabases.Items) {
				checkVisible = dgi.FindControl("checkVisible") as CheckBox;
				if (checkVisible != null) {
					p = Convert.ToInt32(lstDatabases.DataKeys[dgi.ItemIndex]);
					for (i = 0; i < lstDatabases.Items.Count; i++){
						if (p == Config.Databases[i].Priority){
							Config.Databases[i].Visible = checkVisible.Checked;
							break;
						}
					}
				}
			}
		}
		#region Private Helpers
		
		//+==========================================================================
		//
		// CSDbPool Config ( get only )
		//
		// Synopsis:	wrapper for pass-through reference.
		//
		//+==========================================================================
		protected CSDbPool Config
		{
			get
			{
				// Throws NullReferenceException if InitPage has not set hostPage.
				return hostPage.Pool;
			}
		}

		//+==========================================================================
		//
		// pbXml_TextChanged()
		//
		// Synopsis:	obtain a configuration setting xml from the script.
		//
		//+==========================================================================
		private void pbXml_TextChanged(object sender, EventArgs e)
		{
			// Stays -1 if configId is missing or unparseable; in that case db is also null and
			// nothing is changed.
			int id = -1;
			Database db = null;
			//flag to check the data contains duplicate 
			//string before add or edit to mem
			bool dup = false;

			try {
				//Called whenever the user exits the edit configuration dialog.
				//We must convert the posted xml into the appropriate object and
				//save this to the configuration settings.
				hostPage.ChangeDetected();
				// configId is the grid row index sent by the edit command, or -1 from the add
				// button; the entry's priority is this value plus one.
				id = int.Parse(Request.Form["configId"]);
				// Delete() in the result script sets this field to "yes"; any posted XML is then
				// ignored.
				if (Request.Form["configDelete"] == "yes") {
					//Delete this entry
					DeleteItem(id);
					return;
				}

				//Convert the xml
				byte[] d = Convert.FromBase64String(Request.Form["pbXml"]);
				// The popup's XML arrives as Base64 of UTF-16 (Encoding.Unicode) bytes, the same
				// encoding the edit command sends out. Any decode or parse failure is swallowed by
				// the empty catch, which leaves db null so that nothing is changed.
				string xml = System.Text.Encoding.Unicode.GetString(d);
				db = Database.LoadXml(xml);
			} catch {}

			if (db != null) {
				// Prior to create, check that the database isn't in the pool already
				int j = id+1;
				// A name match counts as a duplicate unless it is the entry being edited, which is
				// found by priority id+1. For an add, id is -1 so j is 0, and since no entry has
				// priority 0, any existing name is a duplicate.
				for (int i = 0; i < Config.Databases.Length; i++) {
					if(Config.Databases[i].DatabaseName.CompareTo(db.DatabaseName) == 0 && j != Config.Databases[i].Priority) {
						dup = true;
						break;
					}
				}
				
				if (!dup) {
					if (id >= 0) {
						int j1 = id+1;
						// Edit: find the name of the entry at priority id+1, then overwrite the
						// entry that has that name.
						for (int l = 0; l < lstDatabases.Items.Count; l++){
							if (j1 == Config.Databases[l].Priority){
								dbName = Config.Databases[l].DatabaseName;
								break;
							}
						}
						
						//Edit this entry
						for (int k = 0; k < lstDatabases.Items.Count; k++){
							if (Config.Databases[k].DatabaseName.CompareTo(dbName) == 0){
								Config.Databases[k].ConfigArchive = db.ConfigArchive;
								Config.Databases[k].ConfigBrowse = db.ConfigBrowse;
								Config.Databases[k].DatabaseName = db.DatabaseName;
								Config.Databases[k].Type = db.Type;
								Config.Databases[k].Visible = db.Visible;
								// Priority is set back to the same j1, so editing never changes
								// the entry's position.
								Config.Databases[k].Priority = j1;
								return;
							}
						}
					}
					else {
						//Add a new entry
						PoolDatabase[] tmp = new PoolDatabase[Config.Databases.Length+1];
						// Add: the pool array is copied into one a slot longer, and the new entry
						// gets priority Length+1, which places it last; with three entries it
						// becomes priority 4.
						Array.Copy(Config.Databases, tmp, Config.Databases.Length);
						tmp[Config.Databases.Length] = new PoolDatabase(db.ConfigArchive, db.ConfigBrowse, db.Type, db.Visible, db.DatabaseName, Config.Databases.Length+1);
						Config.Databases = tmp;
					}
				}
				else {
					// Nothing is changed on a duplicate; the error label shows for this response
					// only.
					txtError.Text = StringsProvider1.GetString(txtError,"Duplicate");
					txtError.Visible = true;
				}
			}
		} //pbXml_TextChanged

		//+==========================================================================
		//
		// pbSchXml_TextChanged()
		//
		// Synopsis:	obtain a schedule setting xml from the script.
		//
		//+==========================================================================
		private void pbSchXml_TextChanged(object sender, EventArgs e)
		{
			int id = -1;
			string enabled = "";
			PoolSchedule sch = null;
			StringReader sr = null;

			try {
				//Called whenever the user exits the edit schedule dialog.
				//We must convert the posted xml into the appropriate object and
				//save this to the configuration settings.
				hostPage.ChangeDetected();
				// The change-schedule button posts 1 and the add button posts -1; only the sign
				// matters below.
				id = int.Parse(Request.Form["configSchId"]);
				// Stored as text into Config.Enabled. Other methods parse it with
				// Convert.ToBoolean, so it must be "true"/"false" text or null.
				enabled = Request.Form["configEnabled"];

				//Convert the xml
				byte[] d = Convert.FromBase64String(Request.Form["pbSchXml"]);
				string xml = System.Text.Encoding.Unicode.GetString(d);
				try {
					// The XML is deserialized with XmlSerializer, the same serializer that
					// btnChangeSch_Click uses to send it out. A failure leaves sch null and is
					// dropped by the outer catch.
					XmlSerializer ser = new XmlSerializer(typeof(PoolSchedule));
					sr = new StringReader(xml);
					sch = (PoolSchedule)ser.Deserialize(sr);
				}
				finally {
					sr.Close();
				}
			} catch {}

			if (sch != null) {
				// Editing copies only Month, StartDate and StartTime into the existing schedule
				// object; adding replaces the object whole.
				if (id >= 0) {
					//Edit this entry
					Config.Schedule.Month = sch.Month;
					Config.Schedule.StartDate = sch.StartDate;
					Config.Schedule.StartTime = sch.StartTime;
				}
				else {
					//Add a new entry
					Config.Schedule = sch;
				}
	
				//Set NextSwapDate in configuration regarding the schedule
				string dateString = "";
				// Joined and parsed with Convert.ToDateTime, so StartDate and StartTime must be in
				// a form the current culture accepts.
				dateString = sch.StartDate + " " + sch.StartTime;
				// With Day 1, getNextSwapDate moves the start to the first day of a month that is
				// not earlier than now. The result is stored as "yyy-MM-dd HH:mm" text, which
				// gives four digits for four-digit years.
				Config.NextSwapDate = getNextSwapDate(Convert.ToDateTime(dateString), 1, sch.Month).ToString("yyy-MM-dd HH:mm");
				Config.Enabled = enabled;
			}
		} //pbSchXml_TextChanged

		/// <summary>
		/// Removes the entry at priority id+1 and closes the gap: with priorities 1,2,3,4 and id 1,
		/// priority 2 is removed and 3,4 become 2,3. A negative id does nothing.
		/// </summary>
		private void DeleteItem(int id)
		{
			if (id < 0) return;

			// tmp starts in the same order as Config.Databases, so index i below addresses the
			// same entry in both.
			ArrayList tmp = new ArrayList(Config.Databases);

			int idx = id+1;
			for (int k = 0; k < lstDatabases.Items.Count; k++){
				if (idx == Config.Databases[k].Priority){
					dbName = Config.Databases[k].DatabaseName;
					break;
				}
			}
			for (int i = 0; i < lstDatabases.Items.Count; i++){
				if (Config.Databases[i].DatabaseName.CompareTo(dbName) == 0) {
					// Only the first entry with that name is removed, and the pool array is
					// replaced by the shorter copy.
					tmp.RemoveAt(i);
					Config.Databases = (PoolDatabase[])tmp.ToArray( typeof(PoolDatabase) );
					break;
				}
			}

			for (int i = 0; i < Config.Databases.Length; i++) {
				if (Config.Databases[i].Priority > idx) {
					Config.Databases[i].Priority -= 1;
				}
			}
		}//DeleteItem

		/// <summary>
		/// Builds a fresh table from the pool on each call and binds it sorted by Priority, so row
		/// n shows priority n+1. The other handlers rely on this mapping.
		/// </summary>
		protected void BindDataGrid()
		{
			dt = new DataTable();
			dt.Columns.Add(new DataColumn("DatabaseName", typeof(string)));
			dt.Columns.Add(new DataColumn("Type", typeof(string)));
			dt.Columns.Add(new DataColumn("Priority", typeof(int)));
			dt.Columns.Add(new DataColumn("Visible", typeof(bool)));
			dt.Columns.Add(new DataColumn("SwapDate", typeof(string)));

			for (int i=0; i < Config.Databases.Length; i++) {
				dr = dt.NewRow();
				dr[0] = Config.Databases[i].DatabaseName;
				// Types other than MSSql and Access leave this column as DBNull.
				switch (Config.Databases[i].Type.ToString()) {
					case "MSSql":
						dr[1] = "MS SQL";
						break;
					case "Access":
						dr[1] = "Access";
						break;
				}
				dr[2] = Config.Databases[i].Priority;
				dr[3] = Config.Databases[i].Visible;

                // Each entry's swap date is NextSwapDate plus Month × (Priority - 1) months; with
                // Month 2, priority 3 swaps four months after priority 1. This branch needs
                // NextSwapDate to parse as a date.
                if (Convert.ToBoolean(Config.Enabled))
                {
                    // Get date from settings
                    DateTime swapDate = Convert.ToDateTime(Config.NextSwapDate);
                    // Add a month depending on priority
                    swapDate = swapDate.AddMonths(Config.Schedule.Month * (Config.Databases[i].Priority - 1));
                    // Format date to remove time
                    dr[4] = swapDate.ToString("dd-MMM-yyyy");
                }
                else
				    dr[4] = "Not Set";

				dt.Rows.Add(dr);
			}
			dv = dt.DefaultView;
			dv.Sort = "Priority";
			lstDatabases.DataSource = dv;
			// Binds the whole control and its children, not only the grid.
			this.DataBind();
		}//BindDataGrid()

		//+==========================================================================
		//
		// GetScheduleData()
		//
		// Synopsis:	set the enable/disable value based on the NextSwapDate
		//
		//+==========================================================================
		protected void GetScheduleData()
		{
			//Check conditions for activaitng Change Schedule button
			bool scheduleEnabled = Convert.ToBoolean(Config.Enabled);
			string nextSwapDate;
			nextSwapDate = Config.NextSwapDate;
			// The panel is shown when the schedule is enabled, or when a NextSwapDate exists and
			// StartTime is not "00:01".
			if ((scheduleEnabled == true)
				|| ((nextSwapDate != null) && (Config.Schedule.StartTime != "00:01"))) {
					SchPanel.Visible = true;
			}
			else {
				SchPanel.Visible = false;
			}

			if (scheduleEnabled==false) {
				// The add button is only ever made visible here and never hidden, so otherwise it
				// keeps its state from the markup or view state.
				if ((nextSwapDate == null) || (Config.Schedule.StartTime == "00:01")) {
					btnAddSchedule.Visible = true;
				}
			}

			//Schedule panel fields
			// YYYYmmDD stored in Config are converted into respective string for display

			txtDay.Text	= string.Format(StringsProvider1.GetString(txtDay,"FORMAT"),Config.Schedule.Month.ToString());  
			// Convert.ToDateTime returns DateTime.MinValue for a null NextSwapDate, so these
			// labels still get text when no schedule exists.
			NSD.Text = Convert.ToDateTime(Config.NextSwapDate).ToString("dd-MMM-yyyy");
			Time.Text = Convert.ToDateTime(Config.NextSwapDate).ToShortTimeString();
			if (scheduleEnabled == true) {
				txtEnabled.Text = StringsProvider1.GetString(txtEnabled,"Yes");
			}
			else {
				txtEnabled.Text = StringsProvider1.GetString(txtEnabled,"No");
			}
		}//GetScheduleData

		private void btnChangeSch_Click(object sender, EventArgs e)
		{
			StringWriter sw = null;

			// Opens schedule.aspx through a startup script. The hidden fields carry the current
			// schedule as Base64 UTF-16 XML, id 1 so that the postback edits in place, and the
			// current Enabled value.
			string windowScript = String.Format(configWindowSchScript, ResolveUrl("schedule.aspx"));
			PoolSchedule sch = Config.Schedule;
			try {
				XmlSerializer ser = new XmlSerializer(typeof(PoolSchedule));
				sw = new StringWriter();
				ser.Serialize(sw, sch);
			}
			finally {
				sw.Close();
			}
			// The same encoding that pbSchXml_TextChanged decodes.
			byte[] b = System.Text.Encoding.Unicode.GetBytes(sw.ToString());
			string xml = Convert.ToBase64String(b);

			Page.RegisterHiddenField("configSchXml", xml);
			Page.RegisterHiddenField("configSchId", 1.ToString());
			Page.RegisterHiddenField("configEnabled", Config.Enabled);
			Page.RegisterClientScriptBlock("configSchGet", configSchScript);
			Page.RegisterStartupScript("configSchWindow", windowScript);
			// pbSchXml starts empty. SaveConfigSchXml fills it and configEnabled, then runs the
			// postback reference, after which DisplayPage sees a non-empty pbSchXml.
			Page.RegisterHiddenField("pbSchXml", "");
			string jsCode =	Page.GetPostBackEventReference(this, "");
			string submitScript = String.Format(resultSchScript, "pbSchXml", "configEnabled", jsCode);
			Page.RegisterClientScriptBlock("configSchResults", submitScript);
		}

		private void btnAddSchedule_Click(object sender, EventArgs e)
		{			
			// Same setup as btnChangeSch_Click but with no XML and id -1, so the returned schedule
			// replaces Config.Schedule whole.
			string windowScript = String.Format(configWindowSchScript, ResolveUrl("schedule.aspx"));
			Page.RegisterHiddenField("configSchXml", "");
			Page.RegisterHiddenField("configSchId", (-1).ToString());
			Page.RegisterHiddenField("configEnabled", "");
			Page.RegisterClientScriptBlock("configSchGet", configSchScript);
			Page.RegisterStartupScript("configSchWindow", windowScript);
			Page.RegisterHiddenField("pbSchXml", "");
			string jsCode =	Page.GetPostBackEventReference(this, "");
			string submitScript = String.Format(resultSchScript, "pbSchXml", "configEnabled", jsCode);
			Page.RegisterClientScriptBlock("configSchResults", submitScript);
		}

		private void lstDatabases_ItemDataBound(object sender, DataGridItemEventArgs e)
		{
			// Header, footer and pager rows are skipped before the cast below.
			switch (e.Item.ItemType) {
				case ListItemType.Header:
				case ListItemType.Footer:
				case ListItemType.Pager:
					return;
			}

			// The cast throws if the first control in cell 0 is not a LinkButton. Setting the
			// row's onclick to that link's postback makes a click anywhere on the row act like a
			// click on the link.
			LinkButton lnk = (LinkButton)e.Item.Cells[0].Controls[0];
			e.Item.Attributes["onclick"] = Page.GetPostBackClientHyperlink(lnk,String.Empty);
		}

		private void lstDatabases_ItemCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
            // Stats sends the row's database as XML to stats.aspx. Unlike the edit command, it
            // registers no configId or pbXml, so nothing is posted back to this control.
            if (e.CommandName == "Stats")
			{
				// Guards against a row index beyond the pool array.
				if (Config.Databases.Length <= e.Item.ItemIndex) {
					throw new ArgumentOutOfRangeException();
				}
				string windowScript = String.Format(statsWindowScript, ResolveUrl("~/Configuration/Databases/stats.aspx"));

				// Get stat info.
				int p = Convert.ToInt32(lstDatabases.DataKeys[e.Item.ItemIndex]);
				// Two passes: the DataKey, compared with Priority, gives the name, and the name
				// gives the entry to serialize.
				for (int i = 0; i < lstDatabases.Items.Count; i++) {
					if (p == Config.Databases[i].Priority) {
						dbName = Config.Databases[i].DatabaseName;
						break;
					}
				}
				for (int i = 0; i < lstDatabases.Items.Count; i++) {
					if (Config.Databases[i].DatabaseName.CompareTo(dbName) == 0) {
						Database db = new Database(Config.Databases[i].Type, Config.Databases[i].DatabaseName, Config.Databases[i].Visible, Config.Databases[i].ConfigArchive, Config.Databases[i].ConfigBrowse);

						//Serialize the object and display it as a base64 encoded xml string.
						byte[] d = System.Text.Encoding.Unicode.GetBytes(Database.SaveXml(db));
						string xml = Convert.ToBase64String(d);

						Page.RegisterHiddenField("configXml", xml);
						Page.RegisterClientScriptBlock("configGet", configScript);
						Page.RegisterStartupScript("configWindow", windowScript);
						break;
					}
				}
			}
		}

		private void lstDatabases_EditCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			if (Config.Databases.Length <= e.Item.ItemIndex) {
				throw new ArgumentOutOfRangeException();
			}
			// configuration.aspx receives the entry as Base64 UTF-16 XML in configXml and its grid
			// row index in configId. pbXml_TextChanged turns the index back into a priority by
			// adding one.
			string windowScript = String.Format(configWindowScript, ResolveUrl("~/Configuration/Databases/configuration.aspx"));

            // Get configuration info.
			int p = Convert.ToInt32(lstDatabases.DataKeys[e.Item.ItemIndex]);
			for (int i = 0; i < lstDatabases.Items.Count; i++) {
				if (p == Config.Databases[i].Priority) {
					dbName = Config.Databases[i].DatabaseName;
					break;
				}
			}
			for (int i = 0; i < lstDatabases.Items.Count; i++) {
				if (Config.Databases[i].DatabaseName.CompareTo(dbName) == 0) {
					Database db = new Database(Config.Databases[i].Type, Config.Databases[i].DatabaseName, Config.Databases[i].Visible, Config.Databases[i].ConfigArchive, Config.Databases[i].ConfigBrowse);

					//Serialize the object and display it as a base64 encoded xml string.
					byte[] d = System.Text.Encoding.Unicode.GetBytes(Database.SaveXml(db));
					string xml = Convert.ToBase64String(d);

					Page.RegisterHiddenField("configXml", xml);
					Page.RegisterHiddenField("configId", e.Item.ItemIndex.ToString());
					// Starts empty; the result script's Delete() sets it to "yes" before posting
					// back.
					Page.RegisterHiddenField("configDelete", "");
					Page.RegisterClientScriptBlock("configGet", configScript);
					Page.RegisterStartupScript("configWindow", windowScript);

					//Setup the save results script.
					Page.RegisterHiddenField("pbXml", "");
					// SaveConfigXml writes the returned XML into pbXml and then runs this postback
					// reference, so the next DisplayPage applies it.
					string jsCode =	Page.GetPostBackEventReference(this, "");
					string submitScript = String.Format(resultScript, "pbXml", jsCode);
					Page.RegisterClientScriptBlock("configResults", submitScript);
					break;
				}
			}
		}

		private void btnAddNew_Click(object sender, EventArgs e)
		{
            //Launch the configuration window for a new database.
			string windowScript = String.Format(configWindowScript, ResolveUrl("~/Configuration/Databases/configuration.aspx?name="));

			//Pass an empty xml file to the window.
			Page.RegisterHiddenField("configXml", "");
			// -1 marks a new entry: pbXml_TextChanged appends it, and its duplicate check compares
			// against every existing name.
			Page.RegisterHiddenField("configId", (-1).ToString());
			Page.RegisterClientScriptBlock("configGet", configScript);
			Page.RegisterStartupScript("configWindow", windowScript);

			//Setup the save results script.
			Page.RegisterHiddenField("pbXml", "");
			string jsCode =	Page.GetPostBackEventReference(this, "");
			string submitScript = String.Format(resultScript, "pbXml", jsCode);
			Page.RegisterClientScriptBlock("configResults", submitScript);
		}

		/// <summary>
		/// Moves the selected row's priority one step and swaps it with its neighbour. For example,
		/// with row 2 selected (priority 3) and Up, that entry becomes priority 2, the old
		/// priority-2 entry becomes 3, and the selection moves to row 1.
		/// </summary>
		private void btnUp_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// Check for condition on 1st item for Up Arrow and on
			// last item for Down Arrow.
			if ((lstDatabases.SelectedIndex != -1) && (lstDatabases.SelectedIndex != 0) && (sender == btnUp)
				|| (lstDatabases.SelectedIndex != -1) && (lstDatabases.SelectedIndex != (lstDatabases.Items.Count-1)) && (sender == btnDown))
			{
				// Runs only when a row is selected and it is not already first (for Up) or last
				// (for Down).
				hostPage.ChangeDetected();
				int p = (lstDatabases.SelectedIndex + 1);

				// Move Source 
				for (int i = 0; i < lstDatabases.Items.Count; i++) {
					if (p == Config.Databases[i].Priority) {
						Config.Databases[i].Priority = (p + ( sender == btnUp ? -1 : 1));
						dbName = Config.Databases[i].DatabaseName;
						break;
					}
				}

				// Move Target
				for (int i = 0; i < lstDatabases.Items.Count; i++) {
					// The name test skips the entry just moved, which now holds the same target
					// priority.
					if ((p + ( sender == btnUp ? -1 : 1)) == Config.Databases[i].Priority
						&& Config.Databases[i].DatabaseName.CompareTo(dbName) != 0) {
						Config.Databases[i].Priority = p;
						break;
					}
				}

				// Rebind the datagrid (due to no autorefresh)
				BindDataGrid();
				// BindDataGrid re-sorts by priority, so the selection is moved along with the row.
				lstDatabases.SelectedIndex = lstDatabases.SelectedIndex + ( sender == btnUp ? -1 : 1);
			}
		}//btnUp_Click

		//+==========================================================================
		//
		// DateTime getNextSwapDate()
		//
		// Synopsis:	Routine to recursively set the NSD until valid
		//
		//+==========================================================================
		private DateTime getNextSwapDate(DateTime Date, int Day, int Month) {
			//Check whether the date has already passed
			if (Date.CompareTo(Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))) <= 0
				&& ((Day <= Date.Day) || (Day > DateTime.DaysInMonth(Date.Year, Date.Month)))) {
				// Now is truncated to the minute by formatting and reparsing it. A Date at or
				// before now moves on Month months when Day is not after Date.Day, or when Day is
				// beyond the month's length. The callers pass Day 1, which is never after
				// Date.Day, so a past Date always takes this branch.
				Date = Date.AddMonths(Month);
			}
			else { //check day is set and required month is selected
				// A future Date moves Month-1 months if Day is later in the month, Month months if
				// Day is earlier, and stays put if they are equal. With Day 1, a future date on
				// the 15th moves Month months, while one on the 1st stays.
				if (Day > Date.Day) {
					Date = Date.AddMonths(Month-1);
				} else if (Day < Date.Day) { // allow dates of an earlier day to swap at a later date
						Date = Date.AddMonths(Month);
				}
			}
			//If the day of current month < to desired day, set the day to last day of current month
			if (DateTime.DaysInMonth(Date.Year, Date.Month) < Day) {
				// Day is clamped to the month's last day, keeping the hour, minute and second; for
				// example, Day 31 in a 30-day month becomes the 30th.
				Date = new DateTime(Date.Year, Date.Month, DateTime.DaysInMonth(Date.Year, Date.Month),
									Date.Hour, Date.Minute, Date.Second);
			} else {
				Date = new DateTime(Date.Year, Date.Month, Day,Date.Hour, Date.Minute, Date.Second);
			}
			
			// A result not before now ends the search; otherwise the method recurses from the
			// adjusted date. Each pass moves a past date on by Month months, so Month must be
			// positive for the recursion to end.
			if (Date.CompareTo(Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))) >= 0) {
				return Date;
			}
			else  {
				return getNextSwapDate(Date, Day, Month);
			}
		}//getNextSwapDate
		#endregion
	}//PoolSettings
}//namespace
