// Stands in for the body parts of an Exchange CDO message (CDOEXLib) over MimeKit entities.
namespace CDOEXLib
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.InteropServices;
	using MimeKit;

	/// <summary>A stream over a part's content; Flush writes the content back into the part.</summary>
	internal class ContentStream : ADODB.Stream
	{
		private Action<byte[]> commit;

		internal ContentStream(byte[] content, Action<byte[]> commit, string textCharset)
			: base(content)
		{
			this.commit = commit;
			if (textCharset == null)
				Type = ADODB.StreamTypeEnum.adTypeBinary;
			else
				Charset = textCharset;
		}

		public override void Flush()
		{
			base.Flush();
			if (commit != null)
				commit(ToArray());
		}
	}

	public class BodyPart : IBodyPart
	{
		private Message owner;
		private MimeEntity entity;
		private HeaderFields fields;

		/// <summary>A part of owner's message; a null entity is the message's root part.</summary>
		internal BodyPart(Message owner, MimeEntity entity)
		{
			this.owner = owner;
			this.entity = entity;
		}

		internal MimeEntity Entity
		{
			get { return entity != null ? entity : owner.Mime.Body; }
		}

		public ADODB.Fields Fields
		{
			get
			{
				if (entity == null)
					return owner.Fields;
				// one instance per part, so Fields[...].Value = v and a later Fields.Update() meet
				if (fields == null)
					fields = new HeaderFields(delegate { return entity.Headers; }, null);
				return fields;
			}
		}

		public string ContentMediaType
		{
			get { return Entity == null ? "text/plain" : Entity.ContentType.MimeType; }
			set
			{
				string[] type = value.Split('/');
				Entity.ContentType.MediaType = type[0];
				Entity.ContentType.MediaSubtype = type.Length > 1 ? type[1] : string.Empty;
			}
		}

		public string Charset
		{
			get
			{
				string charset = Entity == null ? null : Entity.ContentType.Charset;
				return charset != null ? charset : "us-ascii";
			}
			set
			{
				TextPart text = Entity as TextPart;
				if (text != null)
					text.SetText(value, text.Text);
				else if (Entity != null)
					Entity.ContentType.Charset = value;
			}
		}

		/// <summary>The decoded file name, or an empty string.</summary>
		public string FileName
		{
			get
			{
				MimeEntity e = Entity;
				string name = null;
				if (e != null && e.ContentDisposition != null)
					name = e.ContentDisposition.FileName;
				if (name == null && e != null)
					name = e.ContentType.Name;
				return name != null ? name : string.Empty;
			}
		}

		public IBodyParts BodyParts
		{
			get
			{
				Multipart multipart = Entity as Multipart;
				if (multipart == null)
					return new BodyParts(owner, delegate { return new List<MimeEntity>(); }, null);
				return new BodyParts(owner, delegate { return multipart; }, delegate(int index)
				{
					MimePart part = new MimePart("application", "octet-stream");
					if (index < 0)
						multipart.Add(part);
					else
						multipart.Insert(index - 1, part);
					return part;
				});
			}
		}

		/// <summary>The content without transfer encoding: text parts as text in their charset,
		/// other parts as binary; an embedded message as its source.</summary>
		public ADODB.Stream GetDecodedContentStream()
		{
			MimeEntity e = Entity;
			MemoryStream ms = new MemoryStream();
			MimePart part = e as MimePart;
			MessagePart message = e as MessagePart;
			if (part != null)
			{
				if (part.Content != null)
					part.Content.DecodeTo(ms);
			}
			else if (message != null)
			{
				if (message.Message != null)
					message.Message.WriteTo(Message.Format, ms);
			}
			else if (e != null)
				e.WriteTo(Message.Format, ms, true);
			else
				throw new COMException("The body part has no content.", unchecked((int)0x80004005));

			string charset = e.ContentType.IsMimeType("text", "*") ? Charset : null;
			return new ContentStream(ms.ToArray(), delegate(byte[] bytes) { SetContent(e, bytes); }, charset);
		}

		/// <summary>The part as it stands in the message: headers and encoded content.</summary>
		public ADODB.Stream GetStream()
		{
			if (entity == null)
				return owner.GetStream();
			MemoryStream ms = new MemoryStream();
			entity.WriteTo(Message.Format, ms);
			return new ContentStream(ms.ToArray(), null, "us-ascii");
		}

		private static void SetContent(MimeEntity e, byte[] bytes)
		{
			MimePart part = e as MimePart;
			MessagePart message = e as MessagePart;
			if (part != null)
			{
				part.Content = new MimeContent(new MemoryStream(bytes));
				part.ContentTransferEncoding = part.GetBestEncoding(EncodingConstraint.SevenBit);
				// a message (message/rfc822, as its Content-Type field may set it) is not encoded (RFC 2046, 5.2.1)
				string type = part.Headers[HeaderId.ContentType];
				if (type != null && type.TrimStart().StartsWith("message/rfc822", StringComparison.OrdinalIgnoreCase) && part.ContentTransferEncoding != ContentEncoding.SevenBit)
					part.ContentTransferEncoding = ContentEncoding.EightBit;
			}
			else if (message != null)
				message.Message = MimeMessage.Load(new MemoryStream(bytes));
			else
				throw new COMException("The body part cannot hold content.", unchecked((int)0x80004005));
		}
	}

	internal class BodyParts : IBodyParts
	{
		private Message owner;
		private Func<IList<MimeEntity>> list;
		private Func<int, MimeEntity> add;

		internal BodyParts(Message owner, Func<IList<MimeEntity>> list, Func<int, MimeEntity> add)
		{
			this.owner = owner;
			this.list = list;
			this.add = add;
		}

		public int Count
		{
			get { return list().Count; }
		}

		public IBodyPart this[int index]
		{
			get { return new BodyPart(owner, list()[index - 1]); }
		}

		public IBodyPart Add(int index, object reserved)
		{
			if (add == null)
				throw new COMException("This body part cannot hold other parts.", unchecked((int)0x80004005));
			return new BodyPart(owner, add(index));
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList parts = new ArrayList();
			foreach (MimeEntity e in list())
				parts.Add(new BodyPart(owner, e));
			return parts.GetEnumerator();
		}
	}
}
