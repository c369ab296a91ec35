// Stand-in for the DLE archive engine's database manager (native COM, DLEManageDBClass), used by the
// web's DleHelper (025) and the upgrade tool's CDLE (026), which cannot be had here. It holds no
// database engine, so every schema operation reports failure (0), as the native one does when it
// cannot reach the database.
namespace BradaTro.Dle
{
	using System;
	using System.Diagnostics;

	public class DLEManageDBClass
	{
		const string _cat = "DLE";
		string target;

		public void Initialize(string ini, int instanceId, string dbGuid, int dbType, string dbFile, string server, string db, string user, string pwd, int sspi)
		{
			DleSpool.Check(ini);
			target = string.Format("{0} (type {1}) {2}{3}/{4}", dbGuid, dbType, dbFile, server, db);
		}

		public int CreateTables() { return Unavailable("CreateTables"); }
		public int CheckVersion() { return Unavailable("CheckVersion"); }
		public int CheckSchema() { return Unavailable("CheckSchema"); }
		public int UpgradeDatabase() { return Unavailable("UpgradeDatabase"); }
		public int DeleteTables() { return Unavailable("DeleteTables"); }

		int Unavailable(string operation)
		{
			Trace.WriteLine(operation + " failed: no database engine for " + target, _cat);
			return 0;
		}
	}
}
