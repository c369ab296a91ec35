/*
 * Exposes session-enabled SOAP operations that list data connections, report the clause types a
 * connection supports, run paged searches, return message headers, and send a stored message's
 * source to a recipient. Each operation that takes a connection id first loads the visible
 * connection list through DalHelper for the current request context, rejects any id not in it, and
 * only then creates the IDalConnection for that id. Searches and message reads pass the data layer
 * either the single full-access token or the current user's token array from AdaHelper, chosen by
 * AdaHelper.IsFullAccess. Progress goes to Trace under one shared category.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Services;
using System.Web.Security;
using System.Web.SessionState;

using BradaTro.Web.Code;
using BradaTro.Ada.Security;
using BradaTro.Dal;

using ICSharpCode.SharpZipLib.GZip;
using LANDETRO.Common.Web.Localization;

namespace BradaTro.Web.Services
{
	/// <summary>
	/// Summary description for Search.
	/// </summary>
	public class Search : System.Web.Services.WebService
	{
		/// <summary>
		/// Trace category used by every Trace.WriteLine call in this service, so its output can be
		/// filtered as one group.
		/// </summary>
		private const string _cat = "WebService";
		private System.ComponentModel.IContainer components = null;

		public Search()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		#region Component Designer generated code
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components is only set if InitializeComponent fills it, and here it stays empty, so
			// the null check skips the dispose call.
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		
		#endregion

		[WebMethod(Description="Test method", EnableSession = true)]
		public string HelloWorld()
		{
			return "Hello World";
		}

		[WebMethod(Description="DAL connections list", EnableSession = true)]
		public DalConnectionName[] GetConnectionsList(out int activeConnection)
		{
			Trace.WriteLine("GetConnectionsList", _cat);
			DalHelper adaDalHelper = new DalHelper(this.Context);
			// The out parameter carries the id that DalHelper reports as active, alongside the
			// list of connections visible in this request's context.
			return adaDalHelper.GetConnectionsList(out activeConnection);
		}

		[WebMethod(Description="Search clauses supported by connection", EnableSession = true)]
		public string[] GetClauses(int connectionId)
		{
			Trace.WriteLine("GetClauses", _cat);
			DalHelper _helper = new DalHelper(this.Context);
			int nActiveConnaction = 0;
			// The active id is read only because the call needs an out argument. The list is what
			// matters: it confirms connectionId is visible before a connection object is created.
			DalConnectionName[] lstConnections = _helper.GetConnectionsList(out nActiveConnaction);
			foreach(DalConnectionName conn in lstConnections)
			{
				if(conn.Id == connectionId)
				{
					IDalConnection adaDalConnection = _helper.CreateDalConnection(connectionId);
					return adaDalConnection.GetSupportedClauseTypes();
				}
			}
			// Reached only when no listed connection has the id, for example a request for 7 when
			// the list holds ids 1 and 2.
			throw new ArgumentException("Invalid/insisible connection id", "value");
		}


		[WebMethod(Description="Perform search", EnableSession = true)]
		public DalSimpleMessagesCollection PerformQuery(int connectionId, DalClause[] clauses,
			string strSort, bool sortDesc, int pageNumber, int pageSize, out int total)
		{
            Trace.WriteLine("PerformQuery", _cat);
            // clauses.Length is read before anything else, so a null clauses array throws
            // NullReferenceException here.
            Trace.WriteLine("Total clauses: " + clauses.Length, _cat);
			// total stays 0 unless the data layer's PerformQuery assigns a count.
			total = 0;
			DalHelper _helper = new DalHelper(this.Context);
			int nActiveConnaction = 0;
			DalConnectionName[] lstConnections = _helper.GetConnectionsList(out nActiveConnaction);
			// Same membership test as GetClauses, kept as a flag. The loop stops at the first
			// matching id.
			bool bValid = false;
			foreach(DalConnectionName conn in lstConnections)
			{
				if(conn.Id == connectionId)
				{
					bValid = true;
					break;
				}
			}
			if(!bValid)
			{
				throw new ArgumentException("Invalid/insisible connection id", "value");
			}
            Trace.WriteLine("Loading DAL", _cat);
			IDalConnection adaDalConnection = _helper.CreateDalConnection(connectionId);
			DalSimpleMessagesCollection _collection = null;
            AdaHelper _ada = new AdaHelper(this.Context);

            AdaToken fullAccessToken;
            AdaToken[] tokens;
            // IsFullAccess is read on the type, not on the _ada instance. When it is true one
            // full-access token is sent. Otherwise the caller's token array is sent, which selects
            // the other PerformQuery overload.
            if(AdaHelper.IsFullAccess)
            {
                Trace.WriteLine("User is FA", _cat);
                fullAccessToken = _ada.FullAccessToken;
                // Sort field, direction, page number and page size pass through unchanged. The
                // data layer fills total.
                _collection = adaDalConnection.PerformQuery(clauses, strSort, sortDesc, pageNumber, pageSize, fullAccessToken, out total);
            }
            else
            {
                Trace.WriteLine("User is not FA", _cat);
                tokens = _ada.CurrentUserTokens;
                Trace.WriteLine("Tokens collected: " + tokens.Length, _cat);
                _collection = adaDalConnection.PerformQuery(clauses, strSort, sortDesc, pageNumber, pageSize, tokens, out total);
            }

            Trace.WriteLine("Search completed. Total results: " + total, _cat);
            return _collection;
		}

		[WebMethod(Description="Get message headers", EnableSession = true)]
		public DalMessage GetMessage(int connectionId, int messageId, out string bodyUrl, out string sourceUrl)
		{
			Trace.WriteLine("GetMessage", _cat);
			// The links are built only from the application path and the two ids, before any
			// check. For example, path /app, message 5 and connection 2 give
			// /app/body.aspx?id=5&connectionId=2.
			bodyUrl = string.Format("{0}/body.aspx?id={1}&connectionId={2}", 
				Context.Request.ApplicationPath, messageId, connectionId);
			sourceUrl = string.Format("{0}/source.aspx?id={1}&connectionId={2}", 
				Context.Request.ApplicationPath, messageId, connectionId);

			DalHelper _helper = new DalHelper(this.Context);
			int nActiveConnaction = 0;
			DalConnectionName[] lstConnections = _helper.GetConnectionsList(out nActiveConnaction);
			bool bValid = false;
			foreach(DalConnectionName conn in lstConnections)
			{
				if(conn.Id == connectionId)
				{
					bValid = true;
					break;
				}
			}
			if(!bValid)
			{
				throw new ArgumentException("Invalid/insisible connection id", "value");
			}
			Trace.WriteLine(string.Format("Fill data. Connection:{0}, message:{1}", connectionId,messageId), _cat);
			Trace.WriteLine("Loading DAL", _cat);
			IDalConnection adaDalConnection = _helper.CreateDalConnection(connectionId);
			AdaHelper _ada = new AdaHelper(this.Context);
			AdaToken fullAccessToken;
			AdaToken[] tokens;
			DalMessage message;
            if(AdaHelper.IsFullAccess)
            {
                Trace.WriteLine("User is FA", _cat);
                fullAccessToken = _ada.FullAccessToken;
                message = adaDalConnection.GetMessage(messageId, fullAccessToken);
            }
            else
            {
                tokens = _ada.CurrentUserTokens;
                Trace.WriteLine("Tokens: " + tokens.Length, _cat);
                message = adaDalConnection.GetMessage(messageId, tokens);
            }
			// The message from the data layer is returned as is, with no null check in this
			// method.
			return message;
		}

        /// <summary>
        /// Reads the message's stored source, unzips it when the data layer flags it as compressed,
        /// and writes it to an IXROREL.NS.MessageObject sent from the configured admin address to
        /// recipientEmail. The send runs while impersonating the calling Windows user.
        /// </summary>
        [WebMethod(Description="Restore email to mailbox in original format", EnableSession = true)]
        void SendOriginal(int connectionId, int messageId, string recipientEmail)
        {
            Trace.WriteLine("Send original email", _cat);
            DalHelper _helper = new DalHelper(this.Context);
            int nActiveConnaction = 0;
            DalConnectionName[] lstConnections = _helper.GetConnectionsList(out nActiveConnaction);
            bool bValid = false;
            foreach(DalConnectionName conn in lstConnections)
            {
                if(conn.Id == connectionId)
                {
                    bValid = true;
                    break;
                }
            }
            if(!bValid)
            {
                throw new ArgumentException("Invalid/insisible connection id", "value");
            }
            Trace.WriteLine(string.Format("Fill data. Connection:{0}, message:{1}", connectionId,messageId), _cat);
            Trace.WriteLine("Loading DAL", _cat);
            IDalConnection adaDalConnection = _helper.CreateDalConnection(connectionId);
            AdaHelper _ada = new AdaHelper(this.Context);

            // Both streams are declared outside the try so the outer finally can close them on
            // every path.
            Stream source = null;
            Stream uncompressed = null;
            bool compressed = false;
            string encoding = null;

            try
            {
                AdaToken fullAccessToken;
                AdaToken[] tokens;
                DalMessage message;
                if(AdaHelper.IsFullAccess)
                {
                    Trace.WriteLine("User is FA", _cat);
                    fullAccessToken = _ada.FullAccessToken;
                    message = adaDalConnection.GetMessage(messageId, fullAccessToken);
                    // Headers and source are fetched with the same token choice. The headers serve
                    // only the existence check below.
                    source = adaDalConnection.GetSourceStream(messageId, fullAccessToken, 
                        out compressed, out encoding);
                }
                else
                {
                    tokens = _ada.CurrentUserTokens;
                    Trace.WriteLine("Tokens: " + tokens.Length, _cat);
                    message = adaDalConnection.GetMessage(messageId, tokens);
                    source = adaDalConnection.GetSourceStream(messageId, tokens,
                        out compressed, out encoding);
                }

                // A null result from either lookup is reported as a missing email.
                if(source == null || message == null)
                {
                    throw new ArgumentException("Email not found", "value");
                }
                Trace.WriteLine("Compressed: " + compressed, _cat);
                // When the data is compressed, a GZipInputStream wraps source. Otherwise both
                // variables refer to the same stream, which the finally block checks so that
                // stream is closed only once.
                if(compressed)
                {
                    uncompressed = new GZipInputStream(source);
                }
                else
                {
                    uncompressed = source;
                }

                Trace.WriteLine("Loading sender from config", _cat);
                ConfigurationHelper cfg = new ConfigurationHelper(this.Context);
                string from = cfg.Other.AdminEmail;
                Trace.WriteLine("Send from: " + from, _cat);
                Trace.WriteLine("Creating NS", _cat);

                try
                {
                    WindowsImpersonationContext impersonationContext = null;
                    try
                    {
                        // The cast requires the request identity to be a WindowsIdentity. Any
                        // other identity type throws InvalidCastException, which the catch below
                        // logs and rethrows.
                        impersonationContext =
                            ((WindowsIdentity) this.User.Identity).Impersonate();

                        using(IXROREL.NS.MessageObject streamToSend = new IXROREL.NS.MessageObject())
                        {
                            IXROREL.NS.MessageEnvelope me = new IXROREL.NS.MessageEnvelope();
                            me.Sender = from;
                            me.AddRecipient(recipientEmail);
                            // Copies in chunks of 512000 bytes. Write takes a whole array, so a
                            // short read is first copied into an array of exactly that length. For
                            // example, 1,200,000 bytes are written as 512000, 512000, then 176000.
                            byte[] buffer = new byte[512000];
                            int readbytes = uncompressed.Read(buffer, 0, buffer.Length);
                            while(readbytes > 0)
                            {
                                if(readbytes < buffer.Length)
                                {
                                    byte[] lastBuffer = new byte[readbytes];
                                    Array.Copy(buffer, lastBuffer, readbytes);
                                    streamToSend.Write(lastBuffer);
                                }
                                else
                                {
                                    streamToSend.Write(buffer);
                                }
                                readbytes = uncompressed.Read(buffer, 0, buffer.Length);
                            }
                            // Flushed inside the using block, before the message object is
                            // disposed.
                            streamToSend.Flush();
                        }
                    }
                    finally
                    {
                        // Undo runs even when sending fails, so the thread leaves impersonation
                        // before the exception propagates.
                        if(impersonationContext != null)
                            impersonationContext.Undo();
                    }
                }
                catch(Exception exp)
                {
                    // The bare throw rethrows the original exception with its stack trace after
                    // logging.
                    Trace.WriteLine("Error: NS - " + exp.Message, _cat);
                    throw;
                }
                Trace.WriteLine("Done", _cat);
            }
            finally
            {
                // uncompressed is closed first. source is closed on its own only when it is a
                // different object, which is the gzip case.
                if(uncompressed != null)
                    uncompressed.Close();
                if(uncompressed != source)
                    source.Close();
            }
        }
    }
}
