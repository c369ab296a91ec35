namespace BradaTro.Tests.Services
{
	using System;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Xml;
	using BradaTro.CS;
	using BradaTro.Enveloping;
	using BradaTro.Tests.Attendant;
	using BradaTro.Tests.Dal;

	/// <summary>
	/// An installation laid out by tools/install.sh (free port) with the five service plug-ins listed in
	/// the Attendant's config, short intervals, an admin address, three databases (one hidden, one
	/// where nothing answers, and the active one: the database Archive of the SQL Server stand-in over
	/// the installation's sqldata) and, in the DLE spool, a message of bob's and its reply as LogSubmit
	/// leaves them; then the Attendant is started as the README says.
	/// </summary>
	public class ServicesFixture : AttendantFixture
	{
		/// <summary>bob's directory id (settings/Directory.xml).</summary>
		public const string Owner = "7b2e9f4a6c1d4b3e8f0a9c8d7e6f5a4b";
		public const string ReplyIndex = LogChain.ThreadIndex + "0000A1B2C3";
		public readonly SqlStandIn Sql;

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

			Sql = new SqlStandIn(Path.Combine(Dir, "sqldata"));
			CSCoordinator cs = new CSCoordinator();
			cs.Init(settings);
			CSOther other = cs.Other;
			other.AdminEmail = "admin@example.test";
			cs.Other = other;
			CSDatabases databases = cs.DalConnections;
			databases.Databases = new Database[] { Db("Hidden", false, null), Db("Old", true, null), Db("Active", true, Sql) };
			databases.ActiveDatabase = 2;
			cs.DalConnections = databases;

			Spool(new string[] { "budget", LogChain.ThreadIndex }, new string[] { "budget-reply", ReplyIndex });
			Start();
		}

		/// <summary>
		/// Runs each (name, thread index) envelope from bob to carol through the shipped filter chain
		/// and LogSubmit, and moves what the DLE spooled into the installation's spool, in order.
		/// </summary>
		private void Spool(params string[][] mails)
		{
			string dir = Path.Combine(Dir, "logchain");
			AppDomain domain;
			LogChain chain = LogChain.Create(dir, out domain);
			chain.Configure(new CSArchiving());
			string spool = Directory.CreateDirectory(Path.Combine(Dir, "product/Spool/40")).FullName;
			foreach (string[] mail in mails)
			{
				string envelope = LogChain.WriteEnvelope(Path.Combine(dir, "envelopes"), mail[0], new string[] { "bob@lab.local", "carol@lab.local" }, Owner, false, EmailDirection.Internal, mail[1]);
				string errors = chain.Process(envelope);
				string item = LogChain.FindSpooled(dir, mail[0]);
				if (item == null)
					throw new Exception("LogSubmit spooled nothing: " + errors);
				Directory.Move(item, Path.Combine(spool, Path.GetFileName(item)));
			}
			AppDomain.Unload(domain);
			Directory.Delete(dir, true);
		}

		// an SQL Server database named <name>Db on a port where nothing listens, or the stand-in's
		// Archive with its archiving and browsing logins
		private static Database Db(string name, bool visible, SqlStandIn sql)
		{
			XmlDocument archive = new XmlDocument();
			XmlDocument browse = new XmlDocument();
			if (sql == null)
			{
				archive.LoadXml("<SqlDatabase xmlns='http://www.landetro.com/bradatro'><Server>127.0.0.1,1</Server><DB>" + name + "Db</DB><Login>sa</Login><Password>x</Password><AuthenticationType>SqlServer</AuthenticationType></SqlDatabase>");
				browse = archive;
			}
			else
			{
				archive.LoadXml(sql.ArchiveConfig);
				browse.LoadXml(sql.BrowseConfig);
			}
			return new Database(DatabaseType.MSSql, name, visible, archive.DocumentElement, browse.DocumentElement);
		}

		private static void Edit(string file, string pattern, string replacement)
		{
			File.WriteAllText(file, new Regex(pattern).Replace(File.ReadAllText(file), replacement, 1));
		}

		public override void Dispose()
		{
			if (Sql != null)
				Sql.Dispose();
			base.Dispose();
		}
	}
}
