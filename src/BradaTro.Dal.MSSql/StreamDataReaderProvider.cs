/*
 * Reads one large value in pieces through a single reusable SqlCommand that takes pointer, offset
 * and size parameters. The constructor adds the three parameters and keeps the pointer value and
 * total length. Open opens the command's connection. Each GetReaderData call sets the offset and
 * size and returns a new reader for that piece. Close disposes both the connection and the
 * command, so the provider owns them. The calls must come in the order construct, Open,
 * GetReaderData as often as needed, then Close.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using BradaTro.Exceptions;
using BradaTro.Utilities;

namespace BradaTro.Dal
{
	/// <summary>
	/// Summary description for StreamDataReaderProvider.
	/// </summary>
	internal class StreamDataReaderProvider : IDataReaderProvider 
	{
		private const string _cat = "DalMsSql";
		/// <summary>
		/// Stored only for callers to read through Length; GetReaderData does not check offset or
		/// size against it.
		/// </summary>
		private int length;
		private int dataIndex;
		private object pointer;
		private SqlParameter pointerParam;
		private SqlParameter offsetParam;
		private SqlParameter sizeParam;
		private SqlCommand command;
		/// <summary>
		/// Starts true and becomes false only at the end of the constructor. Close acts only while
		/// this is false, so a second Close does nothing.
		/// </summary>
		private bool disposed = true;

		internal StreamDataReaderProvider(SqlCommand command, int dataIndex, object
			pointerValue, int totalLength, string pointerParam, string offsetParam,
			string sizeParam)
		{
            Trace.WriteLine("StreamDataReaderProvider. command: " + command.CommandText, _cat);
			this.command = command;
			// The pointer is sent as a fixed 16-byte binary value. The parameter names come from
			// the caller and must match those the command text expects.
			this.pointerParam = command.Parameters.Add (pointerParam, 
				SqlDbType.Binary, 16);
			this.offsetParam = command.Parameters.Add(offsetParam, 
				SqlDbType.Int);
			this.sizeParam = command.Parameters.Add(sizeParam, 
				SqlDbType.Int);
			this.length = totalLength;
			this.pointer = pointerValue;
			this.dataIndex = dataIndex;
			disposed = false;
		}

        public int Length
        {
            get { return length; }
        }

        public int DataIndex
        {
            get { return dataIndex; }
        }

        public void Open()
        {
            if (command == null)
                throw new System.ObjectDisposedException("command");
            if (command.Connection == null)
                throw new System.ArgumentNullException("command.Connection");
            try
            {
                // Only a closed connection is opened. An already open connection, as when Open is
                // called twice, is left as it is.
                if (command.Connection.State == System.Data.ConnectionState.Closed)
                    command.Connection.Open();
            }
            catch (SqlException err)
            {
                Trace.WriteLine("Error: StreamDataReaderProvider. Error open: " + err.Message, _cat);
                throw new DalException(DalError.QueryFailed, err);
            }
            catch (System.Data.DataException err)
            {
                Trace.WriteLine("Error: StreamDataReaderProvider. Error open: " + err.Message, _cat);
                throw new DalException(DalError.QueryFailed, err);
            }
        }

        public void Close()
        {
            try
            {
                // After the first Close the command is null, so Open and GetReaderData then throw
                // ObjectDisposedException.
                if (!disposed)
                {
                    if (command != null)
                    {
                        if (command.Connection != null)
                        {
                            command.Connection.Close();
                            command.Connection.Dispose();
                        }
                        command.Dispose();
                    }
                    command = null;
                    disposed = true;
                }
            }
            catch
            {
                Trace.WriteLine("Error: StreamDataReaderProvider. Error close", _cat);
            }
        }

        public IDataReader GetReaderData(int offset, int size)
        {
            if (command == null)
                throw new System.ObjectDisposedException("command");
            // The parameter values are reassigned on every call, so the same command serves every
            // piece. Only offset and size change between calls.
            pointerParam.Value = this.pointer;
            offsetParam.Value = offset;
            sizeParam.Value = size;

            SqlDataReader reader = null;
            try
            {
                // SequentialAccess makes the caller read columns in order and lets large values
                // stream. Without a prior Open, ExecuteReader throws InvalidOperationException,
                // which these handlers do not translate.
                reader = command.ExecuteReader (CommandBehavior.SequentialAccess);
            }
            catch (SqlException err)
            {
                Trace.WriteLine("Error: StreamDataReaderProvider. Error open: " + err.Message, _cat);
                throw new DalException(DalError.QueryFailed, err);
            }
            catch (System.Data.DataException err)
            {
                Trace.WriteLine("Error: StreamDataReaderProvider. Error open: " + err.Message, _cat);
                throw new DalException(DalError.QueryFailed, err);
            }
            // The caller owns the reader and must close it before the next call. Without multiple
            // active result sets, SqlClient allows only one open reader per connection.
            return reader;
        }
    }
}
