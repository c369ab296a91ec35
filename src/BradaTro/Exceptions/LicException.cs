/*
 * Defines the exception for licensing failures. Each constructor builds a localized ID as
 * "ERROR.Licensing." followed by the error name or string. It sets the event ID to the LicError
 * value, or to 9001 for string errors.
 */
using System.Runtime.Serialization;
using System;
using LANDETRO.Common;

namespace BradaTro.Exceptions
{
	[Serializable ()]
	public class LicException : LocalizedException
	{
		protected string LocalizedPrefix
		{
			get
			{
				return "ERROR.Licensing";
			}
		}

		/// <summary>
		/// Gives the same message, localized ID and event ID as passing LicError.Unknown.
		/// </summary>
		public LicException()
			: base(LicError.Unknown.ToString())
		{
			strLocalizedID = LocalizedPrefix + '.' + LicError.Unknown.ToString();
			iEventID = 9001;
		}

		public LicException(LicError error)
			: base(error.ToString())
		{
			strLocalizedID = LocalizedPrefix + '.' + error.ToString();
			iEventID = (int)error;
		}

		public LicException(LicError error, Exception inner)
			: base(error.ToString(), inner)
		{
			strLocalizedID = LocalizedPrefix + '.' + error.ToString();
			iEventID = (int)error;
		}

		/// <summary>
		/// A null error string throws NullReferenceException at error.ToString() before the base
		/// constructor runs.
		/// </summary>
		public LicException(string error)
			: base(error.ToString())
		{
			strLocalizedID = LocalizedPrefix + '.' + error;
			iEventID = 9001;
		}

		public LicException(string error, Exception inner)
			: base(error.ToString(), inner)
		{
			strLocalizedID = LocalizedPrefix + '.' + error;
			iEventID = 9001;
		}

		protected LicException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
	}
}
