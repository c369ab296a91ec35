using System;
using System.Configuration;
using System.Configuration.Assemblies;
using System.Diagnostics;
using System.Data.OleDb;
using System.IO;
using System.Text;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

using ADODB;
using Stream = System.IO.Stream;

using BradaTro.Ada.Security;
using BradaTro.Exceptions;

namespace BradaTro.Dal
{
	/// <summary>
	/// Implementation of <see cref="IDalConnection"/> that provides access to MS Access database.
	/// Written using ADO.
	/// </summary>
	/// <remarks>
	/// Supported clause types:
	/// Access.Subject
	/// Access.SentDate
	/// Access.SentDateTime
	/// Access.From
	/// Access.Recipient
	/// Access.MessageID
	/// Access.Attachment
	/// </remarks>
	public class AccessConnection : IDalConnection
	{
		private const string spBrowseThreadsFA = "BrowseThreads_All";
		private const string spBrowseThreadsFACount = "BrowseThreads_All_Count";
		private const string spBrowseThreadsSubquery = "BrowseThreads_Sub";
		
		private const string spBrowseMessagesFA = "BrowseMessages_All";
		private const string spBrowseMessagesSubquery = "BrowseMessages_Sub";

		private const string spBrowseMessageMain = "BrowseEmailMessage_Main";
		private const string spBrowseMessageAddresses = "BrowseEmailMessage_Addresses";
		private const string spBrowseMessageAttachments = "BrowseEmailMessage_Attachments";
		private const string spBrowseBody = "BrowseEmailBody";
		private const string spBrowseSource = "BrowseEmailSource";
		private const string spCalculateMessages = "CalculateMessages";
		private const string spCalculateMessagesTotal = "CalculateMessagesTotal";
		private const string spCalculateMessagesByOwner = "CalculateMessagesByOwner";

		private const string fnResolveHash = "_resolveHash";
		private const string fnResolveMessageUsers = "_resolveMessageUsers";
		private const string fnVerifyFullAccess = "_verifyFullAccess";
		private const string fnIsPrimaryOwner = "_isPrimaryOwner";
		
		private const string spDumpUsers = "DumpUsers";
		private const string spUpdateUser = "UpdateUser";
		private const string spAddFAUser = "AddFAUser";

        #region "Fields"

        private const string _cat = "DalAccess";

        private string connectionString = null;
		private int databaseId = 0;

        #endregion

        #region "Constructors"

		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="connectionString">Connection string to the database.</param>
		/// <param name="databaseId">Database ID of the connection.</param>
		public AccessConnection(string connectionString, int databaseId)
		{
			this.connectionString = connectionString;
			this.databaseId = databaseId;
		}

		#endregion

		#region "Public Methods"

		#region "IDalConnection"

		/// <summary>
		/// Creates and returns access specific connection.
		/// </summary>
		/// <returns></returns>
		private OleDbConnection PrepareConnection()
		{
			// Mono has no OleDb: the constructor throws and the half-built object's finalizer
			// then ends the process, so it is not called there.
			if (Type.GetType("Mono.Runtime") != null)
			{
				throw new DalException(DalError.BuilderFailed,
					new NotSupportedException("OleDb is not available on Mono"));
			}
			return new OleDbConnection(this.connectionString);
		}


		/// <summary>
		/// Creates command for the connection to perform queries and stored procedures.
		/// Use for retrieval.
		/// </summary>
		/// <param name="connection">Access connection.</param>
		/// <param name="cmdType"><see cref="CommandType"/></param>
		/// <param name="cmdText">Command text (stored procedure name or SQL statement).</param>
		/// <returns><see cref="OleDbCommand"/></returns>
		private OleDbCommand PrepareCommand(OleDbConnection connection, CommandType cmdType, string cmdText)
		{
			OleDbCommand command = new OleDbCommand();
			command.Connection = connection;
			command.CommandType = cmdType;
			command.CommandText = cmdText;

			// Defaults to 120 seconds. A CommandTimeout setting that is not a valid integer is
			// ignored, and the default stays in place.
			int timeout = 120;
			if (ConfigurationSettings.AppSettings["CommandTimeout"] != null)
			{
				try
				{
					timeout = int.Parse(ConfigurationSettings.AppSettings["CommandTimeout"]);
				}
				catch
				{
				}
			}
			command.CommandTimeout = timeout;

			return command;
		}

		/// <summary>
		/// Overloaded method. See <see cref="PrepareCommand(OleDbConnection,CommandType,string)">relevant method</see>.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="cmdText"></param>
		/// <returns><see cref="OleDbCommand"/></returns>
		private OleDbCommand PrepareCommand(OleDbConnection connection, string cmdText)
		{
			return this.PrepareCommand(connection, CommandType.StoredProcedure, cmdText);
		}

		/// <summary>
		/// Creates a parameter in the given <see cref="OleDbCommand"/>, or updates it's value.
		/// </summary>
		/// <param name="sqlCmd"><see cref="OleDbCommand"/> 
		/// to add parameter to.</param>
		/// <param name="paramId">Identifier (name) of the parameter.</param>
		/// <param name="sqlType"><see cref="OleDbType"/> - type of the parameter.</param>
		/// <param name="paramSize">Size of parameter. Doesn't make sence for numeric, but must be provided
		/// for binary.</param>
		/// <param name="paramDirection"><see cref="ParameterDirection"/> - direction of parameter (in/out).</param>
		/// <param name="paramValue">Value to assign to parameter. Doesn't make sence for output parameters.</param>
		/// <returns><see cref="OleDbParameter"/></returns>
		private OleDbParameter AddParamToSQLCmd(OleDbCommand sqlCmd,
			string paramId, OleDbType sqlType, int paramSize, ParameterDirection paramDirection,
			object paramValue)
		{
			if (sqlCmd == null)
			{
				throw new ArgumentNullException("sqlCmd");
			}
			if (paramId == String.Empty)
			{
				throw new ArgumentOutOfRangeException("paramId");
			}

			OleDbParameter parameter = null;
			// An existing parameter keeps its original type, size and direction; only its value is
			// replaced. A null value leaves the previous value unchanged.
			if (sqlCmd.Parameters.Contains(paramId))
			{
				parameter = sqlCmd.Parameters[paramId];
			}
			else
			{
				parameter = new OleDbParameter();
				parameter.ParameterName = paramId;
				parameter.OleDbType = sqlType;
				parameter.Direction = paramDirection;
				if (paramSize > 0)
				{
					parameter.Size = paramSize;
				}
				parameter = sqlCmd.Parameters.Add(parameter);
			}
			if (paramValue != null)
			{
				parameter.Value = paramValue;
			}
			return parameter;
		}

