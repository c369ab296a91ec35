/*
 * Holds one DalMessage, set through DataSource, and exposes its fields through read-only
 * properties that data binding can read. Scalar properties pass message fields straight through,
 * while each address list filters message.Addresses by one AddressType into a fresh
 * DalAddressesCollection. Page_Load is empty and nothing here calls DataBind, so the host must set
 * DataSource first and then bind; otherwise every expression sees the fallback values. All getters
 * read the same message field, so changing DataSource between bindings changes everything the next
 * binding shows.
 */
namespace BradaTro.Web.UserControls
{
    using System;
    using BradaTro.Dal;

    /// <summary>
    /// Exposes a message's fields for data binding; every property falls back to an empty or zero
    /// value when DataSource is null.
    /// </summary>
    public class MessageHeader : System.Web.UI.UserControl
    {
            protected System.Web.UI.WebControls.Label txtHeaders;
        protected System.Web.UI.WebControls.Label txtSubjectHeader;
        protected System.Web.UI.WebControls.Label txtSubject;
        protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
        protected System.Web.UI.WebControls.Label txtToHeader;
        protected System.Web.UI.WebControls.Repeater Repeater1;
        protected System.Web.UI.WebControls.Label txtFromHeader;
        protected System.Web.UI.WebControls.Repeater Repeater3;
        protected System.Web.UI.WebControls.Label txtEFromHeader;
        protected System.Web.UI.WebControls.Repeater Repeater4;
        protected System.Web.UI.WebControls.Label txtCCHeader;
        protected System.Web.UI.WebControls.Repeater Repeater2;
        protected System.Web.UI.WebControls.Panel pnlEFrom;
        protected System.Web.UI.WebControls.Panel pnlCC;
        protected System.Web.UI.WebControls.Label txtEToHeader;
        protected System.Web.UI.WebControls.Repeater Repeater5;
        protected System.Web.UI.WebControls.Panel pnlETo;
        protected System.Web.UI.WebControls.Label txtSentDateHeader;
        protected System.Web.UI.WebControls.Label Label2;
        protected System.Web.UI.WebControls.Label txtArchivedDateHeader;
        protected System.Web.UI.WebControls.Label Label3;
        protected System.Web.UI.WebControls.Label txtAttachmentsHeader;
        protected System.Web.UI.WebControls.DataList dlAttachments;
        protected System.Web.UI.WebControls.Panel pnlAttach;
        protected System.Web.UI.WebControls.Label txtSize;
        protected System.Web.UI.WebControls.Label Label4;
        /// <summary>
        /// Protected, so a derived class can set it directly without going through DataSource;
        /// every getter in this control reads only this field.
        /// </summary>
        protected DalMessage message;

