/*
 * Exports archived e-mails from a SQL Server database into one .raw message file per id. Start
 * launches worker threads that run DownloadProcess. Each worker takes the next batch of unclaimed
 * ids from arc and claims them in CompletedIndexList. It rebuilds each message from header,
 * attachment and body rows through CDO and ADODB streams, saves it, and marks the claim D or F.
 * Workers skip batches while the shared CDBUpgrade folder size is at or over the configured
 * threshold, and Stop sets a manual-reset event that ends both loops and then joins the threads.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using CDOEXLib;
using ADODB;
using ICSharpCode.SharpZipLib.GZip;
using BradaTro.Dal;

namespace BradaTroUpgrade.Classes
{
	public class CEmailDownload
	{

		/// <summary>
		/// Category string passed to every CGlobals trace call made by this class.
		/// </summary>
		private const string _CAT = "EmailDownload";

		#region internal
		//defaults
		private int m_batchSize = 200;
		private string m_connectionString = null;
		/// <summary>
		/// Incremented with Interlocked once per processed id, whether the message succeeded or
		/// failed; it is the number sent with each progress event.
		/// </summary>
		private int m_count = 0;
		/// <summary>
		/// Counts ids whose build or save threw inside the per-message try block.
		/// </summary>
		private long m_failed = 0;

		/// <summary>
		/// Each member's numeric value is its index in the six-element command array built by
		/// InitSqlCommands, so the array size must match the member count.
		/// </summary>
		private enum SelectStatements
		{
			GetBatch,
			InternetHeaders,
			Attachments,
			Body,
      MarkDownload,
      AddIds
		}

		/// <summary>
		/// Sets the length of m_threadPool; every thread gets its own connection and command set.
		/// </summary>
		private const int THREADS = 1;
		/// <summary>
		/// Chunk size for copying blob data into streams and the buffer size for the GZip input
		/// stream.
		/// </summary>
		private const int BUFFER_SIZE = 65536;

		private Thread[] m_threadPool;
		/// <summary>
		/// Stop signal: unsignalled while running; workers check it with WaitOne(0) between ids and
		/// with WaitOne(nTimeout) between batches.
		/// </summary>
		private ManualResetEvent m_MRE = null;
		/// <summary>
		/// Destination folder from the DSTargetDir setting; each message is saved as
		/// {folder}\{id}.raw.
		/// </summary>
		private string	m_pDirectory;

		/// <summary>
		/// Builds one worker's commands, all bound to that worker's connection; the batch size is
		/// written into the SQL text here, so a later change to m_batchSize does not reach commands
		/// already built.
		/// </summary>
		private void InitSqlCommands(ref SqlCommand[] sqlCommands, ref SqlConnection sqlConnection)
		{
			sqlCommands = new SqlCommand[6];
      // Shared by GetBatch and AddIds so both evaluate the same top-N ids in id order; any id
      // already in CompletedIndexList, in any state, is skipped by later batches.
      string sqlConditionClause = "where [id] not in (select [id] from CompletedIndexList)";
			//1    
			sqlCommands[(int)SelectStatements.GetBatch] = sqlConnection.CreateCommand();
			sqlCommands[(int)SelectStatements.GetBatch].CommandText = 
        "select top " + m_batchSize + " [id] from arc " + sqlConditionClause + " order by [id]";
			sqlCommands[(int)SelectStatements.GetBatch].CommandType = System.Data.CommandType.Text;

      //6
      sqlCommands[(int)SelectStatements.AddIds] = sqlConnection.CreateCommand();
      // Claims the batch by re-running the same selection as an insert with an empty state; that
      // empty state marks "claimed but not finished", which ReleaseQueuedIds relies on.
      sqlCommands[(int)SelectStatements.AddIds].CommandText =
			  "insert into CompletedIndexList select top " + m_batchSize 
        + " [id], '' from arc " + sqlConditionClause + " order by [id]";
			sqlCommands[(int)SelectStatements.AddIds].CommandType = System.Data.CommandType.Text;

      //5 =====================
      sqlCommands[(int)SelectStatements.MarkDownload] = sqlConnection.CreateCommand();
      // The state written is "D" for a saved message and "F" for a failed one.
      sqlCommands[(int)SelectStatements.MarkDownload].CommandText = "update CompletedIndexList set state = @state where id = @id";
			sqlCommands[(int)SelectStatements.MarkDownload].CommandType = System.Data.CommandType.Text;
			// Ids are passed as Float to match the id column, which the worker reads with
			// GetDouble.
			sqlCommands[(int)SelectStatements.MarkDownload].Parameters.Add(
				"@id", System.Data.SqlDbType.Float);
			sqlCommands[(int)SelectStatements.MarkDownload].Parameters.Add(
				"@state", System.Data.SqlDbType.Char, 1);

			//2 ===============
			sqlCommands[(int)SelectStatements.InternetHeaders] = sqlConnection.CreateCommand();
			sqlCommands[(int)SelectStatements.InternetHeaders].CommandText = 
        "select internet_headers from arc_headers where [id] = @id";
			sqlCommands[(int)SelectStatements.InternetHeaders].CommandType = System.Data.CommandType.Text;
			sqlCommands[(int)SelectStatements.InternetHeaders].Parameters.Add(
				"@id", System.Data.SqlDbType.Float);

			//3 ============
			sqlCommands[(int)SelectStatements.Attachments] = sqlConnection.CreateCommand();
			// Column 3, datalength(attdata), gives the blob's byte length and sizes the buffer for
			// compressed attachments.
			sqlCommands[(int)SelectStatements.Attachments].CommandText = 
        "select [filename], attdata, compressed, datalength(attdata) " +
				"from arc_att where [id] = @id";
			sqlCommands[(int)SelectStatements.Attachments].CommandType = System.Data.CommandType.Text;
			sqlCommands[(int)SelectStatements.Attachments].Parameters.Add(
				"@id", System.Data.SqlDbType.Float);

      //4 ==============
			sqlCommands[(int)SelectStatements.Body] = sqlConnection.CreateCommand();
			// Column 0 is the body type compared with BodyType.Txt, and column 1 is the body
			// bytes.
			sqlCommands[(int)SelectStatements.Body].CommandText = 
        "select type, body from arc_bodies where [id] = @id";
			sqlCommands[(int)SelectStatements.Body].CommandType = System.Data.CommandType.Text;
			sqlCommands[(int)SelectStatements.Body].Parameters.Add(
				"@id", System.Data.SqlDbType.Float);
		}

    /// <summary>
    /// Returns m_count, which workers update while running.
    /// </summary>
    public long DownloadCount
    {
      get { return m_count; }
    }
	
    public long FailedCount
    {
      get { return m_failed; }
    }

		/// <summary>
		/// Reads settings and prepares the thread array and stop event; it opens no connection and
		/// starts no thread.
		/// </summary>
		public CEmailDownload(string connectionString)
		{
			CGlobals.Trace("CEmailDownload", "initialising...", _CAT);
			// Convert.ToInt32 turns a missing setting into 0, giving "select top 0", so workers
			// find no ids and keep polling; a non-numeric value throws FormatException.
			m_batchSize = Convert.ToInt32(ConfigurationSettings.AppSettings.Get("BatchSize"));
			m_pDirectory = ConfigurationSettings.AppSettings.Get("DSTargetDir");
			m_connectionString	= connectionString;
			// The slots stay null until Start fills them, which Stop checks before joining.
			m_threadPool = new Thread[THREADS];
      // Created unsignalled so workers run until Stop sets it.
      m_MRE = new ManualResetEvent(false);
		}

		//================================================
		// Events
		public delegate void ProgressEventHandler(object sender, CDBUpgradeEventArgs e);

		private   ProgressEventHandler  m_OnProgressHandler;

		/// <summary>
		/// The add and remove accessors are synchronized; AddOnProgress and RemoveOnProgress change
		/// the same delegate field directly.
		/// </summary>
		public event ProgressEventHandler OnProgressHandler 
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				m_OnProgressHandler += value; 
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				m_OnProgressHandler -= value; 
			}
		}

		public void AddOnProgress( ProgressEventHandler handler )
		{
			m_OnProgressHandler += handler;
		}

		public void RemoveOnProgress( ProgressEventHandler handler )
		{
			m_OnProgressHandler -= handler;
		}


 
		/// <summary>
		/// Resets the event first so a signal left from an earlier Stop does not end the new
		/// workers at their first check.
		/// </summary>
		public void Start()
		{
			m_MRE.Reset();
			StartDownload();
		}

		/// <summary>
		/// Signals the workers and then blocks until each has finished its current message,
		/// released unfinished claims and exited; any exception from Join ends the wait silently.
		/// </summary>
		public void Stop()
		{
			m_MRE.Set();
			try
			{
				for(int i=0;i<m_threadPool.Length;i++)
				{
					if(m_threadPool[i]!=null)
					{
						m_threadPool[i].Join();
					}
				}
			}
			catch(Exception)
			{
				return ;
			}
		}
		
		/// <summary>
		/// Called on a worker thread, so subscribed handlers run on that thread, not on the caller
		/// of Start.
		/// </summary>
		protected void OnProgress(CDBUpgradeEventArgs e) 
		{
			if (m_OnProgressHandler != null) 
			{
				m_OnProgressHandler(this, e);
			}
		}
		private void RaiseProgressEvent(long number)
		{
			CDBUpgradeEventArgs args = new CDBUpgradeEventArgs(number);
			OnProgress(args);
		}


		/// <summary>
		/// MonitorTreshold is in megabytes; for example, 500 becomes 524,288,000 bytes. The method
		/// returns true only while the shared folder size is strictly below that, and a missing
		/// setting gives 0, so it never returns true.
		/// </summary>
		private bool AvailableSpace()
		{
			long treshold = Convert.ToInt64(ConfigurationSettings.AppSettings.Get("MonitorTreshold"));
			treshold *= 1024*1024;

			CGlobals.Trace("Download::AvailableSpace()", "[" + treshold + ", " + CDBUpgrade.FolderSize + "]");

			return (treshold > CDBUpgrade.FolderSize);
		}

		/// <summary>
		/// Creates new Thread objects on every call and starts each one on DownloadProcess.
		/// </summary>
		private void StartDownload()
		{
			for(int i=0; i<m_threadPool.Length; i++)
			{
				m_threadPool[i] = new Thread(new ThreadStart(DownloadProcess));
				m_threadPool[i].Start();
			}
		}
		// Removes ids that were added to CompletedIndexList for this batch but not processed, so a
		// later batch picks them up again.
		private void ReleaseQueuedIds(System.Collections.Queue queue, SqlConnection connection)
		{
			try
			{
				// A closed or broken connection is closed and reopened first; closing a broken
				// connection before Open is what lets it open again.
				if(connection.State != ConnectionState.Open)
				{
					connection.Close();
					connection.Open();
				}
				using(SqlCommand cmd = connection.CreateCommand())
				{
					// The state = '' test deletes only claims that were never marked, so D and F
					// rows for processed ids stay.
					cmd.CommandText = "delete from CompletedIndexList where [id] = @id and state = ''";
					cmd.CommandType = System.Data.CommandType.Text;
					cmd.Parameters.Add("@id", System.Data.SqlDbType.Float);
					while(queue.Count > 0)
					{
						// Drains the queue, so on success the caller sees Count 0; if a delete
						// throws, the remaining ids stay claimed and are only logged.
						cmd.Parameters["@id"].Value = (double) queue.Dequeue();
						cmd.ExecuteNonQuery();
					}
				}
			}
			catch(Exception exp)
			{
				CGlobals.TraceError("ReleaseQueuedIds()", exp.Message, _CAT );
			}
		}
		//
		// Thread functions
		private void DownloadProcess()
		{
				// Each worker owns this connection and its commands; the connection is opened at
				// the start of each batch and closed in the batch's finally block.
				SqlConnection ma2Connection = new SqlConnection(m_connectionString); 
				SqlCommand[] sqlCmd = null;
				InitSqlCommands(ref sqlCmd, ref ma2Connection);
				CDOEXLib.Message msg;
				ADODB.Stream dstStream = null;
				bool downloaded = true;
				System.Collections.Queue queue = new System.Collections.Queue();
				
        // Wait before the next batch check: 0 after a batch has been taken, so the next batch
        // starts at once, and 100 ms when a batch comes back empty.
        int nTimeout = 100;
        double id = 0;
				do
				{
          // When the folder is over the threshold, no batch is taken on this pass and the outer
          // loop just waits and checks again.
          if(AvailableSpace())
				  {
            nTimeout = 0;
					  queue.Clear();
					  SqlDataReader rdr = null;	
					  try
					  {
							ma2Connection.Open();
						  rdr = sqlCmd[(int)SelectStatements.GetBatch].ExecuteReader();

						  while(rdr.Read())
						  {
							  // Ids are queued as boxed doubles; the queue holds the batch's
							  // unprocessed ids for the finally block to release.
							  queue.Enqueue(rdr.GetDouble(0));
						  }
              // The reader must be closed before AddIds runs, because a SqlConnection without MARS
              // allows only one open reader.
              rdr.Close();
              if(queue.Count > 0)
              {
                sqlCmd[(int)SelectStatements.AddIds].ExecuteNonQuery();

                do
                {
                  // Once an id is dequeued it is no longer released on error; it is marked D or F
                  // in the finally block below.
                  id = (double) queue.Dequeue();
                    CGlobals.Trace("Download", String.Format("[{0}]", id), _CAT);
                  
                  downloaded = true;
                  try
                  {
                    // A fresh CDO message per id, so no headers or parts carry over from the
                    // previous message.
                    msg = new MessageClass();
                      CGlobals.Trace("Download()", "Getting internet headers...", _CAT);
                      // Step 1.
                      // Get Internet headers
                      sqlCmd[(int)SelectStatements.InternetHeaders].Parameters["@id"].Value = id;
                      rdr = sqlCmd[(int)SelectStatements.InternetHeaders].ExecuteReader();
                      if(rdr.HasRows)
                      {
                        rdr.Read();
                        // Writes the stored header text into the message's whole stream so CDO
                        // parses it into header fields; SetEOS truncates any existing content
                        // first. Without a header row the message starts empty.
                        dstStream = msg.GetStream();
                        dstStream.Type = StreamTypeEnum.adTypeText;
                        dstStream.SetEOS(); 
                        dstStream.WriteText(rdr.GetString(0), StreamWriteEnum.adWriteLine);
                        dstStream.Flush();
                      }

                    rdr.Close();

                    // Step 2.
                    // Get attachments
                      CGlobals.Trace("Download()", "Getting attachments...", _CAT);
                      sqlCmd[(int)SelectStatements.Attachments].Parameters["@id"].Value = id;
                      rdr = sqlCmd[(int)SelectStatements.Attachments].ExecuteReader();
                      if(rdr.HasRows)
                      {
                        while(rdr.Read())
                        {
                          CGlobals.Trace("Download()", String.Format("Reading attachment [{0}]", rdr.GetString( 0 )), _CAT );
                          long lRead = 0;
                          int offset = 0;

                          // Adds a new attachment part and names it from the filename column in
                          // both content-type and content-disposition.
                          CDOEXLib.IBodyPart attachedPart = msg.Attachments.Add(-1, System.Reflection.Missing.Value);
                          attachedPart.Fields["urn:schemas:mailheader:content-type"].Value = "application/octet-stream; name=" + rdr.GetString(0);
                          attachedPart.Fields["urn:schemas:mailheader:content-disposition"].Value = "attachment; filename=" + rdr.GetString(0);
                          attachedPart.Fields.Update();

                          // The decoded content stream takes raw bytes, and CDO applies the
                          // transfer encoding when the message is serialized.
                          dstStream = attachedPart.GetDecodedContentStream();
                          
                          bool compressed = rdr.GetBoolean( 2 );
                          if(compressed)
                          {
                            CGlobals.Trace("Download()", String.Format("Decompressing attachment [{0}]", rdr.GetString( 0 )), _CAT );
                            if(!rdr.IsDBNull(1))
                            {
                              MemoryStream buffer = new MemoryStream(BUFFER_SIZE);
                              System.IO.Stream inputStream = null;
                              // The whole compressed blob is read into memory in one call, then
                              // decompressed through GZip in 64 KB chunks.
                              byte[] tmpBuffer = new byte[rdr.GetInt32(3)];
                              lRead = rdr.GetBytes(1, 0, tmpBuffer, 0, tmpBuffer.Length);
                              if(lRead > 0)
                              {
                                buffer.Write(tmpBuffer, 0, (int)lRead);
                                buffer.Position = 0;

                                inputStream = new GZipInputStream(buffer, BUFFER_SIZE);
                                byte[] chunk = new byte[BUFFER_SIZE];

                                // Full chunks are written as they come, and the loop stops at the
                                // first shorter read, which is written from a trimmed copy. For
                                // example, 150,000 decompressed bytes give reads of 65,536, 65,536
                                // and 18,928, which means two full writes and then an 18,928-byte
                                // array.
                                do
                                {
                                  lRead = inputStream.Read(chunk, 0, BUFFER_SIZE);
                                  if(lRead == chunk.Length)
                                  {
                                    dstStream.Write(chunk);
                                  }
                                } while(lRead == chunk.Length);

                                if(lRead > 0)
                                {
                                  byte[] ar = new byte[lRead];
                                  Array.Copy(chunk, 0, ar, 0, lRead);
                
                                  dstStream.Write(ar);
                                }
                              } // if(lRead > 0)

                              if(inputStream != null)
                              {
                                inputStream.Close();
                              }
                              
                              buffer.Close();
                              buffer = null;
                            }
                            else
                            {
                              CGlobals.Trace("warning: Download()", "Attachment is not present", _CAT );
                            }
                          }
                          else
                          {
                            CGlobals.Trace("Download()", String.Format("[{0}] is not compressed.", rdr.GetString( 0 )), _CAT );
                            if(!rdr.IsDBNull(1))
                            {
                              int nLength = rdr.GetInt32(3);
                              byte[] chunk = new byte[BUFFER_SIZE];
                              do
                              {
                                // Here offset counts chunks, not bytes, so the read position is
                                // offset*65,536. For a 100,000-byte blob, offset 0 reads 65,536
                                // and offset 1 reads 34,464, and that remainder is written from a
                                // trimmed copy.
                                lRead = rdr.GetBytes(1, offset*chunk.Length, chunk, 0, chunk.Length);
                                if(lRead == chunk.Length)
                                {
                                  dstStream.Write(chunk);
                                  offset++;
                                }
                              } while(lRead == chunk.Length);

                              if(lRead > 0)
                              {
                                byte[] ar = new byte[lRead];
                                Array.Copy(chunk, 0, ar, 0, lRead);
                
                                dstStream.Write(ar);
                                ar = null;
                              }
                              
                              chunk = null;
                            }
                            else
                            {
                              CGlobals.Trace("warning: Download()", "Attachment is not present", _CAT );
                            }

                          }

                          // Step  3.
                          // Save attachment
                          dstStream.Flush();
                        } // while(rdr.Read())

                      } // if(rdr.HasRows)

                      rdr.Close();

                    // Step 4.
                    // Get Mail body
                      
                      CGlobals.Trace("Download()", "Reading e-mail body...", _CAT );
                      sqlCmd[(int)SelectStatements.Body].Parameters["@id"].Value = id;
                      // SequentialAccess lets the body column be streamed with GetBytes, but
                      // columns must then be read in order, so the type in column 0 is read before
                      // the body in column 1.
                      rdr = sqlCmd[(int)SelectStatements.Body].ExecuteReader(CommandBehavior.SequentialAccess);
                      while(rdr.Read())
                      {
                        // Only BodyType.Txt goes to the text part; every other type value is
                        // written as the HTML body.
                        if(rdr.GetInt32(0) == (int)BodyType.Txt)
                        {
                          long lRead = 0;
                          ADODB.Stream bpStream = null;
                          try
                          {
                            long offset = 0;
                            // Assigning an empty TextBody makes CDO create the text body part, so
                            // TextBodyPart has a stream that is then switched to binary and
                            // overwritten.
                            msg.TextBody = "";
                            bpStream = msg.TextBodyPart.GetDecodedContentStream();
                            bpStream.Position = 0;
                            bpStream.Type = StreamTypeEnum.adTypeBinary;
                          
                            byte[] buffer = new byte[BUFFER_SIZE];
                            do
                            {
                              // In the body loops offset is a byte position advanced by each full
                              // read, unlike the chunk counter used for attachments.
                              lRead = rdr.GetBytes(1, offset, buffer, 0, buffer.Length);
                              CGlobals.Trace("Download()", lRead + "/" + BUFFER_SIZE, _CAT);
                              if(lRead == buffer.Length)
                              {
                                bpStream.Write(buffer);
                                offset += lRead;
                              }
                            } while(lRead == buffer.Length);
                              if(lRead > 0)
                              {
                                byte[] ar = new byte[lRead];
                                Array.Copy(buffer, 0, ar, 0, lRead);
                
                                bpStream.Write(ar);
                                ar = null;
                              }
                            bpStream.Flush();
                          }
                          catch(Exception exp)
                          {
                            // A body failure is only logged; it does not set downloaded to false,
                            // and the message is still saved with whatever was written.
                            CGlobals.TraceError("Download() TEXT", exp.Message, _CAT );
                          }
                          finally
                          {
                            // The stream is closed and its runtime wrapper is released until its
                            // count reaches zero, so the COM object is freed now instead of at
                            // finalization.
                            if(bpStream != null)
                            {
                              if(bpStream.State == ObjectStateEnum.adStateOpen)
                              {
                                bpStream.Close();
                              }
                              while(Marshal.IsComObject(bpStream) && Marshal.ReleaseComObject(bpStream) > 0);
                            }
                          }
                        }
                        else
                        {
                          long offset = 0;
                          long lRead = 0;
                          ADODB.Stream bpStream = null;
                          try
                          {
                            // Same pattern as the text branch: an empty HTMLBody creates the part,
                            // and the blob is then copied in 64 KB chunks.
                            msg.HTMLBody = "";
                            bpStream = msg.HTMLBodyPart.GetDecodedContentStream();
                            bpStream.Position = 0;
                            bpStream.Type = StreamTypeEnum.adTypeBinary;

                          
                            CGlobals.Trace("Download()", "Body is in HTML format." , _CAT );
                            byte[] buffer = new byte[BUFFER_SIZE];
                            do
                            {
                              lRead = rdr.GetBytes(1, offset, buffer, 0, buffer.Length);
                              CGlobals.Trace("Download()", lRead + "/" + BUFFER_SIZE, _CAT);
                              if(lRead == buffer.Length)
                              {
                                bpStream.Write(buffer);
                                offset += lRead;
                              }
                            } while(lRead == buffer.Length);
                              if(lRead > 0)
                              {
                                byte[] ar = new byte[lRead];
                                Array.Copy(buffer, 0, ar, 0, lRead);
                
                                bpStream.Write(ar);
                                ar = null;
                              }
                            bpStream.Flush();
                          }
                          catch(Exception exp2)
                          {
                            CGlobals.TraceError("Download() HTML", exp2.Message, _CAT );
                          }
                          finally
                          {
                            if(bpStream != null)
                            {
                              if(bpStream.State == ObjectStateEnum.adStateOpen)
                              {
                                bpStream.Close();
                              }
                              while(Marshal.IsComObject(bpStream) && Marshal.ReleaseComObject(bpStream) > 0);
                            }
                          }
                        }
                      } // end while()
                      rdr.Close();

                    // Step 5.
                    // save into .raw
                      CGlobals.Trace("Download()", "Saving e-mail.", _CAT );
                    // Serializes the whole message, overwriting any existing file for this id, and
                    // adds the stream size to the shared total that AvailableSpace compares.
                    dstStream = msg.GetStream();
                    dstStream.SaveToFile( String.Format("{0}\\{1}.raw", m_pDirectory, id.ToString()), 
                      SaveOptionsEnum.adSaveCreateOverWrite);
                    CDBUpgrade.AddFolderSize(dstStream.Size);
                  }
                  catch(Exception exp)
                  {
                    // The failure is counted and the id is marked F in the finally block. If the
                    // connection has closed, the exception is rethrown to the batch handler, whose
                    // finally block releases the ids still queued.
                    CGlobals.TraceError("Download()::handled", exp.Message, _CAT );
                    downloaded = false;
                    m_failed++;
                    if(ma2Connection.State == System.Data.ConnectionState.Closed)
                    {
                      throw exp;
                    }

                  }
                  finally
                  {
                      // Runs after success, failure or rethrow: it frees the COM stream, counts
                      // the id, closes any reader left open and writes D or F for this id.
                      if(dstStream != null)
                      {
                        if(dstStream.State == ObjectStateEnum.adStateOpen)
                        {
                          dstStream.Close();
                        }
                        while(Marshal.IsComObject(dstStream) && Marshal.ReleaseComObject(dstStream) > 0);
                        dstStream = null;
                      }
                    // The count includes failed ids, so DownloadCount minus FailedCount gives the
                    // saved messages.
                    Interlocked.Increment(ref m_count);
                    if((rdr != null) && !rdr.IsClosed)
                    {
                      rdr.Close();
                    }
// Mark as downloaded

                    sqlCmd[(int)SelectStatements.MarkDownload].Parameters["@id"].Value = 
                      id;
                    sqlCmd[(int)SelectStatements.MarkDownload].Parameters["@state"].Value = 
                      (downloaded) ? "D" : "F";
                    sqlCmd[(int)SelectStatements.MarkDownload].ExecuteNonQuery();
                    RaiseProgressEvent(m_count);
                  }
                  // Leaves the per-id loop when the batch is done; otherwise the stop event is
                  // checked without waiting before the next id.
                  if( queue.Count <= 0 )
                  {
                    break;
                  }
                } while(!m_MRE.WaitOne(0, false)); // next id

              }// if(queue.Count > 0) 
              else
              {
								// An empty batch means no unclaimed ids are left for now, so the
								// outer loop waits 100 ms before asking again.
								nTimeout = 100;
              }
					  }
					  catch (Exception exp)
					  {
              // Batch-level errors, including a rethrown message error, are logged, and the outer
              // loop keeps running.
              CGlobals.TraceError("GetBatch()", exp.Message, _CAT );
					  }
					  finally
					  {
            if((rdr != null) && !rdr.IsClosed)
            {
              rdr.Close();
            }
							// A non-empty queue here means Stop or an error interrupted the batch,
							// so those claims are removed for a later batch.
							if(queue.Count > 0)
							{
								ReleaseQueuedIds(queue, ma2Connection);
							}
							// Closing on every pass is required because the next pass calls Open,
							// which throws on a connection that is already open.
							ma2Connection.Close();
					  }
				  }
				} while(!m_MRE.WaitOne(nTimeout, false)); //new batch of IDs


				// Reached only after the stop event is seen; the commands are disposed and then
				// the worker's connection.
				for(int i=0; i<sqlCmd.Length; i++)
				{
					sqlCmd[i].Dispose();
				}

				ma2Connection.Dispose();
		}
		#endregion
	}
}
