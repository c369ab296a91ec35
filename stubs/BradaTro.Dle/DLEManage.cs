// Stand-in for the DLE archive engine's transfer object (native COM, DLEManageClass) and its callback
// interfaces, which cannot be had here. There is no archive database engine in the stand-in: Transfer
// takes the spooled items, resolves each owner's hash through the callback (written to owners.hash in
// the item folder) and keeps the items spooled for the database.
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

				XmlDocument doc = new XmlDocument();
				doc.Load(Path.Combine(item, DleSpool.ItemFile));
				StringBuilder hashes = new StringBuilder();
				foreach (XmlNode row in doc.SelectNodes("/DLEItem/Property[@Name='" + OwnersProperty + "']/Row"))
				{
					string owner = row.SelectSingleNode("Value").InnerText;
					hashes.AppendFormat("{0}={1}\n", owner, cb.GetOwnerNameHashValue(owner));
				}
				File.WriteAllText(Path.Combine(item, "owners.hash"), hashes.ToString());
				Trace.WriteLine("Item kept in spool, no archive database in the stand-in: " + Path.GetFileName(item), _cat);
			}
		}
	}
}
