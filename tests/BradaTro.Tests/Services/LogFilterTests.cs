/*
 * Runs the shipped log filter chain on one envelope at a time and inspects the item it leaves in
 * the DLE spool. Each test gets its own temp folder and LogChain domain, and calls Configure
 * before Run to hand the scheduler its archiving and security sections. Run writes an envelope and
 * processes it, requiring no logged exceptions and no leftover files. It returns the spooled item
 * folder, or null when the message was dropped.
 */
namespace BradaTro.Tests.Services
{
	using System;
	using System.IO;
	using System.Security.Cryptography;
	using System.Xml.Serialization;
	using BradaTro.CS;
	using BradaTro.Enveloping;
	using ICSharpCode.SharpZipLib.GZip;
	using Xunit;

	/// <summary>
	/// The shipped filter chain (LogSettings.xml) as LogScheduler runs it on one envelope.
	/// </summary>
	public class LogFilterTests : IDisposable
	{
		/// <summary>
		/// The field initializer gives each test instance its own folder before the constructor
		/// creates the chain in it.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "logchain-" + Guid.NewGuid().ToString("N"));
		private readonly string envelopes;
		private readonly AppDomain domain;
		private readonly LogChain chain;

		public LogFilterTests()
		{
			chain = LogChain.Create(dir, out domain);
			envelopes = Path.Combine(dir, "envelopes");
		}

		public void Dispose()
		{
			// The scheduler's domain is unloaded before the folder it worked in is deleted.
			AppDomain.Unload(domain);
			Directory.Delete(dir, true);
		}

		private string Run(string name, string[] addresses, string owner, bool incompressible, EmailDirection direction = EmailDirection.ExternalIn)
		{
			string envelope = LogChain.WriteEnvelope(envelopes, name, addresses, owner, incompressible, direction);
			// An empty string means the scheduler logged no exception through the host.
			Assert.Equal("", chain.Process(envelope));
			// handed on or dropped, the item's files are gone
			Assert.Empty(Directory.GetFiles(envelopes, name + ".*"));
			return LogChain.FindSpooled(dir, name);
		}

		[Fact]
		public void LogSubmitHandsTheDleTheMessageFieldsAddressesAttachmentsAndOwners()
		{
			chain.Configure(new CSArchiving());
			string item = Run("fields", new string[] { "from@example.test", "to@example.test" }, LogChain.Owner, false);

			Assert.NotNull(item);
			Assert.Equal("RE: fields", LogChain.Property(item, "FullSubject"));
			Assert.Equal("fields", LogChain.Property(item, "CleanSubject"));
			// The first address was written as the sender with display name "User 0", and the
			// others as recipients. Each row reads address|type|name, with 0 for the sender and 1
			// for a recipient.
			Assert.Equal("from@example.test|0|User 0;to@example.test|1|User 1", LogChain.Property(item, "Emails"));
			Assert.Equal("1", LogChain.Property(item, "AttachCount"));
			Assert.Equal("report.pdf|1234", LogChain.Property(item, "Attachments"));
			// One owner, the primary one, so a single row with "True".
			Assert.Equal(LogChain.Owner + "|True", LogChain.Property(item, "Owners"));
			Assert.Equal(".txt", LogChain.Property(item, "TextType"));
			// the DLE took its own copies of body and source before the scheduler deleted them
			Assert.Equal("archive me", File.ReadAllText(Path.Combine(item, LogChain.Property(item, "BodyData_FilePath"))));
			Assert.True(File.Exists(Path.Combine(item, LogChain.Property(item, "SourceData_FilePath"))));
		}

		[Fact]
		public void ExcludedAddressesAndAccountsAreDroppedAsTheModeSays()
		{
			CSArchiving archiving = new CSArchiving();
			archiving.Exclude.Mode = ExcludeMode.ExcludeIf;
			archiving.Exclude.Entries.Add(Entry(ExcludeEntryType.EmailAddress, "*@spam.example"));
			archiving.Exclude.Entries.Add(Entry(ExcludeEntryType.Account, "9f1e2d3c-4b5a-4978-8695-a4b3c2d1e0f9"));
			chain.Configure(archiving);
			Assert.Null(Run("address", new string[] { "bulk@spam.example", "to@example.test" }, LogChain.Owner, false));
			Assert.Null(Run("account", new string[] { "from@example.test" }, "9f1e2d3c-4b5a-4978-8695-a4b3c2d1e0f9", false));
			Assert.NotNull(Run("kept", new string[] { "from@example.test", "xspam.example@example.test" }, LogChain.Owner, false));

			// The same settings object is reused with the mode flipped. Configure must run again
			// for the scheduler to get the changed section.
			archiving.Exclude.Mode = ExcludeMode.ExcludeIfNot;
			chain.Configure(archiving);
			// Under ExcludeIfNot only messages matching an entry are kept, so the unlisted sender
			// is dropped and the listed one archived.
			Assert.Null(Run("unlisted", new string[] { "from@example.test" }, LogChain.Owner, false));
			Assert.NotNull(Run("listed", new string[] { "bulk@spam.example" }, LogChain.Owner, false));
		}

