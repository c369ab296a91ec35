/*
 * A pop-up page for editing a pool schedule that exchanges data with the window that opened it.
 * The first request fills the time, month and year lists, then sends a script that copies the
 * opener's schedule XML and enabled flag into hidden fields and posts back. That postback decodes
 * and deserializes the XML into a PoolSchedule and binds it to the controls. Finish serializes the
 * edited schedule the same way and hands it to the opener before closing.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Globalization;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using BradaTro.CS;
using LANDETRO.Common.Web.Localization;

namespace BradaTro.Web.Configuration.PoolSettings
{
	public class Schedule : System.Web.UI.Page
	{
		/// <summary>
		/// Doubled braces come out of string.Format as literal braces; {0} and {1} become
		/// hidden-field references and {2} the postback call.
		/// </summary>
		const string populateScript = @"
			<script language=javascript>
				if(window.opener!=null)
				{{
					{0}.value = window.opener.GetConfigSchXml();
					{1}.value = window.opener.GetConfigEnabled();
					{2};
				}}
			</script>";
		/// <summary>
		/// Both arguments sit inside single quotes, which holds because base64 text and
		/// "True"/"False" contain no quote characters.
		/// </summary>
		const string okScript = @"
				<script language=javascript>
					window.close();
					
					if(window.opener!=null)
					{{
						window.opener.SaveConfigSchXml('{0}','{1}');
					}}

				</script>";
		protected System.Web.UI.WebControls.ListItem item;

		/// <summary>
		/// Holds the schedule deserialized on the populate postback; it is only read within that
		/// same request.
		/// </summary>
		private PoolSchedule schedule;
		protected System.Web.UI.WebControls.Label txtMonth;
		protected System.Web.UI.WebControls.TextBox Month;
		protected System.Web.UI.WebControls.Label txtDay;		
		
		protected System.Web.UI.WebControls.Label txtWelcome;
		protected System.Web.UI.WebControls.Label txtHeading;
		protected System.Web.UI.WebControls.Label txtStartDate;
		protected System.Web.UI.WebControls.DropDownList startMonth;
		protected System.Web.UI.WebControls.DropDownList startYear;		
		protected System.Web.UI.WebControls.Label txtSchedule;
		protected System.Web.UI.WebControls.Label txtRecurrence;		
		protected System.Web.UI.WebControls.DropDownList Time;
		protected System.Web.UI.WebControls.CheckBox ScheduleAction;
		protected System.Web.UI.WebControls.Label txtAction;		
		protected System.Web.UI.WebControls.Label txtStartTime;
		protected System.Web.UI.WebControls.Button btnCancel;
		protected System.Web.UI.WebControls.Button btnFinish;
		protected System.Web.UI.WebControls.RequiredFieldValidator MonthReqValidator;
		protected System.Web.UI.WebControls.CompareValidator MonthValidator;	

        protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			btnFinish.ToolTip = StringsProvider1.GetString(btnFinish, "AltText");
			btnCancel.ToolTip = StringsProvider1.GetString(btnCancel, "AltText");

            if (!IsPostBack)
            {
                // A default DateTime starts at midnight, so the 24 items run "00:00" to "23:00"
                // and every value is on the hour.
                DateTime time = new DateTime();
                for (int cnt = 0; cnt < 24; cnt++)
                {
                    Time.Items.Add(new ListItem(time.ToString("HH:mm"), time.ToString("HH:mm")));
                    time = time.AddHours(1);
                }

                for (int i = 0; i < 12; i++)
                {
                    // Item i shows month i+1 with a two-digit value such as "03", so SelectedIndex
                    // = month - 1 selects it and the value fits straight into the start date
                    // string.
                    startMonth.Items.Add(new ListItem(DateTimeFormatInfo.CurrentInfo.AbbreviatedMonthNames[i],Convert.ToString(i+1).PadLeft(2,'0')));
                }

                int iyear = 2005;
                // Lists 2005 through 2013; SelectYear appends any other year a schedule needs.
                for (int i = 0; i < 9; i++)
                {
                    startYear.Items.Add(new ListItem(Convert.ToString(iyear + i), Convert.ToString(iyear + i)));
                }
                
                string formName = "Form1";

                // These fields are rendered only in the first response, so only the populate
                // postback carries them; the later Finish post has no configSchXml and skips both
                // rebinding branches, keeping the user's edits.
                this.Page.RegisterHiddenField("configSchXml", "");
                this.Page.RegisterHiddenField("configEnabled", "");

                // The startup script runs this postback call right after filling the fields,
                // causing the second request that binds the data.
                string eventArg = this.Page.GetPostBackEventReference(this, "");
                string script = string.Format(populateScript,
                    formName + ".configSchXml",
                    formName + ".configEnabled",
                    eventArg);

                this.Page.RegisterStartupScript("populateFields", script);
            }
            else
            {
                if(Request.Form["configSchXml"] != "" && Request.Form["configSchXml"] != null)
                {
                    // deserialize Xml
                    StringReader sr = null;
                    string sxml;
                    byte[] decodedBytes; 
                    // The text is base64 of UTF-16 bytes, the same encoding btnFinish_Click
                    // produces, so both sides must change together.
                    decodedBytes = Convert.FromBase64String(Request.Form["configSchXml"]);
                    sxml = Encoding.Unicode.GetString(decodedBytes);

                    try
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(PoolSchedule));
                        sr = new StringReader(sxml);
                        schedule = (PoolSchedule)ser.Deserialize(XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                    }
                    finally
                    {
                        // cleanup
                        sr.Close();
                    }

                    // The opener's flag, "True" or "False" as produced by bool.ToString, is parsed
                    // back here.
                    ScheduleAction.Checked = Convert.ToBoolean(Request.Form["configEnabled"]);

                    // bind view to schedule
                    startMonth.SelectedIndex = Convert.ToDateTime(schedule.StartDate).Month - 1;
                    // SelectedValue must match an item that exists in the list. Start times not
                    // in "HH:mm" on the hour cannot be shown.
                    SelectYear(Convert.ToDateTime(schedule.StartDate).Year);
                    Month.Text = schedule.Month.ToString();
                    Time.SelectedValue = schedule.StartTime.ToString();
                }
                else if(Request.Form["configSchXml"] != null)
                {
                    // The field was posted but empty, so the opener had no schedule; the defaults
                    // are the current month and year, a repeat of 1 and 00:00.
                    startMonth.SelectedIndex = DateTime.Today.Month - 1;
                    SelectYear(DateTime.Today.Year);
                    Month.Text = "1";
                    Time.SelectedIndex = 0;
                }
            }
		}

		/// <summary>
		/// Selects the year in the start year list, adding it when it lies outside the listed years.
		/// </summary>
		private void SelectYear(int year)
		{
			// For example, 2020 is not among 2005–2013, so it is appended at the end of the list
			// before being selected.
			if (startYear.Items.FindByValue(year.ToString()) == null)
			{
				startYear.Items.Add(new ListItem(year.ToString(), year.ToString()));
			}
			startYear.SelectedValue = year.ToString();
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
			btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
			btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// The key check registers the close script at most once per response.
			if (!IsClientScriptBlockRegistered("ScheduleEdit"))
            {
                this.Page.RegisterClientScriptBlock("ScheduleEdit", "<script language='JavaScript'>window.close(); </script>");
            }
		}

		private void btnFinish_Click(object sender, System.EventArgs e)
		{
			StringWriter sw = null;

			if(this.Page.IsValid)
			{
				// For example, year "2007" and month "03" give "2007-03-01", always the first of
				// the month.
				string startDate = startYear.SelectedValue + "-" + startMonth.SelectedValue + "-01";

				// create schedule object and serializer
				PoolSchedule ps = new PoolSchedule(Time.SelectedValue, startDate, Convert.ToInt32(Month.Text));
							
				string enabled = ScheduleAction.Checked.ToString();

				try
				{
					XmlSerializer ser = new XmlSerializer(typeof(PoolSchedule));
					sw = new StringWriter();
				
					ser.Serialize(sw, ps);
				}
				finally
				{
					// StringWriter.ToString still returns the written text after Close, so reading
					// it below works.
					sw.Close();
				}

				// UTF-16 here must match Encoding.Unicode in the Page_Load decode.
				byte[] encodedBytes = Encoding.Unicode.GetBytes(sw.ToString());

				string base64Xml = Convert.ToBase64String(encodedBytes);
				string script = string.Format(okScript, base64Xml, enabled);
				this.Page.RegisterStartupScript("ok", script);
			}
		}
	}
}
