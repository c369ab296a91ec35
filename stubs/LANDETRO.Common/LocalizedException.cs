// Stand-in for LANDETRO.Common.LocalizedException, the base of the product's exceptions in the vendor's
// common library, which cannot be had here. Members as the product's exceptions and pages use them.
namespace LANDETRO.Common
{
	using System;
	using System.Runtime.Serialization;

	/// <summary>
	/// An exception that carries a localization key and an event-log ID across remoting.
	/// </summary>
	[Serializable]
	public class LocalizedException : Exception
	{
		protected string strLocalizedID;
		protected int iEventID;

		public LocalizedException() {}

		public LocalizedException(string message) : base(message) {}

		public LocalizedException(string message, Exception inner) : base(message, inner) {}

		protected LocalizedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			strLocalizedID = info.GetString("strLocalizedID");
			iEventID = info.GetInt32("iEventID");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("strLocalizedID", strLocalizedID);
			info.AddValue("iEventID", iEventID);
		}

		/// <summary>
		/// The text shown to a user: the error's name, followed by the cause when there is one.
		/// </summary>
		public string GetLocalizedMessage()
		{
			return InnerException == null ? Message : Message + ": " + InnerException.Message;
		}

		public int GetMessageEventLogID()
		{
			return iEventID;
		}
	}
}
