/*
 * Runs a migration from an MA2 database to an MA3 database on the same server. The constructor
 * builds both connection strings from one set of credentials and creates the enveloping, upload
 * and download workers. It subscribes to the workers' progress events and prepares a monitoring
 * timer. Callers first run Verify, which counts pending files and ensures the CompletedIndexList
 * table exists in MA2. Verify also adds the not-yet-completed arc rows to the email total and
 * creates or upgrades the MA3 tables. Migrate then records folder sizes, starts the workers and
 * enables the timer; each tick ends the run once uploaded plus failed emails reach that total.
 * Progress reaches subscribers either as a text message or as a state with a number. FolderSize is
 * static, shared by every instance, and changed only under a lock.
 */
using System;
using BradaTro.Dal;
using System.Data.SqlClient;
using System.IO;
using System.Configuration;
using System.Data;
using BradaTro.Ada.Authentication;

namespace BradaTroUpgrade.Classes
{
    /// <summary>
    /// This class migrates the email database for a site from MA2 to MA3.
    /// </summary>
    public class CDBUpgrade
    {
        #region --- Events ---

        /// <summary>
        /// Delegate() for progress notification.
        /// </summary>
        public delegate void ProgressEventHandler(object sender, CDBUpgradeEventArgs e);
        
        /// <summary>
        /// Handler for progress events.
        /// </summary>
        public event ProgressEventHandler OnProgressHandler
        {
            // These accessors, AddOnProgress and RemoveOnProgress all change the same
            // m_progressHandler delegate, so a handler added by any of them receives every
            // progress event.
            add { lock (this) { m_progressHandler += value; } }
            remove { lock (this) { m_progressHandler -= value; } }
        }
        
        /// <summary>
        /// Handler for progress event.
        /// </summary>
        /// <param name="handler"></param>
        public void AddOnProgress(ProgressEventHandler handler)
        {
            m_progressHandler += handler;
        }

        /// <summary>
        /// Removes progress event handler.
        /// </summary>
        /// <param name="handler"></param>
        public void RemoveOnProgress(ProgressEventHandler handler)
        {
            m_progressHandler -= handler;
        }

        #endregion --- Events ---

        #region --- Members ---

        /// <summary>
        /// The registered progress handlers.
        /// </summary>
        private ProgressEventHandler m_progressHandler = null;
        /// <summary>
        /// The connection string to MA2.
        /// </summary>
        private string m_ma2ConnectionString = null;
        /// <summary>
        /// The connection string to MA3.
        /// </summary>
        private string m_ma3ConnectionString = null;
        /// <summary>
        /// The name of the MA2 database.
        /// </summary>
        private string m_MA2DB = null;
        /// <summary>
        /// The name of MA3 database.
        /// </summary>
        private string m_MA3DB = null;
        
        /// <summary>
        /// The user.
        /// </summary>
        private string m_user = null;
        /// <summary>
        /// The password.
        /// </summary>
        private string m_password = null;

        /// <summary>
        /// Kept separately because CreateEnvironment builds its own MA3 configuration from server
        /// and credentials, not from a connection string.
        /// </summary>
        private string m_server = null;
        /// <summary>
        /// The enveloping object.
        /// </summary>
        private CEnveloping m_enveloping = null;
        /// <summary>
        /// The upload object.
        /// </summary>
        private CEmailUpload m_upload = null;
        /// <summary>
        /// The download object.
        /// </summary>
        private CEmailDownload m_downlaod = null;
        /// <summary>
        /// Built once in the constructor and registered with m_downlaod. The instance is kept in
        /// this field after registration.
        /// </summary>
        private CEmailDownload.ProgressEventHandler m_DownloadProgressEventHandler = null;
        /// <summary>
        /// The total count of emails.
        /// </summary>
        private long m_totalEmails = 0;
        /// <summary>
        /// Number of .raw, .queue and .envelope files that Verify found through CheckForFiles.
        /// </summary>
        private long m_filesPresent = 0;
        /// <summary>
        /// Timer.
        /// </summary>
        System.Timers.Timer m_timer = null;
        private CEmailUpload.ProgressEventHandler m_UploadProgressEventHandler = null;
        /// <summary>
        /// Static, so every CDBUpgrade instance adds to and subtracts from the same total. Changes
        /// go through AddFolderSize and ReduceFolderSize under m_FolderSizeLock.
        /// </summary>
        private static long m_FolderSize = 0;
        private static object m_FolderSizeLock = new Object();

