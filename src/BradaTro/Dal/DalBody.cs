namespace BradaTro.Dal
{
	using System;

	/// <summary>
	/// Represents a mail message body.
	/// </summary>
	public class DalBody
	{
		private const string txtFile = ".txt";
		private const string htmlFile = ".htm";
		private string charset;
		/// <summary>
		/// Stays Empty unless a constructor or the setter gives a known type.
		/// </summary>
		private BodyType type = BodyType.Empty;

		/// <summary>
		/// Initializes a new instance of the <see cref="DalBody"/> class.
		/// </summary>
		public DalBody ()
		{
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalBody"/> class with the given parameters.
		/// </summary>
		/// <param name="type">A <see cref="BodyType"/> value.</param>
		/// <param name="charset">A character set.</param>
		public DalBody(BodyType type, string charset)
		{
			this.type = type;
			this.charset = charset;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalBody"/> class with the given parameters.
		/// </summary>
		/// <param name="bodyType">A body type extension (".txt" or ".htm").</param>
		/// <param name="charset">A character set.</param>
		public DalBody(string bodyType, string charset)
		{
			// The match is exact and case-sensitive: ".TXT", "txt" or null leave the type as
			// BodyType.Empty.
			if ( bodyType == txtFile )
				type = BodyType.Txt;
			// The two checks are independent, but the extensions differ, so at most one can match.
			if ( bodyType == htmlFile )
				type = BodyType.Html;
			this.charset = charset;
		}

		#region Properties
		/// <summary>
		/// Gets or sets a <code>BodyType</code> value.
		/// </summary>
		public BodyType Type
		{
			get { return type; }
			set { type = value; }
		}
		/// <summary>
		/// Gets or sets the character set.
		/// </summary>
		public string CharSet
		{
			get { return charset; }
			set { charset = value; }
		}
		#endregion
	}
}
