// Stand-in for SQL Server (a host that these machines lack): the types that join the TDS listener
// (Tds.cs) to the engine that answers the calls on the file store (Engine.cs and the files beside it).
namespace SqlServer
{
	using System;
	using System.Collections.Generic;

	/// <summary>The wire type a result column is sent as.</summary>
	public enum ColumnType { TinyInt, SmallInt, Int, BigInt, Bit, Float, DateTime, NVarChar, VarBinaryMax }

	public class Column
	{
		public readonly string Name;
		public readonly ColumnType Type;

		public Column(string name, ColumnType type)
		{
			Name = name;
			Type = type;
		}
	}

	/// <summary>One result set. A null (or DBNull) value is sent as NULL.</summary>
	public class ResultSet
	{
		public readonly List<Column> Columns = new List<Column>();
		public readonly List<object[]> Rows = new List<object[]>();

		public ResultSet(params Column[] columns)
		{
			Columns.AddRange(columns);
		}
	}

	/// <summary>
	/// A parameter as it came: Name with its '@' (empty for the statement and the declaration of
	/// sp_executesql); Value null for NULL, else byte, short, int, long, bool, double, DateTime,
	/// string or byte[]. The engine sets Value of an Output parameter; the listener sends every
	/// Output parameter back in the type it came with.
	/// </summary>
	public class Parameter
	{
		public string Name;
		public bool Output;
		public object Value;
	}

	/// <summary>An error the client gets as a SqlException; the connection stays usable.</summary>
	public class SqlError : Exception
	{
		public readonly int Number;
		public readonly byte Class;

		public SqlError(int number, byte errorClass, string message) : base(message)
		{
			Number = number;
			Class = errorClass;
		}
	}

	/// <summary>What a call answers: its result sets in order, and a procedure's return status.</summary>
	public class Reply
	{
		public readonly List<ResultSet> Sets = new List<ResultSet>();
		public int ReturnStatus;
		/// <summary>Rows a statement without a result set touched (sent in its DONE).</summary>
		public long RowCount;
	}

	/// <summary>One client connection: who logged in, the current database, and an open transaction's state (the engine's own).</summary>
	public class Session
	{
		public string Login;
		public string Database;
		public object Transaction;
	}
}
