// Stand-in for the DLE archive engine's transfer object (native COM, DLEManageClass) and its callback
// interfaces, which cannot be had here. Transfer takes the spooled items in order: for an SQL Server
// database (type 1) it writes each through the database's write procedures (DLESql.cs), one
// transaction per item, and deletes the item once committed; an item that fails is rolled back and
// kept for the next run. For an Access database (type 0, no engine here) it resolves each owner's
// hash through the callback (written to owners.hash in the item folder) and keeps the items spooled.
namespace BradaTro.Dle
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Xml;

	public interface IDLECallBack
	{
		long GetOwnerNameHashValue(string owner);
	}

	public interface DLECallBack : IDLECallBack
	{
	}

	public class DLEManageClass
	{
		const string _cat = "DLE";
		const string OwnersProperty = "http://schemas.landetro.com/mailarchiver/dle/ARC/Owners";
		string spool;
		volatile int kill;

		public void Initialize(string ini, int instanceId)
		{
			spool = DleSpool.Open(ini, instanceId);
		}

		/// <summary>
		/// Non-zero stops a running Transfer before its next item.
		/// </summary>
		public int KillTransfer
		{
			set { kill = value; }
		}

		public void Transfer(string dbId, int dbType, string dbFile, string server, string db, string user, string pwd, int auth, DLECallBack cb)
		{
			if (spool == null) throw new COMException("DLE: not initialized", DleSpool.E_FAIL);
			Trace.WriteLine(string.Format("Transfer to {0} (type {1}) {2}{3}/{4}", dbId, dbType, dbFile, server, db), _cat);

			DleSqlWriter sql = null;
			if (dbType == DleSql.TypeSql)
			{
				try
				{
					sql = new DleSqlWriter(DleSql.ConnectionString(server, db, user, pwd, auth));
				}
				catch (Exception e)
				{
					// Not thrown: the items stay spooled, and the next run may reach the database.
					Trace.WriteLine("Transfer failed, items kept in spool: cannot open the archive database: " + e.Message, _cat);
					return;
				}
			}

			using (sql)
			{
				string[] items = Directory.GetDirectories(spool);
				Array.Sort(items);
				foreach (string item in items)
				{
					if (kill != 0)
					{
						Trace.WriteLine("Transfer killed", _cat);
						return;
					}
					if (item.EndsWith(DleSpool.TmpExt)) continue;
					if (sql == null)
					{
						KeepOwners(item, cb);
						continue;
					}

					try
					{
						sql.Write(new DleItem(item), cb);
					}
					catch (Exception e)
					{
						Trace.WriteLine("Item kept in spool, transfer failed: " + Path.GetFileName(item) + ": " + e.GetType().Name + ": " + e.Message, _cat);
						if (!sql.Broken) continue;
						Trace.WriteLine("Transfer stopped: the connection to the archive database is lost", _cat);
						return;
					}
					try
					{
						Directory.Delete(item, true);
						Trace.WriteLine("Item transferred: " + Path.GetFileName(item), _cat);
					}
					catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
					{
						Trace.WriteLine("Item transferred but not removed from the spool: " + Path.GetFileName(item) + ": " + e.Message, _cat);
					}
				}
			}
		}

		/// <summary>
		/// Access (no engine here): the owners' hashes go to owners.hash and the item stays spooled.
		/// </summary>
		static void KeepOwners(string item, DLECallBack cb)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(item, DleSpool.ItemFile));
			StringBuilder hashes = new StringBuilder();
			foreach (XmlNode row in doc.SelectNodes("/DLEItem/Property[@Name='" + OwnersProperty + "']/Row"))
			{
				string owner = row.SelectSingleNode("Value").InnerText;
				hashes.AppendFormat("{0}={1}\n", owner, cb.GetOwnerNameHashValue(owner));
			}
			File.WriteAllText(Path.Combine(item, "owners.hash"), hashes.ToString());
			Trace.WriteLine("Item kept in spool, no Access database engine in the stand-in: " + Path.GetFileName(item), _cat);
		}
	}
}
