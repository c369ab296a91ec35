/*
 * Replaces a page's content with an error panel and renders the page at once. Every DisplayMessage
 * overload passes its arguments on to the four-argument form. That form walks the page's top-level
 * controls, rebinds any Header if asked, empties each HtmlForm and adds a newly loaded
 * ErrorMessage control that carries the text and event id. It then renders the whole page to the
 * response. Message and EventId keep their values only in the two labels.
 */
namespace BradaTro.Web.UserControls
{
    using System;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    using LANDETRO.Common;

    public class ErrorMessage : System.Web.UI.UserControl
    {
      

        public static void DisplayMessage(Page page, LocalizedException le)
        {
            // Uses the exception's localized text and event log id, and shows the header.
            DisplayMessage(page, le.GetLocalizedMessage(), le.GetMessageEventLogID(), true);
        }

        public static void DisplayMessage(Page page, LocalizedException le, bool showHeader)
        {
            DisplayMessage(page, le.GetLocalizedMessage(), le.GetMessageEventLogID(), showHeader);
        }
        
        public static void DisplayMessage(Page page, string message)
        {
            // An event id of 0 leaves the id label empty.
            DisplayMessage(page, message, 0, true);
        }

        public static void DisplayMessage(Page page, string message, int eventId, bool showHeader)
        {
            // Writes straight to the response's output writer.
            HtmlTextWriter output = new HtmlTextWriter(page.Response.Output);
            
            // Only direct children of the page are checked, so a form or header nested inside
            // another control is not found.
            foreach (Control form in page.Controls)
            {
                if ( form is Header )
                {
                    if ( showHeader )
                    {
                        (form as Header).DataBind();
                    }
                }
                if ( form is HtmlForm )
                {
                    // Removes all of the form's existing content, so only the error control
                    // renders inside it.
                    form.Controls.Clear();
                    
                    ErrorMessage em = ( ErrorMessage )page.LoadControl("~/UserControls/ErrorMessage.ascx");
                    em.Message = message;
                    em.EventId = eventId;
                    form.Controls.Add(em);
                    
                }
            }
            page.RenderControl(output);
        }

		#region UI Elements
        protected System.Web.UI.WebControls.Label txtEventId;
        protected System.Web.UI.WebControls.Label txtError;
        #endregion
  
        protected string Message
        {
            get
            {
                return txtError.Text;
            }
            set
            {
                txtError.Text = value;
            }
        }

        protected int EventId
        {
            get
            {
                if ( txtEventId.Text.Length > 0 )
                {
                    // Strips the two-character ": " suffix the setter adds, so "42: " parses back
                    // to 42; label text set any other way could make int.Parse throw.
                    return int.Parse(txtEventId.Text.Substring(0, txtEventId.Text.Length - 2));
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // Zero or negative ids clear the label, and the getter then returns 0.
                if ( value > 0 )
                {
                    txtEventId.Text = value + ": ";
                }
                else
                {
                    txtEventId.Text = "";
                }
            }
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
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {    
        }
    }
}
