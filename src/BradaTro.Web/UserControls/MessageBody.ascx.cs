/*
 * Holds a DalMessage for display and exposes its id, database id and S/MIME flags for the
 * control's bindings. Each derived property returns 0 or false while no message is set. When the
 * body is shown and PrintMode is on, DataBind clears the top panel and registers a startup script
 * before the usual binding runs. That script calls DisplayBody with the panel's client id and a
 * body.aspx address for this message.
 */
namespace BradaTro.Web.UserControls
{
    using System;
    using BradaTro.Dal;

    public class MessageBody : System.Web.UI.UserControl
    {
            protected System.Web.UI.WebControls.Label txtBody;
        protected System.Web.UI.WebControls.Image imgEncrypted;
        protected System.Web.UI.WebControls.Image imgSigned;
        protected System.Web.UI.WebControls.Label txtEncrypted;
        protected System.Web.UI.WebControls.Label txtSigned;
        protected System.Web.UI.WebControls.Panel pnlSMIME;
        protected System.Web.UI.WebControls.Panel pnlBody;
        protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
        /// <summary>
        /// Set through DataSource; it stays null until the host assigns a message.
        /// </summary>
        protected DalMessage message;
        protected System.Web.UI.WebControls.Panel pnlTop;

        private bool printMode = false;

        private void Page_Load(object sender, System.EventArgs e)
        {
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
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
            this.Load += new System.EventHandler(this.Page_Load);

        }

        public DalMessage DataSource
		{
			set
			{
				this.message = value;
			}
			get
			{
				return this.message;
			}
		}

        public bool PrintMode
        {
            get
            {
                return printMode;
			}
            set
            {
                printMode = value;
			}
		}

        public int ConnectionId
        {
            get
            {
                int tmpMessageId = 0;
                if ( this.message == null )
                    return tmpMessageId;

                // Read from the message's own source connection, not from any value the host
                // passes in.
                return this.message.SourceConnection.GetDatabaseId();
            }
        }

        public int MessageId
        {
            get
            {
                int tmpMessageId = 0;
                if ( this.message == null )
                    return tmpMessageId;
                
                return this.message.MessageId;
            }
        }

        /// <summary>
        /// Encrypted messages hide the body; with no message, Encrypted is false, so ShowBody is
        /// true.
        /// </summary>
        public bool ShowBody
        {
            get
            {
                return (!Encrypted);
            }
        }

        public bool Encrypted
        {
            get
            {
                bool tmpEnc = false;
                if ( this.message == null )
                    return tmpEnc;
                
                return this.message.Encrypted;
            }
        }

        public bool Signed
        {
            get
            {
                bool tmpSign = false;
                if ( this.message == null )
                    return tmpSign;
                
                return this.message.Signed;
            }
        }

        public override void DataBind()
        {
            // Both conditions must hold; an encrypted message or normal display mode skips the
            // script.
            if (ShowBody && PrintMode)
            {
                this.pnlTop.Controls.Clear();
                
				// For example, message 15 on database 2 gives
				// body.aspx?id=15&ConnectionId=2&cp=utf-8&print=true.
				string target = string.Format("body.aspx?id={0}&ConnectionId={1}&cp=utf-8&print=true", MessageId, ConnectionId);
                // The panel's client id goes into the call unquoted, while the address goes in
                // single quotes.
                string scr = string.Format("<script language=\"javascript\">DisplayBody({0},'{1}')</script>", pnlTop.ClientID, target);
                // Registered under the key DumpBody, so a second registration with that key in the
                // same request is ignored.
                this.Page.RegisterStartupScript("DumpBody",scr);
            }

            // The base binding runs after the script is queued, so the markup's expressions still
            // bind against the current message.
            base.DataBind();
        }
    }
}