		[Fact]
		public void DirectionSettingsDropWhatIsNotArchived()
		{
			CSArchiving archiving = new CSArchiving();
			// With incoming and internal archiving off, ExternalIn and Internal messages are
			// dropped. ExternalOut and Both are still archived.
			archiving.ArchiveIncoming = false;
			archiving.ArchiveInternal = false;
			chain.Configure(archiving);
			Assert.Null(Run("incoming", new string[] { "from@example.test" }, LogChain.Owner, false, EmailDirection.ExternalIn));
			Assert.Null(Run("internal", new string[] { "from@example.test" }, LogChain.Owner, false, EmailDirection.Internal));
			Assert.NotNull(Run("outgoing", new string[] { "from@example.test" }, LogChain.Owner, false, EmailDirection.ExternalOut));
			Assert.NotNull(Run("both", new string[] { "from@example.test" }, LogChain.Owner, false, EmailDirection.Both));
		}

		[Fact]
		public void TheSourceIsDroppedWhenArchiveSourceIsOff()
		{
			CSArchiving archiving = new CSArchiving();
			archiving.ArchiveSource = false;
			chain.Configure(archiving);
			string item = Run("nosource", new string[] { "from@example.test" }, LogChain.Owner, false);
			Assert.NotNull(item);
			Assert.Null(LogChain.Property(item, "SourceData_FilePath"));
			Assert.Null(LogChain.Property(item, "Signature"));
			Assert.NotNull(LogChain.Property(item, "BodyData_FilePath"));
		}

		[Fact]
		public void CompressionKeepsTheEmcOnlyWhenItSavesEnough()
		{
			chain.Configure(new CSArchiving());
			string item = Run("compressible", new string[] { "from@example.test" }, LogChain.Owner, false);
			// The source is "archive me " repeated 200 times, which compresses well. It is stored
			// as a gzip .emc that decompresses back to the original text.
			Assert.Equal("True", LogChain.Property(item, "Compressed"));
			Assert.Equal("compressible.emc", LogChain.Property(item, "SourceData_FilePath"));
			using (GZipInputStream gz = new GZipInputStream(File.OpenRead(Path.Combine(item, "compressible.emc"))))
				Assert.StartsWith("Subject: compressible\r\n", new StreamReader(gz).ReadToEnd());

			// 4096 random bytes do not compress enough, so the source stays as noise.eml with
			// Compressed "False".
			item = Run("noise", new string[] { "from@example.test" }, LogChain.Owner, true);
			Assert.Equal("False", LogChain.Property(item, "Compressed"));
			Assert.Equal("noise.eml", LogChain.Property(item, "SourceData_FilePath"));
		}

		[Fact]
		public void TheSignatureOfACompressedSourceIsTheHmacOfItsDecompressedBytes()
		{
			chain.Configure(new CSArchiving());
			string item = Run("signed", new string[] { "from@example.test" }, LogChain.Owner, false);
			Assert.Equal("True", LogChain.Property(item, "Compressed"));

			// as source.aspx verifies: decompress, then hash with the security key
			EmailSignature signature = (EmailSignature)new XmlSerializer(typeof(EmailSignature)).Deserialize(new StringReader(LogChain.Property(item, "Signature")));
			using (GZipInputStream source = new GZipInputStream(File.OpenRead(Path.Combine(item, LogChain.Property(item, "SourceData_FilePath")))))
				Assert.Equal(new HMACSHA1(chain.SecurityKey()).ComputeHash(source), signature.Signature);
		}

		private static ExcludeEntry Entry(ExcludeEntryType type, string data)
		{
			ExcludeEntry entry = new ExcludeEntry();
			entry.Type = type;
			entry.Data = data;
			return entry;
		}
	}
}
