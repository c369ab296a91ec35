using System;
using System.Runtime.Serialization;

using LANDETRO.Common;


namespace BradaTro.Exceptions
{
    /// <summary>
    /// Numeric values are used as event IDs, so they must stay stable.
    /// </summary>
    public enum LicNotifyError
    {
        Empty = 0,
        Unknown = 6801,
        InitFailed,
    }


    [Serializable()]
    public class LicNotifyException : LocalizedException
    {
        protected string LocalizedPrefix { get { return "ERROR.LicNotify"; } }

        public LicNotifyException(LicNotifyError error)
            : base(error.ToString())
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        public LicNotifyException(LicNotifyError error, Exception inner)
            : base(error.ToString(), inner)
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        protected LicNotifyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
