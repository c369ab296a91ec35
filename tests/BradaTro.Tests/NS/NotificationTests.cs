/*
 * Sends notifications through a client in a fresh AppDomain and checks the one .eml that appears
 * in the fixture's pickup folder. Submitted empties the folder and runs the send. It unloads the
 * client's domain, asserts that exactly one .eml exists and that it starts with the envelope
 * lines, then returns its text for each test's own checks.
 */
namespace BradaTro.Tests.NS
{
	using System;
	using System.Collections;
	using System.IO;
	using BradaTro.Tests.Attendant;
	using IXROREL.NS;
	using Xunit;

	/// <summary>
	/// Mail through the Attendant's NotificationServices: each submit leaves one .eml, with the
	/// envelope lines first, in ProductPath/SMTPPickupFolder.
	/// </summary>
	public class NotificationTests : IClassFixture<AttendantFixture>
	{
		private readonly AttendantFixture attendant;

		public NotificationTests(AttendantFixture attendant)
		{
			this.attendant = attendant;
		}

		private static MessageEnvelope Envelope()
		{
			MessageEnvelope env = new MessageEnvelope();
			env.Sender = "archiver@example.com";
			env.AddRecipient("alice@example.com");
			env.AddRecipient("bob@example.com");
			return env;
		}

		private string Submitted(Action<AttendantClient> send)
		{
			// Earlier files are deleted so the single-file check counts only this submission.
			foreach (string old in Directory.GetFiles(attendant.PickupDir))
				File.Delete(old);
			AppDomain domain;
			AttendantClient client = AttendantClient.Create(attendant, out domain);
			try
			{
				send(client);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
			string[] files = Directory.GetFiles(attendant.PickupDir, "*.eml");
			Assert.Single(files);
			string eml = File.ReadAllText(files[0]);
			// Line endings are normalised first: CRLF becomes LF, then every LF becomes CRLF. A
			// file written with either ending therefore compares the same.
			Assert.StartsWith("x-sender:archiver@example.com\r\nx-receiver:alice@example.com\r\nx-receiver:bob@example.com\r\nx-smtp-envelope: end\r\n", eml.Replace("\r\n", "\n").Replace("\n", "\r\n"));
			return eml;
		}

		[Fact]
		public void TemplatedNotificationWithAttachment()
		{
			Hashtable templates = new Hashtable();
			templates["[SUBJECT]"] = "Quarterly report";
			templates["[USER]"] = "Carol (DOMAIN\\carol)";
			string eml = Submitted(c => c.Forward("http://templates.landetro.com/mailarchiver/forwardemail", templates,
				"From: dave@example.com\r\nSubject: Quarterly report\r\n\r\nfigures attached\r\n", Envelope()));

			Assert.Contains("Subject: Fw: Quarterly report", eml);
			Assert.Contains("Carol (DOMAIN\\carol) forwards you", eml);
			// the attached part: its headers, then its content up to the next boundary
			string part = eml.Substring(eml.IndexOf("Content-Type: message/rfc822")).Replace("\r\n", "\n");
			// The part's content starts after the first blank line, which ends its headers, and
			// stops at the first line beginning with "--", the next boundary.
			string content = part.Substring(part.IndexOf("\n\n") + 2);
			content = content.Substring(0, content.IndexOf("\n--"));
			// a message part is not encoded (RFC 2046)
			Assert.DoesNotContain("base64", part.Substring(0, part.IndexOf("\n\n")));
			Assert.Contains("figures attached", content);
			// No "[" after the Subject header means every template placeholder was replaced.
			Assert.DoesNotContain("[", eml.Substring(eml.IndexOf("Subject:")));
		}

		[Fact]
		public void MessageFromRawText()
		{
			string eml = Submitted(c => c.SendRaw("From: archiver@example.com\r\nTo: alice@example.com\r\nSubject: Raw notice\r\n\r\nBody of the raw notice.\r\n", Envelope()));

			Assert.Contains("Subject: Raw notice", eml);
			Assert.Contains("Body of the raw notice.", eml);
		}
	}
}
