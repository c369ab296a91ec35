/*
 * Builds a list of database names on one SQL Server. The constructor builds a connection string to
 * the master catalog, using integrated security when the user is null and a SQL login otherwise.
 * It then runs PopulateDatabaseNames on a separate thread and joins it, so the list is complete
 * when construction returns. PopulateDatabaseNames lists every database with sp_databases. By
 * default it keeps only those whose landetro_dle_db_version table holds a row with a fixed id and
 * a second column of at least 7; passing all=true keeps every name. Databases copies the result
 * into an object array.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Threading;
using System.Data;

namespace BradaTroUpgrade.Classes
{
    /// <summary>
    /// Lists the databases on a database server.
    /// </summary>
    public class CDBList
    {
        /// <summary>
        /// The collection of database names.
        /// </summary>
        public object[] Databases
        {
            get
            {
                // Stays null when m_dbCollection was never created, which happens when
                // sp_databases fails before the collection is assigned; callers must handle a null
                // array.
                object[] dbList = null;
                if (m_dbCollection != null)
                {
                    dbList = new object[m_dbCollection.Count];
                    for (int i = 0;i < dbList.Length;i++)
                    {
                        dbList[i] = m_dbCollection[i];
                    }
                }
                return dbList;
            }
        }

        

        private StringCollection m_dbCollection = null;
        private SqlConnection m_connection = null;
        private bool m_bMA2 = true;

        /// <summary>
        /// Creates a CDBList object.
        /// </summary>
        /// <param name="server">The database server.</param>
        /// <param name="user">The database user.</param>
        /// <param name="password">The database password.</param>
        public CDBList(String server, String user, String password)
        {
            Init(server, user, password);
            m_bMA2 = true;
        }
        public CDBList(String server, String user, String password, bool all)
        {
            // The flag has to be set before Init, because Init runs the population thread, which
            // reads m_bMA2. The first constructor relies on the field's initial true value for the
            // same reason.
            m_bMA2 = !all;
            Init(server, user, password);
        }

       
        private void Init(String server, String user, String password)
        {
            CGlobals.Trace("CMA2DBList", string.Format("({0}, {1}, N/A)", server, user));
            string connectionString = "";
            Thread t = null;
            if (user == null)
            {
                connectionString = "Data Source=" + server +
                    ";Initial Catalog=master;Integrated Security=SSPI;";
            }
            else
            {
                connectionString = "Data Source=" + server +
                    ";Initial Catalog=master;User ID=" + user +
                    ";Password=" + password + ";";
            }
            m_connection = new SqlConnection(connectionString);
            // Join blocks the constructor until population ends, so the extra thread gives no
            // concurrency to the caller.
            t = new Thread(new ThreadStart(PopulateDatabaseNames));
            t.Start();
            t.Join();
        }

        /// <summary>
        /// Populates the database name collection.
        /// </summary>
        public void PopulateDatabaseNames()
        {
            
            StringCollection tempColl = new StringCollection();
            CGlobals.Trace("CDBList::PopulateDatabaseNames()", "");
            
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = m_connection;
            cmd.CommandText = "sp_databases";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;

            try
            {
                m_connection.Open();
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        tempColl.Add((string)reader["DATABASE_NAME"]);
                    }
                }
                // The first reader is closed so the same command and connection can open a new
                // reader for each per-database probe.
                reader.Close();

                // Created only after sp_databases succeeded. An outer failure before this point
                // leaves the field null.
                m_dbCollection = new StringCollection();
                if (m_bMA2 == true)
                {
                    cmd.CommandType = CommandType.Text;
                    foreach (string s in tempColl)
                    {
                        // Each probe has its own catch, so a database without the version table or
                        // without access is traced and skipped while the rest are still checked.
                        try
                        {
                            // Brackets inside the name are doubled so it stays a quoted
                            // identifier; for example, a]b becomes [a]]b]. The three-part name
                            // with an empty schema uses the default schema.
                            cmd.CommandText = "select * from [" + s.Replace("]", "]]") + 
                                "]..landetro_dle_db_version where [id] = '0526523C-8E06-44ae-906A-790F2BD7D4ED'";
                            reader = cmd.ExecuteReader();
                            if (reader.HasRows)
                            {
                                // Only the first matching row is read. GetInt32(1) takes its
                                // second column as the value compared with 7.
                                reader.Read();
                                if (reader.GetInt32(1) >= 7)
                                {
                                    m_dbCollection.Add(s);
                                }
                            }
                            reader.Close();
                        }
                        catch (SqlException ex)
                        {
                            CGlobals.TraceError("CDBList::PopulateDatabaseNames()", ex.Message);
                        }
                    }
                }
                else
                {
                    // Replaces the empty collection created above, so every name from sp_databases
                    // is listed unfiltered.
                    m_dbCollection = tempColl;
                }
            }
            catch (SqlException ex)
            {
                CGlobals.TraceError("CDBList::PopulateDatabaseNames()", ex.Message);
                CGlobals.ErrorMessage(null, ex.Message);
            }
            finally
            {
                // Runs even when Open failed. Closing a connection that is not open is harmless,
                // so cleanup needs no extra check.
                m_connection.Close();
                cmd.Dispose();
            }
        }
    }
}
