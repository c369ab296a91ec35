// Stand-in for nsoftware.IPWorksSSL.Imaps (a commercial IMAP client component), with the members the
// IMAP data source (012) calls, over MailKit's ImapClient. Fetched data comes back through OnPITrail
// as the server's untagged FETCH line holding the literal, the way 012 reads it.
namespace nsoftware.IPWorksSSL
{
	using System;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using MailKit;
	using MailKit.Net.Imap;
	using MailKit.Security;

	public enum ImapsSSLStartModes
	{
		sslAutomatic = 0,
		sslNone = 3
	}

	public class IPWorksSSLImapsException : Exception
	{
		public IPWorksSSLImapsException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	public class ImapsPITrailEventArgs : EventArgs
	{
		private int direction;
		private string message;

		public ImapsPITrailEventArgs(int direction, string message)
		{
			this.direction = direction;
			this.message = message;
		}

		/// <summary>0 client to server, 1 server to client.</summary>
		public int Direction { get { return direction; } }

		public string Message { get { return message; } }
	}

	public class Imaps : IDisposable
	{
		public delegate void OnPITrailHandler(object sender, ImapsPITrailEventArgs e);

		public event OnPITrailHandler OnPITrail;

		// Latin-1 maps every byte to one char and back.
		private static readonly Encoding latin1 = Encoding.GetEncoding(28591);
		private static readonly Regex fetchPartial = new Regex(@"^\s*fetch\s+(\d+)\s+body\[\]<(\d+)\.(\d+)>\s*$", RegexOptions.IgnoreCase);

		private ImapClient client;
		private IMailFolder folder;

		public string MailServer { get; set; }
		public int MailPort { get; set; }
		public string User { get; set; }
		public string Password { get; set; }
		public ImapsSSLStartModes SSLStartMode { get; set; }
		/// <summary>In seconds.</summary>
		public int Timeout { get; set; }
		/// <summary>May be given in double quotes.</summary>
		public string Mailbox { get; set; }
		/// <summary>Comma-separated sequence numbers.</summary>
		public string MessageSet { get; set; }

		public int MessageCount
		{
			get { return folder == null ? 0 : folder.Count; }
		}

		public bool Connected
		{
			get { return client != null && client.IsConnected; }
		}

		public void Connect()
		{
			Run(delegate
			{
				client = new ImapClient();
				client.Timeout = Timeout * 1000;
				client.Connect(MailServer, MailPort, SSLStartMode == ImapsSSLStartModes.sslNone ? SecureSocketOptions.None : SecureSocketOptions.Auto);
				client.Authenticate(User, Password);
			});
		}

		public void SelectMailbox()
		{
			Run(delegate
			{
				folder = client.GetFolder(Mailbox.Trim('"'));
				folder.Open(FolderAccess.ReadWrite);
			});
		}

		/// <summary>
		/// Sends a command; of the IMAP commands only the partial fetch "fetch N body[]&lt;S.L&gt;" is
		/// understood.
		/// </summary>
		public string Command
		{
			set
			{
				Run(delegate
				{
					Match m = fetchPartial.Match(value);
					if (!m.Success)
						throw new NotSupportedException("Command not supported: " + value);

					int seq = int.Parse(m.Groups[1].Value);
					int start = int.Parse(m.Groups[2].Value);
					byte[] data;
					using (Stream s = folder.GetStream(seq - 1, string.Empty, start, int.Parse(m.Groups[3].Value)))
					using (MemoryStream ms = new MemoryStream())
					{
						s.CopyTo(ms);
						data = ms.ToArray();
					}

					OnPITrailHandler handler = OnPITrail;
					if (handler != null)
						handler(this, new ImapsPITrailEventArgs(1, "* " + seq + " FETCH (BODY[]<" + start + "> {" + data.Length + "}\r\n" + latin1.GetString(data) + ")"));
				});
			}
		}

		/// <summary>Flags the messages of MessageSet as deleted.</summary>
		public void DeleteFromMailbox()
		{
			Run(delegate
			{
				foreach (string seq in MessageSet.Split(','))
					folder.AddFlags(int.Parse(seq.Trim()) - 1, MessageFlags.Deleted, true);
			});
		}

		public void ExpungeMailbox()
		{
			Run(delegate { folder.Expunge(); });
		}

		/// <summary>Closes the mailbox; the server removes the messages flagged as deleted.</summary>
		public void CloseMailbox()
		{
			Run(delegate
			{
				if (folder != null && folder.IsOpen)
					folder.Close(true);
			});
		}

		public void Disconnect()
		{
			Run(delegate
			{
				if (client != null && client.IsConnected)
					client.Disconnect(true);
			});
		}

		public void Dispose()
		{
			if (client != null)
				client.Dispose();
			client = null;
			folder = null;
		}

		/// <summary>The component reports every failure as IPWorksSSLImapsException.</summary>
		private static void Run(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				throw new IPWorksSSLImapsException(e.Message, e);
			}
		}
	}
}
