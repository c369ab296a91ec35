// Stands in for the Exchange CDO Message (CDOEXLib, a COM library): a MIME message read and
// written through MimeKit, in the shape the callers use.
namespace CDOEXLib
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using MimeKit;

	public class Message : IMessage, IDataSource
	{
		private const int E_FAIL = unchecked((int)0x80004005);

		internal static readonly FormatOptions Format = CreateFormat();

		private MimeMessage mime = new MimeMessage();
		private bool autoGenerateTextBody = true;

		internal MimeMessage Mime
		{
			get { return mime; }
		}

		#region IDataSource
		public IDataSource DataSource
		{
			get { return this; }
		}

		/// <summary>
		/// Only "IStream" and "IBodyPart" sources are read here, and any other interface name
		/// throws E_FAIL; CDO also opens from an ADO stream ("_Stream").
		/// </summary>
		public void OpenObject(object source, string interfaceName)
		{
			BodyPart part = source as BodyPart;
			UCOMIStream stream = source as UCOMIStream;
			if (interfaceName == "IBodyPart" && part != null)
			{
				MessagePart embedded = part.Entity as MessagePart;
				if (embedded != null && embedded.Message != null)
					mime = embedded.Message;
				else
					Load(ReadAll(part.GetDecodedContentStream()));
			}
			else if (interfaceName == "IStream" && stream != null)
				Load(ReadAll(stream));
			else
				throw new COMException(string.Format("Cannot open a message from [{0}].", interfaceName), E_FAIL);
		}

		public void SaveToObject(object destination, string interfaceName)
		{
			UCOMIStream stream = destination as UCOMIStream;
			// Only a COM IStream is accepted here; CDO also saves to an ADO stream ("_Stream").
			if (interfaceName != "IStream" || stream == null)
				throw new COMException(string.Format("Cannot save a message to [{0}].", interfaceName), E_FAIL);
			byte[] bytes = Serialize();
			stream.Write(bytes, bytes.Length, IntPtr.Zero);
		}
		#endregion

		public ADODB.Fields Fields
		{
			get
			{
				return new HeaderFields(delegate { return mime.Headers; },
					delegate { return mime.Body == null ? null : mime.Body.Headers; });
			}
		}

		public IBodyPart BodyPart
		{
			get { return new BodyPart(this, null); }
		}

		/// <summary>The parts that are not the message's text or HTML body.</summary>
		public IBodyParts Attachments
		{
			get
			{
				return new BodyParts(this, delegate
				{
					List<MimeEntity> list = new List<MimeEntity>();
					if (mime.Body != null)
						CollectAttachments(mime.Body, list, true);
					return list;
				}, delegate(int index)
				{
					MimePart part = new MimePart("application", "octet-stream");
					part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
					AddAttachmentPart(part, index);
					return part;
				});
			}
		}

		public string TextBody
		{
			get { TextPart part = FindBody(mime.Body, false); return part != null ? part.Text : string.Empty; }
			set { SetBody(false, value); }
		}

		public string HTMLBody
		{
			get { TextPart part = FindBody(mime.Body, true); return part != null ? part.Text : string.Empty; }
			set { SetBody(true, value); }
		}

		public IBodyPart TextBodyPart
		{
			get { return BodyPartOf(FindBody(mime.Body, false)); }
		}

		public IBodyPart HTMLBodyPart
		{
			get { return BodyPartOf(FindBody(mime.Body, true)); }
		}

		public string Subject
		{
			get { return mime.Subject != null ? mime.Subject : string.Empty; }
			set { mime.Subject = value; }
		}

		/// <summary>Addresses as "Name" &lt;address&gt; ("" when there is no name), separated by
		/// ", "; ";" and "," both separate on input.</summary>
		public string From
		{
			get { return FormatAddresses(mime.From); }
			set { SetAddresses(mime.From, value); }
		}

		public string To
		{
			get { return FormatAddresses(mime.To); }
			set { SetAddresses(mime.To, value); }
		}

		public string CC
		{
			get { return FormatAddresses(mime.Cc); }
			set { SetAddresses(mime.Cc, value); }
		}

		public string Sender
		{
			get
			{
				InternetAddressList list = new InternetAddressList();
				if (mime.Sender != null)
					list.Add(mime.Sender);
				return FormatAddresses(list);
			}
			set
			{
				InternetAddressList list = new InternetAddressList();
				SetAddresses(list, value);
				IEnumerator<MailboxAddress> first = list.Mailboxes.GetEnumerator();
				mime.Sender = first.MoveNext() ? first.Current : null;
			}
		}

		/// <summary>The Date header in local time.</summary>
		public DateTime SentOn
		{
			get { return mime.Date.LocalDateTime; }
		}

		public bool MimeFormatted
		{
			get { return mime.Headers.Contains(HeaderId.MimeVersion); }
			// Setting this to false only removes the MIME-Version header, and the message is still
			// written as MIME; in CDO, false formats the message with UUENCODE instead of MIME.
			set
			{
				if (!value)
					mime.Headers.RemoveAll(HeaderId.MimeVersion);
				else if (!mime.Headers.Contains(HeaderId.MimeVersion))
					mime.MimeVersion = new Version(1, 0);
			}
		}

		public bool AutoGenerateTextBody
		{
			get { return autoGenerateTextBody; }
			// The flag is only stored: setting HTMLBody here never adds a plain-text body, while
			// CDO generates a text/plain alternative from the HTML when this is true.
			set { autoGenerateTextBody = value; }
		}

		/// <summary>The whole message source; what is written into it and flushed becomes the
		/// message.</summary>
		public ADODB.Stream GetStream()
		{
			return new ContentStream(Serialize(), delegate(byte[] bytes) { Load(bytes); }, "us-ascii");
		}

		/// <summary>Attaches the file at url (a path or file:// url); an empty url gives an empty
		/// part to be filled through its decoded content stream.</summary>
		public IBodyPart AddAttachment(string url, string userName, string password)
		{
			MimeEntity part = url == null || url.Length == 0
				? new MimePart("application", "octet-stream")
				: FilePart(url);
			part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
			AddAttachmentPart(part, -1);
			return new BodyPart(this, part);
		}

		/// <summary>Adds the file at url beside the HTML body (multipart/related), referred to by
		/// Content-Location or Content-ID.</summary>
		public IBodyPart AddRelatedBodyPart(string url, string reference, CdoReferenceType referenceType, string userName, string password)
		{
			TextPart html = FindBody(mime.Body, true);
			if (html == null)
				throw new COMException("The message has no HTML body.", E_FAIL);

			MimeEntity part = FilePart(url);
			part.ContentDisposition = new ContentDisposition(ContentDisposition.Inline);
			if (referenceType == CdoReferenceType.cdoRefTypeLocation)
				part.Headers[HeaderId.ContentLocation] = reference;
			else
				part.ContentId = reference;

			Multipart parent = FindParent(mime.Body, html);
			if (parent != null && parent.ContentType.IsMimeType("multipart", "related"))
				parent.Add(part);
			else
			{
				Multipart related = new Multipart("related");
				Replace(parent, html, related);
				related.Add(html);
				related.Add(part);
			}
			return new BodyPart(this, part);
		}

		#region Helpers
		private static FormatOptions CreateFormat()
		{
			FormatOptions format = FormatOptions.Default.Clone();
			format.NewLineFormat = NewLineFormat.Dos;
			return format;
		}

		private byte[] Serialize()
		{
			MemoryStream ms = new MemoryStream();
			mime.WriteTo(Format, ms);
			return ms.ToArray();
		}

		/// <summary>Parses a message; a source without a single header is not a message.</summary>
		private void Load(byte[] bytes)
		{
			MimeMessage parsed;
			try
			{
				parsed = MimeMessage.Load(new MemoryStream(bytes));
			}
			catch (FormatException e)
			{
				throw new COMException("The stream does not hold a message: " + e.Message, E_FAIL);
			}
			if (parsed.Headers.Count == 0)
				throw new COMException("The stream does not hold a message.", E_FAIL);
			mime = parsed;
		}

		private static byte[] ReadAll(UCOMIStream stream)
		{
			MemoryStream ms = new MemoryStream();
			byte[] buffer = new byte[65536];
			IntPtr pcbRead = Marshal.AllocHGlobal(4);
			try
			{
				while (true)
				{
					stream.Read(buffer, buffer.Length, pcbRead);
					int read = Marshal.ReadInt32(pcbRead);
					if (read <= 0)
						break;
					ms.Write(buffer, 0, read);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(pcbRead);
			}
			return ms.ToArray();
		}

		private static byte[] ReadAll(ADODB.Stream stream)
		{
			stream.Position = 0;
			stream.Type = ADODB.StreamTypeEnum.adTypeBinary;
			object read = stream.Read(-1);
			return read is byte[] ? (byte[])read : new byte[0];
		}

		/// <summary>The file as a part; a message (message/rfc822) as a message part, unencoded.</summary>
		private static MimeEntity FilePart(string url)
		{
			string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? url.Substring(7) : url;
			if (MimeTypes.GetMimeType(path) == "message/rfc822")
			{
				MessagePart message = new MessagePart();
				message.Message = MimeMessage.Load(path);
				message.ContentType.Name = Path.GetFileName(path);
				return message;
			}
			MimePart part = new MimePart(MimeTypes.GetMimeType(path));
			part.Content = new MimeContent(new MemoryStream(File.ReadAllBytes(path)));
			part.ContentTransferEncoding = ContentEncoding.Base64;
			part.FileName = Path.GetFileName(path);
			return part;
		}

		private IBodyPart BodyPartOf(MimeEntity e)
		{
			return e != null ? new BodyPart(this, e) : null;
		}

		private static string FormatAddresses(InternetAddressList list)
		{
			StringBuilder sb = new StringBuilder();
			foreach (MailboxAddress mb in list.Mailboxes)
			{
				if (sb.Length > 0)
					sb.Append(", ");
				sb.AppendFormat("\"{0}\" <{1}>", mb.Name, mb.Address);
			}
			return sb.ToString();
		}

		private static void SetAddresses(InternetAddressList target, string value)
		{
			InternetAddressList parsed = new InternetAddressList();
			if (value != null && value.Trim().Length > 0 && !InternetAddressList.TryParse(value.Replace(';', ','), out parsed))
				throw new COMException(string.Format("Invalid address list [{0}].", value), E_FAIL);
			target.Clear();
			target.AddRange(parsed);
		}

		/// <summary>The text (or HTML) body: searched through alternatives, the root of a related
		/// part and the first part of any other multipart.</summary>
		private static TextPart FindBody(MimeEntity e, bool html)
		{
			Multipart multipart = e as Multipart;
			if (multipart != null)
			{
				if (multipart.ContentType.IsMimeType("multipart", "alternative"))
				{
					foreach (MimeEntity child in multipart)
					{
						TextPart found = FindBody(child, html);
						if (found != null)
							return found;
					}
					return null;
				}
				return multipart.Count > 0 ? FindBody(multipart[0], html) : null;
			}
			TextPart text = e as TextPart;
			if (text != null && !text.IsAttachment && (html ? text.IsHtml : text.IsPlain))
				return text;
			return null;
		}

		private static bool IsBody(MimeEntity e)
		{
			if (e is Multipart)
				return e.ContentType.IsMimeType("multipart", "alternative") || e.ContentType.IsMimeType("multipart", "related");
			TextPart text = e as TextPart;
			return text != null && !text.IsAttachment && (text.IsPlain || text.IsHtml);
		}

		private static void CollectAttachments(MimeEntity e, List<MimeEntity> list, bool bodySlot)
		{
			Multipart multipart = e as Multipart;
			if (multipart == null)
			{
				if (!bodySlot || !IsBody(e))
					list.Add(e);
				return;
			}
			bool alternative = multipart.ContentType.IsMimeType("multipart", "alternative");
			bool related = multipart.ContentType.IsMimeType("multipart", "related");
			bool signed = multipart.ContentType.IsMimeType("multipart", "signed");
			for (int i = 0; i < multipart.Count; i++)
			{
				if (alternative)
					CollectAttachments(multipart[i], list, true);
				else if (i == 0)
					CollectAttachments(multipart[i], list, bodySlot);
				else if (related || signed)
				{
					if (multipart[i].IsAttachment)
						list.Add(multipart[i]);
				}
				else
					CollectAttachments(multipart[i], list, false);
			}
		}

		private static Multipart FindParent(MimeEntity root, MimeEntity e)
		{
			Multipart multipart = root as Multipart;
			if (multipart == null)
				return null;
			foreach (MimeEntity child in multipart)
			{
				if (child == e)
					return multipart;
				Multipart found = FindParent(child, e);
				if (found != null)
					return found;
			}
			return null;
		}

		private void Replace(Multipart parent, MimeEntity old, MimeEntity replacement)
		{
			if (parent == null)
				mime.Body = replacement;
			else
				parent[parent.IndexOf(old)] = replacement;
		}

		/// <summary>Sets the text or HTML body, adding the part (beside the other body in a
		/// multipart/alternative) when there is none.</summary>
		private void SetBody(bool html, string value)
		{
			TextPart part = FindBody(mime.Body, html);
			if (part != null)
			{
				part.Text = value;
				return;
			}
			part = new TextPart(html ? "html" : "plain");
			part.Text = value;

			Multipart mixed = mime.Body as Multipart;
			if (mime.Body == null)
				mime.Body = part;
			else if (mixed != null && !IsBody(mixed))
			{
				if (mixed.Count > 0 && IsBody(mixed[0]))
					mixed[0] = Merge(mixed[0], part);
				else
					mixed.Insert(0, part);
			}
			else if (IsBody(mime.Body))
				mime.Body = Merge(mime.Body, part);
			else
			{
				Multipart wrapper = new Multipart("mixed");
				wrapper.Add(part);
				wrapper.Add(mime.Body);
				mime.Body = wrapper;
			}
		}

		private static MimeEntity Merge(MimeEntity body, TextPart part)
		{
			Multipart alternative = body as Multipart;
			if (alternative == null || !alternative.ContentType.IsMimeType("multipart", "alternative"))
			{
				alternative = new Multipart("alternative");
				alternative.Add(body);
			}
			if (part.IsHtml)
				alternative.Add(part);
			else
				alternative.Insert(0, part);
			return alternative;
		}

		/// <summary>Adds an attachment to the message's multipart/mixed root, making one if
		/// needed; index counts from 1, -1 is the end.</summary>
		private void AddAttachmentPart(MimeEntity part, int index)
		{
			Multipart mixed = mime.Body as Multipart;
			if (mixed == null || IsBody(mixed))
			{
				mixed = new Multipart("mixed");
				if (mime.Body != null)
					mixed.Add(mime.Body);
				mime.Body = mixed;
			}
			if (index < 0)
				mixed.Add(part);
			else
				mixed.Insert(index - 1, part);
		}
		#endregion
	}

	public class MessageClass : Message
	{
	}
}
