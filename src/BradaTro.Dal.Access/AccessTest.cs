/*
 * Checks and reports on an Access database reached over OleDb, for callers that may sit in another
 * application domain. Test opens and closes a connection, and the archiving and browsing checks
 * just run it. GetStatistics runs the statistics stored procedure through PrepareCommand and adds
 * the file's creation date and size. Both methods wrap OleDb and data errors in a DalException,
 * and each call opens its own connection and closes it in finally.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Diagnostics;

using BradaTro.Exceptions;

namespace BradaTro.Dal
{
	/// <summary>
	/// Summary description for AccessTest.
	/// </summary>
	public class AccessTest : MarshalByRefObject, IDalTest
	{
		const string _cat = "DalAccess";
		#region storedProcedures
		private const string spDatabaseStats = "DatabaseStats";
		#endregion
		// Private fields
		private string connectionString;
		/// <summary>
		/// Path of the database file; GetStatistics reports it as the database name and reads its
		/// creation time and size from disk.
		/// </summary>
		private string fileName;

		public AccessTest(string connectionString, string fileName)
		{
			this.connectionString = connectionString;
			this.fileName = fileName;
		}

		#region private methods

		private OleDbConnection PrepareConnection() 
		{	
			// Mono has no OleDb: the constructor throws and the half-built object's finalizer
			// then ends the process, so it is not called there.
			if (Type.GetType("Mono.Runtime") != null)
			{
				throw new DalException(DalError.BuilderFailed,
					new NotSupportedException("OleDb is not available on Mono"));
			}
			return new OleDbConnection(connectionString);
		}
		
		private OleDbCommand PrepareCommand(OleDbConnection connection, CommandType cmdType, string cmdText)
		{
			OleDbCommand command = new OleDbCommand();
			command.Connection = connection;
			command.CommandType = cmdType;
			command.CommandText = cmdText;
			// Default of 120 seconds, kept when the CommandTimeout setting is absent or is not a
			// valid integer.
			int commandTimeout = 120;
			// Set the command timeout
			if(ConfigurationSettings.AppSettings["CommandTimeout"] != null) 
			{
				try 
				{
					commandTimeout = int.Parse(ConfigurationSettings.AppSettings["CommandTimeout"]);
				} 
				catch {} // Eat it and just use the default
			}
			command.CommandTimeout = commandTimeout;
			return command;
		}


		/// <summary>
		/// Shortcut that treats cmdText as the name of a stored procedure.
		/// </summary>
		private OleDbCommand PrepareCommand(OleDbConnection connection, string cmdText)
		{
			return PrepareCommand(connection,CommandType.StoredProcedure,cmdText);
		}

		#endregion

		// IDalTest Members 

		public void Test() 
		{
			Trace.WriteLine("Test connection", _cat);
			
			OleDbConnection cn = null;
			
			try 
			{
				cn=PrepareConnection();
				cn.Open();
				Trace.WriteLine ("Connection opened ok", _cat);				
			}
			catch(OleDbException ex)
			{
				Trace.WriteLine ("Test failed: "+ex.Message, _cat);				
				throw new DalException(DalError.TestFailed, ex);	
			}
			catch(DataException ex)
			{
				Trace.WriteLine ("Test failed: "+ex.Message, _cat);				
				throw new DalException(DalError.TestFailed, ex);
			}
			finally
			{
				// close connection
				if (cn!=null) {
					cn.Close();
					cn.Dispose();
				}
			}
		}

		public void TestArchiving() 
		{
			Test();
		}

		public void TestBrowsing() 
		{
			Test(); 
		}

		/// <summary>
		/// GetStatistics
		/// </summary>
		/// <returns>DalStats </returns>
		public DalStats GetStatistics()
		{
			Trace.WriteLine("GetStatistics", _cat);

			OleDbConnection cn=null;
			OleDbCommand cmd=null;
			// DatabaseName is set before the query, so it is present even when no row comes back;
			// in that case the counts, dates, file date and size keep their defaults.
			DalStats res = new DalStats();
			res.DatabaseName = fileName;
			
			try
			{				
				cn = PrepareConnection();
				cmd = PrepareCommand(cn, spDatabaseStats);
				cn.Open();
				using (IDataReader reader=cmd.ExecuteReader(CommandBehavior.SingleResult)) 
				{
					if (reader.Read()) 
					{
						res.MessagesCount=reader.GetInt32(reader.GetOrdinal("MessagesCount"));					
						int ordinalId = reader.GetOrdinal("FirstDate");
						// Each date column is read only when it is not null, otherwise the field
						// keeps its default value.
						if(!reader.IsDBNull(ordinalId))
						{
							res.FirstDate = reader.GetDateTime(ordinalId);
						}
						ordinalId = reader.GetOrdinal("LastDate");
						if(!reader.IsDBNull(ordinalId))
						{
							res.LastDate = reader.GetDateTime(ordinalId);
						}
						// Get the database file creation datetime and size
						FileInfo fInfo = new FileInfo(fileName);
                        // The D format gives the current culture's long date pattern.
                        res.DatabaseDate = string.Format("{0:D}", fInfo.CreationTime);
						// Dividing by 1.048576e+06, which is 1024 times 1024, turns bytes into MB.
						// For example, a 5,242,880-byte file shows as "5.00 MB", using N's default
						// two decimals and culture-specific separators.
						res.DatabaseSize = string.Format("{0:N} MB", fInfo.Length/1.048576e+06);
						Trace.WriteLine("GetStatistics. DbName: " + res.DatabaseName, _cat);
					}
				}
				return res;
			}
			catch(OleDbException ex)
			{
				Trace.WriteLine ("Error: GetMessageCountTotal. Error execute: "+ex.Message, _cat);				
				throw new DalException(DalError.GetStatsFailed, ex);
			}
			catch(DataException ex)
			{
				Trace.WriteLine ("Error: GetMessageCountTotal. Error execute: "+ex.Message, _cat);				
				throw new DalException(DalError.GetStatsFailed, ex );
			}
			finally
			{
				// close connection and command
				if (cmd!=null) 
				{
					cmd.Dispose();
				}
				
				if (cn!=null) 
				{
					cn.Close();
					cn.Dispose();
				}
			}
		}

		/// <summary>
		/// Returning null gives the remoted object an infinite lease, so remoting never collects it
		/// while the host domain lives.
		/// </summary>
		public override object InitializeLifetimeService() 
		{
			return null;
		}
	}
}
