using System;
using System.Runtime.Serialization;

using LANDETRO.Common;


namespace BradaTro.Exceptions
{
    /// <summary>
    /// Numeric values are used as event IDs, so they must stay stable.
    /// </summary>
    public enum DSError
    {
        Empty = 0,
        Unknown = 6401,
        UnableToGetData,
        UnableToLoadData,
        UnableToSaveData,
        WrongConfig,
        DS_CONSTRUCTOR_FAILED_FOR_CONFIGSTRING,
        DS_IMAP_CONNECT,
        DS_IMAP_PROCESS,
    }


    [Serializable()]
    public class DSException : LocalizedException
    {
        protected string LocalizedPrefix { get { return "ERROR.DS"; } }

        public DSException(DSError error)
            : base(error.ToString())
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        public DSException(DSError error, Exception inner)
            : base(error.ToString(), inner)
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        protected DSException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
