namespace BradaTro.Exceptions
{
	using System;
	using System.Runtime.Serialization;
	using LANDETRO.Common;

	/// <summary>
	/// Describes exceptions that are raised in the DAL.
	/// </summary>
	[Serializable()]
	public class DalException : LocalizedException
	{
		/// <summary>
		/// Gets the prefix of localized descriptions as defined for this exeption class.
		/// </summary>
		protected string LocalizedPrefix
		{
			// Forms keys of the form ERROR.DAL.Name, for example ERROR.DAL.Unknown.
			get { return "ERROR.DAL"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DalException"/> class.
		/// </summary>
		public DalException() : base(DalError.Unknown.ToString())
		{
			// Both fields set here live in the base class; 7301 is the event ID used whenever no
			// DalError value is given.
			strLocalizedID = LocalizedPrefix + '.' + DalError.Unknown.ToString();
			this.iEventID = (int)DalError.Unknown;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalException"/> class.
		/// </summary>
		/// <param name="error">Error ID.</param>
		public DalException(DalError error) : base(error.ToString())
		{
			strLocalizedID = LocalizedPrefix + '.' + error.ToString();
			// The event ID is the numeric value of the DalError member, so renumbering the enum
			// changes logged event IDs.
			this.iEventID = (int)error;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalException"/> class.
		/// </summary>
		/// <param name="error">Error ID.</param>
		/// <param name="inner">An inner exception.</param>
		public DalException(DalError error, Exception inner) : base(error.ToString(), inner)
		{
			strLocalizedID = LocalizedPrefix + '.' + error.ToString();
			this.iEventID = (int)error;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalException"/> class.
		/// </summary>
		/// <param name="error">Error ID.</param>
		public DalException(string error) : base(error.ToString())
		{
			// The string is used as given in the key; a null error would throw at error.ToString()
			// in the base call first.
			strLocalizedID = LocalizedPrefix + '.' + error;
			this.iEventID = (int)DalError.Unknown;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DalException"/> class.
		/// </summary>
		/// <param name="error">Error ID.</param>
		/// <param name="inner">An inner exception.</param>
		public DalException(string error, Exception inner) : base(error.ToString(), inner)
		{
			strLocalizedID = LocalizedPrefix + '.' + error;
			this.iEventID = (int)DalError.Unknown;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DalException"/> class.
		/// </summary>
		/// <param name="info">An object containing serialized info of the exception.</param>
		/// <param name="context">A Streaming context passed for deserialization.</param>
		protected DalException(SerializationInfo info, StreamingContext context) : base (info, context)
		{
		}
	}
}