        #endregion --- Members ---

        #region --- Mothods ---

        /// <summary>
        /// The amount of email files to be migrated.
        /// </summary>
        public long FilesFound
        {
            get {return m_filesPresent;}
        }
        /// <summary>
        /// The total count of emails to be migrated.
        /// </summary>
        public long Total
        {
            // Verify sets this to the pending file count and then adds the remaining database
            // rows. UpdateEmailCount later replaces it with the database count alone.
            get {return m_totalEmails;}
        }
        /// <summary>
        /// Files that could not be processed.
        /// </summary>
        public long FailedCount
        {
            // Taken directly from the download worker, which must exist; the constructor always
            // creates it.
            get { return m_downlaod.FailedCount; }
        }
        /// <summary>
        /// Size of folder.
        /// </summary>
        public static long FolderSize
        {
            get { return m_FolderSize; }
        }

        /// <summary>
        /// Instatiate a database upgrade settings class.
        /// </summary>
        /// <param name="server">The source database server.</param>
        /// <param name="MA2db">The source MA2 database.</param>
        /// <param name="MA3db">The destination MA3 database.</param>
        public CDBUpgrade(string server, string user, string password, string MA2db, string MA3db)
        {
            m_MA2DB = MA2db;
            m_MA3DB = MA3db;
            m_user = user;
            m_password = password;
            m_server = server;

            // A null user selects Windows integrated security for both databases. Otherwise the
            // login and password go into both strings, which then differ only in Initial Catalog.
            if (user == null)
            {
                m_ma2ConnectionString = "Initial Catalog=" + MA2db + ";Data Source=" + server + ";Integrated Security=SSPI;";
                m_ma3ConnectionString = "Initial Catalog=" + MA3db + ";Data Source=" + server + ";Integrated Security=SSPI;";
            }
            else
            {
                m_ma2ConnectionString = "Initial Catalog=" + MA2db + ";Data Source=" + server +
                    ";User ID=" + user + ";Password=" + password + ";";
                m_ma3ConnectionString = "Initial Catalog=" + MA3db + ";Data Source=" + server +
                    ";User ID=" + user + ";Password=" + password + ";";
            }
            //Create an enveloping object.
            m_enveloping = new CEnveloping();
            //Create an upload object.
            m_upload = new CEmailUpload(m_ma3ConnectionString, m_MA2DB);
            // Upload progress passes through Event_UploadMessageUpdate, which turns numeric
            // updates into Upload-state events for this class's subscribers.
            m_UploadProgressEventHandler = new CEmailUpload.ProgressEventHandler(Event_UploadMessageUpdate);
            m_upload.AddOnProgress(m_UploadProgressEventHandler);
            //Create a download object.
            m_downlaod = new CEmailDownload(m_ma2ConnectionString);
            m_DownloadProgressEventHandler = new CEmailDownload.ProgressEventHandler(Event_DownloadMessageUpdate);
            m_downlaod.AddOnProgress(m_DownloadProgressEventHandler);
            //The timer object.
            m_timer = new System.Timers.Timer();
            m_timer.Elapsed += new System.Timers.ElapsedEventHandler(Event_OnTime);
            try
            {
                // MonitorInterval is in milliseconds; for example, "5000" gives a five-second
                // check. A missing key converts to 0, which the Interval setter rejects. A
                // non-numeric value fails to convert. Either way the catch falls back to 3000 ms.
                m_timer.Interval = Convert.ToDouble(ConfigurationSettings.AppSettings.Get("MonitorInterval"));
            }
            catch (Exception ex)
            {
                CGlobals.TraceError("CDUpgrade()", ex.Message);
                m_timer.Interval = 3000.00;
            }
        }

