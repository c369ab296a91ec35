/*
 * Wraps a COM database manager from BradaTro.Dle so the web code can create, check, upgrade or
 * delete its tables in either an Access file or a SQL Server database. Each constructor fills in
 * the connection fields for one back end and initializes the COM object right away, so every
 * public method relies on that initialization having succeeded. Dispose or the finalizer then
 * releases the COM object, after which the instance can no longer be used.
 */
using System;

namespace BradaTro.Web.Code
{
    public class DleHelper : IDisposable
    {
        private const int GFI_DLE_INSTANCE_ARCHIVER = 40;
        private const int GFI_DLE_PLUGIN_ARCHIVER = 1;
        private const string GFI_BRADATRO_DLE_DB_GUID = "8F58E9CA-31C2-4528-8CE9-93CD07927522";
        private const int V_DLE_ACCESS = 0;
        private const int V_DLE_SQL = 1;

        /// <summary>
        /// Assigned before Initialize is called, so a failed initialization still leaves an object
        /// for Dispose or the finalizer to release.
        /// </summary>
        private BradaTro.Dle.DLEManageDBClass dleDBMan;

        /// <summary>
        /// Starts as true and is cleared by each constructor, so Dispose(bool) only releases the
        /// COM object once a constructor has run; later calls do nothing.
        /// </summary>
        private bool disposed = true;

        private string databasePath = "";
        private int databaseType;
        private string server = "";
        private string database = "";
        private string user = "";
        private string password = "";
        private bool sspi = false;

        private string _cat = "WebDle";

        public DleHelper(BradaTro.Dal.AccessConfiguration access)
        {
            System.Diagnostics.Trace.WriteLine("Init Access", _cat);
            disposed = false;

            // The ini path is built from the SettingsDir app setting, e.g. "C:\cfg" becomes
            // "C:\cfg\registrykey_web.ini".
            string regKey = System.Configuration.ConfigurationSettings.AppSettings["SettingsDir"];
			regKey = System.IO.Path.Combine(regKey, "registrykey_web.ini");
            databaseType = V_DLE_ACCESS;

            databasePath = access.File;

            try
            {
                System.Diagnostics.Trace.WriteLine("Initializing DLE from: " + regKey, _cat);
                dleDBMan = new BradaTro.Dle.DLEManageDBClass();
                // For Access, only the file path is passed, and the server, database, login and
                // password arguments are empty.
                dleDBMan.Initialize(regKey, GFI_DLE_INSTANCE_ARCHIVER, GFI_BRADATRO_DLE_DB_GUID, databaseType,databasePath, "", "", "", "", 0);
                System.Diagnostics.Trace.WriteLine("DLE initialized ok", _cat);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                System.Diagnostics.Trace.WriteLine("Error: failed to initialize DLE. Message:" + e.Message, _cat);
                throw;
            }
        }

        public DleHelper(BradaTro.Dal.MSSqlConfiguration sql)
        {
            System.Diagnostics.Trace.WriteLine("Init SQL", _cat);
            disposed = false;

            string regKey = System.Configuration.ConfigurationSettings.AppSettings["SettingsDir"];
			regKey = System.IO.Path.Combine(regKey, "registrykey_web.ini");
            databaseType = V_DLE_SQL;

            server = sql.Server;
            database = sql.Database;
            user = sql.Login;
            password = sql.Password;
            // Windows impersonation turns on integrated security, which Initialize below receives
            // as -1, or 0 otherwise.
            sspi = (sql.AuthenticationType == BradaTro.Dal.MSSqlAuthentication.WindowsImpersonation ? true : false);

            try
            {
                System.Diagnostics.Trace.WriteLine("Initializing DLE from: " + regKey, _cat);
                dleDBMan = new BradaTro.Dle.DLEManageDBClass();
                // databasePath is still its empty default here, since only the server fields apply
                // to SQL.
                dleDBMan.Initialize(regKey, GFI_DLE_INSTANCE_ARCHIVER, GFI_BRADATRO_DLE_DB_GUID, databaseType, databasePath, server, database, user, password, (sspi == true ? -1 : 0));
                System.Diagnostics.Trace.WriteLine("DLE initialized ok", _cat);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                System.Diagnostics.Trace.WriteLine("Error: failed to initialize DLE. Message:" + e.Message, _cat);
                throw;
            }
        }

        /// <summary>
        /// Each of these wrappers maps the COM integer result to a bool, where any nonzero value is
        /// true. Calling one after Dispose throws NullReferenceException, because dleDBMan has been
        /// set to null.
        /// </summary>
        public bool CreateTables()
        {
            return (dleDBMan.CreateTables() != 0);
        }
        public bool CheckVersion()
        {
            return (dleDBMan.CheckVersion() != 0);
        }
        public bool CheckSchema()
        {
            return (dleDBMan.CheckSchema() != 0);
        }
        public bool Upgrade()
        {
            return (dleDBMan.UpgradeDatabase() != 0);
        }
        public bool DeleteTables()
        {
            return (dleDBMan.DeleteTables() != 0);
        }

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (!disposed && dleDBMan != null)
            {
                // ReleaseComObject returns the remaining reference count, so the loop repeats
                // until it reaches zero. For example, a count of 2 takes two calls.
                while (System.Runtime.InteropServices.Marshal.IsComObject(dleDBMan) && System.Runtime.InteropServices.Marshal.ReleaseComObject(dleDBMan) > 0) { }
                dleDBMan = null;
            }
            disposed = true;
        }

        /// <summary>
        /// The finalizer passes false, but the same release runs either way, because disposing is
        /// not checked.
        /// </summary>
        ~DleHelper()
        {
            Dispose(false);
        }
        #endregion
    }
}
