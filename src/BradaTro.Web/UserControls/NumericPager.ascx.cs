/*
 * Renders page-number links through a repeater and reports clicks through PageChanged. The host
 * sets PageCount, CurrentPage and optionally MaxPagesDisplay, then calls DataBind, which rebuilds
 * the button list in Fill. Pages are split into groups of MaxPagesDisplay and only the current
 * group is listed, with first, last and ellipsis jumps to the neighbouring groups and previous and
 * next arrows. A Navigate command parses the button's argument as the zero-based page, stores it
 * in CurrentPage and raises PageChanged; the host must rebind to show the new set. None of these
 * settings are kept in view state.
 */
namespace BradaTro.Web.UserControls
{
    using System;
    using System.Collections;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class NumericPager : System.Web.UI.UserControl
    {
        protected System.Web.UI.WebControls.LinkButton butNav;
            protected System.Web.UI.WebControls.Repeater rpButtons;

        /// <summary>
        /// Filled by Fill with PagerButton items; it stays null until a bind with a PageCount above
        /// zero.
        /// </summary>
        protected ArrayList m_arrButtons = null;
        /// <summary>
        /// Group size; a value of zero would make Fill divide by zero.
        /// </summary>
        protected int m_iMaxNumbers = 10;
        protected int m_iTotal = 0;
        /// <summary>
        /// Zero-based page index. With -1, Fill lists the first group with no page selected, plus a
        /// "&gt;" that points to page 0.
        /// </summary>
        protected int m_iCurrent = -1;

        private void InitializeComponent()
        {
            this.rpButtons.ItemCommand += new RepeaterCommandEventHandler(rpButtons_ItemCommand);
            this.Load += new System.EventHandler(this.Page_Load);
        }

        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
		
        public delegate void PageChangeHandler(object sender, int iNewPage);
        public event PageChangeHandler PageChanged;

        public int PageCount
        {
            get
            {
                return m_iTotal;
            }

            set
            {
                m_iTotal = value;
            }
        }

        public int MaxPagesDisplay
        {
            get
            {
                return m_iMaxNumbers;
            }

            set
            {
                m_iMaxNumbers = value;
            }
        }

        public int CurrentPage
        {
            get
            {
                return m_iCurrent;
            }

            set
            {
                m_iCurrent = value;
            }
        }

        private void Page_Load(object sender, System.EventArgs e)
        {
        }

        public override void DataBind()
        {
            base.DataBind();

            Fill();

            rpButtons.DataSource = m_arrButtons;
            rpButtons.DataBind();
        }

        private void Fill()
        {
            // Clears the old list before the early return, so a PageCount of 0 binds an empty list
            // instead of stale buttons.
            if ( m_arrButtons != null )
            {
                m_arrButtons.Clear();
            }

            if ( m_iTotal == 0 )
            {
                return;
            }

            m_arrButtons = new ArrayList(m_iTotal);

            // Example with 10 per group, 25 pages and current page 13: group 1, last group index
            // 2, giving <, 1, ... (to 9), 11–20 with 14 selected, ... (to 20), 25, > .
            int iGroup = m_iCurrent / m_iMaxNumbers;
            // This is the index of the last group, not a count of groups.
            int iGroupsCount = (m_iTotal - 1) / m_iMaxNumbers;

            if ( m_iCurrent > 0 )
            {
                m_arrButtons.Add(new PagerButton("<", (m_iCurrent - 1).ToString(), false));
            }

            if ( iGroup > 0 )
            {
                m_arrButtons.Add( new PagerButton("1", "0", false));
                // The leading ellipsis jumps to the last page of the previous group.
                m_arrButtons.Add( new PagerButton("...", (iGroup * m_iMaxNumbers - 1).ToString(), false));
            }

            for ( int i = iGroup * m_iMaxNumbers; i < (iGroup + 1) * m_iMaxNumbers && i < m_iTotal ;i++ )
            {
                m_arrButtons.Add( new PagerButton((i + 1).ToString(), i.ToString(), (i == m_iCurrent)));
            }

            if ( iGroup < iGroupsCount )
            {
                // The trailing ellipsis jumps to the first page of the next group; the last-page
                // button shows PageCount as its text but carries PageCount - 1.
                m_arrButtons.Add( new PagerButton("...", ((iGroup + 1) * m_iMaxNumbers).ToString(), false));
                m_arrButtons.Add( new PagerButton(m_iTotal.ToString(), (m_iTotal - 1).ToString(), false));
            }

            if ( m_iCurrent < m_iTotal - 1 )
            {
                m_arrButtons.Add( new PagerButton(">", (m_iCurrent + 1).ToString(), false));
            }
        }

        private void OnPageChanged( int iPage )
        {
            if ( PageChanged != null )
            PageChanged(this, iPage);
        }

        private void rpButtons_ItemCommand(object source, System.Web.UI.WebControls.RepeaterCommandEventArgs e)
        {
            if ( e.CommandName == "Navigate" )
            {
                // The argument is the zero-based page number that Fill stored as the button's Arg.
                this.CurrentPage = int.Parse(e.CommandArgument.ToString());
                OnPageChanged(CurrentPage);
            }
        }
    }

	/// <summary>
	/// Read-only item for the repeater: Text is the label, Arg holds the zero-based target page as
	/// text, and Selected marks the current page.
	/// </summary>
	class PagerButton
	{
		private string m_strText;
		private string m_strArg;
		private bool   m_isSelected;

		public PagerButton( string strText, string strArg, bool isSelected )
		{
			m_strText = strText;
			m_strArg = strArg;
			m_isSelected = isSelected;
		}

		public string Text
		{
			get
			{
				return m_strText;
			}
		}

		public string Arg
		{
			get
			{
				return m_strArg;
			}
		}

		public bool Selected
		{
			get
			{
				return m_isSelected;
			}
		}
	}
}
