/*
 * DSAttendantTests share one Attendant that runs only the data-source plug-in. They check what one
 * pass does to each configured location, and how web-style location tests behave when they go
 * through a proxy. ImapProviderTests drive the IMAP provider directly against a fresh mailbox,
 * writing into a temporary folder.
 */
namespace BradaTro.Tests.DS
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using BradaTro.DataSources.Factory;
	using BradaTro.DS;
	using BradaTro.Exceptions;
	using Xunit;

	public class DSAttendantTests : IClassFixture<DSAttendantFixture>
	{
		private readonly DSAttendantFixture attendant;

		public DSAttendantTests(DSAttendantFixture attendant)
		{
			this.attendant = attendant;
		}

		[Fact]
		public void PluginMovesEveryMessageOfTheActiveMailboxIntoDSTargetDir()
		{
			// one pass takes the locations in order: the IMAP mailbox, the inactive one, the Exchange store
			for (int i = 0; i < 600 && !attendant.Output.Contains("Error in DSScheduler"); i++)
				Thread.Sleep(100);
			// The loop ends when the Exchange error is logged, marking the end of the pass, or
			// after 600 × 100 ms = 60 s.
			string[] raw = Directory.GetFiles(attendant.TargetDir, "*.raw");

			List<byte[]> files = raw.Select(File.ReadAllBytes).ToList();
			Assert.Equal(attendant.Held.Count, files.Count);
			foreach (byte[] held in attendant.Held)
				Assert.Contains(files, f => f.SequenceEqual(held));
			Assert.Equal(0, ImapServer.Count(attendant.Mailbox));
			// No leftover .tmp files means every message that was written also ended as a .raw
			// file.
			Assert.Empty(Directory.GetFiles(attendant.TargetDir, "*.tmp"));
			// The inactive mailbox keeps its single message.
			Assert.Equal(1, ImapServer.Count(attendant.InactiveMailbox));
			// the Exchange store is not here: its provider ends in its DSException, logged by the host
			Assert.Contains("Error in DSScheduler: BradaTro.Exceptions.DSException", attendant.Output);
		}

		[Fact]
		public void TestingAnImapLocationFromTheWebSucceedsOnlyWithTheRightPassword()
		{
			AppDomain domain;
			DSClient client = DSClient.Create(attendant, out domain);
			try
			{
				// This check makes sure the location tests below run in the Attendant through the
				// proxy, not in a local instance.
				Assert.True(client.IsRemote());
				client.Test("Imap", ImapServer.Location("INBOX", "secret"));
				DSException e = Assert.Throws<DSException>(() => client.Test("Imap", ImapServer.Location("INBOX", "wrong")));
				// The wrong password's DSException crosses remoting with DS_IMAP_CONNECT as its
				// event log ID.
				Assert.Equal((int)DSError.DS_IMAP_CONNECT, e.GetMessageEventLogID());
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		[Fact]
		public void TestingAnExchangeLocationEndsInItsDSException()
		{
			AppDomain domain;
			DSClient client = DSClient.Create(attendant, out domain);
			try
			{
				ExOleDbLocation location = new ExOleDbLocation();
				location.Mailbox = "archive@example.com";
				Assert.Throws<DSException>(() => client.Test("File", ExOleDbLocation.SaveXml(location)));
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}
	}

	public class ImapProviderTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "ds-" + Guid.NewGuid().ToString("N"));

		public ImapProviderTests()
		{
			Directory.CreateDirectory(dir);
			ImapServer.EnsureStarted();
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		[Fact]
		public void ProcessMovesAMailboxLargerThanOneExpungeBatch()
		{
			// 501 deletions trigger an expunge, which renumbers the messages left
			List<byte[]> messages = new List<byte[]>();
			// 510 messages is more than 501 deletions, so an expunge happens mid-run. For example,
			// after it the 9 remaining messages are renumbered from 1.
			for (int i = 0; i < 510; i++)
				messages.Add(ImapServer.Message(i, 200));
			List<byte[]> held;
			string mailbox = ImapServer.CreateMailbox(messages, out held);
			try
			{
				IProvider provider = DSFactory.CreateBuilder(dir, "Imap").CreateProvider(ImapServer.Location(mailbox, "secret"));
				List<Exception> errors = new List<Exception>();
				// Errors that the provider reports through InternalException rather than throwing
				// are collected here, so Assert.Empty below catches them.
				provider.InternalException += delegate(object sender, InternalExceptionEventArgs e) { errors.Add(e.Exception); };
				provider.Process(new FileStreamProvider(dir, false));

				Assert.Empty(errors);
				Assert.Equal(0, ImapServer.Count(mailbox));
				Assert.Equal(510, Directory.GetFiles(dir, "*.raw").Length);
			}
			finally
			{
				ImapServer.Delete(mailbox);
			}
		}
	}
}
