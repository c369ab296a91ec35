/*
 * Reads an email archive held in SQL Server through stored procedures, for one connection string
 * and database id. Each database method creates its own SqlConnection, builds a stored-procedure
 * command with PrepareCommand and AddParamToSQLCmd, runs it, and closes the connection in a
 * finally block, so calls share no connection state. Most read operations come in pairs: one
 * overload sends a comma-separated list of user tokens as @hashList, the other sends one token as
 * a BigInt @hash to the matching FA procedure. SqlException and DataException are written to Trace
 * and rethrown as DalException with DalError.QueryFailed. Body and source streams use two steps:
 * one connection locates the data, and a second command is handed to a stream provider that reads
 * it in pieces.
 */
using System;
using System.Text;
using BradaTro.Dal;
using System.Diagnostics;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Collections;
using BradaTro.Ada;
using BradaTro.Ada.Security;
using BradaTro.Exceptions;
using BradaTro.Utilities;
using System.IO;

namespace BradaTro.Dal
{
	/// <summary>
	/// The only instance state is the connection string and database id, both set in the
	/// constructor and never changed afterwards, so every call depends only on its arguments and
	/// the database.
	/// </summary>
	public class MSSqlConnection : IDalConnection
	{
		// message index
		private const string spBrowseThreads = "dbo.BrowseThreads";
		private const string spBrowseThreadsFA =	"dbo.BrowseThreadsFA";
		private const string spBrowseMessages =		"dbo.BrowseMessages";
		private const string spBrowseMessagesFA =		"dbo.BrowseMessagesFA";
		private const string spBrowseMessage =		"dbo.BrowseEmailMessage";
		private const string spBrowseMessageFA =	"dbo.BrowseEmailMessageFA";
		private const string spBrowseBody =				"dbo.BrowseEmailBody";
		private const string spBrowseBodyFA =			"dbo.BrowseEmailBodyFA";
		private const string spReadBody =				"dbo.ReadEmailBody";
		private const string spReadBodyFA =				"dbo.ReadEmailBodyFA";
		private const string spBrowseSource =			"dbo.BrowseEmailSource";
		private const string spBrowseSourceFA =			"dbo.BrowseEmailSourceFA";
		private const string spReadSource =				"dbo.ReadEmailSource";
		private const string spReadSourceFA =			"dbo.ReadEmailSourceFA";
		private const string spPerformQuery =			"dbo.PerformQuery";
		private const string spPerformQueryFA =			"dbo.PerformQueryFA";

		/// <summary>
		/// spCalculateMessages is read with ExecuteScalar. The other two return rows that become
		/// DalMessagesCount objects.
		/// </summary>
		private const string spCalculateMessages =		"dbo.CalculateMessages";
		private const string spCalculateMessagesByOwnersTotal =		"dbo.CalculateMessagesByOwners";
		private const string spCalculateMessagesTotal =	"dbo.CalculateMessagesTotal";
		/// <summary>
		/// Maintenance runs with a timeout supplied by the caller, not the configured
		/// CommandTimeout.
		/// </summary>
		private const string spMaintenance =			"dbo.Maintenance";
		private const string spSupportedClauses =		"dbo.SupportedClauses";
		private const string spSetupFullText =			"dbo.SetupFTI";

		/// <summary>
		/// UpdateTokens uses these together: it lists users with DumpUsers, then writes a new hash
		/// for each user with UpdateUser.
		/// </summary>
		private const string spDumpUsers =		"dbo.DumpUsers";
		private const string spUpdateUser =		"dbo.UpdateUser";

		/// <summary>
		/// These take a login name and password, each sent as NVarChar(128).
		/// </summary>
		private const string spCreateArchiving =		"dbo.AddArchivingLogin";
		private const string spCreateBrowsing =		"dbo.AddBrowsingLogin";

		/// <summary>
		/// Trace category passed with every Trace.WriteLine in this class, so its output can be
		/// filtered as a group.
		/// </summary>
		private const string _cat = "DalMsSql";

		/// <summary>
		/// Command timeout in seconds, used when the CommandTimeout app setting is missing or
		/// cannot be parsed as an int.
		/// </summary>
		private const int DefaultCommandTimeout = 120;

		/// <summary>
		/// Returned as given by GetDatabaseId.
		/// </summary>
		private int databaseId		= 0;

		/// <summary>
		/// Database connection string.
		/// </summary>
		private string  connectionString = null;

		#region ctors
		
		/// <summary>
		/// Only stores the values. No connection is opened and the connection string is not checked
		/// here, so a bad string first fails when a method opens a connection.
		/// </summary>
		public MSSqlConnection(string connectionString, int databaseId)
		{
			this.connectionString = connectionString;
			this.databaseId = databaseId;
		}
		#endregion

		#region Helpers
		/// <summary>
		/// Returns a new, unopened connection on each call. The calling method opens it and closes
		/// and disposes it in its finally block.
		/// </summary>
		private SqlConnection PrepareConnection()
		{
			return new SqlConnection(connectionString);
		}

		#region PrepareCommand

        /// <summary>
        /// Base overload that every command goes through. It sets connection, type, text and
        /// timeout and adds no parameters.
        /// </summary>
        private SqlCommand PrepareCommand(SqlConnection connection, CommandType cmdType, string cmdText, int commandTimeout)
        {
            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.Connection = connection;
            sqlCmd.CommandType = cmdType;
            sqlCmd.CommandText = cmdText;
            sqlCmd.CommandTimeout = commandTimeout;
            return sqlCmd;
        }

        /// <summary>
        /// Reads the CommandTimeout app setting again on every command. For example "30" gives 30
        /// seconds, and "abc" fails int.Parse and keeps 120. A value of 0 makes SqlCommand wait
        /// without limit. A negative value parses, but the CommandTimeout setter throws
        /// ArgumentException, which is not one of the exceptions the callers wrap.
        /// </summary>
        private SqlCommand PrepareCommand(SqlConnection connection, CommandType cmdType, string cmdText)
		{
            int commandsTimeout = DefaultCommandTimeout;

            if (ConfigurationSettings.AppSettings["CommandTimeout"] != null)
            {
                try
                {
                    commandsTimeout = int.Parse(ConfigurationSettings.AppSettings["CommandTimeout"]);
                }
                catch
                { 
                    // error while reading config, use default
                }
            }
			return PrepareCommand (connection, cmdType, cmdText, commandsTimeout);
		}
		/// <summary>
		/// Shorthand used by every public method here: the command text is always a stored
		/// procedure name.
		/// </summary>
		private SqlCommand PrepareCommand(SqlConnection connection, string cmdText)
		{
			return PrepareCommand (connection, CommandType.StoredProcedure, cmdText);
		}
		#endregion

