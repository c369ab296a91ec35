using System;
using System.Runtime.Serialization;

using LANDETRO.Common;


namespace BradaTro.Exceptions
{
    /// <summary>
    /// Numeric values are used as event IDs, so they must stay stable.
    /// </summary>
    public enum TransferError
    {
        Empty = 0,
        Unknown = 6501,
        InitFailed,
        SettingsLoadFailed,
        TransferFailed,
    }


    [Serializable()]
    public class TransferException : LocalizedException
    {
        protected string LocalizedPrefix { get { return "ERROR.Transfer"; } }

        public TransferException(TransferError error)
            : base(error.ToString())
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        public TransferException(TransferError error, Exception inner)
            : base(error.ToString(), inner)
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        protected TransferException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