        private void Page_Load(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// InitializeComponent runs before base.OnInit raises Init, so the Load handler is attached
        /// in time for this request.
        /// </summary>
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
        
        /// <summary>
        /// The setter keeps the reference itself, so later changes to that DalMessage show up at
        /// the next binding, and setting null switches every property back to its fallback.
        /// </summary>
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

        /// <summary>
        /// Returns 0 with no message; otherwise the id of the database the message came from.
        /// </summary>
        public int ConnectionId
        {
            get
            {
                int tmpMessageId = 0;
                if ( this.message == null )
                    return tmpMessageId;
                
                // The id comes from the connection the message was loaded through, not from a
                // field of the message, so two messages from the same database give the same
                // value.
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
                
                // With no message the result is 0, the same fallback ConnectionId uses.
                return this.message.MessageId;
            }
        }
		
        public string Subject
        {
            get
            {
                if ( this.message == null )
                    return "";
                
				// The subject is returned as stored, so a message whose Subject is null yields
				// null here rather than the empty string used when there is no message.
				return this.message.Subject;
            }
        }

        public int Size
        {
            get
            {
                if ( this.message == null )
                    return 0;
                
                // Passed through unchanged; with no message the zero fallback is indistinguishable
                // from a message of size 0.
                return this.message.Size;

            }
        }

        /// <summary>
        /// Builds a new filtered collection on every read, so repeated bindings walk the address
        /// list again each time.
        /// </summary>
        public DalAddressesCollection FromAddressList
        {
            get
            {
                DalAddressesCollection arList = new DalAddressesCollection();
                if ( this.message == null )
                    return arList;
                                
                // Addresses keep the order they have in message.Addresses. For example, entries
                // typed To, From, CC, From give a two-item list holding both From entries in that
                // order.
                foreach ( DalAddress address in this.message.Addresses )
                {
                    if( address.Type == AddressType.From )
                    {
                        arList.Add(address);
                    }
                }
                
                return arList;
            }
        }

        /// <summary>
        /// Only the envelope sender, as distinct from the From header addresses.
        /// </summary>
        public DalAddressesCollection EFromAddressList
        {
            get
            {
                // Same filtering as FromAddressList, but on AddressType.EFrom, so a From header
                // address never appears here.
                DalAddressesCollection arList = new DalAddressesCollection();
                if ( this.message == null )
                    return arList;
                                
                foreach ( DalAddress address in this.message.Addresses )
                {
                    if( address.Type == AddressType.EFrom )
                    {
                        arList.Add(address);
                    }
                }
                
                return arList;
            }
        }
        
        public DalAddressesCollection ToAddressList
        {
            get
            {
                DalAddressesCollection arList = new DalAddressesCollection();
                if ( this.message == null )
                    return arList;
                
                // Only AddressType.To passes; CC and ETo entries are left to their own lists.
                foreach ( DalAddress address in this.message.Addresses )
                {
                    if( address.Type == AddressType.To )
                    {
                        arList.Add(address);
                    }
                }
                
                return arList;
            }
        }
        
        /// <summary>
        /// Either with no message or with a message that has no CC entry, the result is an empty
        /// collection, never null.
        /// </summary>
        public DalAddressesCollection CCAddressList
        {
            get
            {
                DalAddressesCollection arList = new DalAddressesCollection();
                if ( this.message == null )
                    return arList;
                
                foreach ( DalAddress address in this.message.Addresses )
                {
                    if( address.Type == AddressType.CC )
                    {
                        arList.Add(address);
                    }
                }
                
                return arList;
            }
        }
        
        /// <summary>
        /// Only envelope recipients; header To addresses go to ToAddressList.
        /// </summary>
        public DalAddressesCollection EToAddressList
        {
            get
            {
                DalAddressesCollection arList = new DalAddressesCollection();
                if ( this.message == null )
                    return arList;
                
                // Same walk over message.Addresses as the other lists, selecting AddressType.ETo.
                foreach ( DalAddress address in this.message.Addresses )
                {
                    if( address.Type == AddressType.ETo )
                    {
                        arList.Add(address);
                    }
                }
                
                return arList;
            }
        }

        public DateTime SentDate
        {
            get
            {
                // With no message the result is zero ticks, that is 1 Jan year 1, which the markup
                // would show as a date.
                DateTime sDT = new DateTime(0);

                if ( this.message == null )
                    return sDT;

                return this.message.SentDate;
            }
        }


        public DateTime ArchivedDate
        {
            get
            {
                // Same zero-tick fallback as SentDate, so an unset control shows 1 Jan year 1 for
                // both dates.
                DateTime aDT = new DateTime(0);

                if ( this.message == null )
                    return aDT;

                return this.message.ArchivedDate;
            }
        }


        /// <summary>
        /// Returns the message's own collection, not a copy, when a message is set.
        /// </summary>
        public DalAttachmentsCollection AttachmentsList
        {
            get
            {
                // A new empty collection is made on every read but returned only when there is no
                // message.
                DalAttachmentsCollection aoList = new DalAttachmentsCollection();

                if ( this.message == null )
                    return aoList;

                // Because this is the message's own collection, anything that adds to or removes
                // from the result changes the message as well.
                return this.message.Attachments;
            }
        }        
    }
}