		#region AddParamToSQLCmd
		/// <summary>
		/// Adds a parameter or reuses one already on the command. A reused parameter keeps the
		/// type, size and direction it was first created with, and only its value changes. That is
		/// what lets UpdateTokens run one command in a loop with new values. An empty paramId
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		private SqlParameter AddParamToSQLCmd(SqlCommand sqlCmd, string paramId, SqlDbType sqlType, int paramSize, ParameterDirection paramDirection, object paramValue)
		{
			if (sqlCmd == null)
				throw new ArgumentNullException("sqlCmd");
			if (paramId == String.Empty)
				throw new ArgumentOutOfRangeException("paramId");
			SqlParameter param = null;

			// Check if the parameter already exists
			if (sqlCmd.Parameters.Contains(paramId))
			{
				// Reuse path: sqlType, paramSize and paramDirection are ignored here.
				param = sqlCmd.Parameters[paramId];
			}
			else
			{
				// Add the parameter if not exists
				param = new SqlParameter();
				param.ParameterName = paramId;
				param.SqlDbType = sqlType;
				param.Direction = paramDirection;
				// A size of 0 leaves Size unset so ADO.NET infers it. The 16-byte Binary pointer
				// and the NVarChar(128) and NVarChar(255) parameters rely on an explicit size.
				if (paramSize > 0)
				{
					param.Size = paramSize;
				}
				// Parameters.Add returns the parameter it was given, so the caller gets the
				// instance that lives in the collection.
				param = sqlCmd.Parameters.Add(param);
			}

			// If the paramValue is not null, assign the value
			if (paramValue != null)
			{
				// A null paramValue leaves Value untouched. A new parameter then has no value, and
				// a reused one keeps its previous value. Output parameters such as @pointer are
				// created this way.
				param.Value = paramValue;
			}
			return param;
		}
		#endregion

		#region GetParamFromSQLCmd
		/// <summary>
		/// Returns the current Value of a named parameter. For Output and ReturnValue parameters
		/// this is only filled once the command has finished and any data reader on it has been
		/// closed, so callers read it after the reader's using block.
		/// </summary>
		private object GetParamFromSQLCmd(SqlCommand sqlCmd, string paramId)
		{
			if (sqlCmd == null)
				throw new ArgumentNullException("sqlCmd");
			if (paramId == String.Empty)
				throw new ArgumentOutOfRangeException("paramId");

			// Lookup by name in the command's parameter collection.
			SqlParameter param = sqlCmd.Parameters[paramId];

			// If the parameter exists, return its value
			if (param != null)
			{
				return param.Value;
			}
			return null;
		}
		#endregion

		/// <summary>
		/// Joins each token's ToString with commas and no spaces. Tokens whose strings are X and Y
		/// give "X,Y", and an empty array gives "". A null array throws NullReferenceException from
		/// the foreach.
		/// </summary>
		private string TokensToHashList (AdaToken[] tokens)
		{
			// prepares a comma-separated list of tokens
			StringBuilder sb = new StringBuilder ();
			foreach (AdaToken token in tokens)
			{
				if (sb.Length > 0)
					sb.Append (',');
				sb.Append (token.ToString ());
			}
			return sb.ToString ();
		}
	
		#endregion

		/// <summary>
		/// Returns the id passed to the constructor. No query here reads the database for it.
		/// </summary>
		public int GetDatabaseId ()
		{
			return this.databaseId;
		}

