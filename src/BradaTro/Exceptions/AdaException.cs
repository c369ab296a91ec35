using System;
using System.Runtime.Serialization;

using LANDETRO.Common;


namespace BradaTro.Exceptions
{
    /// <summary>
    /// Numeric values are used as event IDs, so they must stay stable.
    /// </summary>
    public enum AdaError
    {
        Empty = 0,
        Unknown = 6201,
        ConfigurationFailure,
        AuthentificationUnknownError,
    }


    [Serializable()]
    public class AdaException : LocalizedException
    {
        protected string LocalizedPrefix { get { return "ERROR.Ada"; } }

        public AdaException(AdaError error)
            : base(error.ToString())
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        public AdaException(AdaError error, Exception inner)
            : base(error.ToString(), inner)
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        protected AdaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
