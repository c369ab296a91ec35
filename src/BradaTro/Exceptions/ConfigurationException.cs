using System;
using System.Runtime.Serialization;

using LANDETRO.Common;


namespace BradaTro.Exceptions
{
    /// <summary>
    /// Numeric values are used as event IDs, so they must stay stable.
    /// </summary>
    public enum ConfigurationError
    {
        Empty = 0,
        Unknown = 6101,
        LoadFailed,
        SaveFailed,
    }


    [Serializable()]
    public class ConfigurationException : LocalizedException
    {
        protected string LocalizedPrefix { get { return "ERROR.Configuration"; } }

        public ConfigurationException(ConfigurationError error)
            : base(error.ToString())
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        public ConfigurationException(ConfigurationError error, Exception inner)
            : base(error.ToString(), inner)
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        protected ConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
