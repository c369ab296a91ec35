namespace BradaTro.Dal
{
	using System.Data;

	/// <summary>
	/// Represents an email message attachment.
	/// </summary>
	public class DalAttachment
	{
		private int attachmentId;
		private string fileName;
		private int size;

		/// <summary>
		/// Initializes a new instance of the <see cref="DalAttachment"/> class.
		/// </summary>
		public DalAttachment()
		{
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalAttachment"/> class with the given parameters.
		/// </summary>
		/// <param name="attachmentId">An identifier of the attachment.</param>
		/// <param name="fileName">A file name of the attachment.</param>
		/// <param name="size">A size of the attachment in bytes.</param>
		public DalAttachment(int attachmentId, string fileName, int size)
		{
			this.attachmentId = attachmentId;
			this.fileName = fileName;
			this.size = size;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalAttachment"/> class with a given <see cref="IDataReader"/>.
		/// </summary>
		/// <param name="reader">An <see cref="IDataReader"/> object containing attachment info.</param>
		public DalAttachment(IDataReader reader)
		{
			// AttID is read as a 16-bit value and widened to int, so the column must be a small
			// integer type or GetInt16 throws.
			attachmentId = reader.GetInt16(reader.GetOrdinal("AttID"));
			int nFileNameIndex = reader.GetOrdinal("FileName");
			// A NULL file name leaves the field null rather than an empty string.
			if ( !reader.IsDBNull(nFileNameIndex) )
				fileName = reader.GetString(nFileNameIndex);
			// AttSize has no null check; a NULL there throws.
			size = reader.GetInt32(reader.GetOrdinal("AttSize"));
		}

		/// <summary>
		/// Gets or sets an identifier of the attachment.
		/// </summary>
		public int AttachmentId
		{
			get { return attachmentId; }
			set { attachmentId = value; }
		}
		/// <summary>
		/// Gets or sets a file name of the attachment.
		/// </summary>
		public string FileName
		{
			get { return fileName; }
			set { fileName = value; }
		}
		/// <summary>
		/// Gets or sets a size of the attachment in bytes.
		/// </summary>
		public int Size
		{
			get { return size; }
			set { size = value; }
		}
	}
}
