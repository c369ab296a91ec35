/*
 * Shows one page of DalSimpleMessage results in a DataGrid. The host sets DataSource,
 * MessagesCount (the grid's virtual item count), PageSize and the page index, then calls DataBind.
 * Sort clicks, grid page changes and the footer NumericPager update SortField, SortAscending or
 * CurrentPageIndex and then raise RebindCommand, so the host can fetch the matching page and bind
 * again. Sort state and ConnectionId live in view state so they survive postbacks.
 */
namespace BradaTro.Web.UserControls
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using BradaTro.Dal;
	using LANDETRO.Common.Web.Localization;

	/// <summary>
	///		Summary description for searchresults.
	/// </summary>
	public class SearchResults : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.DataGrid dgResults;
		protected System.Web.UI.HtmlControls.HtmlTable tblOptions;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;

		protected System.Web.UI.WebControls.Label txtSortInstructions;

		protected DalSimpleMessagesCollection messages;

		public DalSimpleMessagesCollection DataSource
		{
			set
			{
				messages = value;
				// Blank or whitespace-only subjects are overwritten in place with a localized
				// text, so the collection passed in is changed.
				string subjectText = StringsProvider1.GetString(dgResults,"txtSubject.NoSubject");
				if(value!=null)
				{
					foreach(DalSimpleMessage m in this.messages)
					{
						if(m.Subject.Trim()==string.Empty)
						{
							m.Subject = subjectText;
						}
					}
				}
			}
			get{return messages;}
		}

		public event EventHandler RebindCommand;

		private void OnRebindCommand(EventArgs e)
		{
			if (RebindCommand != null)
				RebindCommand(this, e);
		}

		private string defaultSorting="Date";

		public override void DataBind()
		{
			// A null or empty result hides both the grid and the options table instead of binding.
			if(this.messages==null || this.messages.Count==0)
			{
				this.dgResults.Visible=false;
				this.tblOptions.Visible=false;
				return;
			}
			
			
			this.dgResults.Visible=true;
			this.tblOptions.Visible=true;

			dgResults.DataSource = messages;
			dgResults.DataBind();
		}

		protected override  void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.searchresults_Load);
			this.dgResults.PageIndexChanged += new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.dgResults_PageIndexChanged);
			this.dgResults.SortCommand += new System.Web.UI.WebControls.DataGridSortCommandEventHandler(this.dgResults_SortCommand);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
		}

		private void dgResults_SortCommand(object source, DataGridSortCommandEventArgs e)
		{
			SortField = e.SortExpression;
			// Any sort goes back to the first page.
			dgResults.CurrentPageIndex = 0;
			// Handlers get null EventArgs from both sort and page changes.
			OnRebindCommand(null);
		}

		private void dgResults_PageIndexChanged(object source, DataGridPageChangedEventArgs e)
		{
			dgResults.CurrentPageIndex = e.NewPageIndex;
			OnRebindCommand(null);
		}


		public int MessagesCount
		{
			get{return dgResults.VirtualItemCount;}
			set{dgResults.VirtualItemCount = value;}
		}

		public int PageSize
		{
			get{return dgResults.PageSize;}
			set{dgResults.PageSize = value;}
		}

		public int PageCount
		{
			get{return dgResults.PageCount;}
		}

		public int CurrentPageIndex
		{
			get{return dgResults.CurrentPageIndex;}
			set{dgResults.CurrentPageIndex = value;}
		}

		public string SortField
		{
			set
			{
				// The same field again flips the direction, and a new field starts ascending.
				// Reading SortField here can store the default first. Example: a first click on
				// "Subject" with nothing stored makes the getter save "Date" and set descending,
				// then the new field sets ascending and stores "Subject".
				if(value==SortField)
				{
					this.SortAscending = !this.SortAscending;
				}
				else
				{
					this.SortAscending = true;
				}
				this.ViewState["SortField"] = value;
			}
			get
			{
				object o = this.ViewState["SortField"];
				// A first read with nothing stored saves "Date" and makes the default order
				// descending.
				if(o==null)
				{
					this.SortAscending=false;
					this.ViewState["SortField"] = defaultSorting;
					return defaultSorting;
				}
				else
					return (string)o;
			}
		}

		public bool SortAscending
		{
			set{this.ViewState["SortAscending"] = value;}
			get
			{
				object o = this.ViewState["SortAscending"];
				if(o==null)
				{
					
					return true;
				}
				else
					return (bool)o;
			}
		}

		public int ConnectionId
		{
			set{this.ViewState["ConnectionId"] = value;}
			get
			{
				
					// Unboxing throws when nothing is stored, so the host must assign ConnectionId
					// before any read.
					return (int)this.ViewState["ConnectionId"];
				
			}
		}

		private void searchresults_Load(object sender, System.EventArgs e)
		{
			if(this.Page.IsPostBack)
			{
				// Event handlers are not kept between requests, so on each postback the footer
				// pager's PageChanged is wired again. Controls[0] is the grid's table, whose
				// children are its rows.
				if(this.dgResults.Controls.Count>0)
				{
					foreach(DataGridItem oDgi in this.dgResults.Controls[0].Controls)
					{
						//the footer holds the pager of the grid							
						if(oDgi.ItemType==ListItemType.Footer)
						{
							NumericPager pager = oDgi.FindControl("ctlPager") as NumericPager;
							if(pager!=null)
							{
								pager.PageChanged += new NumericPager.PageChangeHandler(this.pager_PageChanged);
							}
						}
					}
				}
			}
		}

		private void pager_PageChanged(object sender, int iNewPage)
		{
			// The pager's page number is wrapped as grid page-change arguments so both paging
			// paths share one handler.
			DataGridPageChangedEventArgs obj = new DataGridPageChangedEventArgs(sender,iNewPage);
			this.dgResults_PageIndexChanged(this.dgResults,obj);
		}

	}
}
