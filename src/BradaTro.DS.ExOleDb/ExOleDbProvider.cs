/*
 * Moves messages out of an Exchange mailbox through the ExOLEDB provider. Process lists every
 * visible non-folder item and copies each item's content into a stream taken from the caller's
 * IStreamProvider. When the copy succeeds it commits that stream and deletes the message; when it
 * fails it rolls the stream back and leaves the message in place. The mailbox is tried first
 * through its file URL, and any DSException from that pass starts a second pass over the http URL.
 * Terminate, called from another thread, sets a shared event that the loop polls before each
 * message, and after Dispose closes that event Process refuses to run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using LANDETRO.Common;
using BradaTro.Exceptions;
using BradaTro.Utilities;
using ADODB;
using Stream = System.IO.Stream;

namespace BradaTro.DS
{
	public class ExOleDbProvider : IProvider, IDisposable
	{
        private const string _cat = "ExOleDbProvider";
        
        /// <summary>
        /// mailboxFile and mailboxHttp address the same store; ProcessMailbox runs against the file
        /// URL first and against the http URL only when the first pass throws DSException.
        /// </summary>
        private string mailboxFile;
        private string mailboxHttp;
        /// <summary>
        /// Upper bound on messages copied and deleted in one ProcessMailbox pass; messages that
        /// fail do not count toward it.
        /// </summary>
        private int maxBatchSize;
        /// <summary>
        /// Chunk size in bytes for the copy loop in ProcessMessage.
        /// </summary>
        private int bufferSize = 10240;

        /// <summary>
        /// Shared between Process and Terminate: Process resets it at the start, Terminate sets it,
        /// and the message loop polls it.
        /// </summary>
        private ManualResetEvent stopEvent;
        /// <summary>
        /// Starts true so Process is refused until the constructor has run; Dispose sets it back to
        /// true.
        /// </summary>
        private bool disposed = true;

        public event InternalExceptionEventHandler InternalException;

		public ExOleDbProvider(string mailboxFile, string mailboxHttp, int maxBatchSize)
		{
		    this.mailboxFile = mailboxFile;
            this.mailboxHttp = mailboxHttp;
            this.maxBatchSize = maxBatchSize;

            stopEvent = new ManualResetEvent(false);

            Trace.WriteLine("Mailbox file url: " + mailboxFile, _cat);
            Trace.WriteLine("Mailbox http url: " + mailboxHttp, _cat);

            disposed = false;
		}

        #region IProvider Members

        public void Process(IStreamProvider streamProvider)
        {
            Trace.WriteLine("Processing...", _cat);

            if(disposed)
            {
                throw new ObjectDisposedException("stopEvent");
            }

            // Clearing the event here means a Terminate call made before Process starts is
            // forgotten.
            stopEvent.Reset();
            try
            {
                ProcessFileMailbox(streamProvider);
            }
            catch(DSException e)
            {
                // ProcessMailbox wraps every COM or .NET failure, including stream provider
                // failures, as DSException. Any failed file pass is therefore followed by a full
                // http pass, even if it had already moved some messages, and a DSException from
                // the http pass propagates to the caller.
                Trace.WriteLine("Warning: File schema failed, trying http schema. Message:" + e.Message, _cat);
                ProcessHttpMailbox(streamProvider);
            }
            
            Trace.WriteLine("Processing finished", _cat);
        }

        public void Terminate()
        {
            Trace.WriteLine("Stop requested", _cat);
            // Only signals the event; the loop notices it at the next message boundary, so a copy
            // already in progress finishes first.
            stopEvent.Set();
        }

        public void Dispose()
        {
            // The guard keeps a second Dispose call from closing the event twice.
            if(!disposed)
            {
                stopEvent.Close();
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        private void ProcessFileMailbox(IStreamProvider streamProvider)
        {
            ProcessMailbox(mailboxFile, streamProvider);
        }

        private void ProcessHttpMailbox(IStreamProvider streamProvider)
        {
            ProcessMailbox(mailboxHttp, streamProvider);
        }

        private void ProcessMailbox(string mailboxUrl, IStreamProvider streamProvider)
        {
			ADODB.Connection connection = null;
			ADODB.Recordset recordset = null;

			try
			{
				connection = new ADODB.Connection();
				connection.Provider = "Exoledb.DataSource";
                Trace.WriteLine("Created connection: " + connection.ToString(), _cat);

				connection.Open(mailboxUrl,"","",-1);
                Trace.WriteLine("Opened connection " + mailboxUrl, _cat);

				recordset = new ADODB.Recordset();
                Trace.WriteLine("Using recordset: " + recordset.ToString(), _cat);

                // Selects the href of every item in the mailbox URL that is neither hidden nor a
                // folder; the URL is placed inside double quotes as the FROM scope.
                String query = "SELECT \"DAV:href\" from \"" + mailboxUrl + "\" WHERE \"DAV:ishidden\" = FALSE AND \"DAV:isfolder\" = FALSE";
				recordset.CacheSize = 10;
				// A server-side forward-only cursor with optimistic locking lets rows be deleted
				// one at a time while walking, fetching 10 rows per round trip.
				recordset.CursorLocation = ADODB.CursorLocationEnum.adUseServer;
                Trace.WriteLine("Executing: " + query, _cat);
                recordset.Open(query, connection,ADODB.CursorTypeEnum.adOpenForwardOnly,ADODB.LockTypeEnum.adLockOptimistic,(int) ADODB.ExecuteOptionEnum.adAsyncFetch);
                Trace.WriteLine("executed command", _cat);
			    
                //process message by message
			    int batchSize = 0;
                Stream targetStream = null;
                while (!recordset.EOF)
                {
                    bool consume = false;
                    // batchSize counts only deleted messages. With maxBatchSize 3 and a second
                    // message that fails, the loop stops before the fifth message, after three
                    // deletions. A maxBatchSize of zero or less ends the loop before any message
                    // is read.
                    if(batchSize >= maxBatchSize)
                    {
                        Trace.WriteLine("Batch size limit reached. Ending loop", _cat);
                        break;
                    }

                    // A zero timeout polls without blocking; returning here still runs the outer
                    // finally, which closes and releases the recordset and connection.
                    if(stopEvent.WaitOne(0, true))
                    {
                        //terminated!
                        Trace.WriteLine("Stop requested!", _cat);
                        return;
                    }
                    ADODB.Record message = null;
				    ADODB.Stream stream = null;
                    ADOStream adoStream = null;
                    try
                    {
                        message = new ADODB.Record();
                        Trace.WriteLine("Openning record", _cat);
                        // Opens the current row as a read-only record and fails if the item no
                        // longer exists.
                        message.Open(recordset, connection, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				        // -1 is ADO's adDefaultStream field, the item's content stream; switching
				        // it to binary makes reads return bytes rather than text.
				        stream = (ADODB.Stream) message.Fields[-1].Value;
				        stream.Type = ADODB.StreamTypeEnum.adTypeBinary;
                        adoStream = new ADOStream(stream);
                        
                        //get a stream from the target provider
                        targetStream = streamProvider.GetNewStream();

                        //process message
                        consume = ProcessMessage(adoStream, targetStream);
                    }
                    catch(COMException e)
                    {
                        // A COM failure on one message leaves consume false, so its target stream
                        // is rolled back, the message is not deleted and the loop moves on.
                        Trace.WriteLine("Error: Failed to process message (ADODB): " + e.ToString(), _cat);
                        //currently ignore the failed message (better to continue and try processing everything than to stop)
                        //even though it IS probably important
                    }
                    finally
                    {
                        //release the stream
                        Trace.WriteLine("Releasing stream", _cat);
                        // Release order is the wrapper, then the ADO stream, then the record, then
                        // the target stream. Each COM object is closed only if still open, then
                        // released until its count reaches zero so it is freed now rather than at
                        // garbage collection.
                        if(adoStream != null)
                        {
                            adoStream.Close();
                            adoStream = null;
                        }
                        if(stream != null)
                        {
                            if(stream.State == ObjectStateEnum.adStateOpen)
                            {
                                stream.Close();
                            }
                            while(Marshal.IsComObject(stream) && Marshal.ReleaseComObject(stream) > 0) {}
                            stream = null;
                        }
                        //release the message
                        Trace.WriteLine("Releasing message", _cat);
                        if(message != null)
                        {
                            if(message.State == ObjectStateEnum.adStateOpen)
                            {
                                message.Close();
                            }
                            while(Marshal.IsComObject(message) && Marshal.ReleaseComObject(message) > 0) {}
                            message = null;
                        }
                        //release the target stream
                        Trace.WriteLine("Releasing target stream", _cat);
                        if(targetStream != null)
                        {
                            // Committing happens before the Delete below, so a message is never
                            // removed without its copy having been committed.
                            if(consume)
                            {
                                streamProvider.CommitStream(targetStream);
                            }
                            else
                            {
                                streamProvider.RollbackStream(targetStream);
                            }
                            // Cleared because the variable lives outside the loop; otherwise, if
                            // the next message failed before GetNewStream, this stream would be
                            // committed or rolled back a second time.
                            targetStream = null;
                        }
                    }

                    if(consume)
                    {
                        Trace.WriteLine("Processing finished - deleting email", _cat);
                        // Deletes only the current row through the server cursor; MoveNext then
                        // advances past it.
                        recordset.Delete(AffectEnum.adAffectCurrent);
                        batchSize++;
                    }

                    recordset.MoveNext();
                }
                
                Trace.WriteLine("Data read completed", _cat);
			}
			catch(COMException e)
			{
				Trace.WriteLine("Error: ADODB: " + e.ToString(), _cat);
                // Both catch blocks wrap the failure as DSException UnableToGetData, which is what
                // makes Process fall back to the http URL.
                throw new DSException(DSError.UnableToGetData, e);
            }
			catch(Exception e)
			{
				Trace.WriteLine("Error: Failed to process message (.NET): " + e, _cat);
                throw new DSException(DSError.UnableToGetData, e);
			}
            finally
            {
                // Each cleanup step has its own try block, so a failure closing the recordset
                // still lets the connection be closed and released.
                try
                {
                    Trace.WriteLine("Closing recordset", _cat);
                    if(recordset != null && recordset.State == (int)ObjectStateEnum.adStateOpen)
                    {
                        recordset.Close();
                    }
                }
                catch(Exception exc)
                {
                    Trace.WriteLine("Error in finally 1: " + exc.ToString(), _cat);
                }
                try
                {
                    Trace.WriteLine("Releasing recordset", _cat);
                    while(recordset != null && Marshal.IsComObject(recordset) && Marshal.ReleaseComObject(recordset) > 0)
                    {
                        Trace.WriteLine("Releasing recordset 2", _cat);
                    }
                }
                catch(Exception exc)
                {
                    Trace.WriteLine("Error in finally 2: " + exc.ToString(), _cat);
                }
                recordset = null;
                try
                {
                    // The connection is closed after the recordset because the recordset was
                    // opened on it.
                    if(connection != null && connection.State == (int)ObjectStateEnum.adStateOpen)
                    {
                        Trace.WriteLine("Closing connection", _cat);
                        connection.Close();
                    }
                }
                catch(Exception exc)
                {
                    Trace.WriteLine("Error in finally 3: " + exc.ToString(), _cat);
                }
                try
                {
                    Trace.WriteLine("Releasing connection", _cat);
                    while(connection != null && Marshal.IsComObject(connection) && Marshal.ReleaseComObject(connection) > 0)
                    {
                        Trace.WriteLine("Releasing connection 2", _cat);
                    }
                }
                catch(Exception exc)
                {
                    Trace.WriteLine("Error in finally 4: " + exc.ToString(), _cat);
                }
                connection = null;
            }
        }

        /// <summary>
        /// Copies the whole source, starting from position 0, into the target in bufferSize chunks
        /// and returns true only if every chunk was written. COM or IO failures are reported
        /// through InternalException and return false; other exception types propagate to
        /// ProcessMailbox. For example, a 25,000-byte message is read as 10240, 10240 and 4520
        /// bytes, then a zero-byte read ends the loop with totalBytes 25000.
        /// </summary>
        private bool ProcessMessage(Stream sourceStream, Stream targetStream)
        {
            Trace.WriteLine("Processing message", _cat);
            
            int totalBytes = 0;
            try
            {
                sourceStream.Position = 0;
                byte[] buffer = new byte[bufferSize];
                int count;
                while((count = sourceStream.Read(buffer, 0, bufferSize)) > 0)
                {
                    //write the message to target stream
                    try
                    {
                        // Catching the write IOException here reports it as UnableToSaveData, so
                        // the outer IOException catch sees only read failures, reported as
                        // UnableToLoadData.
                        targetStream.Write(buffer, 0, count);
                    }
                    catch(IOException e)
                    {
                        Trace.WriteLine("Warning: cannot save message, IO: " + e.ToString(), _cat);
                        OnInternalException(new InternalExceptionEventArgs(new DSException(DSError.UnableToSaveData, e)));
                        return false;
                    }
                    totalBytes += count;
                }
            }
            catch(COMException e)
            {
                Trace.WriteLine("Warning: cannot read message, ADODB: " + e.ToString(), _cat);
                OnInternalException(new InternalExceptionEventArgs(new DSException(DSError.UnableToLoadData, e)));
                return false;
            }
            catch(IOException e)
            {
                Trace.WriteLine("Warning: cannot read message, IO: " + e.ToString(), _cat);
                OnInternalException(new InternalExceptionEventArgs(new DSException(DSError.UnableToLoadData, e)));
                return false;
            }
                       
            Trace.WriteLine("Total bytes: " + totalBytes, _cat);
            return true;
        }

        /// <summary>
        /// Does nothing when no handler is attached; handlers run synchronously on the thread that
        /// called Process.
        /// </summary>
        protected virtual void OnInternalException(InternalExceptionEventArgs e)
        {
            if (InternalException != null)
            {
                InternalException(this, e);
            }
        }
	}
}
