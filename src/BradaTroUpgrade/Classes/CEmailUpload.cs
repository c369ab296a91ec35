/*
 * Moves queued email envelopes from a directory into SQL Server. Start launches worker threads
 * that each run UploadBatch, which repeatedly lists "*.envelope" files and opens one transaction
 * per batch. For each readable file it calls UploadEmail, which writes the message row first and
 * then its body, addresses, owners, optional source and attachments under the returned id. Each
 * file's outcome is recorded in CompletedIndexList, the batch is committed or rolled back, the
 * file group is deleted, and a progress event reports the running count. Stop sets a shared
 * ManualResetEvent that both the batch loop and the per-file loop poll, then joins the threads.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Configuration;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Threading;
using BradaTro.Utilities;
using BradaTro.Ada.Elements;
using BradaTro.Enveloping;
using BradaTro.CS;
using BradaTro.Ada.Security;
using ICSharpCode.SharpZipLib.GZip;

namespace BradaTroUpgrade.Classes
{
	public class CEmailUpload
	{
		public delegate void ProgressEventHandler ( object sender, CDBUpgradeEventArgs e );
		ProgressEventHandler m_OnProgressHandler;
	
		/// <summary>
		/// Indices into the per-batch SqlCommand array built by InitSqlCommands; the values must
		/// stay 0 to 8 to match that array's size of 9.
		/// </summary>
		private enum StoredProcedures
		{
			Message=0,
			Address=1,
			Owner=2,
			Attachment=3,
			Body=4,
			UploadBody=5,
			Source=6,
			UploadSource=7,
			MarkComplete=8
		}

		/// <summary>
		/// Read size for streaming body and source files, 65536 bytes per upload call, so a
		/// 150,000-byte file goes up as 65536, 65536 and 18928 bytes.
		/// </summary>
		private const int EMAIL_CHUNK   = 65536;
		private const String _CAT       = "EmailUpload";
		/// <summary>
		/// Number of worker threads StartUpload creates; each runs its own UploadBatch loop with
		/// its own connection.
		/// </summary>
		private const int THREADS       = 1; // no. of threads

		private string m_qDirectory = null;
		private string m_connectionString = null;
		private string m_MA2DB = null;
		private int m_compress = 0;
		private int m_archiveSource = 0;
		private Thread[] m_threadPool= null;
		/// <summary>
		/// Counts files handled so far, failed ones included; it is changed only through
		/// Interlocked.Increment because workers share it.
		/// </summary>
		private long m_count = 0;
		/// <summary>
		/// Upper bound on files per transaction, replaced by the BatchSize setting in the
		/// constructor.
		/// </summary>
		private int m_chunkSize = 100;
		private AdaAuthentication m_adaAuthentication = null;

		/// <summary>
		/// Stop signal: unsignalled while running, Set by Stop, and polled with zero or short
		/// timeouts by the worker loops.
		/// </summary>
		private ManualResetEvent m_MRE = null; 

		public long UploadCount	{get{return m_count;}}

		public CEmailUpload(String connectionString, String MA2db)
		{
			CGlobals.Trace("CEmailUpload", "initialising...", _CAT);
			try
			{
				// Applies remoting settings from the application's config file; a
				// RemotingException is only logged, so construction continues.
				RemotingConfiguration.Configure( AppDomain.CurrentDomain.SetupInformation.ConfigurationFile );
			}
			catch ( RemotingException e )
			{
				CGlobals.TraceError("CEmailUpload", e.Message, _CAT);
			}

			CSCoordinator cs = CSCoordinator.CreateInstance();
			m_adaAuthentication = new AdaAuthentication();

			m_compress = cs.Archiving.Compress ? 1 : 0;
			m_archiveSource = cs.Archiving.ArchiveSource ? 1 : 0;
			
			CGlobals.Trace("CEmailUpload", "compression flag = " + m_compress, _CAT);
			CGlobals.Trace("CEmailUpload", "archive source flag = " + m_archiveSource, _CAT);


			// Convert.ToInt32 turns a missing BatchSize setting into 0 and throws on non-numeric
			// text.
			m_chunkSize = Convert.ToInt32(ConfigurationSettings.AppSettings.Get("BatchSize"));
			m_qDirectory = ConfigurationSettings.AppSettings.Get("EnvelopeTargetDir");
			m_connectionString=connectionString;
			m_MA2DB=MA2db;
			m_MRE = new ManualResetEvent(false);
			m_threadPool = new Thread[THREADS];
			for(int i=0; i<THREADS; i++)
			{
				m_threadPool[i] = null;
			}
		}

		~CEmailUpload()
		{
			m_qDirectory = null;
		}

		/// <summary>
		/// The synchronized accessors lock around changes to the delegate; AddOnProgress and
		/// RemoveOnProgress reach the same delegate directly.
		/// </summary>
		public event ProgressEventHandler OnProgressHandler
		{
			[MethodImpl( MethodImplOptions.Synchronized )] add
			{
				m_OnProgressHandler += value;
			}
			[MethodImpl( MethodImplOptions.Synchronized )] remove
			{
				m_OnProgressHandler -= value;
			}
		}
		public void AddOnProgress ( ProgressEventHandler handler )
		{
			m_OnProgressHandler += handler;
		}
		public void RemoveOnProgress(ProgressEventHandler handler)
		{
			m_OnProgressHandler -= handler;
		}
		/// <summary>
		/// Raised from the worker thread, so handlers run there and not on the thread that called
		/// Start.
		/// </summary>
		protected void OnProgress(CDBUpgradeEventArgs e)
		{
			if(m_OnProgressHandler != null)
			{
				m_OnProgressHandler(this, e);
			}
		}

		/// <summary>
		/// The reset must come before the threads start, otherwise a signal left by an earlier Stop
		/// would end the new loops on their first check.
		/// </summary>
		public void Start()
		{
			m_MRE.Reset();
			StartUpload();
		}

		/// <summary>
		/// Setting the event first lets each worker finish its current file, commit or roll back,
		/// and leave its loop; Join then blocks until every started thread has exited. Any
		/// exception from Join is swallowed.
		/// </summary>
		public void Stop()
		{
			m_MRE.Set();

			try
			{
				foreach (Thread thread in m_threadPool)
				{
					if (thread!=null)
					{
						thread.Join();
					}
				}
			}
			catch (Exception)
			{
			}
		}
		private void RaiseProgressEvent(long number)
		{
			CDBUpgradeEventArgs evt = new CDBUpgradeEventArgs(number);
			OnProgress(evt);
		}

		private void InitSqlCommands(ref SqlCommand[] sqlCommands, ref SqlConnection sqlConnection, ref SqlTransaction sqlTransaction)
		{
			sqlCommands = new SqlCommand[9];
			
			sqlCommands[(int)StoredProcedures.Message] = sqlConnection.CreateCommand();
			sqlCommands[(int)StoredProcedures.Message].Transaction = sqlTransaction;
			sqlCommands[(int)StoredProcedures.Message].CommandText = "AddEmailMessage";
			sqlCommands[(int)StoredProcedures.Message].CommandType=CommandType.StoredProcedure;
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@thread_id", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@thread_index", SqlDbType.VarChar, 500);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@date", SqlDbType.DateTime);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@priority", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@size", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@full_subject", SqlDbType.VarChar, 255);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@attach_count", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@encrypted", SqlDbType.Bit);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@signed", SqlDbType.Bit);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@recipients", SqlDbType.VarChar, 255);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@archdate", SqlDbType.DateTime);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@message_id", SqlDbType.NVarChar, 255);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@clean_subject", SqlDbType.VarChar, 255);
			sqlCommands[(int)StoredProcedures.Message].Parameters.Add("@id", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Message].Parameters["@id"].Direction = ParameterDirection.Output;

			sqlCommands[(int)StoredProcedures.Address] = sqlConnection.CreateCommand();
			sqlCommands[(int)StoredProcedures.Address].Transaction = sqlTransaction;
			sqlCommands[(int)StoredProcedures.Address].CommandText = "AddEmailAddress";
			sqlCommands[(int)StoredProcedures.Address].CommandType=CommandType.StoredProcedure;
			sqlCommands[(int)StoredProcedures.Address].Parameters.Add("@id", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Address].Parameters.Add("@email", SqlDbType.VarChar, 255);
			sqlCommands[(int)StoredProcedures.Address].Parameters.Add("@type", SqlDbType.TinyInt);
			sqlCommands[(int)StoredProcedures.Address].Parameters.Add("@name", SqlDbType.VarChar, 255);
			
			sqlCommands[(int)StoredProcedures.Owner] = sqlConnection.CreateCommand();
			sqlCommands[(int)StoredProcedures.Owner].Transaction = sqlTransaction;
			sqlCommands[(int)StoredProcedures.Owner].CommandText = "AddEmailOwner";
			sqlCommands[(int)StoredProcedures.Owner].CommandType=CommandType.StoredProcedure;
			sqlCommands[(int)StoredProcedures.Owner].Parameters.Add("@id", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Owner].Parameters.Add("@name", SqlDbType.VarChar, 255);
			sqlCommands[(int)StoredProcedures.Owner].Parameters.Add("@hash", SqlDbType.VarChar, 255);
			sqlCommands[(int)StoredProcedures.Owner].Parameters.Add("@primary", SqlDbType.Bit);

			sqlCommands[(int)StoredProcedures.Attachment] = sqlConnection.CreateCommand();
			sqlCommands[(int)StoredProcedures.Attachment].Transaction = sqlTransaction;
			sqlCommands[(int)StoredProcedures.Attachment].CommandText = "AddEmailAttachment";
			sqlCommands[(int)StoredProcedures.Attachment].CommandType=CommandType.StoredProcedure;
			sqlCommands[(int)StoredProcedures.Attachment].Parameters.Add("@id", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Attachment].Parameters.Add("@attid", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Attachment].Parameters.Add("@filename", SqlDbType.VarChar, 255);
			sqlCommands[(int)StoredProcedures.Attachment].Parameters.Add("@attsize", SqlDbType.Int);

			sqlCommands[(int)StoredProcedures.Body] = sqlConnection.CreateCommand();
			sqlCommands[(int)StoredProcedures.Body].Transaction = sqlTransaction;
			sqlCommands[(int)StoredProcedures.Body].CommandText = "AddEmailBody";
			sqlCommands[(int)StoredProcedures.Body].CommandType=CommandType.StoredProcedure;
			sqlCommands[(int)StoredProcedures.Body].Parameters.Add("@id", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Body].Parameters.Add("@texttype", SqlDbType.NVarChar, 4);
			sqlCommands[(int)StoredProcedures.Body].Parameters.Add("@charset", SqlDbType.NVarChar, 50);
			// The 16-byte pointer comes back from the procedure and is handed to UploadEmailBody
			// so the body chunks are appended to it.
			sqlCommands[(int)StoredProcedures.Body].Parameters.Add("@pointer", SqlDbType.Binary, 16);
			sqlCommands[(int)StoredProcedures.Body].Parameters["@pointer"].Direction=ParameterDirection.Output;
	
			sqlCommands[(int)StoredProcedures.UploadBody] = sqlConnection.CreateCommand();
			sqlCommands[(int)StoredProcedures.UploadBody].Transaction = sqlTransaction;
			sqlCommands[(int)StoredProcedures.UploadBody].CommandText = "UploadEmailBody";
			sqlCommands[(int)StoredProcedures.UploadBody].CommandType=CommandType.StoredProcedure;
			sqlCommands[(int)StoredProcedures.UploadBody].Parameters.Add("@pointer", SqlDbType.Binary, 16);
			sqlCommands[(int)StoredProcedures.UploadBody].Parameters.Add("@isfirstchunk", SqlDbType.Bit);
			sqlCommands[(int)StoredProcedures.UploadBody].Parameters.Add("@data", SqlDbType.Image);
		
			sqlCommands[(int)StoredProcedures.Source] = sqlConnection.CreateCommand();
			sqlCommands[(int)StoredProcedures.Source].Transaction = sqlTransaction;
			sqlCommands[(int)StoredProcedures.Source].CommandText = "AddEmailSource";
			sqlCommands[(int)StoredProcedures.Source].CommandType=CommandType.StoredProcedure;
			sqlCommands[(int)StoredProcedures.Source].Parameters.Add("@id", SqlDbType.Int);
			sqlCommands[(int)StoredProcedures.Source].Parameters.Add("@compressed", SqlDbType.Bit);
			sqlCommands[(int)StoredProcedures.Source].Parameters.Add("@pointer", SqlDbType.Binary, 16);
			sqlCommands[(int)StoredProcedures.Source].Parameters.Add("@signature", SqlDbType.NVarChar, 8000);
			sqlCommands[(int)StoredProcedures.Source].Parameters["@pointer"].Direction=ParameterDirection.Output;

			sqlCommands[(int)StoredProcedures.UploadSource] = sqlConnection.CreateCommand();
			sqlCommands[(int)StoredProcedures.UploadSource].Transaction = sqlTransaction;
			sqlCommands[(int)StoredProcedures.UploadSource].CommandText = "UploadEmailSource";
			sqlCommands[(int)StoredProcedures.UploadSource].CommandType=CommandType.StoredProcedure;
			sqlCommands[(int)StoredProcedures.UploadSource].Parameters.Add("@pointer", SqlDbType.Binary, 16);
			sqlCommands[(int)StoredProcedures.UploadSource].Parameters.Add("@isfirstchunk", SqlDbType.Bit);
			sqlCommands[(int)StoredProcedures.UploadSource].Parameters.Add("@data", SqlDbType.Image);

			sqlCommands[(int)StoredProcedures.MarkComplete] = sqlConnection.CreateCommand();
			sqlCommands[(int)StoredProcedures.MarkComplete].Transaction = sqlTransaction;
			sqlCommands[(int)StoredProcedures.MarkComplete].CommandType=CommandType.Text;
			// Plain SQL against CompletedIndexList in the database named by m_MA2DB; any "]" in
			// that name is doubled so the bracketed identifier stays closed.
			sqlCommands[(int)StoredProcedures.MarkComplete].CommandText = "update [" + (m_MA2DB == null ? null : m_MA2DB.Replace("]", "]]")) + "]..CompletedIndexList set state = @state where [id] = @id";
			sqlCommands[(int)StoredProcedures.MarkComplete].Parameters.Add("@state", SqlDbType.Char, 1);
			sqlCommands[(int)StoredProcedures.MarkComplete].Parameters.Add("@id", SqlDbType.BigInt, 8);	
					
		}
		/// <summary>
		/// Replaces every slot with a new thread on each call, so the array holds only threads from
		/// the latest Start.
		/// </summary>
		private void StartUpload()
		{
			for (int i=0;i<m_threadPool.Length;i++)
			{
				m_threadPool[i]=new Thread(new ThreadStart(UploadBatch));
				m_threadPool[i].Start();
			}

		}
		/// <summary>
		/// Each pass handles at most m_chunkSize files in one transaction. It then waits 0 ms if
		/// files were found, or 500 ms if the directory was empty or the connection failed, and the
		/// loop ends when the stop event is set. Example: with 250 envelopes and BatchSize 100,
		/// consecutive passes take 100, 100 and 50 files back to back.
		/// </summary>
		private void UploadBatch()
		{	
			SqlConnection sqlConnection = new SqlConnection(m_connectionString);	
			DirectoryInfo qDirectoryInfo = new DirectoryInfo(m_qDirectory);
			StringCollection processedFiles = new StringCollection();
			int batchCount = 0;
			FileInfo[] fileInfos = null;
			SqlCommand[] sqlCommands = null;
			SqlTransaction sqlTransaction;
			int waitTime = 100;

			do
			{
				// Files that CanAccess rejects stay on disk, so they are listed again and retried
				// on a later pass.
				fileInfos = qDirectoryInfo.GetFiles("*.envelope");
				if (fileInfos.Length > 0)
				{
					waitTime = 0;

					processedFiles.Clear();
				
					try
					{
						sqlConnection.Open();
						sqlTransaction=sqlConnection.BeginTransaction();
					}
					catch (Exception e)
					{
						CGlobals.TraceError("UploadBatch()::Open", e.Message, _CAT);
						sqlConnection.Close();
						waitTime = 500;
						// In a do-while, continue jumps to the loop condition, which waits 500 ms
						// or exits on stop.
						continue;
					}
				
					// Commands are rebuilt here because they must be bound to this batch's new
					// transaction.
					InitSqlCommands(ref sqlCommands, ref sqlConnection, ref sqlTransaction); 

					long batchFileSize = 0;
					try
					{
						bool success = true;
						string fileName = null;
						bool addedToList = true;
						batchCount = (fileInfos.Length < m_chunkSize) ? fileInfos.Length : m_chunkSize;
						// The stop event is polled before each file; stopping mid-batch leaves
						// success true, so the files done so far are committed.
						for (int i = 0; i < batchCount && !m_MRE.WaitOne(0, false); i++)
						{
							fileName = null;
							try
							{
								fileName = fileInfos[i].FullName;
								if (CanAccess(fileName))
								{
									UploadEmail(fileName, ref sqlCommands, ref batchFileSize);
								}
								else
								{
									// Skipped files are not marked, counted or deleted.
									addedToList = false;
									CGlobals.Trace("warning: UploadBatch()::UploadEmail", String.Format("Cannot access file group {0}", fileName), _CAT);
								}

							}
							catch (Exception e)
							{
								success	= false;
								CGlobals.TraceError("UploadBatch()::UploadEmail", e.Message, _CAT);
								break;
							}
							finally
							{
								// This also runs for the failing file, so that file is recorded
								// with state F inside the transaction before the break takes
								// effect. A null fileName means the entry could not be read, and
								// nothing is recorded.
								if (fileName!=null)
								{
									if (addedToList)
									{
										processedFiles.Add(fileName);
										MarkCompleted(Path.GetFileNameWithoutExtension(fileName), ref sqlCommands[(int)StoredProcedures.MarkComplete], success);
										Interlocked.Increment(ref m_count);
									}
								}
								// Reset for the next file so one inaccessible file does not
								// exclude the rest.
								addedToList = true;
							}
						}
						if (success)
						{
							sqlTransaction.Commit();
						}
						else
						{
							try
							{
								CGlobals.TraceError("UploadBatch()::RollBack", "See previous error message.", _CAT);
								// Rollback also undoes the completion marks written inside the
								// transaction. Each processed file is therefore marked again as
								// failed with the command detached from the transaction, so those
								// writes run on their own and persist.
								sqlTransaction.Rollback();
								sqlCommands[(int)StoredProcedures.MarkComplete].Transaction = null;
								foreach (string fn in processedFiles) 
								{
									MarkCompleted(Path.GetFileNameWithoutExtension(fn), ref sqlCommands[(int)StoredProcedures.MarkComplete], false);
								}
							}
							catch (Exception e)
							{
								CGlobals.TraceError("UploadBatch()::FailedRollBack", e.Message, _CAT);
							}
						}
						// Files in processedFiles are deleted below whether the batch committed or
						// rolled back.
						RaiseProgressEvent(m_count);
						foreach (string fn in processedFiles) 
						{
							try
							{
								File.Delete( Path.ChangeExtension(fn, ".envelope"));
								File.Delete( Path.ChangeExtension(fn, ".body"));
								File.Delete( Path.ChangeExtension(fn, ".eml"));
								// The .emlc copy exists only when AddEmailSource compressed the
								// source.
								if ( m_compress == 1 )
									File.Delete( Path.ChangeExtension(fn, ".emlc"));
								CGlobals.Trace("UploadBatch()", "Deleted files for " + fn, _CAT);
							}
							catch (Exception e)
							{
								CGlobals.TraceError("UploadBatch()::DeleteFiles", e.Message , _CAT);
								// When a delete fails, the .eml length is passed to
								// CDBUpgrade.AddFolderSize; if that file is already gone,
								// FileInfo.Length throws and the error is only logged.
								try
								{
									FileInfo fi	= new FileInfo( Path.ChangeExtension(fn, ".eml"));
									CDBUpgrade.AddFolderSize(fi.Length);
								}
								catch (Exception e1)
								{
									CGlobals.TraceError("UploadBatch()::FailedGetFileInfo", e1.Message , _CAT);
								}
							}
						}
						// batchFileSize is the sum of Header.Size for every envelope UploadEmail
						// loaded in this batch, including those in a rolled-back batch.
						CDBUpgrade.ReduceFolderSize(batchFileSize);
					}
					finally
					{
						// Runs even when an exception escapes the batch, so the connection is
						// closed and the transaction and commands are released before the next
						// pass.
						sqlConnection.Close();
						sqlTransaction.Dispose();
						for (int i = 0; i < sqlCommands.Length; i++)
						{
							sqlCommands[i].Dispose();
						}
					}
					CGlobals.Trace("UploadBatch()", ">> ", _CAT);
				}
				else
				{
					waitTime = 500;
				}
			}
			while (!m_MRE.WaitOne(waitTime, false));
			
			// The connection object is reused across passes by reopening it and is disposed only
			// once the stop event ends the loop.
			sqlConnection.Dispose();
		}
		/// <summary>
		/// A file group counts as accessible only if the envelope, its .eml and its .body can all
		/// be opened for reading. Any exception, such as a missing file or a sharing violation,
		/// returns false. Each stream is closed before the next is opened.
		/// </summary>
		private bool CanAccess(string szFileName)
		{
			bool result = true;
			FileStream fs = null;
			try
			{
				
				fs = new FileStream (szFileName, FileMode.Open, FileAccess.Read);
				result &= fs.CanRead;
				fs.Close();
				fs = new FileStream (Path.ChangeExtension(szFileName,".eml"), FileMode.Open, FileAccess.Read);
				result &= fs.CanRead;
				fs.Close();
				fs = new FileStream (Path.ChangeExtension(szFileName,".body"), FileMode.Open, FileAccess.Read);
				result &= fs.CanRead;
			}
			catch (Exception)
			{
				result = false;
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}
			}

			return result;
		}
		private void UploadEmail(string emailFile, ref SqlCommand[] sqlCommands,ref long batchFileSize)
		{
			try
			{
				CGlobals.Trace("UploadEmail()", "[" + emailFile + "]", _CAT);
				Envelope env = Envelope.Load(emailFile);

				if (env != null)
				{
					int newId = AddEmailMessage(ref env, ref sqlCommands[(int)StoredProcedures.Message]);
					AddEmailBody(newId, ref env, ref sqlCommands[(int)StoredProcedures.Body], ref sqlCommands[(int)StoredProcedures.UploadBody]);
					AddEmailAddress(newId, ref env, ref sqlCommands[(int)StoredProcedures.Address]);
					AddEmailOwner(newId, ref env, ref sqlCommands[(int)StoredProcedures.Owner]);
					if ( m_archiveSource !=0)
						AddEmailSource(newId, ref env, ref sqlCommands[(int)StoredProcedures.Source], ref sqlCommands[(int)StoredProcedures.UploadSource]);
					if (env.Attachments.Count>0)
					{
						AddEmailAttachment(newId, ref env, ref sqlCommands[(int)StoredProcedures.Attachment]);
					}
					batchFileSize = batchFileSize + env.Header.Size;
				}
			}
			catch (Exception e)
			{
				CGlobals.TraceError("UploadEmail()", e.Message);
				throw e;
			} 
		}

		private void MarkCompleted(string id, ref SqlCommand sqlCommand, bool state)
		{
			try
			{
				// U records a successful upload and F a failed one.
				sqlCommand.Parameters["@state"].Value = state?'U':'F';
				// The id is the envelope file name without extension, for example "12345" from
				// "12345.envelope"; it must convert to the BigInt parameter or the call throws.
				sqlCommand.Parameters["@id"].Value = id;
				sqlCommand.ExecuteNonQuery();
			}
			catch (Exception e) 
			{
				CGlobals.TraceError("MarkCompleted()", e.Message, _CAT);
				throw e;
			}
		}

		/// <summary>
		/// Encodes the text as UTF-16 little-endian bytes, hashes them, and packs the hash bytes
		/// little-endian into an int, with byte i shifted left by 8·i and added. For bytes 01 02 03
		/// 04 the result is 0x04030201; a top byte of 0x80 or more gives a negative value.
		/// </summary>
		private int GenerateCrc32Hash(string source)
		{
			UnicodeEncoding converter = new UnicodeEncoding();
			byte [] buffer = converter.GetBytes(source);
			Crc32Managed crc = new Crc32Managed ();
			byte[] hashBytes = crc.ComputeHash ( buffer );
			int returnedBytes = 0;
			for (int i = 0; i< hashBytes.Length; i++)
				returnedBytes += hashBytes[i] << (i*8);
			return returnedBytes;
		}
		/// <summary>
		/// Joins the email addresses of every non-sender entry with spaces. The length check runs
		/// after each address, so adding stops once the text passes 255 characters; an empty
		/// address list gives "".
		/// </summary>
		private string GetRecipients(ref Envelope envelope)
		{	
			string szRecipients = "";
			int count = 0;

			if (envelope.Header.Addresses.Count > 0)
			{
				do
				{
					if(envelope.Header.Addresses[count].Type!=AddressType.Sender && envelope.Header.Addresses[count].Type!=AddressType.EnvelopeSender)
					{
						szRecipients+=envelope.Header.Addresses[count].Email + " ";
					}

					count++;
				} while(count < envelope.Header.Addresses.Count && szRecipients.Length <= 255);
				szRecipients = szRecipients.Trim();
			}
			return szRecipients;
		}

		private int AddEmailMessage(ref Envelope envelope, ref SqlCommand sqlCommand)
		{
			int newId = 0;
			CGlobals.Trace("AddEmailMessage()", ">>Adding...",_CAT);
			// Substring throws when ThreadIndex is shorter than 44 characters, which fails the
			// whole batch; the thread id is the CRC-derived int of those first 44 characters.
			sqlCommand.Parameters["@thread_id"].Value = GenerateCrc32Hash((envelope.Header.ThreadIndex).Substring(0, 44));
			sqlCommand.Parameters["@thread_index"].Value = envelope.Header.ThreadIndex;
			sqlCommand.Parameters["@date"].Value = envelope.Header.MessageDate;
			sqlCommand.Parameters["@priority"].Value = envelope.Header.Priority;
			sqlCommand.Parameters["@size"].Value = envelope.Header.Size;
			sqlCommand.Parameters["@full_subject"].Value = envelope.Header.Subject;
			sqlCommand.Parameters["@attach_count"].Value = envelope.Attachments.Count;
			sqlCommand.Parameters["@encrypted"].Value = envelope.Header.Encrypted;
			sqlCommand.Parameters["@signed"].Value = envelope.Header.Signed;
			sqlCommand.Parameters["@recipients"].Value = GetRecipients(ref envelope);
			// The archive date is the local time at upload, not the message date.
			sqlCommand.Parameters["@archdate"].Value = DateTime.Now;
			sqlCommand.Parameters["@message_id"].Value = envelope.Header.MessageId;
			sqlCommand.Parameters["@clean_subject"].Value = envelope.Header.ThreadSubject;
			try
			{
				sqlCommand.ExecuteNonQuery();
				// Reads the output @id the procedure assigned; the cast requires it to come back
				// as an int.
				newId = (int)sqlCommand.Parameters["@id"].Value;
			}
			catch (SqlException e)
			{
				CGlobals.TraceError("AddEmailMessage()", e.Message, _CAT);
				throw e;
			}
			CGlobals.Trace("AddEmailMessage()", "<<Added [" + newId + "]",_CAT);
			return newId;
		}

		private void AddEmailAddress(int id, ref Envelope envelope,ref SqlCommand sqlCommand)
		{
			CGlobals.Trace("AddEmailAddress()", ">>Adding...",_CAT);
			sqlCommand.Parameters["@id"].Value = id;
			for (int i = 0; i < envelope.Header.Addresses.Count; i++)
			{
				sqlCommand.Parameters["@email"].Value = envelope.Header.Addresses[i].Email;
				// The AddressType value is sent as its integer into a TinyInt parameter.
				sqlCommand.Parameters["@type"].Value = (int)envelope.Header.Addresses[i].Type;
				sqlCommand.Parameters["@name"].Value = envelope.Header.Addresses[i].DisplayName;
				try
				{
					sqlCommand.ExecuteNonQuery();
				}
				catch (SqlException e)
				{
					CGlobals.TraceError("AddEmailAddress()", e.Message, _CAT);
					throw e;
				}
			}
			CGlobals.Trace("AddEmailAddress()", "<<Added.",_CAT);
		}

		private void AddEmailOwner(int id, ref Envelope envelope, ref SqlCommand sqlCommand)
		{
			CGlobals.Trace("AddEmailOwner()", ">>Adding...",_CAT);
			sqlCommand.Parameters["@id"].Value = id;
			for (int i = 0; i < envelope.Owners.Count; i++)
			{
				sqlCommand.Parameters["@name"].Value = envelope.Owners[i].Guid;
				// The owner's Guid is sent both as the name and as the string form of its
				// AdaAuthentication hash.
				sqlCommand.Parameters["@hash"].Value = m_adaAuthentication.HashString(envelope.Owners[i].Guid).ToString();
				sqlCommand.Parameters["@primary"].Value = envelope.Owners[i].IsPrimary;
				try
				{
					sqlCommand.ExecuteNonQuery();
				}
				catch (SqlException e)
				{
					CGlobals.TraceError("AddEmailOwner()", e.Message, _CAT);
					throw e;
				}
			}
			CGlobals.Trace("AddEmailOwner()", "<<Added.",_CAT);
		}

		
		private void AddEmailAttachment(int id, ref Envelope envelope, ref SqlCommand sqlCommand)
		{
			CGlobals.Trace("AddEmailAttachment()", ">>Adding...",_CAT);
			sqlCommand.Parameters["@id"].Value = id;

			for (int i = 0; i < envelope.Attachments.Count; i++)
			{
				// Attachment ids are the zero-based positions in envelope.Attachments.
				sqlCommand.Parameters["@attid"].Value = i;
				sqlCommand.Parameters["@filename"].Value = envelope.Attachments[i].Name;
				sqlCommand.Parameters["@attsize"].Value = envelope.Attachments[i].Size;
				try
				{
					sqlCommand.ExecuteNonQuery();
				}
				catch (SqlException e)
				{
					CGlobals.TraceError("AddEmailAttachment()", e.Message, _CAT);
					throw e;
				}
			}
			CGlobals.Trace("AddEmailAttachment()", "<<Added.",_CAT);
		}

		private void AddEmailBody(int id, ref Envelope envelope, ref SqlCommand sqlCommand, ref SqlCommand sqlCommand2)
		{
			CGlobals.Trace("AddEmailBody()", ">>Adding...",_CAT);
			sqlCommand.Parameters["@id"].Value = id;
			
			String textType = null;
			// Html maps to ".htm", Text to ".txt", and any other type to an empty string.
			switch(envelope.Body.Type)
			{
				case BodyType.Html:
                    textType = ".htm";
					break;
				case BodyType.Text:
					textType = ".txt";
					break;
				default:
					textType = "";
					break;
			}
			
			sqlCommand.Parameters["@texttype"].Value = textType;
			sqlCommand.Parameters["@charset"].Value = envelope.Body.Charset;
			try
			{
				sqlCommand.ExecuteNonQuery();
				CGlobals.Trace("AddEmailBody()", "Body info added.",_CAT);

				byte[] pointer =(byte[])sqlCommand.Parameters["@pointer"].Value;
				if(envelope.Body.Type!=BodyType.None)
				{
					sqlCommand2.Parameters["@pointer"].Value = pointer; 
					FileStream fs = new FileStream(Path.Combine(m_qDirectory, envelope.Body.File), FileMode.Open, FileAccess.Read);
					BinaryReader br = new BinaryReader(fs);

					byte[] 	data = br.ReadBytes( EMAIL_CHUNK );		
					sqlCommand2.Parameters["@isfirstchunk"].Value = 1;

					CGlobals.Trace("AddEmailBody()", String.Format("Uploading body [{0}]...",fs.Name),_CAT);
					// ReadBytes returns an empty array at end of file, which ends the loop.
					while (data.Length > 0)
					{
						sqlCommand2.Parameters["@data"].Value = data;
						sqlCommand2.ExecuteNonQuery();
				
						data = br.ReadBytes( EMAIL_CHUNK );
						sqlCommand2.Parameters["@isfirstchunk"].Value = 0;
					}
					br.Close();
					fs.Close();
				}
				else
				{
					CGlobals.Trace("AddEmailBody()", "Email has no body.",_CAT);
				}
			}
			catch(Exception e)
			{
				CGlobals.TraceError("AddEmailBody()", e.Message,_CAT);
				throw e;
			}
			CGlobals.Trace("AddEmailBody()", "<<Added.",_CAT);
		}

		/// <summary>
		/// Follows the same pointer-then-chunks pattern as AddEmailBody, for the source file. When
		/// m_compress is 1, the source is first gzipped to a sibling .emlc file, which is uploaded
		/// instead of the .eml; UploadBatch deletes that copy with the rest of the group.
		/// </summary>
		private void AddEmailSource(int id, ref Envelope envelope, ref SqlCommand sqlCommand, ref SqlCommand sqlCommand2)
		{
			CGlobals.Trace("AddEmailSource()", ">>Adding...",_CAT);
			sqlCommand.Parameters["@id"].Value = id;
			sqlCommand.Parameters["@compressed"].Value = m_compress;
			sqlCommand.Parameters["@signature"].Value = System.DBNull.Value;
			
			try
			{
				sqlCommand.ExecuteNonQuery();
				byte[] pointer =(byte[])sqlCommand.Parameters["@pointer"].Value;
				sqlCommand2.Parameters["@pointer"].Value = pointer; 
				FileStream fs = new FileStream(Path.Combine(m_qDirectory, envelope.Source.File), FileMode.Open, FileAccess.Read);
				BinaryReader br = new BinaryReader(fs);
				byte[] data;
 
				if ( m_compress == 1 ) 
				{
					CGlobals.Trace("AddEmailSource()", "compressing...", _CAT);
					Stream s = new GZipOutputStream(File.Create(Path.ChangeExtension(Path.Combine(m_qDirectory, envelope.Source.File), ".emlc"))); 

					data = br.ReadBytes( EMAIL_CHUNK );
					while (data.Length > 0)
					{
						s.Write(data, 0, data.Length);
						data = br.ReadBytes( EMAIL_CHUNK );
					}
					// Closing the BinaryReader also closes the original stream, so fs can be
					// reassigned to the compressed file.
					br.Close();
					s.Close();

					fs = new FileStream(Path.ChangeExtension(Path.Combine(m_qDirectory, envelope.Source.File),".emlc"), FileMode.Open, FileAccess.Read);
					br = new BinaryReader(fs);
				}
				CGlobals.Trace("AddEmailSource()", String.Format("Email source [{0}]",fs.Name),_CAT);

				data = br.ReadBytes( EMAIL_CHUNK );		
				sqlCommand2.Parameters["@isfirstchunk"].Value = 1;

				while (data.Length > 0)
				{
					sqlCommand2.Parameters["@data"].Value = data;
					sqlCommand2.ExecuteNonQuery();
				
					data = br.ReadBytes( EMAIL_CHUNK );
					sqlCommand2.Parameters["@isfirstchunk"].Value = 0;
				}
				br.Close();
				fs.Close();
			}
			catch(Exception e)
			{
				CGlobals.TraceError("AddEmailSource()", e.Message, _CAT);
				throw e;
			}
			CGlobals.Trace("AddEmailSource()", "<<Added.",_CAT);
		}
	}
}