        /// <summary>
        /// Stops the upload worker only when the Upload setting is true, the same test Start uses,
        /// so only a worker that was started is stopped. A missing Upload key converts to false.
        /// </summary>
        public void Stop()
        {
            m_downlaod.Stop();
            if (Convert.ToBoolean(ConfigurationSettings.AppSettings.Get("Upload")))
            {
                m_upload.Stop();
            }
            m_enveloping.Stop();
            m_timer.Enabled = false;
        }

        public void UnloadDomains()
        {
            m_enveloping.Unload();
        }

        /// <summary>
        /// The order matters. CheckForFiles sets m_totalEmails to the file count, and
        /// CreateCompletedIndexTable then adds the database count to it. For example, 3 .raw, 2
        /// .queue and 1 .envelope file plus 100 uncompleted arc rows give 6 files found and a total
        /// of 106. CreateEnvironment still runs after a table failure, but either failure makes the
        /// result false.
        /// </summary>
        public bool Verify()
        {
            bool result = true;
            RaiseProgressEvent(CGlobals.DB_VERIFY_INIT + "\n\n");
            RaiseProgressEvent(CGlobals.DB_VERIFY_FILES);
            m_filesPresent = CheckForFiles();
            CGlobals.Trace("DBVerify::Verify()", "CheckForFiles = " + m_filesPresent);
            result &= CreateCompletedIndexTable();
            if (m_filesPresent > 0)
            {
                RaiseProgressEvent(CGlobals.DB_VERIFY_FILES_PRESENT + "\n\n");
            }
            if (CreateEnvironment())
            {
                RaiseProgressEvent(CGlobals.VERIFY_END);
            }
            else
            {
                result = false;
                RaiseProgressEvent("\n\n" + CGlobals.VERIFY_ERROR);
            }
            return result;
        }

        /// <summary>
        /// Begin data migration.
        /// </summary>
        public void Migrate()
        {
            Start();
        }

        /// <summary>
        /// Update the email count.
        /// </summary>
        public void UpdateEmailCount()
        {
            // Open sits outside the try, so a connection failure propagates to the caller instead
            // of being traced here.
            CGlobals.Trace("UpdateEmailCount()", ">> Updating email count...");
            SqlConnection ma2Connection = new SqlConnection(m_ma2ConnectionString);
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.Connection = ma2Connection;
            ma2Connection.Open();

            try
            {
                // Rows with an empty state are deleted, so their arc ids count as remaining again.
                cmd.CommandText = "delete from CompletedIndexList where state = ''";
                cmd.ExecuteNonQuery();

                // Unlike Verify, this assigns rather than adds, so the new total covers only arc
                // rows not listed in CompletedIndexList and excludes pending files.
                cmd.CommandText = "select convert(float, count([id])) from arc where [id] not in (select [id] from CompletedIndexList)";
                m_totalEmails = Convert.ToInt64(cmd.ExecuteScalar());
            }
            catch (SqlException ex)
            {
                CGlobals.TraceError("UpdateEmailCount()", ex.Message);
            }
            finally
            {
                ma2Connection.Close();
            }
        }

        /// <summary>
        /// Deletes the 'D' and empty-state rows so those arc ids are counted as remaining by the
        /// next count. Every exception is traced and swallowed.
        /// </summary>
        public void RemoveUncompletedEmails()
        {
            SqlConnection ma2Connection = new SqlConnection(m_ma2ConnectionString);
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = ma2Connection;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "delete from CompletedIndexList where state = 'D' or state = ''";
            try
            {
                ma2Connection.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CGlobals.TraceError("RemoveUncompletedEmails()", ex.Message);
            }
            finally
            {
                ma2Connection.Close();
            }
        }

