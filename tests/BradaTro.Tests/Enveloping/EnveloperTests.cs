/*
 * Checks the Enveloper's results for a set of sample mails, together with MailSplitter and the
 * installed executable. EnvelopingFixture runs once for the class and leaves envelopes, .eml and
 * .body files in EnvelopeTargetDir and leftovers in DSTargetDir; most tests only load and inspect
 * those. The Addresses, Owners and Attachments helpers flatten lists into one string, so a single
 * Assert.Equal checks both content and order. ExeStartEnvelopesAMailInAnInstallation instead
 * installs a fresh copy with tools/install.sh and runs the executable as a process.
 */
namespace BradaTro.Tests.Enveloping
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Text;
	using BradaTro.Enveloping;
	using BradaTro.Utilities;
	using Xunit;

	public class EnveloperTests : IClassFixture<EnvelopingFixture>
	{
		private readonly EnvelopingFixture f;

		public EnveloperTests(EnvelopingFixture fixture)
		{
			f = fixture;
		}

		private Envelope Load(string mail)
		{
			// Envelopes are named after the mail with the .envelope extension; an absent file
			// makes Envelope.Load fail the test.
			return Envelope.Load(Path.Combine(f.EnvelopeTargetDir, mail + ".envelope"));
		}

		private static string Addresses(Envelope env)
		{
			List<string> all = new List<string>();
			foreach (EmailAddress a in env.Header.Addresses)
				all.Add(a.Type + ":" + a.DisplayName + "<" + a.Email + ">");
			return string.Join(", ", all.ToArray());
		}

		private static string Owners(Envelope env)
		{
			List<string> all = new List<string>();
			foreach (EmailUser u in env.Owners)
				all.Add(u.Guid + (u.IsPrimary ? "*" : ""));
			return string.Join(", ", all.ToArray());
		}

		private static string Attachments(Envelope env)
		{
			List<string> all = new List<string>();
			foreach (EmailAttachment a in env.Attachments)
				all.Add(a.Name + ":" + a.Size);
			return string.Join(", ", all.ToArray());
		}

		/// <summary>
		/// Builds the bytes the first attachment should decode to: a 9-byte header, all 256 byte
		/// values and a 7-byte trailer, 272 bytes in all, the size the attachments test expects for
		/// offer.pdf.
		/// </summary>
		private static byte[] Pdf()
		{
			MemoryStream pdf = new MemoryStream();
			byte[] head = Encoding.ASCII.GetBytes("%PDF-1.4\n");
			pdf.Write(head, 0, head.Length);
			for (int i = 0; i < 256; i++)
				pdf.WriteByte((byte)i);
			byte[] tail = Encoding.ASCII.GetBytes("\n%%EOF\n");
			pdf.Write(tail, 0, tail.Length);
			return pdf.ToArray();
		}

		[Fact]
		public void PlainMailBecomesEmlBodyAndEnvelope()
		{
			Envelope env = Load("plain");
			string eml = Path.Combine(f.EnvelopeTargetDir, "plain.eml");

			// The archived .eml must be a byte-for-byte copy of the dropped mail, and Size must
			// equal its length.
			Assert.Equal(File.ReadAllBytes(f.MailFile("plain")), File.ReadAllBytes(eml));
			Assert.Equal("plain.eml", env.Source.File);
			Assert.Equal((int)new FileInfo(eml).Length, env.Header.Size);
			Assert.Equal("Quarterly figures \u2013 draft", env.Header.Subject);
			Assert.Equal("Quarterly figures", env.Header.ThreadSubject);
			Assert.Equal("<plain-1@lab.local>", env.Header.MessageId);
			Assert.Equal("0102030405060708090A0B0C0D0E0F101112131415161718191A", env.Header.ThreadIndex);
			// The expected time is built in UTC and compared as local time, so the check holds in
			// any time zone.
			Assert.Equal(new DateTimeOffset(2026, 12, 7, 10, 15, 0, TimeSpan.Zero).LocalDateTime, env.Header.MessageDate);
			Assert.Equal(2, env.Header.Priority);
			Assert.Equal("Recipient:Alice Archer<alice@lab.local>, Recipient:Olga Outside<olga@example.org>, "
				+ "CopyRecipient:Carol Clark<carol@lab.local>, Sender:Bob Baker<bob@lab.local>", Addresses(env));
			Assert.Equal(EnvelopingFixture.Alice + ", " + EnvelopingFixture.Carol + ", " + EnvelopingFixture.Bob + "*", Owners(env));
			Assert.Equal(EmailDirection.Internal, env.Header.Direction);
			Assert.Equal("", Attachments(env));

			Assert.Equal(BodyType.Text, env.Body.Type);
			// A utf-16 charset means the body file is UTF-16 little-endian, hence Encoding.Unicode
			// below.
			Assert.Equal("utf-16", env.Body.Charset);
			string body = File.ReadAllText(Path.Combine(f.EnvelopeTargetDir, env.Body.File), Encoding.Unicode);
			Assert.Contains("the figures are attached to the share \u2013 please check.", body);
			// No .queue file may remain for a mail that was enveloped.
			Assert.False(File.Exists(Path.Combine(f.DSTargetDir, "plain.queue")));
		}

		[Fact]
		public void MailWithBareAddressesKeepsThemAndItsOwners()
		{
			Envelope env = Load("bare");

			Assert.Equal("Recipient:<alice@lab.local>, Sender:<bob@lab.local>", Addresses(env));
			Assert.Equal(EnvelopingFixture.Alice + ", " + EnvelopingFixture.Bob + "*", Owners(env));
			Assert.Equal(EmailDirection.Internal, env.Header.Direction);
		}

		[Fact]
		public void MailFromALocalSenderToAnOutsiderIsOutboundWithItsQEncodedSubjectDecoded()
		{
			Envelope env = Load("outbound");

			Assert.Equal(EnvelopingFixture.Bob + "*", Owners(env));
			Assert.Equal(EmailDirection.ExternalOut, env.Header.Direction);
			// the UTF-8 bytes of the encoded word, and the space before the plain word
			Assert.Equal("Caf\u00e9 menu", env.Header.Subject);
		}

		[Fact]
		public void MailWithAttachmentsListsThemAndKeepsTheHtmlBody()
		{
			Envelope env = Load("attachments");

			Assert.Equal("offer.pdf:272, na\u00efve notes.txt:24, Earlier note.eml:" + EmbeddedSize(), Attachments(env));
			Assert.Equal("Recipient:Bob Baker<bob@lab.local>, Sender:Eve Extern<eve@example.org>", Addresses(env));
			Assert.Equal(EnvelopingFixture.Bob, Owners(env));
			Assert.Equal(EmailDirection.ExternalIn, env.Header.Direction);
			Assert.Equal(0, env.Header.Priority);

			// no charset in the HTML itself: a META line naming the part's charset goes first
			Assert.Equal(BodyType.Html, env.Body.Type);
			Assert.Equal("iso-8859-1", env.Body.Charset);
			// The body is read as raw bytes and decoded with the part's charset; TrimEnd drops
			// trailing line breaks before comparing.
			byte[] body = File.ReadAllBytes(Path.Combine(f.EnvelopeTargetDir, "attachments.body"));
			Assert.Equal("<META http-equiv=Content-Type content=\"text/html; charset=iso-8859-1\">\r\n"
				+ "<html><body><p>Dear Bob, please find our offer attached. Gr\u00fc\u00dfe, Eve</p></body></html>",
				Encoding.GetEncoding("iso-8859-1").GetString(body).TrimEnd());
		}

		/// <summary>
		/// The embedded message's expected size in characters: from its From header, the first one
		/// after the message/rfc822 part header, up to the CRLF before the closing outer boundary.
		/// </summary>
		private int EmbeddedSize()
		{
			string raw = File.ReadAllText(f.MailFile("attachments"));
			int start = raw.IndexOf("From: \"Eve Extern\"", raw.IndexOf("message/rfc822"));
			return raw.IndexOf("\r\n--outer--") - start;
		}

		[Fact]
		public void JournalReportIsEnvelopedByItsEmbeddedMessage()
		{
			Envelope env = Load("journal");
			string eml = File.ReadAllText(Path.Combine(f.EnvelopeTargetDir, "journal.eml"));

			Assert.StartsWith("From: \"Zed Zimmer\" <zed@example.net>", eml);
			Assert.DoesNotContain("Journal report", eml);
			Assert.Equal("Lunch on Friday", env.Header.Subject);
			// envelope addresses from the report's text, added where the message lacks them
			Assert.Equal("Recipient:Bob Baker<bob@lab.local>, Sender:Zed Zimmer<zed@example.net>, "
				+ "EnvelopeRecipient:Carol Clark<sales-desk@lab.local>", Addresses(env));
			// owners and direction from the envelope addresses
			Assert.Equal(EnvelopingFixture.Bob + ", " + EnvelopingFixture.Carol, Owners(env));
			Assert.Equal(EmailDirection.ExternalIn, env.Header.Direction);
		}

		[Fact]
		public void ExeStartEnvelopesAMailInAnInstallation()
		{
			string dest = Path.Combine(f.Dir, "install");
			// Standard output is read to the end before WaitForExit so the script cannot block on
			// a full pipe.
			Process install = Process.Start(new ProcessStartInfo("/bin/sh", Path.Combine(f.Repo, "tools/install.sh") + " " + dest + " " + f.Port) { UseShellExecute = false, RedirectStandardOutput = true });
			install.StandardOutput.ReadToEnd();
			install.WaitForExit();
			string drop = Path.Combine(dest, "data/DSTargetDir");
			// The .raw extension is the one the Enveloper picks up, as in the fixture's drop
			// folder.
			File.Copy(f.MailFile("plain"), Path.Combine(drop, "plain.raw"));

			ProcessStartInfo start = new ProcessStartInfo("mono", "BradaTro.Enveloping.exe");
			start.WorkingDirectory = Path.Combine(dest, "bin");
			start.UseShellExecute = false;
			start.RedirectStandardInput = start.RedirectStandardOutput = true;
			Process exe = Process.Start(start);
			// An empty handler with BeginOutputReadLine keeps the redirected output drained so the
			// process never stalls writing to it.
			exe.OutputDataReceived += delegate {};
			exe.BeginOutputReadLine();
			// Waits up to 600 rounds of 100 ms, about a minute, until the drop folder is empty or
			// the process ends.
			for (int i = 0; i < 600 && Directory.GetFiles(drop).Length > 0 && !exe.HasExited; i++)
				Thread.Sleep(100);
			// A newline on standard input stops the executable; it must then exit within 20
			// seconds with code 0.
			exe.StandardInput.WriteLine();
			Assert.True(exe.WaitForExit(20000));
			Assert.Equal(0, exe.ExitCode);

			Envelope env = Envelope.Load(Path.Combine(dest, "data/EnvelopeTargetDir/plain.envelope"));
			Assert.Equal(EnvelopingFixture.Alice + ", " + EnvelopingFixture.Carol + ", " + EnvelopingFixture.Bob + "*", Owners(env));
			Assert.Equal(EmailDirection.Internal, env.Header.Direction);
		}

		[Fact]
		public void FileThatIsNotMailIsMovedToRetry()
		{
			// A file that cannot be read as mail stays in the drop folder renamed to .retry and
			// produces nothing in EnvelopeTargetDir.
			Assert.True(File.Exists(Path.Combine(f.DSTargetDir, "notmail.retry")));
			Assert.Empty(Directory.GetFiles(f.EnvelopeTargetDir, "notmail.*"));
		}

		[Fact]
		public void MailSplitterReturnsHeadersAndTheIthAttachmentOfTheArchivedSource()
		{
			// Reads the archived .eml rather than the raw mail, so this also checks what the
			// Enveloper kept.
			MailSplitter splitter = new MailSplitter(File.OpenRead(Path.Combine(f.EnvelopeTargetDir, "attachments.eml")));
			try
			{
				Assert.StartsWith("From: \"Eve Extern\" <eve@example.org>\r\n", splitter.Headers);
				Assert.EndsWith("Content-Type: multipart/mixed; boundary=\"outer\"\r\n", splitter.Headers);

				// Attachments are taken by zero-based index in source order; index 3 is past the
				// last of the three and gives null.
				Assert.Equal(Pdf(), ReadAll(splitter.GetAttachment(0)));
				Assert.Equal("Notes for the meeting.\r\n", Encoding.UTF8.GetString(ReadAll(splitter.GetAttachment(1))));
				Assert.StartsWith("From: \"Eve Extern\"", Encoding.ASCII.GetString(ReadAll(splitter.GetAttachment(2))));
				Assert.Null(splitter.GetAttachment(3));
			}
			finally
			{
				// Closing in finally releases the file stream even when an assertion fails.
				splitter.Close();
			}
		}

		/// <summary>
		/// Copies the whole stream and then closes it, so each attachment stream is released once
		/// read.
		/// </summary>
		private static byte[] ReadAll(Stream s)
		{
			MemoryStream ms = new MemoryStream();
			s.CopyTo(ms);
			s.Close();
			return ms.ToArray();
		}
	}
}
