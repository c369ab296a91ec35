// Stand-in for the DLE archive engine's database manager (native COM, DLEManageDBClass), used by the
// web's DleHelper (025) and the upgrade tool's CDLE (026), which cannot be had here. For an SQL Server
// database (type 1) each schema operation calls the database's procedure DleSchema (@op = the
// operation's name) and answers its return status (1 success, 0 failure); a database that cannot be
// reached (Windows sign-in under Mono, a wrong login, no server) answers 0, as the native one does. An
// Access database (type 0) has no engine here: every operation answers 0.
namespace BradaTro.Dle
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Diagnostics;

	public class DLEManageDBClass
	{
		const string _cat = "DLE";
		string target;
		int type;
		string connection;

		public void Initialize(string ini, int instanceId, string dbGuid, int dbType, string dbFile, string server, string db, string user, string pwd, int sspi)
		{
			DleSpool.Check(ini);
			target = string.Format("{0} (type {1}) {2}{3}/{4}", dbGuid, dbType, dbFile, server, db);
			type = dbType;
			connection = DleSql.ConnectionString(server, db, user, pwd, sspi);
		}

		public int CreateTables() { return Schema("CreateTables"); }
		public int CheckVersion() { return Schema("CheckVersion"); }
		public int CheckSchema() { return Schema("CheckSchema"); }
		public int UpgradeDatabase() { return Schema("UpgradeDatabase"); }
		public int DeleteTables() { return Schema("DeleteTables"); }

		int Schema(string operation)
		{
			if (type != DleSql.TypeSql || connection == null) return Unavailable(operation);
			try
			{
				using (SqlConnection c = new SqlConnection(connection))
				using (SqlCommand cmd = new SqlCommand("DleSchema", c))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add("@op", SqlDbType.NVarChar, 32).Value = operation;
					SqlParameter result = cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
					result.Direction = ParameterDirection.ReturnValue;
					c.Open();
					cmd.ExecuteNonQuery();
					int status = result.Value is int ? (int)result.Value : 0;
					Trace.WriteLine(operation + " on " + target + ": " + status, _cat);
					return status == 1 ? 1 : 0;
				}
			}
			catch (Exception e) when (e is SqlException || e is InvalidOperationException || e is ArgumentException)
			{
				Trace.WriteLine(operation + " failed on " + target + ": " + e.Message, _cat);
				return 0;
			}
		}

		int Unavailable(string operation)
		{
			Trace.WriteLine(operation + " failed: no database engine for " + target, _cat);
			return 0;
		}
	}
}