		/// <summary>
		/// Verifies whether token is full access token, or not.
		/// </summary>
		/// <param name="faToken">Token to verify.</param>
		/// <returns>True, if token is FA, False otherwise.</returns>
		/// <exception cref="DalException"></exception>
		private bool VerifyFullAccess(AdaToken faToken)
		{
			Trace.WriteLine("VerifyFullAccess", _cat);
			OleDbConnection readConnection = null;
			OleDbCommand readCommand = null;

			try
			{
				readConnection = this.PrepareConnection();
				readCommand = this.PrepareCommand(readConnection, fnVerifyFullAccess);
				AddParamToSQLCmd(readCommand, "@hash", OleDbType.BigInt, 0,
					ParameterDirection.Input, (long)faToken);

				readConnection.Open();

				using (IDataReader r = readCommand.ExecuteReader(CommandBehavior.SingleRow))
				{
					// Any returned row counts as full access. An empty result means the token is
					// not a full access token.
					if (r.Read())
					{
						//recipient has been found - so it is fa token
						Trace.WriteLine("Verify OK", _cat);
						return true;
					}
					else
					{
						Trace.WriteLine("Verify Failed", _cat);
						return false;
					}
				}
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: VerifyFullAccess. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: VerifyFullAccess. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
			}
			finally
			{
				if (readCommand != null)
				{
					readCommand.Dispose();
				}
				if (readConnection != null)
				{
					readConnection.Close();
					readConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Verifies whether removed user for the message with given id is the primary owner.
		/// </summary>
		/// <param name="messageId">Message id.</param>
		/// <param name="tokens">Tokens to verify identity.</param>
		/// <returns>True if user was/is primary owner, false otherwise.</returns>
		/// <remarks>This information is returned by "_resolveMessageUsers" stored proc.</remarks>
		public bool ResolveMessageUsers(int messageId, AdaToken[] tokens, out bool hasPrimary)
		{
			Trace.WriteLine("ResolveMessageUsers", _cat);
			OleDbConnection connection = null;
			OleDbCommand command = null;
			bool is_owner = false;
			hasPrimary = false;

			try
			{
				connection = this.PrepareConnection();
				command = this.PrepareCommand(connection, fnResolveMessageUsers);
				AddParamToSQLCmd(command, "@id", OleDbType.Integer, 0,
					ParameterDirection.Input, messageId);

				connection.Open();
				using (IDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult))
				{
					while (reader.Read())
					{
						// The hash column is read as a decimal and narrowed to long. The
						// comparison below casts each token to long the same way.
						long hash = (long)reader.GetDecimal(reader.GetOrdinal("hash"));
						bool primary = reader.GetBoolean(reader.GetOrdinal("primary"));
						// Any token that matches makes the user an owner. The break only leaves
						// the token loop, so the remaining rows are still scanned.
						foreach (long t in tokens)
						{
							if (hash == t)
							{
								is_owner = true;
								if (primary)
								{
									hasPrimary = true;
									break;
								}
							}
						}
					}
				}
				return is_owner;
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: VerifyFullAccess. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: VerifyFullAccess. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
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


		#region "Browsing"

		/// <summary>
		/// Returns database ID of the connection.
		/// </summary>
		/// <returns>int.</returns>
		public int GetDatabaseId()
		{
			return this.databaseId;
		}

		/// <summary>
		/// Retrieves threads for browsing for a regular user.
		/// </summary>
		/// <param name="pageNumber">Page number to retrieve.</param>
		/// <param name="pageSize">Size of the page.</param>
		/// <param name="tokens">User's security tokens.</param>
		/// <param name="total">Output parameter, i.e. total number of threads.</param>
		/// <returns>Archive threads.</returns>
		/// <exception cref="DalException">In case of any problems.</exception>
		public DalThreadsCollection GetThreads(int pageNumber, int pageSize, AdaToken[] tokens, out int total)
		{
			Trace.WriteLine("GetThreads. Tokens passed: " + tokens.Length +
				", page: " + pageNumber + ", pagesize: " + pageSize, _cat);

			StringBuilder tokenList = new StringBuilder();
			foreach (AdaToken t in tokens)
			{
				if (tokenList.Length > 0)
				{
					tokenList.AppendFormat(",{0}", (long)t);
				}
				else
				{
					tokenList.AppendFormat("{0}", (long)t);
				}
			}

			StringBuilder sqlBuilder = new StringBuilder();
			sqlBuilder.Append("SELECT arc_threads.thread_id as ThreadID,  arc_threads.topic AS Topic, COUNT(*) as [Count], Max([Sub.date]) AS LastDate");
			sqlBuilder.Append(" FROM arc_threads INNER JOIN");
			sqlBuilder.Append(" (");
			sqlBuilder.Append(" SELECT DISTINCT ID, date, ThreadID");
			sqlBuilder.AppendFormat(" FROM {0}", spBrowseThreadsSubquery);
			// Token hashes are inserted as long integers, so they cannot carry SQL text. An empty
			// token array produces "IN ()", which the database rejects.
			sqlBuilder.AppendFormat(" WHERE [hash] IN ({0})", tokenList.ToString());
			sqlBuilder.Append(" )");
			sqlBuilder.Append(" AS Sub ON arc_threads.thread_id=Sub.ThreadID");
			sqlBuilder.Append(" GROUP BY arc_threads.Thread_ID, arc_threads.topic");
			sqlBuilder.Append(" ORDER BY Max([Sub.date]) DESC");

			StringBuilder countSqlBuilder = new StringBuilder();
			countSqlBuilder.Append("SELECT COUNT(*) FROM");
			countSqlBuilder.Append(" (");
			countSqlBuilder.Append("SELECT DISTINCT ThreadID");
			countSqlBuilder.AppendFormat(" FROM {0}", spBrowseThreadsSubquery);
			countSqlBuilder.AppendFormat(" WHERE [hash] IN ({0})", tokenList.ToString());
			countSqlBuilder.Append(" )");

			OleDbConnection readConnection = null;
			OleDbCommand readCommand = null;

			DalThreadsCollection collection = new DalThreadsCollection();
			try
			{
				readConnection = this.PrepareConnection();
				readCommand = this.PrepareCommand(readConnection, CommandType.Text, sqlBuilder.ToString());

				// Paging is zero-based over the reader. Example: page 3 of size 10 keeps rows 20
				// through 29 and stops reading at row 30. Earlier rows are still read and then
				// skipped.
				int recordCounter = pageSize * (pageNumber - 1);
				int lastRecord = pageSize * pageNumber - 1; //because pageSize=10 means -for example- 
				//we need records from 20 to 29. these should be counted to 20 from total. 

				int curPos = 0;
				readConnection.Open();
				using (IDataReader r = readCommand.ExecuteReader(CommandBehavior.SingleResult))
				{
					while (r.Read())
					{
						if (curPos > lastRecord)
						{
							//only pagesize records are allowed to pass
							break;
						}
						if (curPos >= recordCounter)
						{
							DalThread item = new DalThread(r, this);
							collection.Add(item);
						}
						curPos++;
					}
				}
				Trace.WriteLine("GetThreads. Threads retrieved: " + collection.Count, _cat);

				// The count runs on the same open connection after the reader is disposed. This
				// works because the connection can serve only one open reader at a time.
				readCommand = this.PrepareCommand(readConnection, CommandType.Text, countSqlBuilder.ToString());
				object totalTemp = readCommand.ExecuteScalar();
				if (totalTemp != null)
				{
					// The cast assumes the scalar is a boxed int. A different numeric type from
					// the provider would throw InvalidCastException, which is not among the
					// exceptions caught below.
					total = (int)totalTemp;
				}
				else
				{
					total = 0;
				}
				Trace.WriteLine("GetThreads. Total threads: " + total, _cat);

				return collection;
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetThreads. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch(System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetThreads. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
			}
			finally
			{
				if (readCommand != null)
				{
					readCommand.Dispose();
				}
				if (readConnection != null)
				{
					readConnection.Close();
					readConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Retrieves threads for browsing for a full access user.
		/// </summary>
		/// <param name="pageNumber">Page number to retrieve.</param>
		/// <param name="pageSize">Size of the page.</param>
		/// <param name="faToken">Full access security token.</param>
		/// <param name="total">Output parameter, i.e. total number of threads.</param>
		/// <returns>Archive threads.</returns>
		/// <exception cref="DalException">In case of any problems.</exception>
		public DalThreadsCollection GetThreads(int pageNumber, int pageSize, AdaToken faToken, out int total)
		{
			Trace.WriteLine("GetThreadsFA. Page: " + pageNumber + ", pagesize: " + pageSize, _cat);

			if (!this.VerifyFullAccess(faToken))
			{
				throw new DalException(DalError.AccessDenied);
			}

			OleDbConnection connection = null;
			OleDbCommand command = null;
			DalThreadsCollection threads = new DalThreadsCollection();

			try
			{
				connection = this.PrepareConnection();
				command = this.PrepareCommand(connection, spBrowseThreadsFA);

				int firstRecord = pageSize * (pageNumber - 1);
				int lastRecord = pageSize * pageNumber - 1;
				int position = 0;

				connection.Open();
				using (IDataReader r = command.ExecuteReader(CommandBehavior.SingleResult))
				{
					// The position check comes after Read(), so one row past the page is still
					// fetched before the loop ends.
					while (r.Read() && position <= lastRecord)
					{
						if (position >= firstRecord)
						{
							threads.Add(new DalThread(r, this));
						}
						position++;
					}
				}
				Trace.WriteLine("GetThreads. Threads retrieved: " + threads.Count, _cat);

				command = this.PrepareCommand(connection, spBrowseThreadsFACount);
				object totalValue = command.ExecuteScalar();
				total = totalValue != null ? (int)totalValue : 0;
				Trace.WriteLine("GetThreads. Total threads: " + total, _cat);

				return threads;
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetThreads. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetThreads. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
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

		/// <summary>
		/// Get messages from thread.
		/// </summary>
		/// <param name="threadId">Thread id.</param>
		/// <param name="tokens">Security tokens to identify user.</param>
		/// <returns>Data set of messages <see cref="DalMessagesDataSet"/>.</returns>
		/// <exception cref="DalException">When there are any problems.</exception>
		public DalMessagesDataSet GetMessagesDS(int threadId, AdaToken[] tokens)
		{
			Trace.WriteLine("GetMessagesDS. ThreadID:" + threadId + ", tokens passed: " + tokens.Length, _cat);

			OleDbConnection readConnection = null;
			OleDbCommand readCommand = null;

			StringBuilder tokenList = new StringBuilder();
			foreach (AdaToken t in tokens)
			{
				if (tokenList.Length > 0)
				{
					tokenList.AppendFormat(",{0}", (long)t);
				}
				else
				{
					tokenList.AppendFormat("{0}", (long)t);
				}
			}

			StringBuilder sqlBuilder = new StringBuilder();
			sqlBuilder.Append("SELECT DISTINCT [ID], ThreadID, ParentID, DT, [From], Recipients, Subject, [Size]");
			sqlBuilder.AppendFormat(" FROM {0}", spBrowseMessagesSubquery);
			sqlBuilder.AppendFormat(" WHERE ([hash] IN ({0})) AND (ThreadID={1})", tokenList.ToString(), threadId);
			sqlBuilder.Append(" ORDER BY DT");

			DalMessagesDataSet dataSet = new DalMessagesDataSet();
			// Constraints stay off while filling. Rows returned for these tokens can reference a
			// ParentID whose message was not selected. Such links are cleared below before
			// constraints are turned back on.
			dataSet.EnforceConstraints = false;
			
			try
			{
				readConnection = this.PrepareConnection();
				readCommand = this.PrepareCommand(readConnection, CommandType.Text, sqlBuilder.ToString());

				readConnection.Open();
				using (OleDbDataAdapter da = new OleDbDataAdapter(readCommand))
				{
					da.Fill(dataSet.DalMessages);
					//Access doesn't support selecting duplicate columns from subquery, so we need to fix ParentID manually
					//completely empty parentID fields
					foreach (DalMessagesDataSet.DalMessagesRow dr in dataSet.DalMessages)
					{
						// Removes parent links that point outside the returned rows. Without this,
						// enabling constraints would throw on the missing parent.
						if (!dr.IsParentIDNull() && dataSet.DalMessages.FindByID(dr.ParentID)==null)
						{
							dr.SetParentIDNull();
						}
					}
					dataSet.EnforceConstraints = true;
				}

				Trace.WriteLine("GetMessagesDS. Messages retrieved: " + dataSet.DalMessages.Count, _cat);
				return dataSet;
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetMessagesDS. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetMessagesDS. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
			}
			finally
			{
				if (readCommand != null)
				{
					readCommand.Dispose();
				}
				if (readConnection != null)
				{
					readConnection.Close();
					readConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Get messages from thread. For full access.
		/// </summary>
		/// <param name="threadId">Thread id.</param>
		/// <param name="faToken">Security token to identify user.</param>
		/// <returns>Data set of messages <see cref="DalMessagesDataSet"/>.</returns>
		/// <exception cref="DalException">When there are any problems.</exception>
		public DalMessagesDataSet GetMessagesDS(int threadId, AdaToken faToken)
		{
			Trace.WriteLine("GetMessagesDSFA. ThreadID:" + threadId, _cat);
			
			if (!this.VerifyFullAccess(faToken))
			{
				throw new DalException(DalError.AccessDenied);
			}

			OleDbConnection readConnection = null;
			OleDbCommand readCommand = null;
			DalMessagesDataSet dataSet = new DalMessagesDataSet();

			try
			{
				readConnection = this.PrepareConnection();
				readCommand = this.PrepareCommand(readConnection, CommandType.StoredProcedure, spBrowseMessagesFA);
				AddParamToSQLCmd(readCommand, "@thread_id", OleDbType.Integer, 0,
					ParameterDirection.Input, threadId);

				readConnection.Open();
				using (OleDbDataAdapter da = new OleDbDataAdapter(readCommand))
				{
					da.Fill(dataSet.DalMessages);
				}

				Trace.WriteLine("GetMessagesDS. Messages retrieved: " + dataSet.DalMessages.Count, _cat);
				return dataSet;
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetMessagesDS. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetMessagesDS. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
			}
			finally
			{
				if (readCommand != null)
				{
					readCommand.Dispose();
				}
				if (readConnection != null)
				{
					readConnection.Close();
					readConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Gets the requested message details.
		/// </summary>
		/// <param name="messageId">Internal id of message.</param>
		/// <returns><see cref="DalMessage"/>.</returns>
		private DalMessage GetMessage(int messageId, bool primaryOwner)
		{
			DalMessage m = null;
			OleDbConnection readConnection = null;
			OleDbCommand readCommand = null;

			try
			{
				readConnection = this.PrepareConnection();
				readCommand = this.PrepareCommand(readConnection, CommandType.StoredProcedure, spBrowseMessageMain);
				AddParamToSQLCmd(readCommand, "@id", OleDbType.Integer, 0,
					ParameterDirection.Input, messageId);

				readConnection.Open();
				using (IDataReader r = readCommand.ExecuteReader(CommandBehavior.SingleRow))
				{
					// A missing row yields null instead of an error. Callers of the public
					// overloads receive this null after the access check has passed.
					if (!r.Read())
					{
						//don't raise error - may happen if recipient is insuficient
						Trace.WriteLine("Warning: GetMessage. Message not found", _cat);
						return null;
					}
					else
					{
						m = new DalMessage(r, this);
					}
				}
				readCommand.Dispose();

				readCommand = this.PrepareCommand(readConnection, CommandType.StoredProcedure, spBrowseMessageAddresses);
				AddParamToSQLCmd(readCommand, "@id", OleDbType.Integer, 0,
					ParameterDirection.Input, messageId);
				// Whether the caller holds a primary ownership is passed to the address query.
				// Full access callers always pass true.
				AddParamToSQLCmd(readCommand, "@hasprimary", OleDbType.Boolean, 0,
					ParameterDirection.Input, primaryOwner);

				DalAddressesCollection addrs = new DalAddressesCollection();
				using (IDataReader r = readCommand.ExecuteReader(CommandBehavior.SingleResult))
				{
					while (r.Read())
					{
						DalAddress a = new DalAddress(r);
						addrs.Add(a);
					}
				}
				Trace.WriteLine("GetMessage. Addresses: " + addrs.Count, _cat);
				m.Addresses = addrs;
				readCommand.Dispose();

				readCommand = this.PrepareCommand(readConnection, CommandType.StoredProcedure, spBrowseMessageAttachments);
				AddParamToSQLCmd(readCommand, "@id", OleDbType.Integer, 0,
					ParameterDirection.Input, messageId);

				DalAttachmentsCollection attachments = new DalAttachmentsCollection();
				using (IDataReader r = readCommand.ExecuteReader(CommandBehavior.SingleResult))
				{
					while (r.Read())
					{
						DalAttachment a = new DalAttachment(r);
						attachments.Add(a);
					}
				}
				Trace.WriteLine("GetMessage. Attachments " + attachments.Count, _cat);
				m.Attachments = attachments;

				Trace.WriteLine("GetMessage. Ready", _cat);
				return m;
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetMessage. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetMessage. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
			}
			finally
			{
				if (readCommand != null)
				{
					readCommand.Dispose();
				}
				if (readConnection != null)
				{
					readConnection.Close();
					readConnection.Dispose();
				}
			}
		}


		/// <summary>
		/// Gets the requested message details.
		/// </summary>
		/// <param name="messageId">Internal id of message.</param>
		/// <param name="tokens">Security tokens.</param>
		/// <returns><see cref="DalMessage"/>.</returns>
		public DalMessage GetMessage(int messageId, AdaToken[] tokens)
		{
			Trace.WriteLine("GetMessage. MessageID:" + messageId + ", tokens passed: " + tokens.Length, _cat);
			bool hasPrimary = false;
			if (!ResolveMessageUsers(messageId, tokens, out hasPrimary))
			{
				throw new DalException(DalError.AccessDenied);
			}
			return GetMessage(messageId, hasPrimary);
		}

		/// <summary>
		/// Gets the requested message details. For full access.
		/// </summary>
		/// <param name="messageId">Internal id of message.</param>
		/// <param name="faToken">Security token.</param>
		/// <returns><see cref="DalMessage"/>.</returns>
		public DalMessage GetMessage(int messageId, AdaToken faToken)
		{
			Trace.WriteLine("GetMessageFA. MessageID:" + messageId, _cat);
			
			if (!VerifyFullAccess(faToken))
			{
				throw new DalException(DalError.AccessDenied);
			}
			return GetMessage(messageId, true);
		}


		/// <summary>
		/// Returns stream that represents body.
		/// </summary>
		/// <param name="messageId">Message id.</param>
		/// <param name="body">Out parameter. Contains <see cref="DalBody"/> representing body information.</param>
		/// <returns>Body stream object.</returns>
		private Stream GetBodyStream(int messageId, out DalBody body)
		{
			OleDbConnection readConnection = null;
			OleDbCommand readCommand = null;
			try
			{
				readConnection = this.PrepareConnection();
				readCommand = this.PrepareCommand(readConnection, CommandType.StoredProcedure, spBrowseBody);
				AddParamToSQLCmd(readCommand, "@id", OleDbType.Integer, 0,
					ParameterDirection.Input, messageId);

				readConnection.Open();
				using (IDataReader r = readCommand.ExecuteReader(CommandBehavior.SingleRow))
				{
					if (!r.Read())
					{
						Trace.WriteLine("GetBodyStream. Body not found", _cat);
						body = new DalBody(BodyType.Empty, "");
						return null;
					}
					else
					{
						string textType = r.GetString(r.GetOrdinal("TextType"));
						string charSet = r.GetString(r.GetOrdinal("CharSet"));
						body = new DalBody(textType, charSet);

						int binOrdinal = r.GetOrdinal("Data");
						// A null buffer makes GetBytes return the field length, which sizes the
						// stream up front. The data is then copied in 1 KB chunks until GetBytes
						// returns 0.
						int dataLength = (int)r.GetBytes(binOrdinal, 0, null, 0, 0);//get the length of data
						MemoryStream ms = new MemoryStream(dataLength);

						int bufferSize = 1024;
						byte[] outbyte = new byte[bufferSize];
						long retval;
						long startIndex = 0;

						retval = r.GetBytes(binOrdinal, 0, outbyte, 0, bufferSize);
						while (retval > 0)
						{
							ms.Write(outbyte, 0, (int)retval);
							startIndex += retval;
							retval = r.GetBytes(binOrdinal, startIndex, outbyte, 0, bufferSize);
						}
						ms.Flush();
						ms.Position = 0;
						return ms;
					}
				}
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetBodyStream. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetBodyStream. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
			}
			finally
			{
				if (readCommand != null)
				{
					readCommand.Dispose();
				}
				if (readConnection != null)
				{
					readConnection.Close();
					readConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Returns stream that represents body.
		/// </summary>
		/// <param name="messageId">Message id.</param>
		/// <param name="tokens">Security tokens.</param>
		/// <param name="body">Out parameter. Contains <see cref="DalBody"/> representing body information.</param>
		/// <returns>Body stream object.</returns>
		public Stream GetBodyStream(int messageId, AdaToken[] tokens, out DalBody body)
		{
			Trace.WriteLine("GetBodyStream.Message id: " + messageId + ", tokens passed: " + tokens.Length, _cat);
			bool hasPrimary = false;
			if (!ResolveMessageUsers(messageId, tokens, out hasPrimary))
			{
				throw new DalException(DalError.AccessDenied);
			}
			return GetBodyStream(messageId, out body);
		}

		/// <summary>
		/// Returns stream that represents body.
		/// </summary>
		/// <param name="messageId">Message id.</param>
		/// <param name="faToken">Security token.</param>
		/// <param name="body">Out parameter. Contains <see cref="DalBody"/> representing body information.</param>
		/// <returns>Body stream object.</returns>
		public Stream GetBodyStream(int messageId, AdaToken faToken, out DalBody body)
		{
			Trace.WriteLine("GetBodyStreamFA. MessageID:" + messageId, _cat);
			
			if (!VerifyFullAccess(faToken))
			{
				throw new DalException(DalError.AccessDenied);
			}
			return GetBodyStream(messageId, out body);
		}

		/// <summary>
		/// Returns stream that represents message source.
		/// </summary>
		/// <param name="messageId">Message id.</param>
		/// <param name="compressed">Reference to output variable that stores compression information.</param>
		/// <param name="signature">Reference to output variable that stores source signature.</param>
		/// <returns>Source stream.</returns>
		private Stream GetSourceStream(int messageId, out bool compressed, out string signature)
		{
			OleDbConnection readConnection = null;
			OleDbCommand readCommand = null;
			signature = null;
			try
			{
				readConnection = this.PrepareConnection();
				readCommand = this.PrepareCommand(readConnection, CommandType.StoredProcedure, spBrowseSource);
				AddParamToSQLCmd(readCommand, "@id", OleDbType.Integer, 0,
					ParameterDirection.Input, messageId);

				readConnection.Open();
				using (IDataReader r = readCommand.ExecuteReader(CommandBehavior.SingleRow))
				{
					if (!r.Read())
					{
						Trace.WriteLine("GetSourceStream. Source not found", _cat);
						compressed = false;
						return null;
					}
					else
					{
						compressed = r.GetBoolean(r.GetOrdinal("Compressed"));
						if (!r.IsDBNull(r.GetOrdinal("Signature")))
						{
							signature = r.GetString(r.GetOrdinal("Signature"));
						}

						int binOrdinal = r.GetOrdinal("Data");
						int dataLength = (int)r.GetBytes(binOrdinal, 0, null, 0, 0);//get the length of data
						MemoryStream ms = new MemoryStream(dataLength);

						int bufferSize = 1024;
						byte[] outbyte = new byte[bufferSize];
						long retval;
						long startIndex = 0;

						retval = r.GetBytes(binOrdinal, 0, outbyte, 0, bufferSize);
						while (retval > 0)
						{
							ms.Write(outbyte, 0, (int)retval);
							startIndex += retval;
							retval = r.GetBytes(binOrdinal, startIndex, outbyte, 0, bufferSize);
						}
						ms.Flush();
						ms.Position = 0;
						return ms;
					}
				}
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetSourceStream. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetSourceStream. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
			}
			finally
			{
				if (readCommand != null)
				{
					readCommand.Dispose();
				}
				if (readConnection != null)
				{
					readConnection.Close();
					readConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Returns stream that represents message source.
		/// </summary>
		/// <param name="messageId">Message id.</param>
		/// <param name="tokens">Security tokens.</param>
		/// <param name="compressed">Reference to output variable that stores compression information.</param>
		/// <param name="signature">Reference to output variable that stores source signature.</param>
		/// <returns>Source stream.</returns>
		public Stream GetSourceStream(int messageId, AdaToken[] tokens, out bool compressed, out string signature)
		{
			Trace.WriteLine("GetSourceStream.Message id: " + messageId +
				", tokens passed: " + tokens.Length, _cat);
			bool hasPrimary = false;
			if (!this.ResolveMessageUsers(messageId, tokens, out hasPrimary))
			{
				throw new DalException(DalError.AccessDenied);
			}

			return GetSourceStream(messageId, out compressed, out signature);
		}

		/// <summary>
		/// Returns stream that represents message source.
		/// </summary>
		/// <param name="messageId">Message id.</param>
		/// <param name="faToken">Security token.</param>
		/// <param name="compressed">Reference to output variable that stores compression information.</param>
		/// <param name="signature">Reference to output variable that stores source signature.</param>
		/// <returns>Source stream.</returns>
		public Stream GetSourceStream(int messageId, AdaToken faToken, out bool compressed, out string signature)
		{
			Trace.WriteLine("GetSourceStreamFA. MessageID:" + messageId, _cat);
			
			if (!VerifyFullAccess(faToken))
			{
				throw new DalException(DalError.AccessDenied);
			}
			return GetSourceStream(messageId, out compressed, out signature);
		}

		#endregion


		#region "SQLQuery"

		/// <summary>
		/// Return supported clause types.
		/// </summary>
		/// <returns>Array of supported query types.</returns>
		public string[] GetSupportedClauseTypes()
		{
			ArrayList a = new ArrayList();
			a.Add("Access.Subject");
			a.Add("Access.SentDate");
			a.Add("Access.SentDateTime");
			a.Add("Access.From");
			a.Add("Access.Recipient");
			a.Add("Access.MessageID");
			a.Add("Access.Attachment");

			return (string[])a.ToArray(typeof(string));
		}

		/// <summary>
		/// Prepares and returns SQL statements for main query (messages), and for counting results.
		/// </summary>
		/// <param name="clauses">Search clauses.</param>
		/// <param name="tokenList">List of comma separated tokens (hashes) to use in search.</param>
		/// <param name="countSql">Count SQL statement.</param>
		/// <returns>Main SQL statement.</returns>
		private string PrepareSearchQuery(DalClause[] clauses,
			string sortColumn, bool sortDesc, string tokenList, out string countSql)
		{
			StringDictionary tableFrom = new StringDictionary();
			tableFrom.Add("arc", "");
			tableFrom.Add("arc_add as arc_add_from", "");
			int counter = 0;

			foreach (DalClause c in clauses)
			{
		        string table;
		        string column;
		        switch (c.Type)
		        {
		            case "Access.Subject":
						table="arc";
						column="arc.full_subject";
		                break;
		            case "Access.From":
		                table="arc_add as arc_add_from";
		                column="(arc_add_from.name & ' <'&arc_add_from.email&'>')";
		                break;
					case "Access.SentDate":
						table="arc";
						column="DateValue(arc.[date])";
						break;
		            case "Access.SentDateTime":
						table="arc";
						column="arc.[date]";
		                break;
		            case "Access.Recipient":
						table="arc_add as arc_add_to";
						column="(arc_add_to.name & ' <'&arc_add_to.email&'>')";
		                break;
		            case "Access.MessageID":
						table="arc";
						column="arc.message_id";
		                break;
		            case "Access.Attachment":
						table="arc_att";
						column="arc_att.filename";
		                break;
		            // Clauses of an unknown type add no filter but still advance the counter, so
		            // the parameter number stays the clause's index in the clauses array.
		            default:
		                counter++;
		                continue;
		        }
		        switch ( c.Operator )
		        {
		            case "!=":
		                c.Operator = "<>";
		                break;
		            case "!LIKE":
		                c.Operator = "NOT LIKE";
		                break;
		        }
				// After "!=" and "!LIKE" are mapped, any operator outside this list falls back to
				// "=". The operator text goes into the SQL unparameterized, so only these listed
				// operators can reach it.
				if (Array.IndexOf(new string[] { "=", "<>", "<", ">", "<=", ">=", "LIKE", "NOT LIKE" },
					c.Operator == null ? null : c.Operator.ToUpperInvariant()) < 0)
				{
					c.Operator = "=";
				}
				// Each clause adds " AND <column> <op> @pNN" to the filter string of its table; NN
				// is the clause index, formatted as two digits. Example: the third clause becomes
				// "@p02". PrepareSearchQueryParams parses exactly two digits, so 100 or more
				// accepted clauses would yield "@p100", which parses as 10.
				string f = string.Format(" {0} {1} {2} @p{3:00}",
					"AND", column, c.Operator, counter);
				tableFrom[table]+=f;
				counter++;
			}


			//start creating query
			StringBuilder queryBuilder = new StringBuilder();
			queryBuilder.Append("SELECT DISTINCT arc.id as ID, arc.thread_id AS ThreadID, arc.[date] AS DT, arc.recipients AS EmailRecipients, arc_add_from.email as [From], arc.full_subject AS Subject, arc.[size] as [Size]");

			// Restricts results to owners whose hash is in the list. A null list, meaning full
			// access, leaves out both this filter and the owner joins.
			if (tokenList != null)
			{
				tableFrom["arc"] += string.Format(" AND arc_users.[hash] IN ({0})", tokenList);
			}

			StringBuilder fromBuilder = new StringBuilder();
			fromBuilder.Append("FROM ");

			StringBuilder whereBuilder = new StringBuilder();
			whereBuilder.Append("WHERE ");

			// Each table key produces its own FROM entry, plus a WHERE group of the form "( (join)
			// and ((1=1) filters) )". The "(1=1)" lets every appended " AND ..." filter start with
			// AND.
			foreach (string s in tableFrom.Keys)
			{
				if (s == "arc")
				{
					if (tokenList == null)
					{
						fromBuilder.Append("arc, ");
					}
					else
					{
						fromBuilder.Append("arc INNER JOIN (arc_users INNER JOIN arc_owners ON arc_users.usrid = arc_owners.usrid) ON arc.id = arc_owners.id, ");
					}
				}
				else
				{
					fromBuilder.Append(s).Append(", ");
				}
				
				string localStatement = "";
				switch (s)
				{
					case "arc_add as arc_add_from":
						localStatement = "arc.id=arc_add_from.id and arc_add_from.type=0";
						break;
					case "arc_add as arc_add_to":
						localStatement = "arc.id=arc_add_to.id and arc_add_to.type in (1,2)";
						break;
					case "arc_att":
						localStatement = "arc.id=arc_att.id";
						break;
					case "arc_bodies":
						localStatement = "arc.id=arc_bodies.id";
						break;
				}
				if (localStatement.Length != 0)
				{
					whereBuilder.AppendFormat("( ({0}) ", localStatement);
				}
				else
				{
					whereBuilder.Append("( (1=1)");
				}

				if (tableFrom[s].Length != 0)
				{
					whereBuilder.AppendFormat(" and ((1=1) {0}) )", tableFrom[s]);
				}
				else
				{
					whereBuilder.Append(" ) ");
				}
				whereBuilder.Append("AND ");
			}

			// Removes the trailing ", " from the FROM list and the trailing "AND " from the WHERE
			// clause. The dictionary always holds "arc", so at least one entry was added.
			fromBuilder.Remove(fromBuilder.Length - 2, 2);
			whereBuilder.Remove(whereBuilder.Length - 4, 4);

			string sortString = "";
			switch (sortColumn)
			{
				case "DT":
				case "Date":
					sortString="arc.[date]";
					break;
				case "From":
					sortString="arc_add_from.email";
					break;
				case "EmailRecipients":
				case "Recipients":
					sortString="arc.recipients";
					break;
				case "Subject":
					sortString="arc.full_subject";
					break;
				case "Size":
					sortString="arc.[size]";
					break;
				default:
					sortString=sortColumn;
					// A custom sort column is kept only if it is made of word characters, dots and
					// square brackets. Anything else, or none, falls back to the date column,
					// because the sort text is appended to the SQL as-is.
					if (sortString == null || !System.Text.RegularExpressions.Regex.IsMatch(sortString, @"^[\w\.\[\]]+$"))
					{
						sortString="arc.[date]";
					}
					break;
			}
			if (sortDesc)
			{
				sortString += " DESC";
			}

			string query = queryBuilder.ToString() + " " +
				fromBuilder.ToString() + " " + whereBuilder.ToString() + " ORDER BY " + sortString;
			Trace.WriteLine("PrepareSearchQuery. Main: " + query, _cat);

			// The count query reuses the same FROM and WHERE and applies DISTINCT per message. The
			// total therefore matches the number of rows the main query can return. This is why
			// the clause parameters are bound a second time, to the count command.
			string countReturn = "SELECT DISTINCT arc.ID " +
				fromBuilder.ToString() + " " + whereBuilder.ToString();
			countSql = "SELECT COUNT(sub.id) AS Cnt FROM (" + countReturn + ") AS sub";
			Trace.WriteLine("PrepareSearchQuery. Count: " + countSql, _cat);

			return query;
		}

		/// <summary>
		/// Prepares parameters for query command created in <see cref="PrepareSearchQuery"/>.
		/// </summary>
		/// <param name="clauses">Search clauses.</param>
		/// <param name="command">Command.</param>
		private void PrepareSearchQueryParams(DalClause[] clauses, OleDbCommand command)
		{
			//handle searches and operators
			string s = command.CommandText;
			// Every "@p" in the SQL text is matched back to clauses[NN]. A placeholder can repeat
			// if the same text is scanned twice; AddParamToSQLCmd then reuses the existing
			// parameter instead of adding a duplicate.
			int rx = s.IndexOf("@p");
			try
			{
				while (rx != -1)
				{
					// Reads the two digits after "@p". Example: "@p03" gives paramNum 3, and that
					// maps to clauses[3].Parameter.
					int paramNum = int.Parse(s.Substring(rx + 2, 2));
					DalClause d = clauses[paramNum];
					string searchFor = d.Parameter;
					
					// OLE DB binds parameters by position, not by name. Parameters must be added
					// in the same order the placeholders appear in the text, which is the scan
					// order used here.
					this.AddParamToSQLCmd(command, "@p" + paramNum.ToString("00"), OleDbType.Variant, 0,
						ParameterDirection.Input, searchFor);
					
					rx = s.IndexOf("@p", rx+1);
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine("Error - PerformQuery. Param parsing:" + e.Message, _cat);
			}
		}

		/// <summary>
		/// Executes query, returns results, and the number of results.
		/// </summary>
		/// <param name="clauses">Search clauses.</param>
		/// <param name="sortColumn">Name of the column to sort by.</param>
		/// <param name="sortDesc">True if results should be sorted in the descending order. False for ascending order.</param>
		/// <param name="pageNumber">Page number.</param>
		/// <param name="pageSize">Page size.</param>
		/// <param name="tokens">User's tokens to identify user.</param>
		/// <param name="total">Out parameter. Will be filled with total number of results.</param>
		/// <returns>Collection of matching messages.<see cref="DalSimpleMessagesCollection"/>.</returns>
		/// <exception cref="DalException">If any problems occur.</exception>
		public DalSimpleMessagesCollection PerformQuery(DalClause[] clauses,
			string sortColumn, bool sortDesc, int pageNumber, int pageSize,
			AdaToken[] tokens, out int total)
		{
			Trace.WriteLine("PerformQuery. Clauses: " + clauses + ", tokens: " + tokens.Length +
				", page: " + pageNumber + ", pagesize: " + pageSize, _cat);

			bool fullAccess = false;
			// Full access is assumed only when exactly one token is passed and the database
			// accepts it as a full access token. In that case no owner filter is applied.
			if (tokens.Length == 1)
			{
				if (VerifyFullAccess(tokens[0]))
				{
					fullAccess = true;
				}
			}

			string tokenList = null;
			if (!fullAccess)
			{
				StringBuilder tl = new StringBuilder();
				foreach (AdaToken t in tokens)
				{
					if (tl.Length > 0)
					{
						tl.AppendFormat(",{0}", (long)t);
					}
					else
					{
						tl.AppendFormat("{0}", (long)t);
					}
				}
				tokenList = tl.ToString();
			}

			string sqlCommand, sqlCountCommand;
			sqlCommand = PrepareSearchQuery(clauses,
				sortColumn, sortDesc, tokenList, out sqlCountCommand);

			OleDbConnection connection = null;
			OleDbCommand commandMain = null;
			OleDbCommand commandCount = null;

			DalSimpleMessagesCollection collection = new DalSimpleMessagesCollection();

			try
			{
				connection = this.PrepareConnection();
				commandMain = this.PrepareCommand(connection, CommandType.Text, sqlCommand);
				this.PrepareSearchQueryParams(clauses, commandMain);

				// prepare count command
				commandCount = this.PrepareCommand(connection, CommandType.Text, sqlCountCommand);
				this.PrepareSearchQueryParams(clauses, commandCount);

				//fetching the result
				int recordCounter = pageSize * (pageNumber - 1);
				int lastRecord = pageSize * pageNumber - 1; //because pageSize=10 means -for example- 
				//we need records from 20 to 29. these should be counted to 20 from total. 

				int curPos = 0;

				connection.Open();
				using (IDataReader r = commandMain.ExecuteReader(CommandBehavior.SingleResult))
				{
					while (r.Read())
					{
						if (curPos > lastRecord)
						{
							//only pagesize records are allowed to pass
							break;
						}
						if (curPos >= recordCounter)
						{
							DalSimpleMessage item = new DalSimpleMessage(r, this);
							collection.Add(item);
						}
						curPos++;
					}
				}

				Trace.WriteLine("PerformQuery. Messages retrieved: " + collection.Count, _cat);

				// do count now
				object totalTemp = commandCount.ExecuteScalar();
				if (totalTemp != null)
				{
					total = (int)totalTemp;
				}
				else
				{
					total = 0;
				}
				Trace.WriteLine("PerformQuery. Total results: " + total, _cat);

				return collection;
			}
			catch(OleDbException oe)
			{
				Trace.WriteLine("Error: PerformQuery. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch(System.Data.DataException de)
			{
				Trace.WriteLine("Error: PerformQuery. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
			}
			finally
			{	
				if (commandMain != null)
				{
					commandMain.Dispose();
				}
				if (commandCount != null)
				{
					commandCount.Dispose();
				}
				if (connection != null)
				{
					connection.Close();
					connection.Dispose();
				}
			}
		}

		/// <summary>
		/// Executes query, returns results, and the number of results, for Full Access users.
		/// </summary>
		/// <param name="clauses">Search clauses.</param>
		/// <param name="sortColumn">Name of the column to sort by.</param>
		/// <param name="sortDesc">True if results should be sorted in the descending order. False for ascending order.</param>
		/// <param name="pageNumber">Page number.</param>
		/// <param name="pageSize">Page size.</param>
		/// <param name="faToken">User's full access token to identify user.</param>
		/// <param name="total">Out parameter. Will be filled with total number of results.</param>
		/// <returns>Collection of matching messages.<see cref="DalSimpleMessagesCollection"/>.</returns>
		/// <exception cref="DalException">If any problems occur.</exception>
		public DalSimpleMessagesCollection PerformQuery(DalClause[] clauses,
			string sortColumn, bool sortDesc, int pageNumber, int pageSize,
			AdaToken faToken, out int total)
		{
			Trace.WriteLine("PerformQueryFA. Clauses: " + clauses + ", page: " + pageNumber +
				", pagesize: " + pageSize, _cat);

			// The full access path goes through the token overload. That overload re-verifies the
			// single token, drops the owner filter if it is accepted, and otherwise searches as
			// that token's owner.
			return this.PerformQuery(clauses, sortColumn, sortDesc, pageNumber, pageSize,
				new AdaToken[] { faToken }, out total);
		}

		/// <summary>
		/// Calculates number of messages sent from the given sender (email). Performs check
		/// as this user and so very simple.
		/// </summary>
		/// <param name="email">Sender email.</param>
		/// <returns>Int.</returns>
		public int GetMessagesCount(string email, AdaToken token)
		{
			Trace.WriteLine("GetMessagesCount. Email: " + email, _cat);

			OleDbConnection connection = null;
			OleDbCommand command = null;
			int count = 0;
			try
			{
				connection = this.PrepareConnection();
				command = PrepareCommand(connection, spCalculateMessages);
				this.AddParamToSQLCmd(command, "@email", OleDbType.VarWChar, 255,
					ParameterDirection.Input, email);
				this.AddParamToSQLCmd(command, "@hash", OleDbType.BigInt, 0,
					ParameterDirection.Input, (long)token);

				connection.Open();
				object countTemp = command.ExecuteScalar();
				if (countTemp != null)
				{
					count = (int)countTemp;
				}
				else
				{
					count = 0;
				}
				Trace.WriteLine("GetMessagesCount. Count: " + count, _cat);
				return count;
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetMessagesCount. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetMessagesCount. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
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

		/// <summary>
		/// Calculates message count for tokens, by owner.
		/// </summary>
		/// <param name="tokens">User tokens.</param>
		/// <returns>Message count.</returns>
		public DalMessagesCountCollection GetMessagesCount(AdaToken[] tokens)
		{
			Trace.WriteLine("GetMessagesCountByOwner, tokens: " + tokens.Length, _cat);
			OleDbConnection connection = null;
			OleDbCommand command = null;
			DalMessagesCountCollection collection = new DalMessagesCountCollection();

			try
			{
				connection = this.PrepareConnection();
				connection.Open();
				foreach (AdaToken t in tokens)
				{
					// A new command is created per token on one open connection. Counts for all
					// tokens are appended to a single collection, so an owner reachable through
					// several tokens can appear more than once.
					command = this.PrepareCommand(connection, spCalculateMessagesByOwner);
					this.AddParamToSQLCmd(command, "@hash", OleDbType.BigInt, 0,
						ParameterDirection.Input, (long)t);
					using (IDataReader r = command.ExecuteReader(CommandBehavior.SingleResult))
					{
						while (r.Read())
						{
							DalMessagesCount c = new DalMessagesCount(r, this);
							collection.Add(c);
						}
					}
					command.Dispose();
				}

				Trace.WriteLine("GetMessagesCount. Count: " + collection.Count, _cat);
				return collection;
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetMessagesCount. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetMessagesCount. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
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

		/// <summary>
		/// Calculates total messages count in the database by owner. Requires
		/// full access token.
		/// </summary>
		/// <returns>Message count by owner.</returns>
		public DalMessagesCountCollection GetMessageCountTotal(AdaToken faToken)
		{
			Trace.WriteLine("GetMessageCountTotal", _cat);

			if (!VerifyFullAccess(faToken))
			{
				throw new DalException(DalError.AccessDenied);
			}

			OleDbConnection connection = null;
			OleDbCommand command = null;
			DalMessagesCountCollection collection = new DalMessagesCountCollection();

			try
			{
				connection = this.PrepareConnection();
				command = this.PrepareCommand(connection, spCalculateMessagesTotal);
				connection.Open();

				using (IDataReader r = command.ExecuteReader(CommandBehavior.SingleResult))
				{
					while (r.Read())
					{
						DalMessagesCount c = new DalMessagesCount(r, this);
						collection.Add(c);
					}
				}
				
				Trace.WriteLine("GetMessageCountTotal. Counts retrieved: " + collection.Count, _cat);
				return collection;
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: GetMessageCountTotal. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: GetMessageCountTotal. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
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

		#region "Maintenance"

		/// <summary>
		/// Updates database if it has foreign archive. See "Recipient consistency" in user manual.
		/// </summary>
		/// <param name="timeout">Timeout.</param>
		/// <exception cref="DalException">In case of any error.</exception>
		/// <remarks>Iternal use only.</remarks>
		public void Maintenance(TimeSpan timeout)
		{
			Trace.WriteLine("Maintenance", _cat);

			//must use ADO as we may need to modify MANY lines...
			try
			{
				ADODB.Connection conn = new ADODB.ConnectionClass();
				//open ADODB.Recordset for threads
				ADODB.Recordset thr = new ADODB.RecordsetClass();
				//open ADODB.Recordset for thread's rows
				ADODB.Recordset mes = new ADODB.RecordsetClass();

				try
				{
					// ADO is used here because the recordsets can update and delete rows in place
					// while iterating. Threads stay in maintenance_threads until all their updates
					// succeed.
					conn.Open(this.connectionString, "", "", 0);
					string strThreadsSql = "SELECT thread_id FROM maintenance_threads";
					Trace.WriteLine("Maintenance, threads to update select:" + strThreadsSql, _cat);
					thr.Open(strThreadsSql,conn,CursorTypeEnum.adOpenDynamic,LockTypeEnum.adLockPessimistic,0);

					while(!thr.EOF)
					{
						bool hasUpdates = true;
		
						int thread=(int)thr.Fields["thread_id"].Value;
						string strMessagesSQL = string.Format(
							"SELECT id, thread_index FROM arc WHERE (thread_id = {0}) ORDER BY thread_index", thread);

						Trace.WriteLine("Maintenance, Thread select:" + strMessagesSQL, _cat);
						mes.Open(strMessagesSQL, conn, CursorTypeEnum.adOpenDynamic, LockTypeEnum.adLockOptimistic, 0);
						while(!mes.EOF)
						{
							int id = (int)mes.Fields["id"].Value;
							string thrindex = mes.Fields["thread_index"].Value.ToString();
							int len = thrindex.Length;
							// Each message becomes the parent of every message in the same thread
							// whose thread_index contains its own index and is longer. Messages
							// are processed in thread_index order, so deeper ancestors run later
							// and overwrite shallower ones. Example: index "AB" sets parent on
							// "ABC" and "ABCD", then "ABC" resets "ABCD". Double quotes are
							// doubled so the index stays inside the string literal.
							string strUpdateSQL = string.Format(
				                "UPDATE arc SET parent_id = {0} WHERE (thread_id = {1}) AND (INSTR(thread_index,\"{2}\")<>0) AND (LEN(thread_index)>{3})",
								id, thread, thrindex.Replace("\"", "\"\""), len);
			
							Trace.WriteLine("Maintenance, Update:" + strUpdateSQL, _cat);
							//update parentid
							try
							{
								// Create an object to receive the records_affected data
								object recs;					// Records affected var
								conn.Execute(strUpdateSQL, out recs, (int)CommandTypeEnum.adCmdText);
									if (recs != null)
									{
										Trace.WriteLine("Records affected: " + recs.ToString(), _cat);
									} 
							}
							catch (Exception execpt)
							{
								Trace.WriteLine("Warning: Maintenance cannot update row: " + execpt.Message, _cat);
								// A failed row update keeps the thread queued. Its
								// maintenance_threads row is left in place so a later run retries
								// it.
								hasUpdates = false;
							}

							mes.MoveNext();
						}
						if (mes.State == (int)ADODB.ObjectStateEnum.adStateOpen)
						{
							mes.Close();
						}

						if (hasUpdates)
						{
							// Deletes the current queue row through the pessimistic cursor. Only
							// threads whose updates all succeeded are removed.
							thr.Delete(ADODB.AffectEnum.adAffectCurrent);
						}

						thr.MoveNext();
					}

					
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Error-Maintenance internal,ADO: " + ex.Message, _cat);
					throw new DalException(DalError.QueryFailed, ex);
				}
				finally
				{
					if (mes.State == (int)ADODB.ObjectStateEnum.adStateOpen)
					{
						mes.Close();
					}
					if (thr.State == (int)ADODB.ObjectStateEnum.adStateOpen)
					{
						thr.Close();
					}
					if (conn.State == (int)ADODB.ObjectStateEnum.adStateOpen)
					{
						conn.Close();
					}
				}

				while (Marshal.ReleaseComObject(mes) > 0) ;
				while (Marshal.ReleaseComObject(thr) > 0) ;
				while (Marshal.ReleaseComObject(conn) > 0) ;

			}
			catch (DalException)
			{
				throw;
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error-Maintenance,ADO: " + e.Message, _cat);
				throw new DalException(DalError.QueryFailed, e);
			}
			Trace.WriteLine("Maintenance. Completed", _cat);
		}

		#endregion


		#region "Tokens"

		/// <summary>
		/// This method does nothing.
		/// </summary>
		/// <returns>Always false.</returns>
		public bool SetupFullTextIndex()
		{
			// do nothing
			return false;
		}

		/// <summary>
		/// Updates tokens in the database according to tokens that hashProvider offers.
		/// </summary>
		/// <param name="hashProvider">Delegate that converts user name to token in the same way
		/// that archiving server does.</param>
		/// <remarks>This is an activity that is required when new database or node is added to 
		/// the archiving system and user tokens should be updated to allow user/admin to view
		/// the archive.</remarks>
		public void UpdateTokens(HashCallbackDelegate hashProvider)
		{
			Trace.WriteLine("UpdateTokens", _cat);

			OleDbConnection connection = null;
			OleDbCommand readCommand = null;
			OleDbCommand command = null;
			Hashtable users = new Hashtable();

			try
			{
				connection = this.PrepareConnection();
				readCommand = this.PrepareCommand(connection, spDumpUsers);
				connection.Open();

				using (IDataReader r = readCommand.ExecuteReader(CommandBehavior.SingleResult))
				{
					while (r.Read())
					{
						int id = r.GetInt32(r.GetOrdinal("usrid"));
						string name = r.GetString(r.GetOrdinal("name"));
						// Hashtable.Add throws on a duplicate usrid, which is an
						// ArgumentException. It is not one of the caught exception types, so it
						// propagates unwrapped.
						users.Add(id, name);
					}
				}
				Trace.WriteLine("UpdateTokens. users found: " + users.Count, _cat);

				// An empty user table gets a single full access user, built from the hash of
				// "FULLACCESS". Otherwise every stored user name is rehashed with the provider.
				if (users.Count == 0)
				{
					//call add user
					//fobiden user won't be a problem, because it is also added as non-existing tokens
					AdaToken hash = hashProvider("FULLACCESS");
					command = this.PrepareCommand(connection, spAddFAUser);
					// The hash is bound as a 12-digit decimal, matching the decimal hash column
					// that ResolveMessageUsers reads.
					this.AddParamToSQLCmd(command, "@hash", OleDbType.Decimal, 12,
						ParameterDirection.Input, (long)hash);
					command.ExecuteNonQuery();
				}
				else
				{
					command = this.PrepareCommand(connection, spUpdateUser);
					// One command is reused for every user. AddParamToSQLCmd finds the existing
					// @usrid and @hash parameters and only replaces their values.
					foreach (int id in users.Keys)
					{
						AdaToken hash = hashProvider(users[id].ToString());
						this.AddParamToSQLCmd(command, "@usrid", OleDbType.Integer, 0,
							ParameterDirection.Input, id);
						this.AddParamToSQLCmd(command, "@hash", OleDbType.Decimal, 12,
							ParameterDirection.Input, (long)hash);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (OleDbException oe)
			{
				Trace.WriteLine("Error: UpdateTokens. Error execute: " + oe.Message, _cat);
				throw new DalException(DalError.QueryFailed, oe);
			}
			catch (System.Data.DataException de)
			{
				Trace.WriteLine("Error: UpdateTokens. Error execute: " + de.Message, _cat);
				throw new DalException(DalError.QueryFailed, de);
			}
			finally
			{
				if (readCommand != null)
				{
					readCommand.Dispose();
				}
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

		/// <summary>
		/// This method does nothing.
		/// </summary>
		public void CreateArchivingUser(string login, string password)
		{
			// do nothing
		}

		/// <summary>
		/// This method does nothing.
		/// </summary>
		public void CreateBrowsingUser(string login, string password)
		{
			// do nothing
		}

		#endregion

		#endregion

	}
}
