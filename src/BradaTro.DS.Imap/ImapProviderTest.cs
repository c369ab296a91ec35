/*
 * Checks an ImapLocation by connecting with the configured server, port, credentials, SSL mode and
 * timeout and selecting the mailbox, without reading any message. Unlike ImapProvider, it throws
 * failures to the caller as a DSException with DS_IMAP_CONNECT. Deriving from MarshalByRefObject
 * lets a caller in another application domain use it through a proxy.
 */
using System;
using System.Diagnostics;
using BradaTro.Exceptions;
using nsoftware.IPWorksSSL;

namespace BradaTro.DS
{
	/// <summary>
	/// Summary description for ImapProviderTest.
	/// </summary>
	public class ImapProviderTest : MarshalByRefObject, IProviderTest
	{
		private const string _cat = "ImapProvider";

		private ImapLocation _location;
		private int _iTimeout;

		public ImapProviderTest(ImapLocation location, int iTimeout)
		{
			_location = location;
			_iTimeout = iTimeout;
		}

		#region IProvider Members

		public void Test()
		{
			Trace.WriteLine("Test: >>", ImapProviderTest._cat);

			// Tracks whether Disconnect is needed on the error paths; a failure inside Connect
			// leaves it false.
			bool bIsConnected = false;
			Imaps imp = null;
			try 
			{
				Trace.WriteLine("Test: creating imap connection...", ImapProviderTest._cat);
				imp = new Imaps();

				imp.MailServer = _location.Server;
				imp.MailPort = _location.Port;
				imp.User = _location.User;
				imp.Password = _location.Password;
				imp.SSLStartMode = (_location.UseSSL ? ImapsSSLStartModes.sslAutomatic : ImapsSSLStartModes.sslNone);

				imp.Timeout = _iTimeout;
				Trace.WriteLine("Test: connecting...", ImapProviderTest._cat);
				imp.Connect();

				bIsConnected = true;

				Trace.WriteLine("Test: selecting mailbox...", ImapProviderTest._cat);
				// Quoted the same way as in ImapProvider.Process, so both select the same mailbox
				// name.
				imp.Mailbox = "\""+_location.Mailbox+"\"";
				imp.SelectMailbox();

				Trace.WriteLine("Test: selecting mailbox...ok", ImapProviderTest._cat);
			}
			catch (IPWorksSSLImapsException e)
			{
				Trace.WriteLine("ERROR: Test: exception while connecting: "+e.Message, ImapProviderTest._cat);

				if (bIsConnected)
					imp.Disconnect();
				imp.Dispose();

				// Only the message text is carried over, inside a new ApplicationException.
				throw new DSException(DSError.DS_IMAP_CONNECT, new ApplicationException(e.Message));
			}
			catch (Exception e)
			{
				Trace.WriteLine("ERROR: Test: exception while connecting: "+e.Message, ImapProviderTest._cat);

				if (bIsConnected)
					imp.Disconnect();
				imp.Dispose();

				throw new DSException(DSError.DS_IMAP_CONNECT, e);
			}

			Trace.WriteLine("Test: <<", ImapProviderTest._cat);
		}

		#endregion

	}
}