		/// <summary>
		/// Gets the user's threads
		/// </summary>
		/// <returns>Collection of threads</returns>
		public DalThreadsCollection GetThreads (int pageNumber, int pageSize, AdaToken[] tokens, out int total)
		{
			// Returns one page of threads visible to the given tokens, plus the total thread count
			// from @totalThreads. The procedure does the paging itself from @pageNumber and
			// @pageSize. tokens must not be null, since its Length is read here first.
			Trace.WriteLine (
				"GetThreads. Tokens passed: " + tokens.Length +
				", page: " + pageNumber + ", pagesize: " + pageSize,
				_cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			DalThreadsCollection threads = new DalThreadsCollection ();

			try
			{
				connection = PrepareConnection ();
				// The command is built before the connection is opened. Parameters can be added to
				// a command whose connection is still closed.
				command = PrepareCommand (connection, spBrowseThreads);
				AddParamToSQLCmd (command, "@hashList", SqlDbType.VarChar, 0, ParameterDirection.Input, TokensToHashList (tokens));
				AddParamToSQLCmd (command, "@pageNumber", SqlDbType.Int, 0, ParameterDirection.Input, pageNumber);
				AddParamToSQLCmd (command, "@pageSize", SqlDbType.Int, 0, ParameterDirection.Input, pageSize);
				// Output parameter. Its value of 0 is only a starting value, and the procedure
				// replaces it.
				AddParamToSQLCmd (command, "@totalThreads", SqlDbType.Int, 0, ParameterDirection.Output, 0);
				connection.Open ();
				// SingleResult makes the reader stop after the first result set. The using block
				// closes the reader before @totalThreads is read, which is when ADO.NET fills
				// output parameters.
				using (IDataReader reader = command.ExecuteReader (CommandBehavior.SingleResult))
				{
					while (reader.Read ())
					{
						// Each row becomes a DalThread built from the reader's current row, with
						// this connection object passed along.
						DalThread thread = new DalThread (reader, this);						
						threads.Add (thread);
					}
				}
				Trace.WriteLine ("GetThreads. Threads retrieved: " + threads.Count, _cat);

				// A DBNull or missing output gives total 0, so a caller cannot tell "no threads"
				// apart from "no count returned".
				object value = GetParamFromSQLCmd (command, "@totalThreads");
				if (value != System.DBNull.Value && value != null)				
					total = (int)value;
				else					
					total = 0;
				Trace.WriteLine ("GetThreads. Total threads: " + total, _cat);
				// Return the thread
				return threads;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetThreads. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetThreads. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				// Runs on success and on failure. The command is disposed before its connection is
				// closed and disposed. Close on a connection that never opened does nothing.
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		/// <summary>
		/// Gets the user's threads
		/// </summary>
		/// <returns>Collection of threads</returns>
		public DalThreadsCollection GetThreads (int pageNumber, int pageSize, AdaToken faToken, out int total)
		{
			// Same paging and total handling as the token-list overload, but access is checked
			// against one token sent as a BigInt to BrowseThreadsFA.
			Trace.WriteLine (
				"GetThreadsFA. Page: " + pageNumber + ", pagesize: " + pageSize,
				_cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			DalThreadsCollection threads = new DalThreadsCollection ();

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spBrowseThreadsFA);
				// The token is sent through its explicit conversion to long, matching the BigInt
				// parameter type.
				AddParamToSQLCmd (command, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)faToken);
				AddParamToSQLCmd (command, "@pageNumber", SqlDbType.Int, 0, ParameterDirection.Input, pageNumber);
				AddParamToSQLCmd (command, "@pageSize", SqlDbType.Int, 0, ParameterDirection.Input, pageSize);
				AddParamToSQLCmd (command, "@totalThreads", SqlDbType.Int, 0, ParameterDirection.Output, 0);
				connection.Open ();
				using (IDataReader reader = command.ExecuteReader (CommandBehavior.SingleResult))
				{
					while (reader.Read ())
					{
						DalThread thread = new DalThread (reader, this);						
						threads.Add (thread);
					}
				}
				Trace.WriteLine ("GetThreads. Threads retrieved: " + threads.Count, _cat);

				object value = GetParamFromSQLCmd (command, "@totalThreads");
				if (value != System.DBNull.Value && value != null)				
					total = (int)value;				
				else				
					total = 0;
				Trace.WriteLine ("GetThreads. Total threads: " + total, _cat);
				// Return the thread
				return threads;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetThreads. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetThreads. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		
		/// <summary>
		/// Gets the messages for a thread
		/// </summary>
		/// <returns>Collection of messages</returns>
		public DalMessagesDataSet GetMessagesDS (int threadId, AdaToken[] tokens)
		{
			// Loads every message of one thread into the DalMessages table of a new typed DataSet,
			// filtered by the token list.
			Trace.WriteLine ("GetMessagesDS. ThreadID:" + threadId + ", tokens passed: " + tokens.Length, _cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			DalMessagesDataSet messages = new DalMessagesDataSet ();
			// Constraints are off while the adapter fills the table, so rows are not checked one
			// by one during loading.
			messages.EnforceConstraints = false;
			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spBrowseMessages);
				AddParamToSQLCmd (command, "@hashList", SqlDbType.VarChar, 0, ParameterDirection.Input, TokensToHashList (tokens));
				AddParamToSQLCmd (command, "@thread_id", SqlDbType.Int, 0, ParameterDirection.Input, threadId);
				connection.Open ();

				using (SqlDataAdapter da = new SqlDataAdapter (command))
				{
					// The connection is already open, so the adapter uses it as it is and leaves
					// it open. The finally block closes it.
					da.Fill (messages.DalMessages);
					// Turning constraints back on checks every loaded row at once. A violation
					// throws ConstraintException, a DataException, which the catch below turns
					// into DalException.
					messages.EnforceConstraints = true;
				}				
				Trace.WriteLine ("GetMessagesDS. Messages retrieved: " + messages.DalMessages.Count, _cat);

				// Return the thread messages
				return messages;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetMessagesDS. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetMessagesDS. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		/// <summary>
		/// Gets the messages for a thread
		/// </summary>
		/// <returns>Collection of messages</returns>
		public DalMessagesDataSet GetMessagesDS (int threadId, AdaToken faToken)
		{
			// FA variant: the same thread load filtered by one token, sent as @hash.
			Trace.WriteLine ("GetMessagesDSFA. ThreadID:" + threadId, _cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			DalMessagesDataSet messages = new DalMessagesDataSet ();
			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spBrowseMessagesFA);
				AddParamToSQLCmd (command, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)faToken);
				AddParamToSQLCmd (command, "@thread_id", SqlDbType.Int, 0, ParameterDirection.Input, threadId);
				connection.Open ();

				using (SqlDataAdapter da = new SqlDataAdapter (command))
				{
					// Here the DataSet keeps its default constraint setting while the adapter
					// fills it.
					da.Fill (messages.DalMessages);
				}				
				Trace.WriteLine ("GetMessagesDS. Messages retrieved: " + messages.DalMessages.Count, _cat);

				// Return the thread messages
				return messages;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetMessagesDS. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetMessagesDS. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		/// <summary>
		/// Gets lower level data for the message
		/// </summary>
		/// <param name="command"></param>
		/// <returns></returns>
		private DalMessage GetMessage (SqlCommand command)
		{
			// Reads up to three result sets from a command whose connection the caller has already
			// opened: the message row, then its addresses, then its attachments. It returns null
			// when the first set has no row. When a later set is missing, it returns the message
			// without that collection assigned.
			DalMessage message;
			// The reader is read in order, and the using block closes it on every return path,
			// including the early returns.
			using (IDataReader reader = command.ExecuteReader (CommandBehavior.Default))
			{
				if (!reader.Read ())
				{
					Trace.WriteLine ("Warning: GetMessage. Message not found", _cat);
					return null;
				}
				// Only the first row of the first result set is used. Any further rows in that set
				// are skipped by NextResult.
				message = new DalMessage (reader, this);

				// If there is no second result set, Addresses stays as DalMessage left it and
				// Attachments is never read.
				if (!reader.NextResult ())
				{
					Trace.WriteLine ("Warning: GetMessage. Addresses not found", _cat);
					return message;
				}

				DalAddressesCollection addresses = new DalAddressesCollection ();
				while (reader.Read ())
				{
					DalAddress tmp = new DalAddress (reader);
					addresses.Add (tmp);			
				}
				Trace.WriteLine ("GetMessage. Addresses: " + addresses.Count, _cat);
				message.Addresses = addresses;


				// A missing third result set is only logged. The message is still returned with
				// its addresses.
				if (!reader.NextResult ())
				{
					Trace.WriteLine ("Warning: GetMessage. Attachments not found", _cat);
				}
				else
				{
					DalAttachmentsCollection attachments = new DalAttachmentsCollection ();
					while (reader.Read ())
					{
						DalAttachment tmp = new DalAttachment (reader);
						attachments.Add (tmp);			
					}
					Trace.WriteLine ("GetMessage. Attachments " + attachments.Count, _cat);
					message.Attachments = attachments;
				}
			}
			Trace.WriteLine ("GetMessage. Ready", _cat);
			return message;
		}

		/// <summary>
		/// Gets the message
		/// </summary>
		/// <returns></returns>
		public DalMessage GetMessage (int messageId, AdaToken[] tokens)
		{
			// Fetches one message by id, filtered by the token list. The connection is opened
			// before the shared GetMessage(SqlCommand) reads the result sets. A null result means
			// the id was not found or was not visible to the tokens.
			Trace.WriteLine ("GetMessage. MessageID:" + messageId + ", tokens passed: " + tokens.Length, _cat);

			SqlConnection connection = null;
			SqlCommand command = null;
			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spBrowseMessage);
				AddParamToSQLCmd (command, "@hashList", SqlDbType.VarChar, 0, ParameterDirection.Input, TokensToHashList (tokens));
				AddParamToSQLCmd (command, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
				connection.Open ();

				// The private overload runs the command. Any SqlException it raises is wrapped by
				// the catch blocks of this method.
				DalMessage message = GetMessage (command);
				// Returns the message
				return message;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetMessage. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetMessage. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		/// <summary>
		/// Gets the message
		/// </summary>
		/// <returns></returns>
		public DalMessage GetMessage (int messageId, AdaToken faToken)
		{
			// FA variant of the message lookup. The token goes to BrowseEmailMessageFA as @hash,
			// and the result sets are read the same way.
			Trace.WriteLine ("GetMessageFA. MessageID:" + messageId, _cat);

			SqlConnection connection = null;
			SqlCommand command = null;
			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spBrowseMessageFA);
				AddParamToSQLCmd (command, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)faToken);
				AddParamToSQLCmd (command, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
				connection.Open ();

				DalMessage message = GetMessage (command);
				// Returns the message
				return message;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetMessage. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetMessage. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		/// <summary>
		/// Gets a stream for the body of a message
		/// </summary>
		/// <returns>body stream</returns>
		public Stream GetBodyStream (int messageId, AdaToken[] tokens, out DalBody body)
		{
			// Two-step body read. BrowseEmailBody returns the text type and charset in a row and
			// puts a 16-byte @pointer and a @length into output parameters. A second command for
			// ReadEmailBody is then wrapped in a DataReaderStream that reads the body later. When
			// nothing is found, body is Empty and the stream is null.
			Trace.WriteLine ("GetBodyStream.Message id: " + messageId + ", tokens passed: " + tokens.Length, _cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			DalThreadsCollection threads = new DalThreadsCollection ();
			Stream stream = null;		// stream for the MsSql reader

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spBrowseBody);
				object bytes = null;
				int length = 0;
				SqlParameter paramPointer;
				SqlParameter paramLength;

				AddParamToSQLCmd (command, "@hashList", SqlDbType.VarChar, 0, ParameterDirection.Input, TokensToHashList (tokens));
				AddParamToSQLCmd (command, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
				// Binary output of size 16. The size must be set for the value to come back in
				// full.
				paramPointer = AddParamToSQLCmd (command, "@pointer", SqlDbType.Binary, 16, ParameterDirection.Output, null);
				paramLength = AddParamToSQLCmd (command, "@length", SqlDbType.Int, 0, ParameterDirection.Output, length);
				connection.Open ();

				// SingleRow means only the first row is needed, since one body row is expected for
				// the id.
				using (IDataReader reader = command.ExecuteReader (CommandBehavior.SingleRow))
				{
					if (reader.Read ())
					{
                        // A DBNull CharSet column becomes "", so DalBody never receives null for
                        // the charset.
                        string charSet = "";
                        int charSetOrdinal = reader.GetOrdinal("CharSet");
                        if (!reader.IsDBNull(charSetOrdinal))
                            charSet = reader.GetString(charSetOrdinal);

                        body = new DalBody(
							reader.GetString (reader.GetOrdinal("TextType")),
							charSet);
						// The reader must be closed before paramPointer and paramLength hold the
						// procedure's output values.
						reader.Close ();
						bytes = paramPointer.Value;
						// The cast requires @length to come back as a non-null int.
						length = (int) paramLength.Value;
						Trace.WriteLine ("GetBodyStream. Body located, type=" + body.Type + ", length=" + length, _cat);

						// The first connection is closed as soon as the pointer and length are
						// known. The finally block closing it again does nothing more.
						connection.Close ();

						// Now open another connection for streaming
						Trace.WriteLine ("GetBodyStream. Preparing stream", _cat);
                        // Neither connection2 nor command2 is opened or disposed in this method.
                        // They are handed to the provider and live as long as the returned stream.
                        SqlConnection connection2 = PrepareConnection();
                        SqlCommand command2 = PrepareCommand(connection2, spReadBody);
                        AddParamToSQLCmd(command2, "@hashList", SqlDbType.VarChar, 0, ParameterDirection.Input, TokensToHashList(tokens));
                        AddParamToSQLCmd(command2, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
                        // The provider gets the read command, a start value of 0, the pointer and
                        // total length, and the names of the pointer, offset and size parameters
                        // it fills on each read. The token list is passed again so the read
                        // procedure also filters by it.
                        StreamDataReaderProvider provider = new StreamDataReaderProvider(
                            command2, 0, bytes, length, "@pointer", "@offset", "@size");
                        stream = new DataReaderStream(provider);
						Trace.WriteLine ("GetBodyStream. Stream is ready", _cat);
					}
					else
					{
						Trace.WriteLine ("GetBodyStream. Body not found", _cat);
						// When no row is found, the body is reported as Empty with an empty
						// charset, and the returned stream is null. Callers must check for null.
						body = new DalBody (BodyType.Empty, "");
						stream = null;
					}
				}
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetBodyStream. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetBodyStream. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				// Only the first connection and command are released here. The streaming pair
				// belongs to the returned stream.
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
			return stream;
		}

		/// <summary>
		/// Gets a stream for the body of a message
		/// </summary>
		/// <returns>body stream</returns>
		public Stream GetBodyStream (int messageId, AdaToken faToken, out DalBody body)
		{
			// FA variant of the two-step body read. @hash replaces @hashList in both
			// BrowseEmailBodyFA and ReadEmailBodyFA, and the not-found result is the same: an
			// Empty body and a null stream.
			Trace.WriteLine ("GetBodyStreamFA .Message id: " + messageId, _cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			DalThreadsCollection threads = new DalThreadsCollection ();
			Stream stream = null;		// stream for the MsSql reader

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spBrowseBodyFA);
				object bytes = null;
				int length = 0;
				SqlParameter paramPointer;
				SqlParameter paramLength;

				AddParamToSQLCmd (command, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)faToken);
				AddParamToSQLCmd (command, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
				paramPointer = AddParamToSQLCmd (command, "@pointer", SqlDbType.Binary, 16, ParameterDirection.Output, null);
				// @length starts with no value and is filled by the procedure.
				paramLength = AddParamToSQLCmd (command, "@length", SqlDbType.Int, 0, ParameterDirection.Output, null);
				connection.Open ();

				using (IDataReader reader = command.ExecuteReader (CommandBehavior.SingleRow))
				{
					if (reader.Read ())
					{
						string charSet = "";
						int charSetOrdinal = reader.GetOrdinal("CharSet");
						if (!reader.IsDBNull(charSetOrdinal))
							charSet = reader.GetString(charSetOrdinal);

						body = new DalBody(
							reader.GetString (reader.GetOrdinal("TextType")), charSet);
						reader.Close ();
						bytes = paramPointer.Value;
						length = (int) paramLength.Value;
						Trace.WriteLine ("GetBodyStreamFA. Body located, type=" + body.Type + ", length=" + length, _cat);

						connection.Close ();

						// Now open another connection for streaming
						Trace.WriteLine ("GetBodyStreamFA. Preparing stream", _cat);
						SqlConnection connection2 = PrepareConnection ();
						SqlCommand command2 = PrepareCommand (connection2, spReadBodyFA);
						AddParamToSQLCmd (command2, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)faToken);
						AddParamToSQLCmd (command2, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
						StreamDataReaderProvider provider = new StreamDataReaderProvider (
							command2, 0, bytes, length, "@pointer", "@offset", "@size");
						stream = new DataReaderStream (provider);
						Trace.WriteLine ("GetBodyStreamFA. Stream is ready", _cat);
					}
					else
					{
						Trace.WriteLine ("GetBodyStreamFA. Body not found", _cat);
						body = new DalBody (BodyType.Empty, "");
						stream = null;
					}
				}
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetBodyStreamFA. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetBodyStreamFA. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
			return stream;
		}

		/// <summary>
		/// Gets a stream for the original source of a message
		/// </summary>
		/// <returns>source stream</returns>
		public Stream GetSourceStream(int messageId, AdaToken[] tokens, out bool compressed, out string signature)
		{
			// Two-step read of a message's original source. The first row gives the Compressed
			// flag and an optional Signature, and the output parameters give the pointer and
			// length. The returned stream reads the bytes through ReadEmailSource. When nothing is
			// found, the stream is null, compressed is false and signature is null.
			Trace.WriteLine ("GetSourceStream. Message id: " + messageId + ", tokens passed: " + tokens.Length, _cat);
			SqlConnection connection = null;
			SqlCommand command = null;

			DalThreadsCollection threads = new DalThreadsCollection ();
			Stream stream = null;		// stream for the MsSql reader
			// Set before the try so the out parameter has a value on every path, including when no
			// row is found.
			signature = null;

			try
			{
				connection = PrepareConnection();
				command = PrepareCommand(connection, spBrowseSource );
				object bytes = null;
				int length = 0;
				SqlParameter paramPointer;
				SqlParameter paramLength;

				AddParamToSQLCmd (command, "@hashList", SqlDbType.VarChar, 0, ParameterDirection.Input, TokensToHashList (tokens));
				AddParamToSQLCmd(command, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
				paramPointer = AddParamToSQLCmd(command, "@pointer", SqlDbType.Binary, 16, ParameterDirection.Output, null);
				paramLength = AddParamToSQLCmd(command, "@length", SqlDbType.Int, 0, ParameterDirection.Output, null);
				connection.Open();

				// This reader is not in a using block. It is closed inside the found branch before
				// the output parameters are read, and disposed after the if/else.
				IDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow);
				if (reader.Read())
				{
					// Compressed must be a non-null bit column. GetBoolean throws on DBNull.
					compressed = reader.GetBoolean(reader.GetOrdinal("Compressed"));
					if (!reader.IsDBNull(reader.GetOrdinal("Signature")))
						signature = reader.GetString(reader.GetOrdinal("Signature"));
					// Closing the reader here is what makes paramPointer and paramLength hold
					// their output values on the next two lines.
					reader.Close();
					bytes = paramPointer.Value;
					length = (int) paramLength.Value;
					Trace.WriteLine ("GetSourceStream. Source located, compressed=" + compressed + ", length=" + length, _cat);

					connection.Close();

					// Now open another connection for streaming
					Trace.WriteLine ("GetSourceStream. Preparing stream", _cat);
					SqlConnection connection2 = PrepareConnection();
					SqlCommand command2 = PrepareCommand(connection2, spReadSource);
					AddParamToSQLCmd(command2, "@hashList", SqlDbType.VarChar, 0, ParameterDirection.Input, TokensToHashList (tokens));
					AddParamToSQLCmd(command2, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
					// Same provider setup as the body stream: start at 0, with the pointer, the
					// length and the three parameter names the read procedure expects.
					StreamDataReaderProvider provider = new StreamDataReaderProvider(
						command2, 0, bytes, length, "@pointer", "@offset", "@size");
					stream = new DataReaderStream(provider);
					Trace.WriteLine ("GetSourceStream. Stream is ready", _cat);
				}
				else
				{
					Trace.WriteLine ("GetSourceStream. Source not found", _cat);
					// compressed is an out parameter, so every path that returns must assign it.
					compressed = false;
					stream = null;
				}
				reader.Dispose();
			}
			catch (SqlException e)
			{
				Trace.WriteLine("Error: GetSourceStream. Error execute: " + e.Message, _cat);
				throw new DalException(DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine("Error: GetSourceStream. Error execute: " + e.Message, _cat);
				throw new DalException(DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close();
					connection.Dispose();
				}
			}
			return stream;			
		}

		/// <summary>
		/// Gets a stream for the original source of a message
		/// </summary>
		/// <returns>source stream</returns>
		public Stream GetSourceStream(int messageId, AdaToken faToken, out bool compressed, out string signature)
		{
			// FA variant of the source read. It uses the single @hash token for both the browse
			// and the read procedure. Unlike the token-list version, its reader sits in a using
			// block.
			Trace.WriteLine ("GetSourceStreamFA. Message id: " + messageId, _cat);
			SqlConnection connection = null;
			SqlCommand command = null;

			DalThreadsCollection threads = new DalThreadsCollection ();
			Stream stream = null;		// stream for the MsSql reader
			signature = null;

			try
			{
				connection = PrepareConnection();
				command = PrepareCommand(connection, spBrowseSourceFA );
				object bytes = null;
				int length = 0;
				SqlParameter paramPointer;
				SqlParameter paramLength;

				AddParamToSQLCmd (command, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)faToken);
				AddParamToSQLCmd(command, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
				paramPointer = AddParamToSQLCmd(command, "@pointer", SqlDbType.Binary, 16, ParameterDirection.Output, null);
				paramLength = AddParamToSQLCmd(command, "@length", SqlDbType.Int, 0, ParameterDirection.Output, null);
				connection.Open();

				using (IDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
				{
					if (reader.Read ())
					{
						compressed = reader.GetBoolean(reader.GetOrdinal("Compressed"));
						if (!reader.IsDBNull(reader.GetOrdinal("Signature")))
							signature = reader.GetString(reader.GetOrdinal("Signature"));
						reader.Close();
						bytes = paramPointer.Value;
						length = (int) paramLength.Value;
						Trace.WriteLine ("GetSourceStreamFA. Source located, compressed=" + compressed + ", length=" + length, _cat);

						connection.Close();

						// Now open another connection for streaming
						Trace.WriteLine ("GetSourceStreamFA. Preparing stream", _cat);
						SqlConnection connection2 = PrepareConnection();
						SqlCommand command2 = PrepareCommand(connection2, spReadSourceFA);
						AddParamToSQLCmd(command2, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)faToken);
						AddParamToSQLCmd(command2, "@id", SqlDbType.Int, 0, ParameterDirection.Input, messageId);
						StreamDataReaderProvider provider = new StreamDataReaderProvider(
							command2, 0, bytes, length, "@pointer", "@offset", "@size");
						stream = new DataReaderStream(provider);
						Trace.WriteLine ("GetSourceStreamFA. Stream is ready", _cat);
					}
					else
					{
						Trace.WriteLine ("GetSourceStreamFA. Source not found", _cat);
						compressed = false;
						stream = null;
					}
				}
			}
			catch (SqlException e)
			{
				Trace.WriteLine("Error: GetSourceStreamFA. Error execute: " + e.Message, _cat);
				throw new DalException(DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine("Error: GetSourceStreamFA. Error execute: " + e.Message, _cat);
				throw new DalException(DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close();
					connection.Dispose();
				}
			}
			return stream;			
		}

		/// <summary>
		/// Returns the list of supported clause types from the database
		/// </summary>
		/// <returns></returns>
		public string[] GetSupportedClauseTypes ()
		{
			// Asks SupportedClauses for a comma-separated list in the @clauseList output and
			// splits it. "a,b" gives ["a","b"]. An empty or DBNull result gives "", and Split then
			// returns one empty string, not an empty array.
			Trace.WriteLine ("GetSupportedClauseTypes", _cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			string strTypes = "";

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spSupportedClauses);
				// NVarChar(255) output, so the returned list is at most 255 characters.
				AddParamToSQLCmd (command, "@clauseList", SqlDbType.NVarChar, 255, ParameterDirection.Output, "");
				connection.Open ();
				command.ExecuteNonQuery ();
				object value = GetParamFromSQLCmd (command, "@clauseList");
				if (value != System.DBNull.Value && value != null)				
					strTypes = value.ToString ();
				else					
					strTypes = "";
				Trace.WriteLine ("GetSupportedClauseTypes: " + strTypes, _cat);
				// Split keeps empty entries, so "a,,b" yields three elements, the middle one "".
				return strTypes.Split(',');
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetSupportedClauseTypes. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetSupportedClauseTypes. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		private string PrepareClauses(DalClause[] clauses)
		{
			DalSearch searchXml = new DalSearch ();
			foreach (DalClause clause in clauses)
			{
				searchXml.SearchClauses.Add (clause);
			}
			StringWriter stream = null;
			stream = new StringWriter ();
			// A new XmlSerializer is built on each call. Because StringWriter reports UTF-16, the
			// XML declaration names utf-16, which matches the NVarChar parameter it is sent in.
			XmlSerializer ser = new XmlSerializer (typeof (DalSearch));
			ser.Serialize (stream, searchXml);

			return stream.ToString ();
		}

		/// <summary>
		/// Performs a search using dynamic SQL
		/// </summary>
		/// <param name="clauses"></param>
		/// <param name="sortColumn"></param>
		/// <param name="sortDesc"></param>
		/// <param name="pageNumber"></param>
		/// <param name="pageSize"></param>
		/// <param name="tokens"></param>
		/// <returns></returns>
		public DalSimpleMessagesCollection PerformQuery (
			DalClause[] clauses, string sortColumn, bool sortDesc, 
			int pageNumber, int pageSize, AdaToken[] tokens, out int total)
		{
			
			// Runs a clause-based search filtered by the token list and returns one page of
			// DalSimpleMessage rows and the total match count. The paging is done partly in SQL
			// and partly here, as shown below.
			Trace.WriteLine ("PerformQuery. Clauses: " + clauses +
				", tokens: " + tokens.Length + ", page: " + pageNumber + ", pagesize: " + pageSize,
				_cat);

            // convert clauses to XML
            string xmlString = PrepareClauses(clauses);
			Trace.WriteLine ("PerformQuery. XML: " + xmlString, _cat);


			SqlConnection connection = null;
			SqlCommand command = null;
			DalSimpleMessagesCollection messages = new DalSimpleMessagesCollection ();

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spPerformQuery);

				// The procedure is always asked for page 1 with pageNumber*pageSize rows, and the
				// rows before the wanted page are skipped here. For pageNumber 3 and pageSize 20:
				// 60 rows are requested, currentPageFirst is 40, and rows 40 to 59 are kept. The
				// multiplication is unchecked, so very large values wrap.
				int realPageSize = pageNumber * pageSize;
				int page = pageNumber - 1;
				int currentPageFirst = page * pageSize;

				AddParamToSQLCmd (command, "@clausesXml", SqlDbType.NVarChar, 0, ParameterDirection.Input, xmlString);
				AddParamToSQLCmd (command, "@hashList", SqlDbType.VarChar, 0, ParameterDirection.Input, TokensToHashList (tokens));
				AddParamToSQLCmd (command, "@sortColumn", SqlDbType.NVarChar, 0, ParameterDirection.Input, sortColumn);
				AddParamToSQLCmd (command, "@sortDesc", SqlDbType.Bit, 0, ParameterDirection.Input, sortDesc);
				// Always 1, because the page offset is applied by the skip loop below, not by the
				// procedure.
				AddParamToSQLCmd (command, "@pageNumber", SqlDbType.Int, 0, ParameterDirection.Input, 1);
				AddParamToSQLCmd (command, "@pageSize", SqlDbType.Int, 0, ParameterDirection.Input, realPageSize);
				AddParamToSQLCmd (command, "@totalResults", SqlDbType.Int, 0, ParameterDirection.Output, 0);
				connection.Open ();
				using (IDataReader reader = command.ExecuteReader (CommandBehavior.SingleResult))
				{
					// position counts every row read, and the post-increment compares the old
					// value. With currentPageFirst 40, the row at index 40 is the first one kept.
					int position = 0;
					while (reader.Read ())
					{
						// return only one page starting from the correct point in the set
						if (position++ >= currentPageFirst)
						{
							DalSimpleMessage message = new DalSimpleMessage (reader, this);
							messages.Add (message);					
						}
					}
				}
				Trace.WriteLine ("PerformQuery. Messages retrieved: " + messages.Count, _cat);

				// Read after the reader's using block so the output value is filled. DBNull gives
				// a total of 0.
				object value = GetParamFromSQLCmd (command, "@totalResults");
				if (value != System.DBNull.Value && value != null)				
					total = (int)value;				
				else				
					total = 0;
				Trace.WriteLine ("PerformQuery. Total messages: " + total, _cat);
				// Return the messages
				return messages;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: PerformQuery. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: PerformQuery. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		/// <summary>
		/// Performs a search using dynamic SQL
		/// </summary>
		/// <param name="clauses"></param>
		/// <param name="sortColumn"></param>
		/// <param name="sortDesc"></param>
		/// <param name="pageNumber"></param>
		/// <param name="pageSize"></param>
		/// <param name="faToken"></param>
		/// <returns></returns>
		public DalSimpleMessagesCollection PerformQuery (
			DalClause[] clauses, string sortColumn, bool sortDesc, 
			int pageNumber, int pageSize, AdaToken faToken, out int total)
		{
			
			// FA variant of the search. The single token is sent to PerformQueryFA as @hash, and
			// the paging, skipping and total handling are the same.
			Trace.WriteLine ("PerformQueryFA. Clauses: " + clauses +
				", page: " + pageNumber + ", pagesize: " + pageSize,
				_cat);

            // convert clauses to XML
            string xmlString = PrepareClauses(clauses);
			Trace.WriteLine ("PerformQueryFA. XML: " + xmlString, _cat);


			SqlConnection connection = null;
			SqlCommand command = null;
			DalSimpleMessagesCollection messages = new DalSimpleMessagesCollection ();
			
			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spPerformQueryFA);

				// Same arithmetic as the token-list search: request pageNumber*pageSize rows from
				// page 1, then drop the first (pageNumber-1)*pageSize rows.
				int realPageSize = pageNumber * pageSize;
				int page = pageNumber - 1;
				int currentPageFirst = page * pageSize;

				AddParamToSQLCmd (command, "@clausesXml", SqlDbType.NVarChar, 0, ParameterDirection.Input, xmlString);
				AddParamToSQLCmd (command, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)faToken);
				AddParamToSQLCmd (command, "@sortColumn", SqlDbType.NVarChar, 0, ParameterDirection.Input, sortColumn);
				AddParamToSQLCmd (command, "@sortDesc", SqlDbType.Bit, 0, ParameterDirection.Input, sortDesc);
				AddParamToSQLCmd (command, "@pageNumber", SqlDbType.Int, 0, ParameterDirection.Input, 1);
				AddParamToSQLCmd (command, "@pageSize", SqlDbType.Int, 0, ParameterDirection.Input, realPageSize);
				AddParamToSQLCmd (command, "@totalResults", SqlDbType.Int, 0, ParameterDirection.Output, 0);
				connection.Open ();
				using (IDataReader reader = command.ExecuteReader (CommandBehavior.SingleResult))
				{
					int position = 0;
					while (reader.Read ())
					{
						// return only one page starting from the correct point in the set
						if (position++ >= currentPageFirst)
						{
							DalSimpleMessage message = new DalSimpleMessage (reader, this);
							messages.Add (message);					
						}
					}
				}
				Trace.WriteLine ("PerformQuery. Messages retrievedFA: " + messages.Count, _cat);

				object value = GetParamFromSQLCmd (command, "@totalResults");
				if (value != System.DBNull.Value && value != null)				
					total = (int)value;				
				else				
					total = 0;
				Trace.WriteLine ("PerformQueryFA. Total messages: " + total, _cat);
				// Return the messages
				return messages;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: PerformQueryFA. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: PerformQueryFA. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		public int GetMessagesCount (string email, AdaToken token)
		{			
			// Returns the single number produced by CalculateMessages for one email address and
			// token. The email is sent as NVarChar(255).
			Trace.WriteLine ("GetMessagesCount. Email: " + email, _cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			int total = 0;

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spCalculateMessages);
				AddParamToSQLCmd (command, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)token);
				AddParamToSQLCmd (command, "@email", SqlDbType.NVarChar, 255, ParameterDirection.Input, email);

				connection.Open ();
				// ExecuteScalar returns the first column of the first row. No row gives null and a
				// NULL value gives DBNull, and both become 0. A non-int value fails the cast with
				// InvalidCastException.
				object value = command.ExecuteScalar ();

				if (value != System.DBNull.Value && value != null)				
					total = (int)value;
				else					
					total = 0;

				Trace.WriteLine ("GetMessagesCount. Count: " + total, _cat);

				return total;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetMessagesCount. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetMessagesCount. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		public DalMessagesCountCollection GetMessagesCount (AdaToken[] tokens)
		{

            // Returns one DalMessagesCount per row of CalculateMessagesByOwners for the token
            // list. No rows gives an empty collection.
            Trace.WriteLine("GetMessagesCountByOwnersTotal, tokens passed: " + tokens.Length, _cat);

 			SqlConnection connection = null;
			SqlCommand command = null;

			DalMessagesCountCollection counts = new DalMessagesCountCollection ();

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spCalculateMessagesByOwnersTotal);
                AddParamToSQLCmd(command, "@hashList", SqlDbType.VarChar, 0, ParameterDirection.Input, TokensToHashList(tokens));
				connection.Open ();

				using (IDataReader reader = command.ExecuteReader (CommandBehavior.SingleResult))
				{
					while (reader.Read ())
					{
						// Each count is built from the current row, with this connection passed
						// along.
						DalMessagesCount count = new DalMessagesCount (reader, this);						
						counts.Add (count);
					}
				}
				Trace.WriteLine ("GetMessageCountByOwnersTotal. Counts retrieved: " + counts.Count, _cat);

                return counts;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetMessagesCountByOwner. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetMessagesCount. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		public DalMessagesCountCollection GetMessageCountTotal (AdaToken faToken)
		{
			// Same row-to-DalMessagesCount loop as the token-list count, but
			// CalculateMessagesTotal is given a single token as @hash.
			Trace.WriteLine ("GetMessageCountTotal", _cat);

 			SqlConnection connection = null;
			SqlCommand command = null;

			DalMessagesCountCollection counts = new DalMessagesCountCollection ();

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spCalculateMessagesTotal);
				AddParamToSQLCmd (command, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)faToken);
				connection.Open ();

				using (IDataReader reader = command.ExecuteReader (CommandBehavior.SingleResult))
				{
					while (reader.Read ())
					{
						DalMessagesCount count = new DalMessagesCount (reader, this);						
						counts.Add (count);
					}
				}
				Trace.WriteLine ("GetMessageCountTotal. Counts retrieved: " + counts.Count, _cat);

                return counts;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: GetMessageCountTotal. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: GetMessageCountTotal. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		/// <summary>
		/// Perform maintenance tasks
		/// </summary>
		public void Maintenance (TimeSpan timeout)
		{
			// Runs the maintenance procedure once, with no parameters. The command timeout comes
			// from the argument, not from configuration.
			Trace.WriteLine ("Maintenance", _cat);

			SqlConnection connection = null;
			SqlCommand command = null;
			try
			{
				connection = PrepareConnection ();
				// TotalSeconds is truncated to whole seconds, so 90.7 seconds becomes 90.
				// TimeSpan.Zero gives 0, which SqlCommand treats as no limit.
				command = PrepareCommand (connection, CommandType.StoredProcedure, spMaintenance, (int)timeout.TotalSeconds);
				connection.Open ();
                command.ExecuteNonQuery ();
				Trace.WriteLine ("Maintenance. Completed", _cat);
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: Maintenance. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: Maintenance. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		/// <summary>
		/// Call the proc to setup FTI in the database.
		/// </summary>
		/// <returns></returns>
		public bool SetupFullTextIndex ()
		{
			// Runs SetupFTI and returns true only when the procedure's return code is 1. Any other
			// code, or no value, gives false.
			Trace.WriteLine ("SetupFullTextIndex", _cat);

			SqlConnection connection = null;
			SqlCommand command = null;
			int result = 0;
			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spSetupFullText);
				// ReturnValue direction picks up the procedure's RETURN code whatever the
				// parameter is named. The value is available after ExecuteNonQuery.
				AddParamToSQLCmd (command, "@Result", SqlDbType.Int, 0, ParameterDirection.ReturnValue, 0);
				connection.Open ();
				command.ExecuteNonQuery ();
				object value = GetParamFromSQLCmd (command, "@Result");
				if (value != System.DBNull.Value && value != null)				
					result = (int)value;				
				else				
					result = 0;
				Trace.WriteLine ("SetupFullTextIndex: " + result, _cat);

				// For example, a return code of 0 or 2 both give false.
				return result == 1;
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: SetupFullTextIndex. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: SetupFullTextIndex. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

		/// <summary>
		/// Call the proc to refresh tokens in the database.
		/// </summary>
		public void UpdateTokens (HashCallbackDelegate hashProvider)
		{
			// Recomputes the stored hash of every user. It reads all users from DumpUsers,
			// computes a token for each name with hashProvider, and writes it with UpdateUser on
			// the same open connection. No transaction is opened here, so a failure partway leaves
			// the earlier updates in place.
			Trace.WriteLine ("UpdateTokens", _cat);

			SqlConnection connection = null;
			SqlCommand command = null;
			SqlCommand command2 = null;

			Hashtable usernames = new Hashtable ();
			// Key 0 is seeded with the name FULLACCESS, so that entry is hashed and written along
			// with the listed users.
			usernames.Add (0, "FULLACCESS");

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spDumpUsers);
				connection.Open ();
				using (IDataReader reader = command.ExecuteReader (CommandBehavior.SingleResult))
				{
					while (reader.Read ())
					{
						int usrId = reader.GetInt32(reader.GetOrdinal("usrid"));
						string usrName = reader.GetString(reader.GetOrdinal("name"));
						// Hashtable.Add throws ArgumentException on a duplicate key, including a
						// listed usrid of 0. That exception is not wrapped in DalException.
						usernames.Add (usrId, usrName);
					}
				}
				Trace.WriteLine ("UpdateTokens. users found: " + usernames.Count, _cat);
				// Runs on the same connection only after the reader's using block has closed the
				// reader, since a connection with an open reader cannot normally run another
				// command.
				command2 = PrepareCommand (connection, spUpdateUser);
				foreach (int usrId in usernames.Keys)
				{
					AdaToken newHash = hashProvider.Invoke (usernames[usrId].ToString());
					// The same command2 is reused on every loop pass. After the first pass
					// AddParamToSQLCmd finds @usrid and @hash already present and only replaces
					// their values.
					AddParamToSQLCmd (command2, "@usrid", SqlDbType.Int, 0, ParameterDirection.Input, usrId);
					AddParamToSQLCmd (command2, "@hash", SqlDbType.BigInt, 0, ParameterDirection.Input, (long)newHash);
					// Hashtable key order is not defined, so users are updated in no particular
					// order.
					command2.ExecuteNonQuery ();
				}
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: UpdateTokens. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: UpdateTokens. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				if (command2 != null)
					command2.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}

	#region create-script methods

		/// <summary>
		/// Create user with archiving rights.
		/// </summary>
		/// <param name="login">User name</param>
		/// <param name="password">User password</param>
		public void CreateArchivingUser (string login, string password)
		{
			// Calls AddArchivingLogin with the given login name and password, and returns nothing.
			// Failures surface as DalException.
			Trace.WriteLine ("CreateArchivingUser", _cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spCreateArchiving);
				// With Size 128 on an input NVarChar, ADO.NET sends at most 128 characters, so
				// longer values are cut.
				AddParamToSQLCmd (command, "@loginName", SqlDbType.NVarChar, 128, ParameterDirection.Input, login);
				AddParamToSQLCmd (command, "@loginPass", SqlDbType.NVarChar, 128, ParameterDirection.Input, password);
				connection.Open ();
				command.ExecuteNonQuery ();
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: CreateArchivingUser. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: CreateArchivingUser. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}
		/// <summary>
		/// Create user with browsing rights.
		/// </summary>
		/// <param name="login">User name</param>
		/// <param name="password">User password</param>
		public void CreateBrowsingUser (string login, string password)
		{
			// Same as CreateArchivingUser but calls AddBrowsingLogin. The login name and password
			// have the same 128-character parameter size.
			Trace.WriteLine ("CreateBrowsingUser", _cat);

			SqlConnection connection = null;
			SqlCommand command = null;

			try
			{
				connection = PrepareConnection ();
				command = PrepareCommand (connection, spCreateBrowsing);
				AddParamToSQLCmd (command, "@loginName", SqlDbType.NVarChar, 128, ParameterDirection.Input, login);
				AddParamToSQLCmd (command, "@loginPass", SqlDbType.NVarChar, 128, ParameterDirection.Input, password);
				connection.Open ();
				command.ExecuteNonQuery ();
			}
			catch (SqlException e)
			{
				Trace.WriteLine ("Error: CreateBrowsingUser. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			catch (DataException e)
			{
				Trace.WriteLine ("Error: CreateBrowsingUser. Error execute: " + e.Message, _cat);
				throw new DalException (DalError.QueryFailed, e);
			}
			finally
			{
				if (command != null)
					command.Dispose ();
				 
				if (connection != null)
				{
					// Release the owned connection
					connection.Close ();
					connection.Dispose ();
				}
			}
		}
	#endregion

    }
}
