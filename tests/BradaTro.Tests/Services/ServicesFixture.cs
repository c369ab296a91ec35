namespace BradaTro.Tests.Services
{
	using System;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Xml;
	using BradaTro.CS;
	using BradaTro.Dle;
	using BradaTro.Tests.Attendant;

	/// <summary>
	/// An installation laid out by tools/install.sh (free port) with the five service plug-ins listed in
	/// the Attendant's config, short intervals, an admin address, three databases (one hidden, the last
	/// active) and one item spooled by the DLE; then the Attendant is started as the README says.
	/// </summary>
	public class ServicesFixture : AttendantFixture
	{
		public const string Owner = "0b7d2a9e-4c1f-4e57-9a3b-2f6c8d1e5a70";
		public readonly string SpoolItem;

		public ServicesFixture() : base("services-")
		{
			string settings = Path.Combine(Dir, "settings");
			Edit(Path.Combine(settings, "TransferSettings.xml"), "Interval=\"[^\"]*\"", "Interval=\"0.05\"");
			Edit(Path.Combine(settings, "MaintenanceSettings.xml"), "Interval=\"[^\"]*\" InactiveDbRun=\"[^\"]*\"", "Interval=\"0.05\" InactiveDbRun=\"2\"");
			Edit(Path.Combine(settings, "LNSettings.xml"), "Interval=\"[^\"]*\"", "Interval=\"0.05\"");
			Edit(Path.Combine(settings, "PSettings.xml"), "Interval=\"[^\"]*\"", "Interval=\"0.05\"");
			string svcConfig = Path.Combine(Dir, "bin/IXROREL.Svc.exe.config");
			foreach (string plugin in new string[] { "Logging.LogScheduler", "Transfer.TransferScheduler", "Maintenance.MaintenanceScheduler", "PoolBuilder.PoolScheduler", "Licensing.NotificationsScheduler" })
			{
				string type = "BradaTro." + plugin;
				if (!File.ReadAllText(svcConfig).Contains("\"" + type + "\""))
					Edit(svcConfig, "<plugins>", "<plugins><add key=\"" + type + "\" value=\"" + type.Substring(0, type.LastIndexOf('.')) + ".exe\" />");
			}

			CSCoordinator cs = new CSCoordinator();
			cs.Init(settings);
			CSOther other = cs.Other;
			other.AdminEmail = "admin@example.test";
			cs.Other = other;
			CSDatabases databases = cs.DalConnections;
			databases.Databases = new Database[] { Db("Hidden", false), Db("Old", true), Db("Active", true) };
			databases.ActiveDatabase = 2;
			cs.DalConnections = databases;

			// what LogSubmit leaves for the transfer
			DLELogClass dle = new DLELogClass();
			dle.Initialize(Path.Combine(Dir, "product/registrykey.ini"), 40);
			DLEPropertyBagClass bag = new DLEPropertyBagClass();
			object owners = new object[,] { { Owner, true } };
			bag.Write("http://schemas.landetro.com/mailarchiver/dle/ARC/Owners", ref owners);
			dle.Log(bag);
			SpoolItem = Directory.GetDirectories(Path.Combine(Dir, "product/Spool/40"))[0];

			Start();
		}

		// an SQL Server database named <name>Db on a port where nothing listens
		private static Database Db(string name, bool visible)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<SqlDatabase xmlns='http://www.landetro.com/bradatro'><Server>127.0.0.1,1</Server><DB>" + name + "Db</DB><Login>sa</Login><Password>x</Password><AuthenticationType>SqlServer</AuthenticationType></SqlDatabase>");
			return new Database(DatabaseType.MSSql, name, visible, doc.DocumentElement, doc.DocumentElement);
		}

		private static void Edit(string file, string pattern, string replacement)
		{
			File.WriteAllText(file, new Regex(pattern).Replace(File.ReadAllText(file), replacement, 1));
		}
	}
}
