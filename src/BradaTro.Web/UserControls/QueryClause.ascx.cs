/*
 * A single search-clause row. The field picker selects one entry of the SearchControlHolder array
 * given to Initialize or Reset. LoadSearchControl then builds a fresh instance of that entry's
 * control, puts it in the placeholder and keeps it as the ISearchControl that BuildClause later
 * asks for a DalClause. The operator picker's AND or AND NOT value becomes the excluded flag.
 * Page_Load builds the control only if LoadFields or a field change has not already done so in the
 * request.
 */
namespace BradaTro.Web.UserControls
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using LANDETRO.Common.Web.Localization;
	using BradaTro.Web.Code;

	/// <summary>
	///		Summary description for QueryClause.
	/// </summary>
	public class QueryClause : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.DropDownList dropBooleanOperator;		
		protected System.Web.UI.WebControls.DropDownList dropField;
		protected System.Web.UI.WebControls.PlaceHolder phClause;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;

		/// <summary>
		/// dropField items are added one per entry in array order, so a selected index points
		/// straight into this array.
		/// </summary>
		SearchControlHolder[] searchClauses;
		ISearchControl searchControl;
		/// <summary>
		/// Set by LoadSearchControl so Page_Load does not build the clause control a second time.
		/// </summary>
		bool controlLoaded=false;

		private void Page_Load(object sender, System.EventArgs e)
		{			
			if(!controlLoaded)
			{
				LoadSearchControl(false);
			}
		}

		protected override  void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{
			this.dropField.SelectedIndexChanged += new System.EventHandler(this.dropField_SelectedIndexChanged);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);

		}

		public void Initialize(SearchControlHolder[] searchClauses)
		{
			this.searchClauses = searchClauses;
		}

		public bool DisplayBoolean
		{
			get			
			{
				// An unset value counts as true.
				if(this.ViewState["DisplayBoolean"]==null)
				{
					return true;
				}
				else
				{
					return (bool)this.ViewState["DisplayBoolean"];
				}
			}
			set
			{				
				this.ViewState["DisplayBoolean"] = value;
				// The operator picker is shown or hidden to match the assigned value.
				dropBooleanOperator.Visible = value;
			}
		}
	
		public void LoadFields(bool firstControl)
		{
			//add boolean conditions
			dropBooleanOperator.Items.Clear();
			// Item values are the literal operator strings, and BuildClause compares against "AND
			// NOT".
			dropBooleanOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropBooleanOperator,"And"),"AND"));			
			dropBooleanOperator.Items.Add(new ListItem(StringsProvider1.GetString(dropBooleanOperator,"AndNot"),"AND NOT"));

			dropField.Items.Clear();

			if(searchClauses==null)
			{
				return;
			}

			foreach(SearchControlHolder item in searchClauses)
			{

				ListItem li = new ListItem(item.DisplayName,item.ClauseType);
				// On the first row only, an entry whose ClauseType contains "Subject" becomes the
				// default choice; ClearSelection keeps a single item selected.
				if(item.ClauseType.IndexOf("Subject")>=0)
				{
					if(firstControl)
					{
						dropField.ClearSelection();
						li.Selected = true;
					}
				}
				dropField.Items.Add(li);
			}
			// Only the first row builds its clause control here, with bind set to true.
			if(firstControl)
			{
				LoadSearchControl(true);
			}
		}

		public BradaTro.Dal.DalClause BuildClause()
		{
			if(searchControl!=null)
			{				
				//build boolean conditions
				bool excluded = dropBooleanOperator.SelectedValue=="AND NOT";
				// excluded is true only for AND NOT; with no control loaded the method returns
				// null.
				return searchControl.BuildClause(excluded);

			}
			return null;
		}

		public void Reset(SearchControlHolder[] searchClauses,bool firstControl)
		{
			this.searchClauses = searchClauses;
			phClause.Controls.Clear();
			LoadFields(firstControl);
		}

		private void dropField_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			LoadSearchControl(true);
		}
		
		private void LoadSearchControl(bool bind)
		{
			// The placeholder is emptied first so it holds at most one clause control; with no
			// selection it stays empty and controlLoaded stays false.
			phClause.Controls.Clear();
			if(dropField.SelectedIndex<0)
			{
				return;
			}
			object t = searchClauses[dropField.SelectedIndex].Control;

			if(t!=null)
			{
				// The holder's Control is used only for its runtime type: a new instance is made
				// with the parameterless constructor.
				object obj = Activator.CreateInstance(t.GetType());
				searchControl = obj as ISearchControl;
				
				if(searchControl!=null)
				{			
					searchControl.Initialize(dropField.SelectedValue);					
					System.Web.UI.UserControl c = obj as System.Web.UI.UserControl;
					if(c!=null)
					{
						c.InitializeAsUserControl(this.Page);
						// A fixed ID gives the child the same naming on every request.
						c.ID = "scontrol";
						phClause.Controls.AddAt(0,c);
					}
					// The child's LoadFields runs only when bind is true, that is from LoadFields
					// on the first row or a field change, never from Page_Load.
					if(bind)
					{
						searchControl.LoadFields();
					}		
				
				}
			}

			controlLoaded = true;
			
		}
	}
}
