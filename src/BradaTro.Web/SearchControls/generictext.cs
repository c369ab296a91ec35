/*
 * A search-form user control for text criteria that builds a DalClause from an operator choice
 * (equals or LIKE) and typed text. Initialize stores the clause type, which LoadFields,
 * BuildClause and DisplayName test by substring, so it must be called before them. For LIKE,
 * BuildClause escapes pattern characters in one of two styles, chosen by whether the type contains
 * "MSSQL". It then wraps the result in % signs.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace BradaTro.Web.SearchControls
{
	/// <summary>
	///		Summary description for GenericText.
	/// </summary>
	public class GenericText : System.Web.UI.UserControl, BradaTro.Web.Code.ISearchControl
	{
		private const string _cat = "SearchControls";
		protected System.Web.UI.WebControls.DropDownList dropComparisonOperator;
		protected System.Web.UI.WebControls.TextBox txtValue;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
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
			System.Diagnostics.Trace.WriteLine("GenericText: Initializing for type: " + clauseType, _cat);
			this.clauseType = clauseType;
			return true;
		}

		public void LoadFields()
		{
			// Subject types list LIKE first, so with no choice made the dropdown reports LIKE as
			// selected; all other types default to equals.
			if (clauseType.IndexOf("Subject") < 0)
			{
				dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "Equals"), "="));
				dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "Like"), "LIKE"));
			}
			else
			{
				dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "Like"), "LIKE"));
				dropComparisonOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropComparisonOperator, "Equals"), "="));
			}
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
				tblclause.Operator = dropComparisonOperator.SelectedValue;
				// Escaping is decided on the operator before the "!" prefix is added, so an
				// inverted LIKE is escaped too. Only this branch trims; equals keeps the raw text.
				if (tblclause.Operator == "LIKE")
				{
					string in_s = txtValue.Text;
					// Backslashes are doubled first so the backslashes added before %, _, ^, [ and
					// ] are not doubled again. For example, "50%_off" becomes "50\%\_off" and the
					// parameter "%50\%\_off%".
					if (clauseType.IndexOf("MSSQL") >= 0)
						in_s = in_s.Trim().Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")
							.Replace("^","\\^").Replace("[","\\[").Replace("]","\\]");
					else
						in_s = EscapeBracketLike(in_s.Trim());
					tblclause.Parameter = '%' + in_s + '%';
				}
				else
					tblclause.Parameter = txtValue.Text;
				if (invert)
					tblclause.Operator = "!" + tblclause.Operator;
				return tblclause;
			}
		}

		/// <summary>
		/// Wraps each of * [ ] ? # ! % _ in square brackets and leaves other characters as they
		/// are; "a_b?" becomes "a[_]b[?]".
		/// </summary>
		private static string EscapeBracketLike(string s)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (char c in s)
			{
				if ("*[]?#!%_".IndexOf(c) >= 0)
					sb.Append('[').Append(c).Append(']');
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		public string DisplayName
		{
			get
			{
				((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
				((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
				// Later tests overwrite earlier ones, so a type matching several names takes the
				// last match: Attachment over MessageID over Subject over Recipient over From.
				// With no match the key is just "DisplayName.".
				string category = "";
				if (clauseType.IndexOf("From") >= 0)
					category = "From";
				if (clauseType.IndexOf("Recipient") >= 0)
					category = "Recipient";
				if (clauseType.IndexOf("Subject") >= 0)
					category = "Subject";
				if (clauseType.IndexOf("MessageID") >= 0)
					category = "MessageId";
				if (clauseType.IndexOf("Attachment") >= 0)
					category = "Attachment";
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