        public static void AddFolderSize(long addend)
        {
            lock (m_FolderSizeLock)
            {
                m_FolderSize += addend;
            }
        }

        public static void ReduceFolderSize(long amount)
        {
            lock (m_FolderSizeLock)
            {
                m_FolderSize -= amount;
            }
        }

        #endregion --- Methods ---

        #region --- Event Listener ---

        // Raises the progress event to all registered handlers.
        protected void OnProgress(CDBUpgradeEventArgs e)
        {
            // Handlers run synchronously on the raising thread. That includes the System.Timers
            // thread-pool thread when the event comes from Event_OnTime.
            if (m_progressHandler != null)
                m_progressHandler(this, e);
        }

        private void Event_UploadMessageUpdate(object source, CDBUpgradeEventArgs e)
        {
            // Only numeric updates, those with a null Message, are forwarded, tagged with the
            // Upload state. Text messages from the upload worker are dropped here.
            if (e.Message == null)
            {
                RaiseProgressEvent(CGlobals.StateEnumeration.Upload, e.Number);
            }
        }

        private void Event_DownloadMessageUpdate(object source, CDBUpgradeEventArgs e)
        {
            // Same filtering as the upload listener, but tagged with the Download state.
            if (e.Message == null)
            {
                RaiseProgressEvent(CGlobals.StateEnumeration.Download, e.Number);
            }
        }

        private void Event_OnTime(object source, System.Timers.ElapsedEventArgs e)
        {
            //Check if upload count == total email count.
            if ((m_upload.UploadCount + m_downlaod.FailedCount) >= m_totalEmails)
            {
                Stop();
                UnloadDomains();
                RaiseProgressEvent(CGlobals.StateEnumeration.Finish, 0);
            }
        }

        #endregion --- Event Listener ---

        #region --- Utility ---

        /// <summary>
        /// Raise a progress event from a formatted string.
        /// </summary>
        /// <param name="message">The format.</param>
        /// <param name="argument">The argument to format f.</param>
        private void RaiseProgressEvent(string message, object argument)
        {
            // The message is a composite format string. DB_VERIFY_EMAIL_COUNT, for instance,
            // receives the running total as its argument.
            RaiseProgressEvent(string.Format(message, argument));
        }

        private void RaiseProgressEvent(CGlobals.StateEnumeration state, long number)
        {
            // Numeric events leave Message null, which is how listeners tell them apart from text
            // events.
            CDBUpgradeEventArgs e = new CDBUpgradeEventArgs(state, number);
            OnProgress(e);
        }

        /// <summary>
        /// Raise progress event.
        /// </summary>
        /// <param name="message">The message.</param>
        private void RaiseProgressEvent(string message)
        {
            CGlobals.Trace("DBUpgarde", message);
            // Text events keep the default state None and the number 0.
            CDBUpgradeEventArgs e = new CDBUpgradeEventArgs(message);
            OnProgress(e);
        }

        private void Start()
        {
            string targetDirDS = ConfigurationSettings.AppSettings.Get("DSTargetDir");
            string targetDirEnv = ConfigurationSettings.AppSettings.Get("EnvelopeTargetDir");
            // Both directories come from app settings; a missing key gives a null path, which
            // DirectoryInfo rejects with an exception.
            DirectoryInfo dsDir = new DirectoryInfo(targetDirDS);
            DirectoryInfo envelopeDir = new DirectoryInfo(targetDirEnv);
            long orgSize = GetDirectorySize(dsDir, "*.raw");
            orgSize += GetDirectorySize(dsDir, "*.queue");
            long orgEnvSize = GetDirectorySize(envelopeDir, "*.eml");
            // The starting size of .raw and .queue files in the DS directory plus .eml files in
            // the envelope directory is added to the shared total before any worker starts.
            AddFolderSize(orgSize + orgEnvSize);
            m_enveloping.Start();
            m_downlaod.Start();
            if (Convert.ToBoolean(ConfigurationSettings.AppSettings.Get("Upload")))
            {
                m_upload.Start();
            }
            m_timer.Enabled = true;
        }

