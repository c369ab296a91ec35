using System;
using System.Runtime.Serialization;

using LANDETRO.Common;


namespace BradaTro.Exceptions
{
    /// <summary>
    /// Numeric values are used as event IDs, so they must stay stable.
    /// </summary>
    public enum MaintenanceError
    {
        Empty = 0,
        Unknown = 6701,
        InitFailed,
        MaintenanceFailed,
    }


    [Serializable()]
    public class MaintenanceException : LocalizedException
    {
        protected string LocalizedPrefix { get { return "ERROR.Maintenance"; } }

        public MaintenanceException(MaintenanceError error)
            : base(error.ToString())
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        public MaintenanceException(MaintenanceError error, Exception inner)
            : base(error.ToString(), inner)
        {
            this.strLocalizedID = LocalizedPrefix + '.' + error.ToString();
            this.iEventID = (int)error;
        }

        protected MaintenanceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
