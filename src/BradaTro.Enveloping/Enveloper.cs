using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Collections;
using System.Configuration;
using System.Runtime.Remoting.Channels;

using IXROREL.Svc;
using ADODB;
using CDOEXLib;

using BradaTro.Utilities;
using BradaTro.Ada.Services;
using BradaTro.Ada.Security;

namespace BradaTro.Enveloping 
{
	public class Enveloper : MarshalByRefObject, IServicePlugin
	{
		#region Vars

		private IServiceHost _host = null;

		// a constant buffer size when copying bodies (50Kb)
		private const int BufferSize = 51200;
		#endregion


		#region MarshalByRefObject

		public override Object InitializeLifetimeService() 
		{
			// A null lease keeps this remoted object alive for the life of the process instead of
			// letting its lease expire between host calls.
			return null;
		}

		#endregion


		#region IServicePlugin
		const int MaxRequestsDefault = 20;
		const string _sPluginName = "Enveloping plugin";
		const string _cat = "Enveloper";
		Semaphore	_semMaxProcess;

		Thread _thProcess = null;
		Thread _thRetry = null;
		ManualResetEvent _evStop = null;
		int    _iInterval = 60;
		bool   _bEncodeStream = false;

		/// <summary>
		/// Both threads use the semaphore and interval set up in Init, so Init runs first.
		/// </summary>
		public bool Start()
		{
			Trace.WriteLine("Start: >>", _cat);

			try
			{
				// Create a manual event, signaled will cause
				// processing thread to stop
				_evStop = new ManualResetEvent(false);
				_thProcess = new Thread(new ThreadStart(this.Process));
				_thProcess.Start();

				_thRetry = new Thread(new ThreadStart(this.Retry));
				_thRetry.Start();
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: Failed to create processing threads[{0}]", e.Message), _cat);
				if(_host != null)
					_host.LogException(GetPluginName(), new ApplicationException("Failed to start processing threads", e));
			
				return false;
			}

			Trace.WriteLine("Start: <<", _cat);

			return true;
		}

		public bool Init(IServiceHost host)
		{
			Trace.WriteLine("Init: >>", _cat);

			_host = host;

			Trace.WriteLine("Init: initializing remoting...", _cat);
			// Remoting is configured from this app domain's config file before
			// ResolveOwnersAndDirection uses AdaInformation and ChannelServices.
			System.Runtime.Remoting.RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);

			// Settings, the interval and the semaphore are set up here only when a host is
			// supplied.
			if(_host != null)
			{
				//
				// Read settings
				//
				string settingsFile = Path.Combine(_host.GetConfigDir(), "ESettings.xml");
				Trace.WriteLine(string.Format("Init: reading settings[{0}]...", settingsFile), _cat);
				try
				{
					EnveloperSettings es = new EnveloperSettings();
					es.ReadXml(settingsFile);
					EnveloperSettings.SettingsRow sr = es.Settings[0];

					// The setting is in minutes and may be fractional: 0.5 gives 30 seconds and
					// 2.5 gives 150. The cast drops any fraction of a second.
					_iInterval = (int)(60 * sr.Interval);

					int iMaxRequests = sr.MaxRequests;

					Trace.WriteLine(string.Format("Init: polling interval [{0} seconds], max requests[{1}]", _iInterval, iMaxRequests), _cat);

					// Values above 25 fall back to the default of 20, not to 25.
					if(iMaxRequests > 25)
					{
						Trace.WriteLine(string.Format("WARNING: max requests exceeds upper limit, setting to {0}", MaxRequestsDefault), _cat);
						iMaxRequests = MaxRequestsDefault;
					}

					_semMaxProcess = new Semaphore(iMaxRequests);

					// determine whether there stream encoding on the raw content is required
					_bEncodeStream = bool.Parse(ConfigurationSettings.AppSettings["EncodeStreams"]);
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: Init: failed to read settings[{0}], using default interval ( 1 min )...", e.Message), _cat);
					_iInterval = 60; // set default interval
					_semMaxProcess = new Semaphore(MaxRequestsDefault);
				}
			}

			Trace.WriteLine("Init: <<", _cat);

			return true;
		}
		

		public void Stop()
		{
			Trace.WriteLine("Stop: >>", _cat);
			try
			{
				// Setting the event first lets both threads leave their waits and loops. Each
				// thread then gets 10 seconds to finish before it is aborted.
				_evStop.Set();
				if(_thProcess != null && !_thProcess.Join((int)(TimeSpan.FromSeconds(10).TotalMilliseconds)))
				{
					Trace.WriteLine("ERROR: The processing thread did not stop in timely fashion, aborting...", _cat);
					_thProcess.Abort();
				}

				if(_thRetry != null && !_thRetry.Join((int)(TimeSpan.FromSeconds(10).TotalMilliseconds)))
				{
					Trace.WriteLine("ERROR: The retry thread did not stop in timely fashion, aborting...", _cat);
					_thRetry.Abort();
				}

				// The event is closed only after both joins, so no thread is left waiting on a
				// closed handle.
				_evStop.Close();
				_semMaxProcess.Close();
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: failed to stop processing threads[{0}]", e.Message), _cat);
				if(_host != null)
					_host.LogException(GetPluginName(), new ApplicationException("Failed to stop processing threads", e));
			}

			Trace.WriteLine("Stop: <<", _cat);
		}
	
