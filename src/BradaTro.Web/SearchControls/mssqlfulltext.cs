/*
 * A search-form user control that builds full-text DalClauses from an operator choice and query
 * text. Initialize stores the clause type, which DisplayName tests by substring. LoadFields adds
 * three operators and hooks the help link to the operator dropdown. BuildClause returns null for
 * an empty box, rewrites the simple mode into a quoted CONTAINS prefix term and passes other
 * modes' text through unchanged.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace BradaTro.Web.SearchControls
{
	/// <summary>
	///		Summary description for MSSqlFullText.
	/// </summary>
	public class MSSqlFullText : System.Web.UI.UserControl, BradaTro.Web.Code.ISearchControl
	{
		private const string _cat = "SearchControls";
		protected System.Web.UI.WebControls.DropDownList dropComparisonOperator;
		protected System.Web.UI.WebControls.TextBox txtValue;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.HtmlControls.HtmlAnchor lnkHelp;
		private string clauseType;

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
			System.Diagnostics.Trace.WriteLine("MSSqlFullText: Initializing for type: " + clauseType, _cat);
			this.clauseType = clauseType;
			return true;
		}

		public void LoadFields()
		{
			// CONTAINS_SIMPLE is added first, so it is what the dropdown reports after Reset or
			// when nothing is chosen. The help link passes the dropdown's UniqueID to the client
			// function OpenHelp on click or key press, and returns false to block navigation.
			dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "CONTAINS_SIMPLE"), "CONTAINS_SIMPLE"));
			dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "CONTAINS"), "CONTAINS"));
			dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "FREETEXT"), "FREETEXT"));
			lnkHelp.Attributes.Add("onclick","OpenHelp('" + dropComparisonOperator.UniqueID + "');return false;");
			this.lnkHelp.Attributes.Add("onkeypress","OpenHelp('" + dropComparisonOperator.UniqueID + "');return false;");
		}

		public void Reset()
		{
			dropComparisonOperator.SelectedIndex = -1;
			txtValue.Text = string.Empty;
		}

		public BradaTro.Dal.DalClause BuildClause(bool invert)
		{
			if (txtValue.Text == "")
				return null;
			else
			{
				BradaTro.Dal.DalClause tblclause = new BradaTro.Dal.DalClause();
				tblclause.Type = clauseType;
				// Quotes and asterisks are stripped, so the only quotes left are the surrounding
				// pair and the only * is the trailing one. For example, input " sales rep "
				// becomes the parameter "sales rep*" with operator CONTAINS.
				if (dropComparisonOperator.SelectedValue == "CONTAINS_SIMPLE")
				{
					tblclause.Operator = "CONTAINS";
					string in_s = txtValue.Text.Trim().Replace("\"","").Replace("*","");
					tblclause.Parameter = "\"" + in_s + "*\"";
				}
				else
				{
					tblclause.Operator = dropComparisonOperator.SelectedValue;
					tblclause.Parameter = txtValue.Text;
				}
				// The "!" prefix is applied after the rewrite, so an inverted simple search yields
				// "!CONTAINS".
				if (invert)
					tblclause.Operator = "!" + tblclause.Operator;
				return tblclause;
			}
		}

		public string DisplayName
		{
			get
			{
				((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
				((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
				string category = "";
				// Subject is tested last and wins if the type also contains Body; no match gives
				// the key "DisplayName.".
				if (clauseType.IndexOf("Body") >= 0)
					category = "Body";
				if (clauseType.IndexOf("Subject") >= 0)
					category = "Subject";
				string s = StringsProvider1.GetString(this, "DisplayName." + category);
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