        private long GetDirectorySize(DirectoryInfo dirInfo, string filter)
        {
            long size = 0;
            // Only files directly in the directory are matched, not subfolders. A missing
            // directory throws from GetFiles to the caller.
            FileInfo[] fileInfo = dirInfo.GetFiles(filter);
            foreach (FileInfo fiTemp in fileInfo )
            {
                try
                {
                    // A file whose length cannot be read, for example one removed after listing,
                    // is skipped rather than ending the sum.
                    size += fiTemp.Length;
                }
                catch (Exception)
                {
                }
            }
            return size;
        }

        private bool CreateEnvironment()
        {
            RaiseProgressEvent(CGlobals.DB_VERIFY_TABLES);
            bool result = false;

            //Open the environment.
            CDLE dle;
            MSSqlConfiguration mssqlconfig = new MSSqlConfiguration();
            mssqlconfig.Database = m_MA3DB;
            mssqlconfig.Server = m_server;
            mssqlconfig.Login = m_user == null ? "" : m_user;
            mssqlconfig.Password = m_password == null ? "" : m_password;
            // A null user selects Windows process authentication with empty login and password;
            // otherwise SQL Server authentication is used with the stored credentials.
            mssqlconfig.AuthenticationType = m_user==null?MSSqlAuthentication.WindowsProcess:MSSqlAuthentication.SqlServer;
            CGlobals.Trace("CreateEnvironment()", "Create MA3 environment if required.");
            dle = new CDLE(mssqlconfig);
            try
            {
                if (dle.CreateTables())
                {
                    CGlobals.Trace("CreateEnvironment()", "MA3 create tables");
                    bool isUpgraded = true;
                    // The upgrade is attempted only when the version check fails. isUpgraded
                    // starts as true, so an already current database goes straight to the schema
                    // check.
                    if (!dle.CheckVersion())
                    {
                        isUpgraded = dle.Upgrade();
                        if (isUpgraded)
                        {
                            RaiseProgressEvent(CGlobals.DB_VERIFY_TABLES_UPGRADE);
                        }
                        else
                        {
                            RaiseProgressEvent(CGlobals.DB_VERIFY_TABLES_UPGRADE_FAIL);
                        }
                    }
                    if (isUpgraded && dle.CheckSchema())
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                result = false;
                CGlobals.TraceError("CreateEnvironment()", ex.Message);
            }
            // Every exception is caught above, so Dispose is reached on every path once the object
            // is created.
            dle.Dispose(); 
            return result;
        }
        
        private long CheckForFiles()
        {
            long result = 0;
            string targetDirDS = ConfigurationSettings.AppSettings.Get("DSTargetDir");
            DirectoryInfo myDir = new DirectoryInfo(targetDirDS);
            FileInfo[] pendingFiles = myDir.GetFiles("*.raw");
            // Assigns rather than adds, so this must run before CreateCompletedIndexTable adds the
            // database count.
            m_totalEmails = pendingFiles.Length;
            result = pendingFiles.Length;
            pendingFiles = myDir.GetFiles("*.queue");
            m_totalEmails += pendingFiles.Length;
            result += pendingFiles.Length;

            string targetDirEnv = ConfigurationSettings.AppSettings.Get("EnvelopeTargetDir");
            myDir = new DirectoryInfo(targetDirEnv);
            // Envelope files are counted with the .envelope extension, while Start measures .eml
            // files in the same directory.
            pendingFiles = myDir.GetFiles("*.envelope");
            m_totalEmails += pendingFiles.Length;
            result += pendingFiles.Length;
            return result;
        }

        /// <summary>
        /// Creates the Completed Index Table in the MA2 database if it does not already exist.
        /// </summary>
        private bool CreateCompletedIndexTable()
        {
            bool success = false;
            CGlobals.Trace("CreateCompletedIndexTable()", ">> Creating complete index table...");
            SqlConnection ma2Connection = new SqlConnection(m_ma2ConnectionString);
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;
            string str;
            // The IF NOT EXISTS test on sysobjects with type 'U' makes this safe to run on every
            // Verify. A new table gives each id a float primary key and a one-character state
            // defaulting to empty.
            str = "-- =============================================\n" +
                "-- Create CompletedIndexList table if it does\n" +
                "-- not exists.\n" +
                "-- =============================================\n" +
                "IF NOT EXISTS(SELECT name\n" +
                "              FROM sysobjects \n" +
                "              WHERE name = N'CompletedIndexList' \n" +
                "              AND type = 'U')\n" +
                "     CREATE TABLE CompletedIndexList (\n" +
                "     id float NOT NULL PRIMARY KEY,\n" +
                "     state char(1) DEFAULT '')";
            cmd.CommandText = str;
            cmd.Connection = ma2Connection;

            try
            {
                ma2Connection.Open();
                cmd.ExecuteNonQuery();
                CGlobals.Trace("CreateCompletedIndexTable()", "<< Complete index table created.");
                CGlobals.Trace("CreateCompletedIndexTable()", ">> Delete any empty state ids.");
                // Empty-state rows are cleared before counting, so they are counted as still to
                // migrate.
                cmd.CommandText = "delete from CompletedIndexList where state = ''";
                cmd.ExecuteNonQuery();
                CGlobals.Trace("CreateCompletedIndexTable()", "<< Delete any empty state ids.");

                //Get the total number of email for migration based on the
                //count of Arc table ids not contained in the CompletedIndexList.
                CGlobals.Trace("CreateCompletedIndexTable()", ">> Checking remaining email count.");
                cmd.CommandText = "select convert(float, count([id])) from arc where [id] not in (select [id] from CompletedIndexList)";
                // Adds to the file count that CheckForFiles already stored, then reports the
                // combined total through a formatted progress event.
                m_totalEmails += Convert.ToInt64(cmd.ExecuteScalar());
                CGlobals.Trace("CreateCompletedIndexTable()", "<< " + m_totalEmails + " emails [total]");
                RaiseProgressEvent(CGlobals.DB_VERIFY_EMAIL_COUNT, m_totalEmails);
                success = true;
            }
            catch (SqlException ex)
            {
                CGlobals.TraceError("CreateCompletedIndexTable()", ex.Message);
            }
            finally
            {
                ma2Connection.Close();
                ma2Connection.Dispose();
                cmd.Dispose();
            }
            return success;
        }

        #endregion --- Utility ---
    }
    /// <summary>
    /// Event arguments for database upgrade.
    /// </summary>
    public class CDBUpgradeEventArgs
    {
        #region --- Members ---

        private string m_message = null;
        private long m_number = 0;
        private CGlobals.StateEnumeration m_state = CGlobals.StateEnumeration.None;

        #endregion --- Members ---

        #region --- Properties ---

        public string Message {get {return m_message;}}
        /// <summary>
        /// Number is the only member with a setter, so listeners can change it after construction;
        /// Message and State are fixed by the constructor used.
        /// </summary>
        public long Number {get {return m_number;} set{m_number = value;}}
        public CGlobals.StateEnumeration State {get {return m_state;}}

        #endregion --- Properties ---

        #region --- Constructors ---

        /// <summary>
        /// Creates event arguments from a message.
        /// </summary>
        /// <param name="message">The message.</param>
        public CDBUpgradeEventArgs(string message)
        {
            m_message = message;
        }
        /// <summary>
        /// Creates event arguments from a number.
        /// </summary>
        /// <param name="number">The number.</param>
        public CDBUpgradeEventArgs(long number)
        {
            m_number = number;
        }
        /// <summary>
        /// Creates event arguments from a state and a number.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="number">The number.</param>
        public CDBUpgradeEventArgs(CGlobals.StateEnumeration state, long number)
        {
            m_state = state;
            m_number = number;
        }

        #endregion --- Constructors ---
    }
}
