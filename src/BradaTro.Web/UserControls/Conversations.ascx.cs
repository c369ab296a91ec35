/*
 * User control that shows conversation threads in a paged DataGrid and, for the one row in edit
 * mode, that thread's messages in a tree. It fetches no data itself. It raises RebindThreads and
 * RebindMessages so the host sets ThreadsDataSource or MessagesDataSource, then binds the grid or
 * tree. Opening a row rebinds threads, sets up tree columns, requests that thread's messages, then
 * encodes and shortens their fields before binding and expanding the tree. Clicking a tree node
 * raises MessageSelected with the node key.
 */
using System;
using System.Data;
using System.Drawing;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using LANDETRO.WebComponents.aspnetTREE;
using BradaTro.Web.Code;
using TreeView = LANDETRO.WebComponents.aspnetTREE.TreeView;

namespace BradaTro.Web.UserControls
{
	/// <summary>
	///		Summary description for Conversations.
	/// </summary>
	public class Conversations : System.Web.UI.UserControl
	{
		private const string _cat = "WebConversations";
		protected BradaTro.Dal.DalMessagesDataSet DS;
		protected LANDETRO.WebComponents.aspnetTREE.TreeView tvMessages;
		protected System.Web.UI.WebControls.DataGrid dgThreads;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected BradaTro.Dal.DalThreadsCollection threads;
		/// <summary>
		/// When true, each row's topic link shows one fixed localized caption, and the setter hides
		/// the header and pager.
		/// </summary>
		protected bool bSingleThread = false;

