namespace BradaTro.Tests.DS
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	using BradaTro.DS;
	using MailKit;
	using MailKit.Net.Imap;
	using MailKit.Security;
	using MimeKit;

	/// <summary>
	/// The test IMAP host: dovecot on 127.0.0.1:10143 (tests/dovecot/start.sh, started here if .ci/run
	/// has not), user test/secret. Each test works in a mailbox of its own.
	/// </summary>
	public static class ImapServer
	{
		public const int Port = 10143;
		private static readonly Encoding latin1 = Encoding.GetEncoding(28591);

		public static void EnsureStarted()
		{
			// test classes run in parallel: one start at a time
			lock (typeof(ImapServer))
			{
				try
				{
					using (new TcpClient("127.0.0.1", Port)) {}
					return;
				}
				catch (SocketException)
				{
				}
				Process start = Process.Start(new ProcessStartInfo("/bin/bash", Path.Combine(TestHost.Repo, "tests/dovecot/start.sh")) { UseShellExecute = false });
				start.WaitForExit();
				if (start.ExitCode != 0)
					throw new Exception("tests/dovecot/start.sh failed");
			}
		}

		public static string Location(string mailbox, string password)
		{
			ImapLocation location = new ImapLocation();
			location.Server = "127.0.0.1";
			location.Port = Port;
			location.User = "test";
			location.Password = password;
			location.Mailbox = mailbox;
			return ImapLocation.SaveXml(location);
		}

		/// <summary>
		/// A message of about the given size with 8-bit (Latin-1) text in a header and the body.
		/// </summary>
		public static byte[] Message(int number, int size)
		{
			string head = "From: a@example.com\r\nTo: b@example.com\r\nSubject: n\xe9" + number + "\r\nContent-Type: text/plain; charset=iso-8859-1\r\nContent-Transfer-Encoding: 8bit\r\n\r\n";
			StringBuilder body = new StringBuilder(head);
			while (body.Length < size - 2)
				body.Append(body.Length % 64 == 0 ? "\r\n" : "\xe9");
			return latin1.GetBytes(body.Append("\r\n").ToString());
		}

		/// <summary>
		/// Creates a new mailbox holding the messages and returns its name and what the server holds.
		/// </summary>
		public static string CreateMailbox(IList<byte[]> messages, out List<byte[]> held)
		{
			string name = "ds" + Guid.NewGuid().ToString("N");
			held = new List<byte[]>();
			using (ImapClient client = Connect())
			{
				IMailFolder folder = client.GetFolder(client.PersonalNamespaces[0]).Create(name, true);
				List<IAppendRequest> requests = new List<IAppendRequest>();
				foreach (byte[] message in messages)
					requests.Add(new AppendRequest(MimeMessage.Load(new MemoryStream(message))));
				folder.Append(requests);
				folder.Open(FolderAccess.ReadOnly);
				for (int i = 0; i < folder.Count; i++)
				{
					using (Stream s = folder.GetStream(i, string.Empty))
					using (MemoryStream ms = new MemoryStream())
					{
						s.CopyTo(ms);
						held.Add(ms.ToArray());
					}
				}
			}
			return name;
		}

		public static int Count(string mailbox)
		{
			using (ImapClient client = Connect())
			{
				IMailFolder folder = client.GetFolder(mailbox);
				folder.Open(FolderAccess.ReadOnly);
				return folder.Count;
			}
		}

		public static void Delete(string mailbox)
		{
			using (ImapClient client = Connect())
				client.GetFolder(mailbox).Delete();
		}

		private static ImapClient Connect()
		{
			ImapClient client = new ImapClient();
			client.Connect("127.0.0.1", Port, SecureSocketOptions.None);
			client.Authenticate("test", "secret");
			return client;
		}
	}
}
