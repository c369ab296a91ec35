/*
 * Checks that an Exchange mailbox store can be reached through the Exoledb ADO provider without
 * touching any message. Test runs TestMailbox on the file URL and repeats it on the http URL only
 * when the first attempt raises DSException. TestMailbox opens a connection, runs one query and
 * turns a COM error into DSException with UnableToGetData. Its finally block closes and fully
 * releases the recordset and connection on every call, so nothing is shared between attempts or
 * between calls.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BradaTro.Exceptions;
using ADODB;

namespace BradaTro.DS
{
	/// <summary>
	/// Checks that a mailbox can be opened and queried, trying the file URL first and then the http
	/// URL. It reads and deletes nothing. It is MarshalByRefObject so it can be called across
	/// Remoting.
	/// </summary>
	public class ExOleDbProviderTest : MarshalByRefObject, IProviderTest
	{
        private const string _cat = "ExOleDbProviderTest";

        /// <summary>
        /// Both URLs are stored as given with no null or format check, so a bad value only shows up
        /// when Test runs.
        /// </summary>
        private string mailboxFile;
        private string mailboxHttp;

		public ExOleDbProviderTest(string mailboxFile, string mailboxHttp)
		{
            this.mailboxFile = mailboxFile;
            this.mailboxHttp = mailboxHttp;

            Trace.WriteLine("Mailbox file url: " + mailboxFile, _cat);
            Trace.WriteLine("Mailbox http url: " + mailboxHttp, _cat);
        }

        #region IProviderTest Members

        /// <summary>
        /// Returns normally if either URL works. A failure of the http attempt is passed on as
        /// DSException.
        /// </summary>
        public void Test()
        {
            try
            {
                Trace.WriteLine("Trying file schema", _cat);
                // Only a DSException leads to the http attempt; any other exception from
                // TestMailbox leaves Test at once without trying http.
                TestFile();
            }
            catch(DSException e)
            {
                Trace.WriteLine("Warning: File schema failed, trying http schema. Message:" + e.Message, _cat);
                // The file error is kept only in the trace; if this call also fails, its
                // DSException is the one the caller sees.
                TestHttp();
            }
            
            Trace.WriteLine("Test ok", _cat);
        }

        #endregion

        private void TestHttp()
        {
            TestMailbox(mailboxHttp);
        }

        private void TestFile()
        {
            TestMailbox(mailboxFile);
        }

		/// <summary>
		/// Each call builds its own connection and recordset, and the returned rows are never read;
		/// success means the open and the query both worked.
		/// </summary>
		private static void TestMailbox(string mailboxUrl)
		{
			ADODB.Connection connection = null;
			ADODB.Recordset recordset = null;

            try
            {
                 connection = new ADODB.Connection();
                connection.Provider = "Exoledb.DataSource";
                Trace.WriteLine("Created connection: " + connection.ToString(), _cat);

                // An unreachable or wrong URL first raises a COMException here, before any query
                // is built.
                connection.Open(mailboxUrl, "", "", -1);
                Trace.WriteLine("Opened connection " + mailboxUrl, _cat);

                recordset = new ADODB.Recordset();
                Trace.WriteLine("Using recordset: " + recordset.ToString(), _cat);

                // A shallow traversal scope limits the query to the folder itself. The static
                // cursor runs the query right away, so a bad store shows up here.
                String query = "SELECT \"DAV:href\" from scope('shallow traversal of \"" + mailboxUrl + "\"') WHERE \"DAV:ishidden\" = FALSE AND \"DAV:isfolder\" = FALSE";
                Trace.WriteLine("Executing: " + query, _cat);
                recordset.Open(query, connection, ADODB.CursorTypeEnum.adOpenStatic, ADODB.LockTypeEnum.adLockUnspecified, -1);
                Trace.WriteLine("executed command", _cat);
			    Trace.WriteLine("Data test completed", _cat);
            }
            catch(COMException e)
            {
                Trace.WriteLine("Error: ADODB: " + e.ToString(), _cat);
                // Only COMException is wrapped, so an error of any other type passes through
                // unchanged.
                throw new DSException(DSError.UnableToGetData, e);
            }
            finally
            {
                // Unlike the provider, these cleanup blocks catch only COMException, so any other
                // error during cleanup propagates.
                try
                {
                    Trace.WriteLine("Closing recordset", _cat);
                    if(recordset != null && recordset.State == (int)ObjectStateEnum.adStateOpen)
                    {
                        recordset.Close();
                    }
                }
                catch(COMException e)
                {
                    Trace.WriteLine("Error in finally 1: " + e.ToString(), _cat);
                }
                try
                {
                    Trace.WriteLine("Releasing recordset", _cat);
                    // ReleaseComObject returns the remaining reference count, so looping until it
                    // reaches zero drops every runtime reference to the recordset rather than just
                    // one.
                    while(recordset != null && Marshal.IsComObject(recordset) && Marshal.ReleaseComObject(recordset) > 0)
                    {
                        Trace.WriteLine("Releasing recordset 2", _cat);
                    }
                }
                catch(COMException e)
                {
                    Trace.WriteLine("Error in finally 2: " + e.ToString(), _cat);
                }
               recordset = null;
                try
                {
                    // The connection is closed after the recordset, because the recordset was
                    // opened on it.
                    if(connection != null && connection.State == (int)ObjectStateEnum.adStateOpen)
                    {
                        Trace.WriteLine("Closing connection", _cat);
                        connection.Close();
                    }
                }
                catch(COMException e)
                {
                    Trace.WriteLine("Error in finally 3: " + e.ToString(), _cat);
                }
                try
                {
                    Trace.WriteLine("Releasing connection", _cat);
                    while(connection != null && Marshal.IsComObject(connection) && Marshal.ReleaseComObject(connection) > 0)
                    {
                        Trace.WriteLine("Releasing connection 2", _cat);
                    }
                }
                catch(COMException e)
                {
                    Trace.WriteLine("Error in finally 4: " + e.ToString(), _cat);
                }
                connection = null;
            }
        }
    }
}
