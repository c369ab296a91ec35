/*
 * A search-form user control that turns a typed date or date-time plus a comparison choice into a
 * DalClause. Initialize must run first: it stores the clause type and derives the hasTime and
 * hasTSql flags from substrings in it, which LoadFields, BuildClause and DisplayName then read.
 * LoadFields fills the operator list and wires the calendar link. Reset clears the inputs.
 * BuildClause returns null when the text box is empty.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace BradaTro.Web.SearchControls
{
	/// <summary>
	///		Summary description for GenericDateTime.
	/// </summary>
	public class GenericDateTime : System.Web.UI.UserControl, BradaTro.Web.Code.ISearchControl
	{
		/// <summary>
		/// Trace category passed with every Trace.WriteLine in this control.
		/// </summary>
		private const string _cat = "SearchControls";
		protected System.Web.UI.WebControls.DropDownList dropComparisonOperator;
		protected System.Web.UI.WebControls.TextBox txtValue;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.HtmlControls.HtmlAnchor lnkCalendar;
		private string clauseType;
		private bool hasTime; //Set within Initialize
		private bool hasTSql; //Set within Initialize

		private void Page_Load(object sender, System.EventArgs e)
		{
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

		public bool Initialize(string clauseType)
		{
			System.Diagnostics.Trace.WriteLine("GenericDateTime: Initializing for type: " + clauseType, _cat);
			this.clauseType = clauseType;
			// These are case-sensitive substring tests, so a type containing both "Time" and
			// "MSSQL" sets both flags. The flags are only ever set to true here, never back to
			// false.
			if (clauseType.IndexOf("Time") >= 0)
			{
				System.Diagnostics.Trace.WriteLine("GenericDateTime: Type is DateTime", _cat);
				hasTime = true;
			}
			if (clauseType.IndexOf("MSSQL") >= 0)
			{
				System.Diagnostics.Trace.WriteLine("GenericDateTime: SQL Server syntax", _cat);
				hasTSql = true;
			}
			return true;
		}

		public void LoadFields()
		{
			dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "Equals"), "="));
			dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "Greater"), ">"));
			dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "Less"), "<"));
			// With hasTime the popup URL carries only the text box's UniqueID; without it,
			// showtime=false is added. Both onclick and onkeypress open the same window and return
			// false, so the anchor does not navigate.
			if (hasTime)
			{
				lnkCalendar.Attributes.Add("onclick","window.open(\"calendar.aspx?control=" + txtValue.UniqueID + "\", \"_blank\", \"top=200; left=400; height=200, width=250, toolbar=no, status=no\"); return false");
				this.lnkCalendar.Attributes.Add("onkeypress","window.open(\"calendar.aspx?control=" + txtValue.UniqueID + "\", \"_blank\", \"top=200; left=400; height=200, width=250, toolbar=no, status=no\"); return false");
			}
			else
			{
				lnkCalendar.Attributes.Add("onclick","window.open(\"calendar.aspx?showtime=false&control=" + txtValue.UniqueID + "\", \"_blank\", \"top=200; left=400; height=200, width=250, toolbar=no, status=no\"); return false");
				this.lnkCalendar.Attributes.Add("onkeypress","window.open(\"calendar.aspx?showtime=false&control=" + txtValue.UniqueID + "\", \"_blank\", \"top=200; left=400; height=200, width=250, toolbar=no, status=no\"); return false");
			}
		}

		public void Reset()
		{
			// -1 clears the selection; the dropdown then reports its first item, "=", as selected.
			dropComparisonOperator.SelectedIndex = -1;
			txtValue.Text = string.Empty;
		}

		public BradaTro.Dal.DalClause BuildClause(bool invert)
		{
			// An empty box means no criterion, so callers get null rather than a clause.
			if (txtValue.Text == "")
				return null;
			else
			{
				BradaTro.Dal.DalClause tblclause = new BradaTro.Dal.DalClause();
				tblclause.Type = clauseType;
				tblclause.Operator = dropComparisonOperator.SelectedValue;
				// For SQL Server types the text is parsed and re-emitted in the "s" sortable
				// pattern yyyy-MM-ddTHH:mm:ss. DateTime.Parse reads the input by the current
				// culture and throws FormatException on text it cannot read. Other types pass the
				// text through unchanged.
				if (hasTSql)
					tblclause.Parameter = System.DateTime.Parse(txtValue.Text).ToString("s");
				else
					tblclause.Parameter = txtValue.Text;
				// Inversion prefixes "!" to the operator, so ">" becomes "!>" and "=" becomes
				// "!=".
				if (invert)
					tblclause.Operator = "!" + tblclause.Operator;
				return tblclause;
			}
		}

		public string DisplayName
		{
			get
			{
				// Use explicit initialization to avoid Design mode problems
				((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
				((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
				// The resource key is built from "Sent" if the type contains it, then "DateTime"
				// or "Date" from hasTime, e.g. "DisplayName.SentDateTime". A null or empty lookup
				// falls back to ToString() plus "." plus the clause type.
				string cat = "";
				if (clauseType.IndexOf("Sent") >= 0)
					cat = "Sent";
				if (hasTime)
					cat += "DateTime";
				else
					cat += "Date";
				string s = StringsProvider1.GetString(this, "DisplayName." + cat);
				if (s == null || s.Length == 0)
					return this.ToString() + "." + clauseType;
				else
					return s;
			}

		}

		public string ClauseType
		{
			get
			{
				return clauseType;
			}
		}
	}
}