		private void InitializeComponent()
		{    
			this.DS = new BradaTro.Dal.DalMessagesDataSet();
			((System.ComponentModel.ISupportInitialize)(this.DS)).BeginInit();
			this.dgThreads.ItemCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.dgThreads_ItemCommand);
			this.dgThreads.PageIndexChanged += new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.dgThreads_PageIndexChanged);
			this.dgThreads.CancelCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.dgThreads_CancelCommand);
			this.dgThreads.EditCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.dgThreads_EditCommand);
			this.dgThreads.ItemDataBound += new System.Web.UI.WebControls.DataGridItemEventHandler(this.dgThreads_ItemDataBound);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			// 
			// DS
			// 
			this.DS.DataSetName = "DalMessagesDataSet";
			this.DS.Locale = new System.Globalization.CultureInfo("en-US");
			this.Load += new System.EventHandler(this.Page_Load);
			((System.ComponentModel.ISupportInitialize)(this.DS)).EndInit();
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

		#endregion

		#region events
		public delegate void TreeClickHandler(object sender, string strID);
		public event TreeClickHandler MessageSelected;

		/// <summary>
		/// useCache is false only from the Refresh command. Paging, edit and cancel all pass true.
		/// </summary>
		public delegate void ThreadsRebindHandler(object sender, bool useCache);
		public event ThreadsRebindHandler RebindThreads;

		public delegate void MessagesRebindHandler(object sender, int threadId);
		public event MessagesRebindHandler RebindMessages;
		#endregion
		#region properties
		public bool ShowHeader
		{
			get{return dgThreads.ShowHeader;}
			set{dgThreads.ShowHeader = value;}
		}

		public bool ShowPager
		{
			get{return dgThreads.ShowFooter;}
			// Paging and the footer are switched together because the NumericPager lives in the
			// footer. The getter reports the footer flag.
			set{dgThreads.AllowPaging = value; dgThreads.ShowFooter = value;}
		}

		public bool ShowSingleThread
		{
			get{return bSingleThread;}
			set
			{ 
				bSingleThread = value; 
				// Only true changes the grid. Setting false leaves the header and pager as they
				// were.
				if(bSingleThread)
				{
					ShowPager = false;
					ShowHeader = false;
				}
			}
		}
		public int ThreadsCount
		{
			get{return dgThreads.VirtualItemCount;}
			set{dgThreads.VirtualItemCount = value;}
		}

		public int CurrentPageIndex
		{
			get{return dgThreads.CurrentPageIndex;}
			set{dgThreads.CurrentPageIndex = value;}
		}
		public int PageSize
		{
			get{return dgThreads.PageSize;}
			set{dgThreads.PageSize = value;}
		}
		public int PageCount
		{
			get{return dgThreads.PageCount;}
		}

		private void OnRebindThreads(bool useCache)
		{
			if(RebindThreads!=null)
			{
				RebindThreads(this, useCache);
			}
		}

		private void OnMessageSelected(string strID)
		{
			if(MessageSelected!=null)
			{
				MessageSelected(this, strID);
			}
		}

		private void OnRebindMessages(int threadId)
		{
			if(RebindMessages!=null)
			{
				RebindMessages(this, threadId);
			}
		}

		public BradaTro.Dal.DalThreadsCollection ThreadsDataSource
		{
			get
			{
				return threads;
			}
			set
			{
				threads = value;
                // Threads whose topic is empty or only whitespace get the localized no-subject
                // text. This changes the assigned collection's objects in place.
                string strInvalidSubject = StringsProvider1.GetString(dgThreads, "Messages.NoSubject");
                foreach(BradaTro.Dal.DalThread thread in threads)
                {
                    if(thread.Topic.Trim().Equals(""))
                    {
                        thread.Topic=strInvalidSubject;
                    }
                }
			}
		}
		public BradaTro.Dal.DalMessagesDataSet MessagesDataSource
		{
			get{return DS;}
			set
			{
				// Constraints are switched off to clear the rows and back on before merging, so
				// the same DS instance keeps being used while its message rows are replaced by
				// those in value.
				DS.EnforceConstraints = false;
				DS.DalMessages.Clear();
				DS.EnforceConstraints = true;
				DS.Merge(value);
			}
		}
		#endregion
		public void ResetControls()
		{
			// -1 means no row is in edit mode, which AddTreeHeaders treats as there being no tree.
			dgThreads.EditItemIndex = -1;
			CurrentPageIndex = 0;
		}

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Runs on every load, before postback events, so the edit row's tree has its columns
			// and node-click handler when its event fires.
			AddTreeHeaders();
			if(this.Page.IsPostBack)
			{
				// add items' events
				NumericPager pager = null;
				// Controls[0] is the grid's inner table. On postback the footer's pager has its
				// PageChanged handler attached again so page clicks reach pager_PageChanged.
				foreach(DataGridItem dgi in dgThreads.Controls[0].Controls)
				{
					if(dgi.ItemType == ListItemType.Footer) 
					{
						pager = dgi.FindControl("ctlPager") as NumericPager;
						if(pager!=null)
						{
							pager.PageChanged+=new NumericPager.PageChangeHandler(pager_PageChanged);
						}
					}
				}
			}
		}

		public override void DataBind()
		{
			base.DataBind();
		}

		private TreeView AddTreeHeaders()
		{
			if(dgThreads.EditItemIndex == -1)
				return null;
			// Assumes the edit template contains a tree control with the ID tvMessages. Without it
			// the next line throws.
			TreeView tvMessages = (TreeView)dgThreads.Items[dgThreads.EditItemIndex].FindControl("tvMessages");
			tvMessages.TreeColumnText = this.StringsProvider1.GetString(dgThreads, "Messages.Subject");
			tvMessages.AddHeader(StringsProvider1.GetString(dgThreads, "Messages.From"), "", typeof(string), "From", "left", Unit.Parse("200"));
			tvMessages.AddHeader(StringsProvider1.GetString(dgThreads, "Messages.To"), "", typeof(string), "Recipients", "left", Unit.Parse("200"));
			// Dates use a localized format string. The SZText column named here is created by
			// RefreshMessages.
			tvMessages.AddHeader(StringsProvider1.GetString(dgThreads, "Messages.Date"), StringsProvider1.GetString(dgThreads, "Messages.Date.FORMAT"), typeof(DateTime), "DT", "left", Unit.Parse("105"));
			tvMessages.AddHeader(StringsProvider1.GetString(dgThreads, "Messages.Size"), "", typeof(string), "SZText", "left", Unit.Parse("50"));
			tvMessages.SelectedNodeChanged += new EventHandler(TreeView_SelectedNodeChanged);
			return tvMessages;
		}

		private void RefreshMessages(TreeView tvMessages)
		{
			// SZText is added once as a computed column: the size divided by 1024, converted to an
			// integer, followed by ' KB'.
			if(DS.DalMessages.Columns["SZText"]==null)
			{
				DataColumn szMsg = new DataColumn("SZText");
				szMsg.Expression = "Convert(Size/1024, 'System.Int32') + ' KB'";
				szMsg.DataType = typeof(string);
				DS.DalMessages.Columns.Add(szMsg);
			}

			string noSubjectText = StringsProvider1.GetString(dgThreads, "Messages.NoSubject");
			foreach(BradaTro.Dal.DalMessagesDataSet.DalMessagesRow msg in DS.DalMessages)
			{
                // Subjects longer than 50 characters are cut before encoding and get '...'
                // appended, so an HTML entity is never split. For example, a 60-character subject
                // shows its first 50 characters plus '...'.
                if (msg.IsSubjectNull() || msg.Subject.Trim().Equals("") )
				{
					msg.Subject=noSubjectText;
                }
                else if (msg.Subject.Length > 50)
				{
					msg.Subject = System.Web.HttpUtility.HtmlEncode(msg.Subject.Substring(0, 50))+"...";
				}
				else
				{
					msg.Subject = System.Web.HttpUtility.HtmlEncode(msg.Subject);
				}
				// need to encode strings so that when placed into treeview's html context, they will not break it.
				if(!msg.IsRecipientsNull())
				{
					msg.Recipients = System.Web.HttpUtility.HtmlEncode(msg.Recipients);
				}
				if(!msg.IsFromNull())
				{
					msg.From = System.Web.HttpUtility.HtmlEncode(msg.From);
				}
			}
			// Subject and ID are the column names given to the tree binding, after all rows have
			// been adjusted.
			tvMessages.DataSetBind(DS, "DalMessages", "Subject", "ID");
		}

		private void dgThreads_EditCommand(object source, DataGridCommandEventArgs e)
		{
			// Order matters. The edit index is set and threads rebound before DataBind so the edit
			// row exists. Only then can AddTreeHeaders find its tree. Messages must also be
			// requested before RefreshMessages reads DS.
			dgThreads.EditItemIndex = e.Item.ItemIndex;
			// The thread id comes from the grid's data key for the clicked row.
			int threadId = int.Parse(dgThreads.DataKeys[e.Item.ItemIndex].ToString());

			OnRebindThreads(true);
			dgThreads.DataBind();

			TreeView tvMessages = AddTreeHeaders();
			OnRebindMessages(threadId);
			RefreshMessages(tvMessages);
			tvMessages.ExpandAll();
		}

		private void dgThreads_CancelCommand(object source, DataGridCommandEventArgs e)
		{
			// Leaves edit mode and rebinds from cached data, which removes the message tree.
			dgThreads.EditItemIndex = -1;
			OnRebindThreads(true);
			dgThreads.DataBind();
		}

		private void TreeView_SelectedNodeChanged(object sender, EventArgs e)
		{
			LANDETRO.WebComponents.aspnetTREE.TreeViewNodeClickEventArgs eventArgs = (TreeViewNodeClickEventArgs)e;
			OnMessageSelected(eventArgs.Node.Key);
		}

		private void dgThreads_ItemCommand(object source, DataGridCommandEventArgs e)
		{
			if(e.CommandName == "Refresh")
			{
				// Returns to page 0 with no row open and asks the host for fresh, uncached
				// threads.
				ResetControls();
				OnRebindThreads(false);
				dgThreads.DataBind();
			}

		}

		private void dgThreads_PageIndexChanged(object source, DataGridPageChangedEventArgs e)
		{
			// The open row is closed because its index would refer to a different thread on the
			// new page.
			dgThreads.EditItemIndex = -1;
			dgThreads.CurrentPageIndex = e.NewPageIndex;
			OnRebindThreads(true);
			dgThreads.DataBind();
		}
		private void pager_PageChanged(object sender, int iNewPage)
		{
			// Turns the pager's page number into the grid's own page-change path so both pagers
			// behave the same.
			DataGridPageChangedEventArgs ev = new DataGridPageChangedEventArgs(sender, iNewPage);
			dgThreads_PageIndexChanged(dgThreads, ev);
		}
		private void dgThreads_ItemDataBound(object sender, DataGridItemEventArgs e)
		{
            if (ShowSingleThread)
            {
                LinkButton link = null;
                // Tries the normal row's link first, then the edit row's link. Header and pager
                // rows have neither, so they are skipped.
                link = (LinkButton)e.Item.FindControl("lnkTopic");
                if (link == null)
                {
                    link = (LinkButton)e.Item.FindControl("lnkTopicEdit");
                }
                if (link != null)
                {
                    link.Text = StringsProvider1.GetString(dgThreads, "Topic.Single");
                    link.ToolTip = StringsProvider1.GetString(dgThreads, "Topic.Single");
                }

            }


		}
	}
}
