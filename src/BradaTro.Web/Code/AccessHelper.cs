/*
 * Opens a Jet OLE DB connection to a file-based database named by an AccessConfiguration and
 * answers two questions about it: whether the file can be opened at all, and whether a version
 * table from an earlier install is present. The constructor builds the connection string once.
 * Each public method then creates a fresh connection through PrepareConnection, uses it, and
 * closes and disposes it in a finally block, so no connection outlives a call. Commands take their
 * timeout from the CommandTimeout app setting and fall back to 120 seconds.
 */
#region Using directives

using System;
using System.Data;
using System.Data.OleDb;
using System.Configuration;

using BradaTro.Dal;
using BradaTro.Exceptions;

#endregion Using directives

namespace BradaTro.Web.Code
{
	public class AccessHelper
	{
		#region Fields

		private string connectionString;

		#endregion Fields

		#region Constructor

		public AccessHelper( AccessConfiguration config )
		{
			// build the connection string
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// The path sits inside double quotes so that spaces or semicolons in it stay part of
			// one Data Source value. Share Deny None lets other processes keep the file open at
			// the same time.
			sb.AppendFormat( "Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=\"{0}\";Mode=Share Deny None;", config.File );
			connectionString = sb.ToString();
		}

		#endregion Constructor

		#region Private methods

		private System.Data.OleDb.OleDbConnection PrepareConnection()
		{
			// Mono has no OleDb: the constructor throws and the half-built object's finalizer
			// then ends the process, so it is not called there.
			if( Type.GetType( "Mono.Runtime" ) != null )
			{
				// This is a DalException, not an OleDbException, so DetectPreviousVersions does
				// not turn it into false and it reaches the caller.
				throw new DalException( DalError.BuilderFailed,
					new NotSupportedException( "OleDb is not available on Mono" ) );
			}
			return new System.Data.OleDb.OleDbConnection( connectionString );
		}

		private System.Data.OleDb.OleDbCommand PrepareCommand( System.Data.OleDb.OleDbConnection connection,
			System.Data.CommandType cmdType, string cmdText )
		{
			System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand();
			command.Connection = connection;
			command.CommandType = cmdType;
			command.CommandText = cmdText;

			// just to make sure
			int commandTimeout = 120;
			if( ConfigurationSettings.AppSettings["CommandTimeout"] != null )
			{
				try
				{
					// A non-numeric setting throws here and is swallowed, which leaves the
					// 120-second default in place. A value of "0" is accepted and means an OleDb
					// command waits without limit.
					commandTimeout = int.Parse( ConfigurationSettings.AppSettings["CommandTimeout"] );
				}
				catch { }
			}
			command.CommandTimeout = commandTimeout;

			return command;
		}

		private System.Data.OleDb.OleDbCommand PrepareCommand( System.Data.OleDb.OleDbConnection connection, string cmdText )
		{
			// The two-argument overload treats the command text as a stored procedure name.
			return PrepareCommand( connection, System.Data.CommandType.StoredProcedure, cmdText );
		}

		#endregion Private methods

		#region Public methods

		public void VerifyConnection()
		{
			System.Data.OleDb.OleDbConnection connection = null;
			System.Data.OleDb.OleDbCommand command = null;
			try
			{
				connection = PrepareConnection();
				// Success means the file could be opened. Any exception from Open reaches the
				// caller unchanged, after the finally block has cleaned up.
				connection.Open();
			}
			finally
			{
				if( command != null )
				{
					command.Dispose();
				}

				if( connection != null )
				{
					connection.Close();
					connection.Dispose();
				}
			}
		}

		public bool DetectPreviousVersions()
		{
			bool bPreviousVersion = false;

			string versionSQL = @"SELECT version from landetro_dle_db_version WHERE id='0526523C-8E06-44ae-906A-790F2BD7D4ED'";

			System.Data.OleDb.OleDbConnection connection = null;
			System.Data.OleDb.OleDbCommand command = null;

			try
			{
				connection = this.PrepareConnection();
				connection.Open();

				// first check if our version table is there
				using( DataTable dtOleDbSchemaTable =
						 connection.GetOleDbSchemaTable( OleDbSchemaGuid.Tables,
						   new object[] { null, null, "landetro_dle_db_version", "TABLE" } ) )
				{
					// The restriction array is ordered catalog, schema, table name, table type.
					// One or more rows means the table exists.
					if( dtOleDbSchemaTable.Rows.Count > 0 )
					{
						bPreviousVersion = true;
					}
				}

				// some beta versions of Version 2 didn't filled the table
				if( bPreviousVersion )
				{
					command = this.PrepareCommand( connection, CommandType.Text, versionSQL );
					using( IDataReader reader = command.ExecuteReader( CommandBehavior.SingleResult ) )
					{
						if( reader.Read() )
						{
							bPreviousVersion = true;
						}
					}
				}
			}
			catch( OleDbException )
			{
				// A provider or data error, such as an unreadable or locked file, is reported as
				// "no previous version" instead of being thrown.
				bPreviousVersion = false;
			}
			catch( System.Data.DataException )
			{
				bPreviousVersion = false;
			}
			finally
			{
				if( command != null )
				{
					command.Dispose();
				}

				if( connection != null )
				{
					connection.Close();
					connection.Dispose();
				}
			}

			return bPreviousVersion;
		}

		#endregion Public methods

	}
}
