/*
 * Checks that a SQL Server database can be reached and used, and reads its statistics, on behalf
 * of the IDalTest interface. Each public method opens its own connection from the stored
 * connection string and runs at most one stored procedure. Each then closes the connection in a
 * finally block, so no state is shared between calls beyond the connection string. SqlException
 * and DataException are traced under the "DalMsSql" category and rethrown as DalException. Test
 * and the two procedure tests report ConnectionFailed, and GetStatistics reports QueryFailed.
 * Overriding InitializeLifetimeService keeps a remoted instance alive for as long as the remoting
 * host runs.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Configuration;
using System.Data.SqlClient;
using BradaTro.Exceptions;

namespace BradaTro.Dal
{
	/// <summary>
    /// Database test access
	/// </summary>
    public class MSSqlTest : MarshalByRefObject, IDalTest
	{
		/// <summary>
		/// Trace category passed to every Trace.WriteLine in this class.
		/// </summary>
		private const string _cat = "DalMsSql";

		#region Database setup
		private const string spTestArchiving = "dbo.TestArchiving";
        private const string spTestBrowsing = "dbo.TestBrowsing";
        private const string spDatabaseStats = "dbo.DatabaseStats";
        #endregion

		/// <summary>
		/// Used unchanged for every new connection and never validated here, so a bad string only
		/// fails when a method opens a connection.
		/// </summary>
		private string connectionString;

		#region constructors
        public MSSqlTest(string connectionString)
		{
			this.connectionString = connectionString;
		}
		#endregion

		#region data access
		private SqlConnection PrepareConnection ()
		{
			return new SqlConnection (connectionString);
		}

		/// <summary>
		/// Creates the command without opening the connection, so callers must call Open before
		/// executing it.
		/// </summary>
		private SqlCommand PrepareCommand (SqlConnection connection, 
			CommandType cmdType, string cmdText, int commandTimeout)
		{
			SqlCommand command = new SqlCommand ();
			command.Connection = connection;
			command.CommandType = cmdType;
			command.CommandText = cmdText;
			command.CommandTimeout = commandTimeout;
			return command;
		}

		private SqlCommand PrepareCommand (SqlConnection connection, 
			CommandType cmdType, string cmdText)
		{
			//use app.config commandTimeout value
			int commandTimeout = 120; // default value
			// A missing or unparsable setting keeps the 120-second default. For example, "30"
			// gives 30 and "abc" gives 120. A value of "0" parses and means no time limit to
			// SqlCommand.
			if (ConfigurationSettings.AppSettings["CommandTimeout"] != null)
			{
				try 
				{
					commandTimeout = int.Parse(ConfigurationSettings.AppSettings["CommandTimeout"]);
				}
				catch { }
			}
			return PrepareCommand (connection, cmdType, cmdText, commandTimeout);
		}

		/// <summary>
		/// All three procedure names above go through this overload, so they always run as stored
		/// procedures with the configured timeout.
		/// </summary>
		private SqlCommand PrepareCommand (SqlConnection connection, string cmdText)
		{
			return PrepareCommand (connection, CommandType.StoredProcedure, cmdText);
		}
		#endregion
    
        #region IDalTest
        public void Test()
        {
            Trace.WriteLine("Test connection", _cat);
            SqlConnection connection = null;
            try
            {
                // Only opens a connection; a login or network failure surfaces as
                // DalError.ConnectionFailed.
                connection = PrepareConnection();
                // Test connection and access
                connection.Open();
                Trace.WriteLine("Connection opened ok", _cat);
            }
            catch (SqlException err)
            {
                Trace.WriteLine("Test failed: " + err.Message, _cat);
                throw new DalException(DalError.ConnectionFailed, err);
            }
            catch (System.Data.DataException err)
            {
                Trace.WriteLine("Test failed: " + err.Message, _cat);
                throw new DalException(DalError.ConnectionFailed, err);
            }
            finally
            {
                // Null only when PrepareConnection threw, since the connection is assigned before
                // Open.
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
        }

        public void TestArchiving()
        {
            Trace.WriteLine("Test connection archiving", _cat);
            SqlConnection connection = null;
            SqlCommand command = null;
            try
            {
                connection = PrepareConnection();
                // The command is built before Open. This is allowed because the connection is only
                // needed to be open at ExecuteNonQuery.
                command = PrepareCommand(connection, spTestArchiving);
                // Test connection and access
                connection.Open();
                // A failure inside the procedure is reported as ConnectionFailed as well, so callers
                // cannot tell a missing permission from an unreachable server.
                command.ExecuteNonQuery();
                Trace.WriteLine("Connection tested ok", _cat);
            }
            catch (SqlException err)
            {
                Trace.WriteLine("Test failed: " + err.Message, _cat);
                throw new DalException(DalError.ConnectionFailed, err);
            }
            catch (System.Data.DataException err)
            {
                Trace.WriteLine("Test failed: " + err.Message, _cat);
                throw new DalException(DalError.ConnectionFailed, err);
            }
            finally
            {
                // The command is disposed before its connection is closed. Both checks are needed
                // because either object may not have been created if an earlier step threw.
                if (command != null)
                {
                    command.Dispose();
                }
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
        }

        public void TestBrowsing()
        {
            Trace.WriteLine("Test connection browsing", _cat);
            SqlConnection connection = null;
            SqlCommand command = null;
            try
            {
                connection = PrepareConnection();
                command = PrepareCommand(connection, spTestBrowsing);
                // Test connection and access
                connection.Open();
                // Any rows or output the procedure returns are discarded. Only success or a thrown
                // error matters.
                command.ExecuteNonQuery();
                Trace.WriteLine("Connection tested ok", _cat);
            }
            catch (SqlException err)
            {
                Trace.WriteLine("Test failed: " + err.Message, _cat);
                throw new DalException(DalError.ConnectionFailed, err);
            }
            catch (System.Data.DataException err)
            {
                Trace.WriteLine("Test failed: " + err.Message, _cat);
                throw new DalException(DalError.ConnectionFailed, err);
            }
            finally
            {
                if (command != null)
                {
                    command.Dispose();
                }
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
        }

        public DalStats GetStatistics()
        {
            Trace.WriteLine("GetStatistics", _cat);
            SqlConnection connection = null;
            SqlCommand command = null;
            try
            {
                connection = PrepareConnection();
                command = PrepareCommand(connection, spDatabaseStats);

                connection.Open();
                // SingleResult limits the reader to the first result set, and only its first row
                // is read into DalStats.
                using (System.Data.IDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult))
                {
                    if (reader.Read())
                    {
                        DalStats data = new DalStats(reader);
                        Trace.WriteLine("GetStatistics. DbName: " + data.DatabaseName, _cat);
                        // Returning inside the using block disposes the reader before the finally
                        // block closes the connection.
                        return data;
                    }
                }
                // A procedure that returns no rows gives null rather than an exception, so callers
                // must check for null.
                return null;
            }
            catch (SqlException err)
            {
                Trace.WriteLine("Error: GetStatistics. Error execute: " + err.Message, _cat);
                // Procedure errors here map to CannotExecuteCommand, unlike the test methods,
                // which report ConnectionFailed.
                throw new DalException(DalError.QueryFailed, err);
            }
            catch (System.Data.DataException err)
            {
                // Errors here map to DalError.QueryFailed.
                Trace.WriteLine("Error: GetStatistics. Error execute: " + err.Message, _cat);
                throw new DalException(DalError.QueryFailed, err);
            }
            finally
            {
                if (command != null)
                {
                    command.Dispose();
                }
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
        }
        #endregion

		#region MarshalByRefObject
        /// <summary>
        /// Returning null gives a remoted instance an infinite lease, so the remoting lease manager
        /// never releases it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion
    }
}
