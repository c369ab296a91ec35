/*
 * Wraps a COM database manager used to create, check and upgrade the database. The constructor
 * copies the SQL settings and initializes the manager with the registrykey.ini path built from the
 * SettingsDir setting. The check, create and upgrade methods turn the manager's integer results
 * into booleans. Call them only after construction succeeds and before Dispose, since disposal
 * nulls the manager they all use.
 */
namespace BradaTroUpgrade.Classes
{
    using System;
    using System.Linq;
    using BradaTro.Dal;
    using BradaTro.Dle;

    public class CDLE : IDisposable
    {
        private const int LANDETRO_DLE_INSTANCE_ARCHIVER = 40;
        private const int LANDETRO_DLE_PLUGIN_ARCHIVER = 1;
        private const string LANDETRO_BRADATRO_DLE_DB_GUID = "8F58E9CA-31C2-4528-8CE9-93CD07927522";
        private const int V_DLE_SQL = 1;
        private bool m_bDisposed = true;

        private DLEManageDBClass m_dleDBMan;
        private string m_server = "";
        private string m_database = "";
        private string m_user = "";
        private string m_password = "";
        private int m_databaseType;
        private bool m_sspi = false;

        public CDLE(MSSqlConfiguration  sql)
        {
            CGlobals.Trace("CDLE", ">> Init");
            m_bDisposed = false;

            string strRegKeyFilePath = System.Configuration.ConfigurationSettings.AppSettings["SettingsDir"];
            // A missing SettingsDir setting makes Path.Combine throw before the trace below.
            strRegKeyFilePath = System.IO.Path.Combine(strRegKeyFilePath, "registrykey.ini");

            m_databaseType = V_DLE_SQL;
            m_server = sql.Server;
            m_database = sql.Database;
            m_user = sql.Login;
            m_password = sql.Password;
            // Only Windows process authentication sets this. It is passed to Initialize as -1 for
            // true and 0 for false.
            m_sspi = sql.AuthenticationType == MSSqlAuthentication.WindowsProcess;

            try
            {
                CGlobals.Trace("CDLE", "Initializing DLE from: " + strRegKeyFilePath);

                m_dleDBMan = new DLEManageDBClass();
                m_dleDBMan.Initialize(strRegKeyFilePath,
                                      LANDETRO_DLE_INSTANCE_ARCHIVER, LANDETRO_BRADATRO_DLE_DB_GUID,
                                      m_databaseType, "", m_server, m_database,
                                      m_user, m_password, m_sspi ? -1 : 0);

                CGlobals.Trace("CDLE", "DLE initialized ok");
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                CGlobals.TraceError("CDLE", "Failed to initialize DLE. Message: " + e.Message);
                // Rethrows so the caller sees the original COM error. Other exception types skip
                // this trace.
                throw;
            }
        }

        public bool CreateTables()
        {
            // The component returns 0 on failure, so any nonzero value counts as success.
            if (m_dleDBMan.CreateTables() == 0)
                return false;

            return true;
        }

        public bool CheckVersion()
        {
            // Unlike Upgrade, this check and CheckSchema let exceptions from the manager reach the
            // caller.
            if (m_dleDBMan.CheckVersion() == 0)
                return false;

            return true;
        }

        public bool CheckSchema()
        {
            if (m_dleDBMan.CheckSchema() == 0)
                return false;

            return true;
        }

        public bool Upgrade()
        {
            try
            {
                if (m_dleDBMan.UpgradeDatabase() == 0)
                    return false;
            }
            catch (System.Exception)
            {
                // Unlike the other checks, an upgrade exception is reported only as false.
                return false;
            }

            return true;
        }

        #region IDisposable Members
        ~CDLE()
        {
            // The COM object is released here too, because the disposing flag is not checked.
            Dispose(false);
        }

        /// <summary>
        /// Suppressing finalization stops the finalizer from running Dispose a second time after an
        /// explicit call.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // A second Dispose call skips the release and only sets the flag again.
            if (m_bDisposed == false)
            {
                // ReleaseComObject returns the remaining reference count, so a count of 2 takes
                // two passes of the loop to reach 0. The IsComObject test stops the loop for a
                // non-COM object.
                if (m_dleDBMan != null)
                {
                    // force release of the COM object
                    while (System.Runtime.InteropServices.Marshal.IsComObject(m_dleDBMan) && System.Runtime.InteropServices.Marshal.ReleaseComObject(m_dleDBMan) > 0) ;
                    // Clearing the field stops later Dispose calls from touching the released
                    // object.
                    m_dleDBMan = null;
                }
            }
            m_bDisposed = true;
        }
        #endregion
    }
}