		#endregion

#region Processing threads
		/// <summary>
		/// Enqueue file for processing
		/// </summary>
		/// <param name="fi"></param>
		private void QueueItemForProcessing(FileInformation fi)
		{
			// EnterSemaphore blocks the calling poll thread while the limit of work items is in
			// flight, so scanning pauses rather than queuing more work. Every path through
			// ProcessFileCallback releases exactly one slot.
			try
			{
				// first wait for the signal
				_semMaxProcess.EnterSemaphore();

				// FileInformation is a value type, so it is boxed here and each work item gets its
				// own copy. Reusing tmpF in the poll loops cannot change items already queued.
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessFileCallback), fi);
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: failed to queue file for processing[{0}][{1}]", fi.sFilename, e.Message), _cat);
			}
		}

		/// <summary>
		/// Process file handler
		/// </summary>
		/// <param name="sFile"></param>
		void ProcessFileCallback(object obj)
		{
			FileInformation fi;
			try
			{
				fi = (FileInformation)obj;
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: invalid data submitted to callback[{0}][{1}]", obj.ToString(), e.Message), _cat);
				_semMaxProcess.LeaveSemaphore();
				return;
			}

			bool bSuccess = false;
			try
			{
				bSuccess = ProcessFile(fi);
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: ProcessFile[{1}] failed[{0}]", e.Message, fi.sFilename), _cat);
				bSuccess = false;
			}

			if(!bSuccess)
			{
				Trace.WriteLine(string.Format("ERROR: ProcessFile[{0}] unsuccessfull, queueing for retry", fi.sFilename), _cat);
				// rename to retry
				try
				{
					// A failed item becomes .retry, or .retryi when imported, and the retry thread
					// later moves it back into the queue. If this rename fails, the file stays as
					// .queue/.queuei and only the startup scan resubmits it.
					string sRenamedFile = Path.ChangeExtension(fi.sFilename, fi.bImported ? ".retryi" : ".retry");
					File.Move(fi.sFilename, sRenamedFile);
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: failed to queue file[{1}] for retry[{0}]", e.Message, fi.sFilename), _cat);
				}
			}

			// release the processing sem
			_semMaxProcess.LeaveSemaphore();
		}

		/// <summary>
		/// Process raw content file
		/// </summary>
		/// <param name="sFile"></param>
		/// <returns></returns>
		bool ProcessFile(FileInformation fi)
		{
			// This writes three files that share the input's base name in EnvelopeTargetDir: .eml
			// (the raw message), .body and .envelope. For example, input abc.queue gives abc.eml,
			// abc.body and abc.envelope. Returning false and throwing both make the caller rename
			// the input for retry.
			try
			{
				Trace.WriteLine("-----------------------------------------------------------------------", _cat);
				Trace.WriteLine(string.Format("Process: processing file[{0}]", fi.sFilename), _cat);

				//
				// Create envelope in the format that Exchange Server 5.5 Journaling can understand
				// In order to be able to ingest the data
				//

				//
				// Instantiate objects required to parse the raw content file
				// 
				//
				Envelope env = new Envelope();
				Message msg = null;
				ENStream stmMessage = null;
				ManagedIStream stmWrapper = null;

				try
				{
					//
					// load the saved content into CDO object
					//
					stmMessage = new ENStream(new FileStream(fi.sFilename, FileMode.Open, FileAccess.Read), _bEncodeStream);
					msg = new MessageClass();
					stmWrapper = new ManagedIStream(stmMessage);

					msg.DataSource.OpenObject(stmWrapper, "IStream");

					// 
					// Make sure the message is MIME formatted
					//
					if(!msg.MimeFormatted)
					{
						Trace.WriteLine("WARNING: Process: message is not MIME formatted, forcing MIME...", _cat);
						msg.MimeFormatted = true;
					}
				}
				catch(COMException e)
				{
					Trace.WriteLine(string.Format("ERROR: Process: failed to load message[{0}, {1}]", e.ErrorCode, e.Message), _cat);
					if(stmWrapper != null)
						stmWrapper.Close();

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					throw;
				}
				catch(IOException e)
				{
					Trace.WriteLine(string.Format("Process: failed to load message[{0}]", e.Message), _cat);
					if(stmWrapper != null)
						stmWrapper.Close();

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					throw;
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: Process: failed to load message[{0}]", e.Message), _cat);

					if(stmWrapper != null)
						stmWrapper.Close();

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					throw;
				}


				Trace.WriteLine("Process: loaded message...", _cat);

				// Only the input's file name is kept, and its extension is replaced below for each
				// output.
				string sFile = Path.Combine(
					ConfigurationSettings.AppSettings["EnvelopeTargetDir"],
					Path.GetFileName(fi.sFilename));

				//
				// Save email source details
				//
				env.Source = new EmailSource();
				env.Source.Encoded = _bEncodeStream;
				env.Source.Compressed = false;

				//
				// Extract message, if necessary
				//
				bool bEnvelopedMessage = false;
				// actualMessage is the embedded message for a journal report, and otherwise msg
				// itself.
				Message actualMessage = ExtractMessage(msg, ref bEnvelopedMessage);
				if(actualMessage == null)
				{
					Trace.WriteLine("ERROR: Process: failed to extract message", _cat);
					if(stmWrapper != null)
						stmWrapper.Close();

					if(actualMessage != null)
						if(Marshal.IsComObject(actualMessage)) Marshal.ReleaseComObject(actualMessage);

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					return false;
				}

				//
				//	Copy RAW contents to the new location encoding in base 64
				//
				sFile = Path.ChangeExtension(sFile, ".eml");
				env.Source.File = Path.GetFileName(sFile);
				ENStream stmEml = null;
				FileStream fstmEml = null;
				ManagedIStream imsEml = null;

				Trace.WriteLine(string.Format("Process: copying raw content to[{0}]...", sFile), _cat);
				try
				{
					env.Header = new EmailHeader();

					fstmEml = new FileStream(sFile, FileMode.Create, FileAccess.ReadWrite);
					stmEml = new ENStream(fstmEml, _bEncodeStream);
					imsEml = new ManagedIStream(stmEml);

					// save to dest. stream
					actualMessage.DataSource.SaveToObject(imsEml, "IStream");
					imsEml.Commit(0);

					// Size is the length of the .eml as written, so it follows whatever ENStream
					// does when encoding is on.
					env.Header.Size = (int)(new FileInfo(sFile)).Length;
				}
				catch(Exception e)
				{
					Trace.WriteLine("ERROR: Process: exception while copying raw content: " + e.Message, _cat);

					if(actualMessage != null)
						if(Marshal.IsComObject(actualMessage)) Marshal.ReleaseComObject(actualMessage);

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					if(stmWrapper != null)
						stmWrapper.Close();

					if(imsEml != null)
					{
						imsEml.Close();
						imsEml = null;
					}

					// CleanupOnError gets whichever output path is current and derives all three
					// sibling names from it.
					CleanupOnError(sFile);

					throw;
				}
		
				Trace.WriteLine("Process: raw content copied", _cat);

				//
				//	Save message body
				//
				sFile = Path.ChangeExtension(sFile, ".body");
				if(!SaveBody(actualMessage, sFile, _bEncodeStream, ref env))
				{
					Trace.WriteLine("ERROR: Process: failed to save body", _cat);
					if(stmWrapper != null)
						stmWrapper.Close();

					if(actualMessage != null)
						if(Marshal.IsComObject(actualMessage)) Marshal.ReleaseComObject(actualMessage);

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					if(imsEml != null)
						imsEml.Close();

					CleanupOnError(sFile);
					return false;
				}

				Trace.WriteLine("Process: saved body...", _cat);

				//
				// Enumerate all attachments
				//
				if(!EnumerateAttachments(actualMessage.BodyPart, ref env))
				{
					Trace.WriteLine("ERROR: Process: failed to enumerate attachments", _cat);
					// Cleanup
					if(stmWrapper != null)
						stmWrapper.Close();

					if(actualMessage != null)
						if(Marshal.IsComObject(actualMessage)) Marshal.ReleaseComObject(actualMessage);

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					if(imsEml != null)
						imsEml.Close();

					CleanupOnError(sFile);
					return false;
				}

				Trace.WriteLine("Process: attachments enumerated...", _cat);

				//
				//Fill in header fields
				//
				EmailAddresses envelopeAddrs = null;
				// The outer journal report (msg) is passed alongside the message so its text body
				// can supply envelope addresses.
				if(!FillHeaderData(msg, actualMessage, bEnvelopedMessage, ref env, out envelopeAddrs, fi.bImported))
				{
					Trace.WriteLine("ERROR: Process: failed to fill header data", _cat);
					// Cleanup
					if(imsEml != null)
						imsEml.Close();

					if(stmWrapper != null)
						stmWrapper.Close();

					if(actualMessage != null)
						if(Marshal.IsComObject(actualMessage)) Marshal.ReleaseComObject(actualMessage);

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					CleanupOnError(sFile);
					return false;
				}
				Trace.WriteLine("Process: header data filled in...", _cat);

				//
				// resolve message owners and direction
				//
				
				if(!ResolveOwnersAndDirection(ref env, envelopeAddrs))
				{
					Trace.WriteLine("ERROR: Process: failed to resolve owners", _cat);
					// Cleanup
					if(stmWrapper != null)
						stmWrapper.Close();

					if(actualMessage != null)
						if(Marshal.IsComObject(actualMessage)) Marshal.ReleaseComObject(actualMessage);

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					if(imsEml != null)
						imsEml.Close();

					CleanupOnError(sFile);
					return false;
				}
 
				Trace.WriteLine("Process: owners resolved...", _cat);

				//	
				//Save the envelope
				//
				sFile = Path.ChangeExtension(sFile, ".envelope");
				try
				{
					// The envelope is written last, only after every other output succeeded.
					Envelope.Save(sFile, env);
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: Process: failed to save envelope[{0}] to [{1}]", e.Message, sFile), _cat);
					// Cleanup
					if(stmWrapper != null)
						stmWrapper.Close();

					if(actualMessage != null)
						if(Marshal.IsComObject(actualMessage)) Marshal.ReleaseComObject(actualMessage);

					if(msg != null)
						if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

					if(imsEml != null)
						imsEml.Close();

					CleanupOnError(sFile);
					throw;
				}

				Trace.WriteLine("Process: envelope saved", _cat);


				//
				// Cleanup
				//
				if(imsEml != null)
					imsEml.Close();

				if(stmWrapper != null)
					stmWrapper.Close();

				if(actualMessage != null)
					if(Marshal.IsComObject(actualMessage)) Marshal.ReleaseComObject(actualMessage);

				if(msg != null)
					if(Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);

				//
				// remove input raw content file
				//
				try
				{
					// The input is deleted only after the envelope is saved. If deletion fails,
					// the method still reports success, and the next startup scan processes the
					// .queue/.queuei file again.
					File.Delete(fi.sFilename);
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: Process: failed to remove raw item[{0}] with exception[{1}]", fi.sFilename, e.Message), _cat);
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine("ERROR: failed to process: " + e.Message, _cat);
				throw;
			}

			return true;
		}

		/// <summary>
		/// Processing thread
		/// </summary>
		void Process()
		{
			Trace.WriteLine("Process: >>", _cat);


			//
			// Add whatever is in the queue to the list of items to process
			// 
			try
			{
				DirectoryInfo di = null;
				try
				{
					string sTargetDir = ConfigurationSettings.AppSettings["DSTargetDir"];
					di = new DirectoryInfo(sTargetDir);
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: Process: failed to create file enumerator[{0}] for queue", e.Message), _cat);
				}			
				
				if(di != null)
				{
					// Items renamed to .queue/.queuei by an earlier run but never finished no
					// longer match the pickup patterns. They are resubmitted once here, before
					// polling starts.
					ArrayList arrFiles = new ArrayList();
					try
					{
						FileInfo[] files = di.GetFiles("*.queue");
						arrFiles.AddRange(files);

						FileInfo[] filesi = di.GetFiles("*.queuei");
						arrFiles.AddRange(filesi);
					}
					catch(Exception e)
					{
						Trace.WriteLine(string.Format("ERROR: Process: failed to enumerate files in the pickup folder[{0}] for queue", e.Message), _cat);
					}

					// go over each file
					foreach(FileInfo fi in arrFiles)
					{
						// A zero timeout checks for stop without blocking.
						if(_evStop.WaitOne(0, false))
						{
							Trace.WriteLine("Stop signal detected while in the loop, exiting...", _cat);
							break;
						}

						Trace.WriteLine(string.Format("Process: queueing existing file[{0}]", fi.Name), _cat);

						FileInformation f;
						f.bImported = fi.Extension.ToLower() == ".queuei";
						f.sFilename = fi.FullName;

						QueueItemForProcessing(f);
					}
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: Process: failed to submit existing items for processing[{0}]", e.Message), _cat);
			}


			Trace.WriteLine("Process: starting base processing", _cat);
			FileInformation tmpF;
			// The first scan runs immediately. After each pass, WaitOne returns true on stop,
			// which ends the loop, or false when the interval elapses.
			do
			{
				try
				{
					//
					// Find any raw content files in the queue
					// 
					DirectoryInfo di = null;
					try
					{
						string sTargetDir = ConfigurationSettings.AppSettings["DSTargetDir"];
						di = new DirectoryInfo(sTargetDir);
					}
					catch(Exception e)
					{
						Trace.WriteLine(string.Format("ERROR: Process: failed to create file enumerator[{0}]", e.Message), _cat);
					}
			
					//
					// Go over all files available
					// 
					if(di != null)
					{
						ArrayList arrFiles = new ArrayList();
						try
						{
							FileInfo[] files = di.GetFiles("*.raw");
							arrFiles.AddRange(files);
							FileInfo[] filesi = di.GetFiles("*.txt");
							arrFiles.AddRange(filesi);
						}
						catch(Exception e)
						{
							Trace.WriteLine(string.Format("ERROR: Process: failed to enumerate files in the pickup folder[{0}]", e.Message), _cat);
						}

						// go over each file
						foreach(FileInfo fi in arrFiles)
						{
							if(_evStop.WaitOne(0, false))
							{
								Trace.WriteLine("Stop signal detected while in the loop, exiting...", _cat);
								break;
							}

							tmpF.bImported = fi.Extension.ToLower() == ".txt";
							tmpF.sFilename = Path.ChangeExtension(fi.FullName, tmpF.bImported ? ".queuei" : ".queue");

							// Move the file into the queue
							try
							{
								fi.MoveTo(tmpF.sFilename);
							}
							catch(Exception e)
							{
								Trace.WriteLine(string.Format("WARNING: failed to queue file[{0}], probably it is still being written to, excep[{1}]", fi.Name, e.Message), _cat);
								continue;
							}

							QueueItemForProcessing(tmpF);
							
						}// foreach file loop

						if(arrFiles.Count > 0)
						{
							// enter sleep mode
							Trace.WriteLine("Process: entering sleep state...", _cat);
						}
					} // if we were able to create directory enumerator
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: Exception in processing thread[{0}]", e.Message), _cat);
				}
				// wait until signaled or until interval expires, whichever happens first
			} while(!_evStop.WaitOne((int)(TimeSpan.FromSeconds(_iInterval).TotalMilliseconds), false));

			Trace.WriteLine("Process: stop event was signaled, exiting...", _cat);
			Trace.WriteLine("Process: <<", _cat);
		}

		/// <summary>
		/// Retry thread
		/// </summary>
		void Retry()
		{
			Trace.WriteLine("Retry: >>", _cat);

			FileInformation tmpF = new FileInformation();
			try
			{
				// The first retry pass comes five minutes after start, and later passes follow
				// every five minutes whatever the configured interval. A stop signal ends the wait
				// at once.
				while(!_evStop.WaitOne((int)TimeSpan.FromMinutes(5).TotalMilliseconds, false))
				{
					//
					// Find any retry files in the pickup folder
					// 
					DirectoryInfo di = null;
					try
					{
						string sTargetDir = ConfigurationSettings.AppSettings["DSTargetDir"];
						di = new DirectoryInfo(sTargetDir);
					}
					catch(Exception e)
					{
						Trace.WriteLine(string.Format("ERROR: Retry: failed to create file enumerator[{0}]", e.Message), _cat);
					}
			
					//
					// Go over all files available
					// 
					if(di != null)
					{
						ArrayList arrFiles = new ArrayList();
						try
						{
							FileInfo[] files = di.GetFiles("*.retry");
							arrFiles.AddRange(files);

							FileInfo[] filesi = di.GetFiles("*.retryi");
							arrFiles.AddRange(filesi);
						}
						catch(Exception e)
						{
							Trace.WriteLine(String.Format("ERROR: Retry: failed to enumerate files in the pickup folder[{0}]", e.Message), _cat);
						}

						// go over each file
						foreach(FileInfo fi in arrFiles)
						{
							if(_evStop.WaitOne(0, false))
							{
								Trace.WriteLine("Retry: stop signal detected while in the loop, exiting...", _cat);
								break;
							}

							Trace.WriteLine(string.Format("Retry: queueing for processing[{0}]", fi.Name), _cat);

							tmpF.bImported = fi.Extension.ToLower() == ".retryi";
							// Mapping .retryi back to .queuei keeps the imported flag. The
							// requeued item passes through the same semaphore as new ones.
							tmpF.sFilename = Path.ChangeExtension(fi.FullName, tmpF.bImported ? ".queuei" : ".queue");
							// Move the file into the queue
							try
							{
								fi.MoveTo(tmpF.sFilename);
							}
							catch(Exception e)
							{
								Trace.WriteLine(String.Format("WARNING: Retry: failed to queue file[{0}], probably it is still being written to, excep[{1}]", fi.Name, e.Message), _cat);
								continue;
							}

							QueueItemForProcessing(tmpF);
						}// foreach file loop

						if(arrFiles.Count > 0)
						{
							// enter sleep mode
							Trace.WriteLine("Retry: entering sleep state...", _cat);
						}
					} // if we were able to create directory enumerator
				} // while(!_evStop.WaitOne(...))
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: exception in retry thread[{0}]", e.Message), _cat);
			}

			Trace.WriteLine("Retry: <<", _cat);
		}
#endregion

#region Helpers
		/// <summary>
		/// Attempts to ectract the message out of the enveloped message
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		Message ExtractMessage(Message msg, ref bool bEnvelopedMessage)
		{
			// Returns msg itself when it is not a journal report or the report is malformed.
			// Otherwise it returns a new message object for the embedded message, and null only
			// when opening that message throws.
			bEnvelopedMessage = false;
			try
			{
				// Both header spellings are checked as they stand. The second name is read only
				// when the first is null. A message counts as enveloped only when the value is
				// exactly "ExJournalReport".
				if(msg.Fields["urn:schemas:mailheader:Content-Identifer"].Value != null)
				{
					// attempt to find the envelope specific header
					if(msg.Fields["urn:schemas:mailheader:Content-Identifer"].Value.ToString() == "ExJournalReport")
					{
						bEnvelopedMessage = true;
					}
				}
				else if(msg.Fields["urn:schemas:mailheader:Content-Identifier"].Value != null)
				{
					// attempt to find the envelope specific header
					if(msg.Fields["urn:schemas:mailheader:Content-Identifier"].Value.ToString() == "ExJournalReport")
					{
						bEnvelopedMessage = true;
					}
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine("WARNING: ExtractMessage: cannot discover if message is enveloped or not. Probably not: "+e.Message, _cat);
			}

			if(!bEnvelopedMessage) 
			{
				Trace.WriteLine("ExtractMessage: message is not enveloped, returning as is...", _cat);
				return msg;
			}

			Trace.WriteLine("ExtractMessage: message is enveloped, extracting actual message...", _cat);

			Message cdoMessage = null;
			try
			{
				// if there is more than 1 attachment than something is wrong,
				// because there should only 1 attachment in the form of the EML message
				if(msg.Attachments.Count != 1 || msg.Attachments[1].ContentMediaType.ToLower() != "message/rfc822")
				{
					Trace.WriteLine("WARNING: ExtractMessage: enveloped message is inconsistent", _cat);
					return msg;
				}
				else
				{
					// otherwise extract the embedded EML from the first attachment
					cdoMessage = new MessageClass();
					cdoMessage.DataSource.OpenObject(msg.Attachments[1], "IBodyPart");

					if(!cdoMessage.MimeFormatted)
					{
						Trace.WriteLine("WARNING: ExtractMessage: embedded message is not MIME formatted, forcing MIME...", _cat);
						cdoMessage.MimeFormatted = true;
					}

					return cdoMessage;
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine("ERROR: ExtractMessage: failed to extract enveloped message: " + e.Message, _cat);
			}

			return null;
		}

		/// <summary>
		/// Saves body
		/// </summary>
		bool SaveBody(Message msg, string sPath, bool bEncodeStream, ref Envelope env)
		{
			env.Body = new EmailBody();

			env.Body.File = System.IO.Path.GetFileName(sPath);

			env.Body.Encoded = bEncodeStream;
			string bodyText = string.Empty;

			// save html body if presents
			if(msg.HTMLBody.Length > 0)
			{
				env.Body.Type = BodyType.Html;
				return SaveHtmlBody(msg.HTMLBodyPart, sPath, bEncodeStream, ref env);
			}
			else if((bodyText = msg.TextBody).Length > 0)
			{
				env.Body.Type = BodyType.Text;
				env.Body.Charset = "utf-16";
			}
			else
			{
				Trace.WriteLine("SaveBody: not bodies present...", _cat);

				// does not appear to have any body
				env.Body.Type = BodyType.None;
				env.Body.File = string.Empty;
				env.Body.Charset = string.Empty;
			}

			// Save text body
			ENStream ens = null;
			StreamWriter sw = null;
			try
			{
				FileStream fsDest = new FileStream(sPath, FileMode.Create, FileAccess.Write);
				ens = new ENStream(fsDest, bEncodeStream);
				sw= new StreamWriter(ens, Encoding.Unicode);
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: SaveBody: failed to open destination stream[{0}], err[{1}]", sPath, e.Message), _cat);
				if(sw != null)
					sw.Close();
				else if(ens != null)
					ens.Close();

				return false;
			}

			// save body copying data from one stream to another
			try
			{
				sw.Write(bodyText);
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: SaveBody: failed to copy source stream to the destination[{0}]", e.Message), _cat);
				return false;
			}
			finally
			{
				if(sw != null)
				{
					sw.Flush();
					sw.Close();
				}
				else if(ens != null)
					ens.Close();
			}


			return true;
		}

		/// <summary>
		/// Handles HTML body saving
		/// </summary>
		/// <param name="htmlBody"></param>
		/// <param name="sPath"></param>
		/// <returns></returns>
		bool SaveHtmlBody(IBodyPart htmlBody, string sPath, bool bEncodeStream, ref Envelope env)
		{
			try
			{
				//
				// Extract charset from the HTML if they 
				//
				ADODB.Stream stmBody = htmlBody.GetDecodedContentStream();
				stmBody.Position = 0;
				stmBody.Type = StreamTypeEnum.adTypeText;
				// Only the first 1024 characters are searched for a charset. For example, a META
				// tag with content "text/html; charset=iso-8859-1" yields iso-8859-1, but a
				// charset declared later is not seen.
				string sPeekBody = stmBody.ReadText(1024);
				string charSet = "utf-16";
				bool bAppendCharSet = true;
				Regex charSetRegEx = new Regex(@";\s*charset=""?([\w-_]*)""?", RegexOptions.Compiled | RegexOptions.IgnoreCase);
				Match m = charSetRegEx.Match(sPeekBody);
				if(m.Success)
				{
					charSet = m.Groups[1].Value;
					Trace.WriteLine(string.Format("SaveHtmlBody: found charset in the html[{0}]", charSet), _cat);
					// allow the deallocation
					if(Marshal.IsComObject(stmBody)) Marshal.ReleaseComObject(stmBody);
					bAppendCharSet = false;
					env.Body.Charset = charSet;
				}

				// need to set the content type as octet stream in order to retrieve decoded stream for the charset
				// then override content type
				htmlBody.ContentMediaType = "application/octet-stream";
				stmBody = htmlBody.GetDecodedContentStream();
				stmBody.Position = 0;
				// The bytes are copied as-is in binary mode, so the saved file stays in the
				// charset recorded in the envelope.
				stmBody.Type = StreamTypeEnum.adTypeBinary;

				ENStream dsBody = null;
				FileStream fsDest = null;
				try
				{
					fsDest = new FileStream(sPath, FileMode.Create, FileAccess.Write);
					dsBody = new ENStream(fsDest, bEncodeStream);
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: SaveHtmlBody: failed to open destination stream[{0}], err[{1}]", sPath, e.Message), _cat);

					if(dsBody != null)
						dsBody.Close();

					return false;
				}

				// save body copying data from one stream to another
				try
				{
					// Insert the charset in front of everything else if not found already
					if(bAppendCharSet)
					{
						// When the HTML declares no charset, a META line naming the part's charset
						// is written first, in ASCII, so the saved bytes carry their own charset.
						const string Lang = "<META http-equiv=Content-Type content=\"text/html; charset={0}\">\r\n";
						string strCharSet = string.Format(Lang, htmlBody.Charset);
						byte[] baCharSet = System.Text.Encoding.ASCII.GetBytes(strCharSet);
						dsBody.Write(baCharSet, 0, baCharSet.Length);

						env.Body.Charset = htmlBody.Charset;
					}

					// READ ALL BYTES
					while(true)
					{
						object objRead = stmBody.Read(BufferSize);
						// ADODB Stream.Read returns DBNull at end of stream. Each read returns at
						// most BufferSize bytes.
						if(objRead == System.DBNull.Value) // EOF
							break;

						// Write block to the dest. stream
						byte[] baBody = (byte[])objRead;
						dsBody.Write(baBody, 0, baBody.Length);
					}
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: SaveHtmlBody: failed to copy source stream to the destination[{0}]", e.Message), _cat);
					return false;
				}
				finally
				{
					if(dsBody != null)
						dsBody.Close();
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: SaveHtmlBody: failed to determine charset of HTML[{0}]", e.Message), _cat);
				return false;
			}

			return true;
		}


		/// <summary>
		/// Recursive function that enumerates all attachments in the CDO obtained message
		/// </summary>
		/// <param name="bodyPart"></param>
		/// <param name="arrElements"></param>
		/// <returns></returns>
		bool EnumerateAttachments(IBodyPart bodyPart, ref Envelope env)
		{
			// Walks the MIME tree depth-first. A named part, or an unnamed embedded message, is
			// recorded as one attachment and not descended into. Any other part is descended into,
			// and an unnamed leaf adds nothing. The first failure anywhere returns false and fails
			// the whole item.
			string sFile = bodyPart.FileName;

			try
			{
				// when nesting attachments we run into problem when our sub-attachmnet(s) have no name
				// because then the subsequent nested attachment will not have a FileName property so we'll then
				// check what type of stuff we are dealing with, if its a multipart message we'll iterate
				// all the body parts if its something else such as message/rfc822 we'll assume its an email
				// embedded into this one
				if(sFile == string.Empty && bodyPart.ContentMediaType.ToLower() == "message/rfc822")
				{
					MessageClass cdoMsg = new MessageClass();
					IDataSource cdoDs;

					try
					{
						cdoDs = cdoMsg.DataSource;
						cdoDs.OpenObject(bodyPart, "IBodyPart");

						// An unnamed embedded message is named from its subject plus .eml, or
						// "message.eml" if it cannot be opened.
						sFile = Unicode.SanitizeString(cdoMsg.Subject) + ".eml";
					}
					catch(Exception e)
					{
						Trace.WriteLine("WARNING: Cannot process attached email. "+e.Message, _cat);
						sFile = "message.eml";
					}
					finally
					{
						if(Marshal.IsComObject(cdoMsg)) Marshal.ReleaseComObject(cdoMsg);
					}
				}

				// only process those attachmetns that do have a filename
				// save them to output folder
				// 
				// NOTE: attachment name should be treated as unicode 
				// each attachment file name probably a multi-part form
				// that should be decoded
				//
				if(sFile != string.Empty)
				{
					ADODB.Stream stmAtt = null;
					try
					{
						stmAtt = bodyPart.GetDecodedContentStream();
					}
					catch(Exception e)
					{
						Trace.WriteLine(string.Format("WARNING: EnumerateAttachments: failed to get decoded stream[{0}], retrieving encoded one...", e.Message), _cat);
						// If the decoded stream cannot be had, Size is that of the encoded
						// content.
						stmAtt = bodyPart.GetStream();
						Trace.WriteLine("EnumerateAttachments: failed to get decoded stream, retrieving encoded one...ok", _cat);
					}

					EmailAttachment ea = new EmailAttachment();
					ea.Name = sFile;
					ea.Size = stmAtt.Size;
					env.Attachments.Add(ea);

					if(stmAtt != null)
						if(Marshal.IsComObject(stmAtt)) Marshal.ReleaseComObject(stmAtt);
					stmAtt = null;

				} // we already have the attachment recorded
				else // otherwise we proceed with a multipart element likely to contain stuff like the actual content of HTML in its various forms
				{
					foreach(IBodyPart bp in bodyPart.BodyParts)
					{
			
						if(!EnumerateAttachments(bp, ref env))
							return false;
					}
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: EnumerateAttachments: failed to enumerate attachments[{0}]", e.Message), _cat);
				return false;
			}

			return true;
		}
	
		/// <summary>
		/// Fills the header after reading the message through CDO
		/// </summary>
		/// <param name="env"></param>
		/// <param name="bmeHeaders"></param>
		/// <returns></returns>
		bool FillHeaderData(Message rootMsg, Message msg, bool bEnvelopedMessage, ref Envelope env, out EmailAddresses envelopeAddrs, bool bImported)
		{
			envelopeAddrs = null;

			try
			{
				try
				{
					// SqlDateTime accepts only years 1753 through 9999. A SentOn outside that
					// range, or one that cannot be read, is replaced by the local time now.
					env.Header.MessageDate = new SqlDateTime(msg.SentOn).Value;
				}
				catch
				{
					env.Header.MessageDate = DateTime.Now;
				}

				// if there is a priority specified in the header
				if(msg.Fields["urn:schemas:httpmail:importance"].Value != null)
					env.Header.Priority = (int)msg.Fields["urn:schemas:httpmail:importance"].Value;
				else 
					env.Header.Priority = 1; // treat as low priority if not specified in the header

				// grab message id if specified (required for reconciliation)
				if(msg.Fields["urn:schemas:mailheader:message-id"].Value != null)
					env.Header.MessageId = Unicode.SanitizeString(msg.Fields["urn:schemas:mailheader:message-id"].Value.ToString());
				else
					env.Header.MessageId = string.Empty;

				if(msg.Fields["urn:schemas:mailheader:subject"].Value != null)
				{
					string sSubject = msg.Fields["urn:schemas:mailheader:subject"].Value.ToString();
					env.Header.Subject = Unicode.SanitizeString(DecodeHeaderValue(sSubject));
				}
				else
					env.Header.Subject = string.Empty;

				//
				// GetOrCreate thread topic or thread index
				//
				if(msg.Fields["urn:schemas:mailheader:thread-topic"].Value != null)
				{
					string sThreadTopic = msg.Fields["urn:schemas:mailheader:thread-topic"].Value.ToString();
					env.Header.ThreadSubject = Unicode.SanitizeString(DecodeHeaderValue(sThreadTopic));

				}
				else
					env.Header.ThreadSubject = Unicode.SanitizeString(env.Header.Subject);

				string sThreadIndex = string.Empty;
				try
				{
					if(msg.Fields["urn:schemas:mailheader:thread-index"].Value != null 
						&& msg.Fields["urn:schemas:mailheader:thread-index"].Value.ToString().Trim().Length != 0)
					{
						// Each byte becomes two uppercase hex digits; for example, bytes 0x01 and
						// 0xAB give "01AB".
						byte[] arrThread = System.Convert.FromBase64String(msg.Fields["urn:schemas:mailheader:thread-index"].Value.ToString());
						StringBuilder strThreadIndex = new StringBuilder(arrThread.Length);
						for(int i=0; i<arrThread.Length; i++)
							strThreadIndex.AppendFormat("{0:X2}", arrThread[i]);

						sThreadIndex = strThreadIndex.ToString();
					}
				}
				catch
				{
					sThreadIndex = string.Empty;	
					//
					// Possible fail on broadcast messages, attempt to Generate when unique throws
					// an exception
					//
				}

				// A missing, blank or undecodable index gets random hex pairs appended, so every
				// envelope carries a thread index.
				if(sThreadIndex.Length < 44)
				{
					StringBuilder strThreadIndex = new StringBuilder(sThreadIndex, 44);
					Random rand = new Random();
					for(int i=sThreadIndex.Length; i<44; i++)
						strThreadIndex.AppendFormat("{0:X2}", rand.Next(255));

					sThreadIndex = strThreadIndex.ToString();
				}
				env.Header.ThreadIndex = sThreadIndex;

				//
				//	Check if encrypted or signed
				//
				env.Header.Encrypted = IsEncrypted(msg);
				env.Header.Signed = IsSigned(msg);

				//
				//Process TO, CC where each element follows the pattern:
				// "DisplayName" <email>;
				// 
				string sRecipients = msg.To;
				string sCopyRecipients = msg.CC;
				string sSender = msg.From;
				string sSender2 = msg.Sender;

				// Only entries whose display name is in quotes and followed by an address in angle
				// brackets match. Group 1 is the display name and group 2 the address. Addresses
				// without a quoted name are not collected.
				string r = @"""(.*?)""\s*<((([^<>\(\)\[\]\,;:\s@""]+)|(""[^\\""]+""))@[\w]+[\w\.-]*)>";
				Regex reg = new Regex(r, RegexOptions.Compiled | RegexOptions.IgnoreCase);
				Match m = reg.Match(sRecipients);
				while(m.Success)
				{
					EmailAddress ea = new EmailAddress();

					ea.Email = m.Groups[2].Value;
					ea.DisplayName = Unicode.SanitizeString(m.Groups[1].Value);
					ea.Type = AddressType.Recipient;

					env.Header.Addresses.Add(ea);

					m = m.NextMatch();
				}

				m = reg.Match(sCopyRecipients);
				while(m.Success)
				{
					EmailAddress ea = new EmailAddress();

					ea.Email = m.Groups[2].Value;
					ea.DisplayName = Unicode.SanitizeString(m.Groups[1].Value);
					ea.Type = AddressType.CopyRecipient;

					env.Header.Addresses.Add(ea);

					m = m.NextMatch();
				}

				// get _the sender
				if(sSender2 != null && sSender2.Length > 0)
				{
					// The Sender header takes precedence over From. Only the first match of either
					// becomes the sender.
					m = reg.Match(sSender2);
					if(m.Success)
					{
						EmailAddress ea = new EmailAddress();

						ea.Email = m.Groups[2].Value;
						ea.DisplayName = Unicode.SanitizeString(m.Groups[1].Value); // no need because that's how it should be
						ea.Type = AddressType.Sender;

						env.Header.Addresses.Add(ea);
					}
				}
				else // no sender...lookup
				{
					// get local senders
					m = reg.Match(sSender);
					if(m.Success)
					{
						EmailAddress ea = new EmailAddress();

						ea.Email = m.Groups[2].Value;
						ea.DisplayName = Unicode.SanitizeString(m.Groups[1].Value);
						ea.Type = AddressType.Sender;

						env.Header.Addresses.Add(ea);
					}
				}

				//
				// Determine export owner if envelope is present
				//
				if(bImported && 
					msg.Fields["urn:schemas:mailheader:x-owner"].Value != null && msg.Fields["urn:schemas:mailheader:x-owner"].Value.ToString().Trim().Length > 0)
				{
					// ExportOwner is added only for imported items with a non-blank x-owner
					// header, and it is stored without a display name.
					string sOwner = msg.Fields["urn:schemas:mailheader:x-owner"].Value.ToString();

					EmailAddress ea = new EmailAddress();
					ea.Email = sOwner;
					ea.DisplayName = string.Empty;
					ea.Type = AddressType.ExportOwner;
						
					env.Header.Addresses.Add(ea);
				}

				//
				// if this is envelope and not strictly exchange journaling note grab extra
				// information that may be useful in identifying sender's email because we might
				// have not being added d on who it was sent to
				//
				if(bEnvelopedMessage)
				{
					envelopeAddrs = new EmailAddresses();
					// Grab sender and recipient of the email
					r = @"(?:^Sender:\s*""(.*?)""\s*<smtp:\s*(?<1>\S+)>|(?<=Recipients:[\s\S]*)\s*""(.*?)""\s*<smtp:\s*(?<2>\S+)>)";
					reg = new Regex(r, RegexOptions.Compiled | RegexOptions.IgnoreCase);

					// Envelope addresses come from the text body of the outer journal report, not
					// from the embedded message.
					m = reg.Match(rootMsg.TextBody);
					while(m.Success)
					{
						EmailAddress ea;

						if(m.Groups[1].Success)
						{
							ea = new EmailAddress();
							ea.Type = AddressType.EnvelopeSender;
							ea.Email = m.Groups[1].Captures[1].Value;
							ea.DisplayName = Unicode.SanitizeString(m.Groups[1].Captures[0].Value);
							envelopeAddrs.Add(ea);

							// This message is not a copy received by the exchange journaling...
							// it has no exchange journaling related information but proily
							// something captured by 3rd party journaling
							// 
							// We are going to attempt to locate the SMTP sender in the existing headers
							// and add it if it was not present...the reason for this is mainly due to 
							// potential of IMAL messages comming from a remote IMAL journaling server,
							// in such cases due to no one owning mailbox the recipient would not be mapped
							// on ingestion but the sender will be eventually
							EmailAddress addr = FindSenderEmail(env.Header.Addresses, m.Groups[1].Value);
							// An envelope address is also added to the header list, but only when
							// no entry with the same address and a matching role is already there.
							if(addr == null)
								env.Header.Addresses.Add(ea);
						}

						if(m.Groups[2].Success)
						{
							ea = new EmailAddress();
							ea.Type = AddressType.EnvelopeRecipient;
							ea.Email = m.Groups[2].Captures[1].Value;
							ea.DisplayName = Unicode.SanitizeString(m.Groups[2].Captures[0].Value);

							// see comment for the sender
							// Still need to add the recipient because we might be able to use it to resolve the owner
							// when imported mailbox is copied
							envelopeAddrs.Add(ea);

							// This message is not a copy received by the exchange journaling...
							// it has no exchange journaling related information but proily
							// something captured by 3rd party journaling
							//
							// We are going to attempt to locate the SMTP recipient in the existing headers
							// and add it if it was not present...the reason for this is mainly due to 
							// potential of IMAL messages comming from a remote IMAL journaling server,
							// in such cases due to no one owning mailbox the recipient would not be mapped
							// on ingestion but the sender will be eventually
							EmailAddress addr = FindRecipientEmail(env.Header.Addresses, m.Groups[2].Value);
							if(addr == null)
								env.Header.Addresses.Add(ea);
						}

						m = m.NextMatch();
					}
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: FillHeaderData: failed to fill header data[{0}]", e.Message), _cat);
				return false;
			}

			// no error
			return true;
		}

		/// <summary>
		/// Returns true if the message is encrypted
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		protected bool IsEncrypted(Message msg)
		{
			// Only the top-level content type is checked, so S/MIME content nested deeper is not
			// flagged.
			if(msg.BodyPart.ContentMediaType.ToLower() == "application/pkcs7-mime" 
				|| msg.BodyPart.ContentMediaType.ToLower() == "application/x-pkcs7-mime")
				return true;
			else
				return false;
		}

		/// <summary>
		/// Returns true if message is signed
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		protected bool IsSigned(Message msg)
		{
			if(msg.BodyPart.ContentMediaType.ToLower() == "multipart/signed")
				return true;
			else
				return false;
		}



		/// <summary>
		/// Helper function that attempts to locate the Sender or EnvelopeSender type
		/// among the already seeded email addresses
		/// </summary>
		/// <param name="emails"></param>
		/// <param name="sEmail"></param>
		/// <returns></returns>
		static EmailAddress FindSenderEmail(EmailAddresses emails, string sEmail)
		{
			// The comparison is case-insensitive and limited to sender roles. An address present
			// only as a recipient does not count.
			sEmail = sEmail.ToLower();
			foreach(EmailAddress e in emails)
			{
				if(e.Email.ToLower() == sEmail && 
					(e.Type == AddressType.Sender || e.Type == AddressType.EnvelopeSender))
					return e;
			}

			return null;
		}

		/// <summary>
		/// Helper function that attempts to locate the Recipient,EnvelopeRecipient 
		/// or CopyRecipient type among the already seeded email addresses
		/// </summary>
		/// <param name="emails"></param>
		/// <param name="sEmail"></param>
		/// <returns></returns>
		static EmailAddress FindRecipientEmail(EmailAddresses emails, string sEmail)
		{
			sEmail = sEmail.ToLower();
			foreach(EmailAddress e in emails)
			{
				if(e.Email.ToLower() == sEmail && 
					(e.Type == AddressType.Recipient || 
					e.Type == AddressType.EnvelopeRecipient || 
					e.Type == AddressType.CopyRecipient))
					return e;
			}

			return null;
		}


		/// <summary>
		/// Resolves list of email addresses into OIDs and determines the owner of the message 
		/// and provides message traffic direction. This function also does NOT resolve 
		/// EnvelopeRecipient addresses that were added by the EX JOURNALING because they 
		/// are bogus and useless, however its possible that received by header may also 
		/// be not present which will result in this message to appear to be incoming which 
		/// is a potential flaw
		/// </summary>
		/// <param name="env"></param>
		/// <returns></returns>
		bool ResolveOwnersAndDirection(ref Envelope env, EmailAddresses envelopeAddrs)
		{
			int cRemoteRecipients = 0;
			int cLocalRecipients = 0;
			int cRemoteSenders = 0;
			int cLocalSenders = 0;

			// default direction to internal
			env.Header.Direction = EmailDirection.Internal;

			try
			{
				// instantiate info provider
				AdaInformation info = new AdaInformation();

				// set the local call property to handle local case
				string sCallProp = ConfigurationSettings.AppSettings["DisableInternalCalls"];
				// Any value other than a missing key or "false" (in any case) leaves
				// internal_calls unset.
				if(sCallProp == null || sCallProp.ToLower() == "false")
				{
					// call local
					IDictionary prop_dic = IXROREL.Remoting.ChannelSinkProperties.Get(info);
					prop_dic["internal_calls"] = true;
				}


				//hash to ensure we don't add the same owner twice in the event of exact match
				Hashtable oids = new Hashtable();

				// just in case extract all the emails into array
				EmailAddresses arrAddrs = envelopeAddrs != null ? envelopeAddrs : env.Header.Addresses;
				// When the journal report supplied envelope addresses, they replace the header
				// addresses entirely as the source of owners and direction.
				ArrayList externalAddresses = new ArrayList();
				foreach(EmailAddress ea in arrAddrs)
				{
					// do an exact search on an external export owner so that we can claim him as owner
					if(ea.Type == AddressType.ExportOwner)
					{
						// ExportOwner entries are only ever added to env.Header.Addresses, so this
						// branch can fire only for messages that were not enveloped. The first
						// ExportOwner found ends resolution. Every matching user becomes a primary
						// owner, direction is Export, and the remaining addresses are neither
						// resolved nor counted.
						Trace.WriteLine(string.Format("ResolveOwners: found export owner[{0}]", ea.Email), _cat);

						AdaIdentity[] arrIds = info.GetUsersByEmail(ea.Email);
						foreach(AdaIdentity user in arrIds)
						{
							// add per oid
							if(!oids.ContainsKey(user.Guid))
							{
								EmailUser addedUser = new EmailUser();

								addedUser.Guid = user.Guid;
								// mark user as primary just bypassing search
								addedUser.IsPrimary = true;

								env.Owners.Add(addedUser);

								oids[user.Guid] = true; // just put something
							}
						}
						
						// this only happens during import
						env.Header.Direction = EmailDirection.Export;
						
						Trace.WriteLine("ResolveOwners: finished processing", _cat);
						// return out immediately
						return true;
					}
					
					externalAddresses.Add(ea.Email);
				} // find special case of export owner

				// go through email addresses and resolve them into OID
				// resolve them all at once
				Trace.WriteLine("Resolving addresses...", _cat);
				// Addresses go to the directory in a single call, and the loop below reads
				// arrResolvedAddrs[index] by position. So the result must hold one entry per input
				// address in the same order, and externalAddresses must be filled in the same
				// order as arrAddrs.
				ArrayList[] arrResolvedAddrs = info.GetUsersByEmails((string[])externalAddresses.ToArray(typeof(string)));
				int index = 0;
				foreach(EmailAddress ea in arrAddrs)
				{
					ArrayList arrUsers = arrResolvedAddrs[index];
					if(arrUsers != null)
					{
						bool bPrimary = false;
						if(ea.Type == AddressType.Recipient || 
							ea.Type == AddressType.CopyRecipient || 
							ea.Type == AddressType.EnvelopeRecipient)
						{
							// Every type other than the three recipient types counts as a sender
							// here and makes its users primary. This includes Sender and
							// EnvelopeSender.
							cLocalRecipients++;
						}
						else 
						{
							cLocalSenders++;
							bPrimary = true;
						}

						foreach(AdaIdentity user in arrUsers)
						{
							// add per oid
							if(!oids.ContainsKey(user.Guid))
							{
								EmailUser addedUser = new EmailUser();

								addedUser.Guid = user.Guid;
								// consider anyone who has not been cced as primary
								// because from a compliance perspective it go his mail box
								// (this is a compromise because envelope information is un reliable)
								// Personally its ok, but I cannot say I disgree with people who 
								// though otherwise
								addedUser.IsPrimary = bPrimary; 


								env.Owners.Add(addedUser);

								oids[user.Guid] = true; // just put something
							}
						}
					}
					else // no users matched the address...
					{
						if(ea.Type == AddressType.Recipient || 
							ea.Type == AddressType.CopyRecipient || 
							ea.Type == AddressType.EnvelopeRecipient)
						{
							cRemoteRecipients++;
						}
						else
						{
							cRemoteSenders++;
						}
					}

					index++;
				}

				Trace.WriteLine("Resolving addresses...ok", _cat);
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("ERROR: ResolveOwners: failed to resolve owners[{0}]", e.ToString()), _cat);
				return false;
			}

			Trace.WriteLine(string.Format("ResolveOwners: rs[{0}], ls[{1}], rr[{2}], lr[{3}]", cRemoteSenders, cLocalSenders, cRemoteRecipients, cLocalRecipients), _cat);
			// Counts are per address, not per user. For example, one unresolved sender with two
			// resolved recipients and no unresolved ones gives ExternalIn, and adding one
			// unresolved recipient makes it ExternalOut. A local sender gives Internal with any
			// resolved recipient, else ExternalOut with unresolved ones. When senders are both
			// local and remote, or no sender was found at all, Direction keeps the Internal default.
			if(cRemoteSenders > 0 && cLocalSenders == 0)
			{// remote sender 
				if(cLocalRecipients > 0 && cRemoteRecipients > 0)
					env.Header.Direction = EmailDirection.ExternalOut;
				else if(cLocalRecipients > 0)
					env.Header.Direction = EmailDirection.ExternalIn;
				else if(cRemoteRecipients > 0)
					env.Header.Direction = EmailDirection.ExternalOut;
				else
					Trace.WriteLine("WARNING: ResolveOwners: no local or remote recipients found", _cat);

			}// remote sender loop
			else if(cLocalSenders > 0 && cRemoteSenders == 0)
			{// locall sender

				if(cLocalRecipients > 0)
					env.Header.Direction = EmailDirection.Internal;
				else if(cRemoteRecipients > 0)
					env.Header.Direction = EmailDirection.ExternalOut;
			} // local sender loop
			else
			{// both remote and local senders present, likely import deposit
				Trace.WriteLine("WARNING: ResolveOwners: both remote and local senders are present", _cat);
			}

			Trace.WriteLine(string.Format("ResolveOwners: mail direction[{0}]", env.Header.Direction.ToString()), _cat);

			return true;
		}
		
		/// <summary>
		/// Decodes possibly multiple encoding options defined in RFC 2047 and returns as formatted string
		/// supports both B64 and QP encodings
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		string DecodeHeaderValue(string sHeaderValue)
		{
//			RFC 2047           MIME (Part Three) Headers                November 1996
//
//
//			          MIME-words :=  encoded-word          | MIME-word LWSP encoded-word
//			      MIME-word      :=  encoded-word          | MIME-word encoded-word
//			      encoded-word   :=  "=?" charset "?" encoding "?" encoded-text "?="
//			      charset        :=  token                 ; see section 3
//			      encoding       :=  token		; see section 4
//			      token          :=  1*<any CHAR except SPACE, CTLs, and specials>
//			      encoded-text   :=  1*<any printable ASCII character other than "?"
//			                                            ; (but see "Use of encoded-words in message
//			                                            ; headers", section 5)>
//			                                            ; upto 75 chars long
			StringBuilder b = new StringBuilder();
			// regular expression that looks either for the start of the MIME word or
			// any non space elements in the range from [\s - \A]
			Regex r = new Regex(@"(?<=(?:\s|\G|\A))=\?(.+?)\?(.)\?(.+?)\?=|\S+(?=(?:\s|\Z|\.|\?|\!))", RegexOptions.Compiled | RegexOptions.Multiline);

			// when this match succeeds it should be counted as MIME header
			for(Match m = r.Match(sHeaderValue); m.Success; m = m.NextMatch())
			{
				// Group 1 is set only for an encoded word of the form =?charset?encoding?text?=.
				// Anything else is a plain word.
				if(m.Groups[1].Length > 0)
				{
					string charSet = m.Groups[1].Value;
					string enc = m.Groups[2].Value;
					string msg = m.Groups[3].Value;

					if(enc == "B")
					{// base 64 encoding
						byte[] btMsg = System.Convert.FromBase64String(msg);
						// The charset name must be known to Encoding.GetEncoding. Otherwise it
						// throws, and FillHeaderData fails the item.
						b.Append(Encoding.GetEncoding(charSet).GetString(btMsg));
					}// base 64 encoding
					else if(enc == "Q")
					{// Q encoding	
						// In Q encoding, "=" plus two hex digits gives one byte and "_" gives
						// a space; for example, a_b=3Dc gives "a b=c". The bytes are then read
						// in the word's charset, as for B.
						byte[] btMsg = new byte[msg.Length];
						int cBytes = 0;
						for(int i=0, n=msg.Length; i<n; i++)
						{
							byte cCur = (byte)msg[i];
							if(msg[i] == '=')
							{
								// this is hexadecimal specified consequtive value
								string hvalue = msg.Substring(i+1, 2);
								cCur = System.Convert.ToByte(hvalue, 16);
								i+=2;
							}
							else if(msg[i] == '_')
							{
								cCur = (byte)' '; // swap char
							}

							btMsg[cBytes++] = cCur;
						}// Q encoding	
						b.Append(Encoding.GetEncoding(charSet).GetString(btMsg, 0, cBytes));
					}
					else
					{
						// fall back onto whatever string we have already..(likely invalid)
						Trace.WriteLine(string.Format("WARNING: DecodeHeaderValue: unknown encoding encountered[{0}]", sHeaderValue), _cat);
						// An unknown encoding abandons decoding and returns the raw header value,
						// trimmed.
						b = new StringBuilder(sHeaderValue);
						break; // abort processing
					}
				}
				else 
				{// this is nonMIME header element
					// Plain words are joined with single spaces and the result is trimmed, so runs
					// of whitespace collapse. Adjacent encoded words are joined with no space, but
					// an encoded word keeps its space before a plain word.
					if(b.Length > 0 && b[b.Length-1] != ' ')
						b.Append(' ');
					b.AppendFormat("{0} ", m.Groups[0].Value);
				}
			}

			return b.ToString().Trim();
		}

		/// <summary>
		/// Attempts to remove possibly generated files, should be called when error occurs
		/// since in such cases we are better off just doing nothing instead of dealing with the 
		/// possible error of having inconsistent data set, the retry count will remain in the original and new location
		/// but file system wise that should be the cleanest option
		/// </summary>
		/// <param name="sPath"></param>
		void CleanupOnError(string sPath)
		{
			// Cleanup on error
			string sCleanupFile = Path.ChangeExtension(sPath, ".body");
			try
			{
				// File.Delete does not throw for a missing file, so calling this before all three
				// outputs exist removes only those that were written.
				File.Delete(sCleanupFile);
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("CleanupOnError: failed to delete[{0}] with err[{1}]",
					sCleanupFile, e.Message), _cat);
			}

			sCleanupFile = Path.ChangeExtension(sPath, ".eml");
			try
			{
				File.Delete(sCleanupFile);
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("CleanupOnError: failed to delete[{0}] with err[{1}]",
					sCleanupFile, e.Message), _cat);
			}

			sCleanupFile = Path.ChangeExtension(sPath, ".envelope");
			try
			{
				File.Delete(sCleanupFile);
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("CleanupOnError: failed to delete[{0}] with err[{1}]",
					sCleanupFile, e.Message), _cat);
			}

			return;
		}

		#endregion

		public Enveloper()
		{
		}

		public string GetPluginName()
		{
			return _sPluginName;
		}
	}
}
