/*
 * Downloads messages from an IMAP mailbox into streams handed out by an IStreamProvider, and
 * deletes each message once its stream is committed. Process connects with the ImapLocation
 * settings, then fetches each message in 51200-byte pieces by sending raw FETCH commands. The
 * PITrail handler parses each untagged reply, writes the literal data to the shared writer _sw and
 * reports the piece size back through iNumBytesRetrieved. Terminate sets a flag that both download
 * loops check, so processing stops between pieces and the partial message is rolled back. Failures
 * are reported through the InternalException event rather than thrown, and the connection is
 * closed and disposed when Process ends.
 */
using BradaTro.Exceptions;
using nsoftware.IPWorksSSL;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace BradaTro.DS
{
	/// <summary>
	/// Summary description for ImapProvider.
	/// </summary>
	public class ImapProvider : IProvider, IDisposable
	{
		private const string _cat = "ImapProvider";

		
		/// <summary>
		/// Connection settings, the cap on messages per run and the timeout, all read by Process.
		/// </summary>
		private ImapLocation _location;
		private int _iBatchSize;
		private int _iTimeout;

		/// <summary>
		/// Set by Terminate and polled in both loops of Process, and it also silences error
		/// reporting once set; volatile so a write from another thread is seen by a running
		/// Process.
		/// </summary>
		private volatile bool _bStopNow = false;

		/// <summary>
		/// Writer for the current message's stream; the PITrail handler writes into it, so it must
		/// be set before any fetch command is sent.
		/// </summary>
		private StreamWriter _sw = null;
		private Imaps imap = new Imaps();

		/// <summary>
		/// Length of the last literal parsed by the handler; it is reset to 0 before each fetch, so
		/// a reply with no matching body leaves it at 0 and ends the download loop.
		/// </summary>
		private int iNumBytesRetrieved = 0;
		/// <summary>
		/// Set when a fetched chunk could not be written, so the message is not committed.
		/// </summary>
		private bool _bChunkFailed = false;

		/// <summary>
		/// Matches an untagged reply such as "* 3 FETCH (BODY[]&lt;0&gt; {51200}", also with other
		/// items such as FLAGS before BODY[], and captures the literal length, here 51200.
		/// </summary>
		private Regex _regex = new Regex(@"^\*\s[0-9]+\sFETCH\s\(.*?BODY\[\]<[0-9]+>\s{([0-9]+)}", RegexOptions.Compiled|RegexOptions.IgnoreCase);

		public ImapProvider(ImapLocation location, int iBatchSize, int iTimeout)
		{
			_location = location;
			_iBatchSize = iBatchSize;
			_iTimeout = iTimeout;
		}


		private event InternalExceptionEventHandler _internalException;

		public event InternalExceptionEventHandler InternalException
		{
			// Synchronized add and remove lock on this instance, so concurrent subscribe and
			// unsubscribe calls do not lose handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _internalException += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _internalException -= value; }
		}


		private void OnInternalException(InternalExceptionEventArgs e)
		{
			if (_internalException != null)
				_internalException(this, e);
		}


		#region IProvider Members

		public void Process(IStreamProvider streamProvider)
		{
			Trace.WriteLine("Process: >>", ImapProvider._cat);

			try
			{
				Trace.WriteLine("Process: creating imap connection...", ImapProvider._cat);

				imap.MailServer = _location.Server;
				imap.MailPort = _location.Port;
				imap.User = _location.User;
				imap.Password = _location.Password;
				imap.SSLStartMode = (_location.UseSSL ? ImapsSSLStartModes.sslAutomatic : ImapsSSLStartModes.sslNone);

				Trace.WriteLine("Process: connecting...", ImapProvider._cat);
				imap.Timeout = _iTimeout;
				imap.Connect();

				// Quoted so a mailbox name containing spaces is sent as a single IMAP quoted
				// string.
				imap.Mailbox = "\""+_location.Mailbox+"\"";
				Trace.WriteLine(string.Format("Process: selecting mailbox[{0}]...", imap.Mailbox), ImapProvider._cat);
				imap.SelectMailbox();
				Trace.WriteLine("Process: selecting mailbox...ok", ImapProvider._cat);
			}
			catch (IPWorksSSLImapsException e)
			{
				// Errors that arise after Terminate are not reported through the event.
				if (!_bStopNow)
				{
					Trace.WriteLine("ERROR: Process: exception while connecting: "+e.Message, ImapProvider._cat);
					OnInternalException(new InternalExceptionEventArgs(new DSException(DSError.DS_IMAP_CONNECT, new ApplicationException(e.Message))));
				}

				if (imap != null)
				{
					if (imap.Connected)
						imap.Disconnect();
					imap.Dispose();
				}

				Trace.WriteLine("Process: <<", ImapProvider._cat);
				return;
			}
			catch (Exception e)
			{
				if (!_bStopNow)
				{
					Trace.WriteLine("ERROR: Process: exception while connecting: "+e.Message, ImapProvider._cat);
					OnInternalException(new InternalExceptionEventArgs(new DSException(DSError.DS_IMAP_CONNECT, e)));
				}

				if (imap != null)
				{
					if (imap.Connected)
						imap.Disconnect();
					imap.Dispose();
				}

				Trace.WriteLine("Process: <<", ImapProvider._cat);
				return;
			}

			try 
			{
				// At most _iBatchSize messages per call; the builder's default of int.MaxValue
				// means the whole mailbox.
				int iCount = Math.Min(imap.MessageCount, _iBatchSize);
				int iExpCount = 0;
				Trace.WriteLine("Process: number of messages to process: "+iCount, ImapProvider._cat);

				for (int i=1; i<=iCount; i++)
				{
					if (_bStopNow)
					{
						Trace.WriteLine("Process: stop requested, breaking main loop...", ImapProvider._cat);
						break;
					}

					// Selects message i for DeleteFromMailbox below; the fetch command names i
					// directly.
					imap.MessageSet = i.ToString();

					// The handler is attached only while this message downloads and is detached in
					// finally, so trail lines from other commands are never written to a stream.
					imap.OnPITrail += new nsoftware.IPWorksSSL.Imaps.OnPITrailHandler(imap_OnPITrail);
					Stream stream = streamProvider.GetNewStream();
					try 
					{
						// Latin-1 writes each char of the trail literal back as the one byte it came from.
						using(_sw = new StreamWriter(stream, System.Text.Encoding.GetEncoding(28591)))
						{
							int iStartPos = 0;
							_bChunkFailed = false;
							do 
							{
								if (_bStopNow)
								{
									Trace.WriteLine("Process: stop requested, breaking downloading loop...", ImapProvider._cat);
									break;
								}

								iNumBytesRetrieved = 0;
								// Raw partial FETCH, e.g. body[]<51200.51200> for the second
								// piece; the loop relies on imap_OnPITrail having set
								// iNumBytesRetrieved by the time this assignment returns.
								imap.Command = "fetch " + i +" body[]<" + iStartPos + "." + (2048*25) + ">";

								// A short piece marks the end. For a 120000-byte message the
								// pieces are 51200, 51200 and 17600, and 17600 < 51200 stops the
								// loop. For an exact multiple, one extra fetch yields less than a
								// full piece and stops it.
								if (iNumBytesRetrieved < (2048*25))
									break;

								iStartPos += 2048*25;
							} while(true);
						}

						if (!_bStopNow && !_bChunkFailed)
						{
							// Only a fully downloaded, committed message is flagged for deletion;
							// a stopped or failed download, or one with a chunk that could not be
							// read, is rolled back and stays on the server.
							streamProvider.CommitStream(stream);
							_sw = null;

							// Only marks message i as deleted; it keeps its number until
							// ExpungeMailbox or CloseMailbox removes it.
							imap.DeleteFromMailbox();
							++iExpCount;
						}
						else
						{
							streamProvider.RollbackStream(stream);
						}
					} 
					catch(Exception e)
					{
						Trace.WriteLine(string.Format("ERROR: Exception caught while downloading a message[{0}]", e.Message), ImapProvider._cat);
						// A failure in one message rolls back only that stream, and the loop moves
						// on to the next message.
						streamProvider.RollbackStream(stream);
					}
					finally
					{
						imap.OnPITrail -= new nsoftware.IPWorksSSL.Imaps.OnPITrailHandler(imap_OnPITrail);
					}

					// After 501 deletions the mailbox is expunged; removed messages renumber the
					// rest, so i and iCount move back by the number deleted to keep pointing at
					// the same messages.
					if (iExpCount > 500)
					{
						Trace.WriteLine(string.Format("Process: purging after [{0}] messages...", i), ImapProvider._cat);
						imap.ExpungeMailbox();
						Trace.WriteLine("Process: purging finished", ImapProvider._cat);

						// Example: with 501 deletions at i = 501, i becomes 0 and the loop's i++
						// resumes at message 1, which was message 502 before the expunge.
						i -= iExpCount;
						iCount -= iExpCount;
						iExpCount = 0;
					}
				}
			}
			catch (IPWorksSSLImapsException e)
			{
				if (!_bStopNow)
				{
					Trace.WriteLine("ERROR: Process: imap exception while processing messages: "+e, ImapProvider._cat);
					OnInternalException(new InternalExceptionEventArgs(new DSException(DSError.DS_IMAP_PROCESS, new ApplicationException(e.Message))));
				}
			}
			catch(Exception e)
			{
				if (!_bStopNow)
				{
					Trace.WriteLine("ERROR: Process: exception while processing messages: "+e, ImapProvider._cat);
					OnInternalException(new InternalExceptionEventArgs(new DSException(DSError.DS_IMAP_PROCESS, e)));
				}
			}
			finally
			{
				Trace.WriteLine("Process: finished processing messages, committing changes...", ImapProvider._cat);
				// Closing the mailbox in IMAP expunges messages still marked deleted, so deletions
				// made since the last purge take effect here.
				imap.CloseMailbox();

				Trace.WriteLine("Process: disconnecting...", ImapProvider._cat);
				imap.Disconnect();

				imap.Dispose();
				imap = null;
			}

			Trace.WriteLine("Process: <<", ImapProvider._cat);
		}


		/// <summary>
		/// Only sets the stop flag. Process finishes the current fetch command, rolls back the
		/// partial message and then closes the connection.
		/// </summary>
		public void Terminate()
		{
			Trace.WriteLine("Terminate: >>", ImapProvider._cat);

			_bStopNow = true;

			Trace.WriteLine("Terminate: <<", ImapProvider._cat);
		}

		#endregion


		private void imap_OnPITrail(object sender, nsoftware.IPWorksSSL.ImapsPITrailEventArgs e)
		{
			// Only trail lines with Direction 1 that begin with '*' are examined; all other trail
			// lines are ignored.
			if (e.Direction == 1 && e.Message[0] == '*')
			{
				try
				{
					Match m = _regex.Match(e.Message);
					if (m.Success)
					{
						// Group 0 ends at the closing brace, and the +2 skips the line break that
						// precedes IMAP literal data. The next iNumBytesRetrieved characters are
						// then the body piece.
						int iNumCharsToSkip = m.Groups[0].Length;
						iNumBytesRetrieved = int.Parse(m.Groups[1].Value);

						_sw.Write(e.Message.Substring(iNumCharsToSkip+2, iNumBytesRetrieved));
					}
				}
				catch(Exception e2)
				{
					Trace.WriteLine("ERROR: exception while extracting data: "+e2.Message, ImapProvider._cat);
					// Any parse or write failure marks the message, so Process rolls it back
					// instead of committing and deleting it.
					_bChunkFailed = true;
				}
			}
		}


		#region IDisposable Members

		/// <summary>
		/// Nothing to release here; the Imaps component is disposed at the end of Process.
		/// </summary>
		public void Dispose()
		{
		}

		#endregion
	}
}
