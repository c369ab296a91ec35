/*
 * Defines numbered logging error codes and an exception that carries one, building a localization
 * key from a fixed prefix plus the error name and storing the code as the event id. Enum
 * constructors take both from the enum value; string constructors use the text for the key and
 * fall back to Unknown's code.
 */
using System;
using System.Resources;
using System.Runtime.Serialization;

using LANDETRO.Common;


namespace BradaTro.Exceptions
{
    public enum LogError
    {
        Empty                   = 0,
        Unknown                 = 6301,
        SettingsLoadFailed      = 6302,
        InitFailed              = 6303,
        FilterAssemblyNotFound  = 6304,
        FilterTypeNotFound      = 6305,
        FilterTypeNotSupported  = 6306,
        FilterInitFailed        = 6307,
        FilterFailed            = 6308,
        SubmitInitFailed        = 6309,
        SubmitFailed            = 6310,
    }


    [Serializable()]
    public class LoggingException : LocalizedException
    {
        /// <summary>
        /// For LogError.FilterFailed the key becomes "ERROR.Logging.FilterFailed".
        /// </summary>
        protected string LocalizedPrefix { get { return "ERROR.Logging"; } }


        public LoggingException()
            : base(LogError.Unknown.ToString())
        {
            this.strLocalizedID = LocalizedPrefix + '.' + LogError.Unknown.ToString();
            this.iEventID = (int)LogError.Unknown;
        }


        public LoggingException(LogError error)
            : base(error.ToString())
        {
            // LogError.InitFailed gives key "ERROR.Logging.InitFailed" and event id 6303.
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        public LoggingException(LogError error, Exception inner)
            : base(error.ToString(), inner)
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        public LoggingException(string error)
            : base(error.ToString())
        {
            // Free text only feeds the key, so "Custom" yields "ERROR.Logging.Custom" with event
            // id 6301.
            this.strLocalizedID = LocalizedPrefix + '.' + error;
            this.iEventID = (int)LogError.Unknown;
        }

        public LoggingException(string error, Exception inner)
            : base(error.ToString(), inner)
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error;
            this.iEventID = (int)LogError.Unknown;
        }


        /// <summary>
        /// Deserialization constructor for the Serializable type; it adds no state here.
        /// </summary>
        protected LoggingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
