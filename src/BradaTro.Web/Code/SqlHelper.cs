using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Text;

using BradaTro.Utilities;
using BradaTro.Dal;

namespace BradaTro.Web.Code
{
	/// <summary>
	/// Handy SQL helper class
	/// </summary>
	public class SqlHelper
	{
		private string connectionString;

		/// <summary>
		/// Initializes a new SQLHelper.
		/// </summary>
		/// <param name="config"></param>
		public SqlHelper(MSSqlConfiguration config)
		{
			StringBuilder connString = new StringBuilder();
			// Server and database are wrapped in double quotes. No Network Library keyword: Mono's
			// SqlClient refuses it.
			connString.AppendFormat("server=\"{0}\";database=\"{1}\";",config.Server, config.Database); 
			if (config.AuthenticationType == MSSqlAuthentication.SqlServer)
			{
				// A login containing a double quote is wrapped in single quotes instead, so the
				// quote does not end the value. The password follows the same rule.
				if (config.Login.IndexOf('"') != -1)
				{
					connString.AppendFormat("uid='{0}';",config.Login);
				}
				else
				{
					connString.AppendFormat("uid=\"{0}\";",config.Login);
				}

				if (config.Password.IndexOf('"') != -1)
				{
					connString.AppendFormat("pwd='{0}';",config.Password );
				}
				else
				{
					connString.AppendFormat("pwd=\"{0}\";",config.Password );
				}
			}
			else
			{
				// Otherwise Windows authentication is used, and login and password are ignored.
				connString.Append("Integrated Security=SSPI;");
			}
			connectionString = connString.ToString();
		}

		private SqlConnection PrepareConnection()
		{
			return new SqlConnection(connectionString);
		}

		private SqlCommand PrepareCommand(SqlConnection connection, CommandType cmdType, string cmdText, int commandTimeout)
		{
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.CommandType = cmdType;
			command.CommandText = cmdText;
			command.CommandTimeout = commandTimeout;
			return command;
		}

		private SqlCommand PrepareCommand(SqlConnection connection, CommandType cmdType, string cmdText)
		{
			// The default is 120 seconds. A CommandTimeout setting that does not parse as an
			// integer leaves this default in place.
			int timeout = 120;
			//try to read settings from config file
			if (ConfigurationSettings.AppSettings["CommandTimeout"] != null)
			{
				try
				{
					timeout = Int32.Parse(ConfigurationSettings.AppSettings["CommandTimeout"]);
				}
				catch {}
			}
			return PrepareCommand(connection, cmdType, cmdText, timeout);
		}

		private SqlCommand PrepareCommand(SqlConnection connection, string cmdText)
		{
			// This overload treats cmdText as a stored procedure name.
			return PrepareCommand(connection, CommandType.StoredProcedure, cmdText);
		}


		/// <summary>
		/// Get all the visible databses in the server
		/// </summary>
		/// <returns></returns>
		public SqlDatabaseCollection GetSqlDatabases()
		{
			SqlConnection conn = null;
			SqlCommand cmd = null;

			SqlDatabaseCollection databases = new SqlDatabaseCollection();

			try 
			{
				conn = PrepareConnection();
				cmd = PrepareCommand(conn, "sp_helpdb");

				conn.Open();

				// CloseConnection closes the connection when the reader is disposed. The Close in
				// finally then has no effect, and it covers failures before the reader exists.
				using (IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
				{
					while (reader.Read())
					{
						SqlDatabase database = new SqlDatabase(reader);
						// System databases are skipped by case-insensitive name. The continue
						// inside the switch moves on to the next row of the while loop.
						switch (database.Name.ToLower())
						{
							case "master":
							case "tempdb":
							case "model":
							case "msdb":
								continue;
						}
						
						databases.Add(database);
					}
				}
			}
			catch(SqlException)
			{
				throw;
			}
			catch(DataException)
			{
				throw;
			}
			finally 
			{
				if (cmd != null)
				{
					cmd.Dispose();
				}
				if (conn != null) 
				{
					conn.Close();
					conn.Dispose();
				}
			}

			return databases;
		}

		/// <summary>
		/// Detects if there are previous versions of the arhiving database in the server
		/// </summary>
		/// <returns></returns>
		public bool DetectPreviousVersions()
		{
			bool foundDb = false;

			SqlConnection conn = null;
			SqlCommand cmd = null;

			// The version is selected only if the table exists. A database without it returns no
			// rows instead of raising an error.
			string sql = @"
								IF EXISTS(SELECT name 
								FROM 	 sysobjects 
									WHERE  name = 'gfi_dle_db_version' 
									AND 	 type = 'U')
								BEGIN
									SELECT version from gfi_dle_db_version WHERE id='0526523C-8E06-44ae-906A-790F2BD7D4ED'
								END";

			try 
			{
				conn = PrepareConnection();
				cmd = PrepareCommand(conn, CommandType.Text, sql);

				conn.Open();

				using (IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
				{
					// Any returned row counts as a previous version, and its value is not read.
					if (reader.Read())
					{
						foundDb = true;
					}
				}
			}
			catch(SqlException)
			{
				// Unlike GetSqlDatabases, SQL and data errors here are reported as "nothing found"
				// rather than thrown.
				foundDb = false;
			}
			catch(DataException)
			{
				foundDb = false;
			}
			finally 
			{
				if (cmd != null)
				{
					cmd.Dispose();
				}
				if (conn != null) 
				{
					conn.Close();
					conn.Dispose();
				}
			}

			return foundDb;
		}
	}

	/// <summary>
	/// A database in the database server
	/// </summary>
	public class SqlDatabase
	{
		private string name;
		private string owner;
		private string size;

		/// <summary>
		/// Constructs a new Sql Database object
		/// </summary>
		/// <param name="reader"></param>
		public SqlDatabase(IDataReader reader)
		{
			// The column names are those returned by sp_helpdb. The size is kept as the text the
			// procedure returns.
			name  = reader.GetString(reader.GetOrdinal("name"));
			owner = reader.GetString(reader.GetOrdinal("owner"));
			size  = reader.GetString(reader.GetOrdinal("db_size"));
		}

		/// <summary>
		/// Gets the name of the DB
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// Gets the owner of the DB
		/// </summary>
		public string Owner
		{
			get { return owner; }
		}

		/// <summary>
		/// Gets the size of the DB
		/// </summary>
		public string Size
		{
			get { return size; }
		}
	}
}
