/*
 * Runs DalFactory inside a separate AppDomain for each test, so every test starts with a new
 * factory and configuration service. The constructor copies the repository's DalSettings.xml into
 * a new temp folder and creates the DalUser proxy. Each test then stores its database list through
 * SetDatabases and calls Start, which must come before any other DalUser call because it creates
 * the factory. Results come back across the domain boundary as strings, ints and DalException.
 * Dispose disposes the factory before unloading the domain and deleting the folder.
 */
namespace BradaTro.Tests.Dal
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Xml;
	using BradaTro.Ada.Security;
	using BradaTro.CS;
	using BradaTro.Dal;
	using BradaTro.Exceptions;
	using Xunit;

	/// <summary>
	/// DalFactory as the web and the archiver use it, each test in an AppDomain of its own (the factory
	/// and the configuration service are per-domain singletons), over the shipped DalSettings.xml and
	/// a settings folder in a temp directory.
	/// </summary>
	public class DalFactoryTests : IDisposable
	{
		/// <summary>
		/// This is a well-formed Access configuration. It serves as a real Access database below,
		/// and as a configuration of the wrong shape when passed with the "MSSql" type.
		/// </summary>
		private const string AccessConfig = "<AccessDatabase xmlns=\"http://www.landetro.com/bradatro\"><File>/tmp/none.mdb</File></AccessDatabase>";

		private string dir;
		private AppDomain domain;
		private DalUser user;
		/// <summary>
		/// Supplies the browse login configuration and the Config(user, password) variants. It is
		/// disposed only after the test domain is unloaded.
		/// </summary>
		private SqlStandIn sql = new SqlStandIn();

		public DalFactoryTests()
		{
			// The "N" format gives 32 hex digits with no hyphens, so each test gets its own folder
			// name.
			dir = Path.Combine(Path.GetTempPath(), "dal-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// Walks up from the test assembly's folder, one parent at a time, until a directory
			// holding settings/DalSettings.xml is reached.
			string repo = Path.GetDirectoryName(new Uri(typeof(DalFactoryTests).Assembly.CodeBase).LocalPath);
			while (!File.Exists(Path.Combine(repo, "settings/DalSettings.xml")))
				repo = Path.GetDirectoryName(repo);
			File.Copy(Path.Combine(repo, "settings/DalSettings.xml"), Path.Combine(dir, "DalSettings.xml"));

			// Reusing the current domain's setup gives the new domain the same application base
			// and configuration file.
			domain = AppDomain.CreateDomain("dal", null, AppDomain.CurrentDomain.SetupInformation);
			// DalUser derives from MarshalByRefObject, so this returns a proxy and every call on
			// user runs in the new domain.
			user = (DalUser)domain.CreateInstanceAndUnwrap(typeof(DalUser).Assembly.FullName, typeof(DalUser).FullName);
		}

		public void Dispose()
		{
			// Stop does nothing when no factory exists, for example after a Start that threw. That
			// makes this call valid in every test.
			user.Stop();
			AppDomain.Unload(domain);
			sql.Dispose();
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Parses config and passes its root element for both XML parameters of Database.
		/// </summary>
		private static Database Db(DatabaseType type, string name, bool visible, string config)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(config);
			return new Database(type, name, visible, document.DocumentElement, document.DocumentElement);
		}

		[Fact]
		public void ListsTheVisibleDatabasesWithTheActiveOneAndResetsWhenTheyChange()
		{
			// Three entries with the middle one hidden and index 2 active. The expected list skips
			// id 1 but keeps the ids 0 and 2 unchanged.
			user.SetDatabases(dir, new Database[] {
				Db(DatabaseType.MSSql, "First", true, sql.BrowseConfig),
				Db(DatabaseType.Access, "Hidden", false, AccessConfig),
				Db(DatabaseType.MSSql, "Third", true, sql.BrowseConfig) }, 2);
			user.Start(dir, false);

			// ids are positions in the configured list, hidden ones left out
			Assert.Equal("0:First 2:Third", user.List());
			// The active id is the index in the full list (2), not the position among the visible
			// entries (1).
			Assert.Equal(2, user.Active());

			// Rewriting the section after Start must raise ConfigurationReset. The wait allows 20
			// seconds before failing.
			user.SetDatabases(dir, new Database[] { Db(DatabaseType.Access, "Other", true, AccessConfig) }, 0);
			Assert.True(user.WaitForReset(20000), "no ConfigurationReset");
			Assert.Equal("0:Other", user.List());
			Assert.Equal(0, user.Active());
		}

		[Fact]
		public void MSSqlDatabaseAnswersAndAWrongPasswordGivesTheDalsConnectionError()
		{
			user.SetDatabases(dir, new Database[] { Db(DatabaseType.MSSql, "Archive", true, sql.BrowseConfig) }, 0);
			user.Start(dir, false);

			user.TestDatabase(0);
			Assert.Equal(0, user.BrowseThreads(0));
			// A non-zero result is the event log id of the DalException thrown for the "browser"
			// login with the password "wrong".
			Assert.Equal((int)DalError.ConnectionFailed, user.CreateTestError("MSSql", sql.Config("browser", "wrong")));
		}

		[Fact]
		public void AccessDatabaseFailsWithItsOwnErrorAndTheProcessLivesOn()
		{
			user.SetDatabases(dir, new Database[] { Db(DatabaseType.MSAccess, "Local", true, AccessConfig) }, 0);
			user.Start(dir, false);

			// Both the test object and a browse connection for the Access entry must fail with the
			// same BuilderFailed id.
			DalException e = Assert.Throws<DalException>(delegate { user.TestDatabase(0); });
			Assert.Equal((int)DalError.BuilderFailed, e.GetMessageEventLogID());
			e = Assert.Throws<DalException>(delegate { user.BrowseThreads(0); });
			Assert.Equal((int)DalError.BuilderFailed, e.GetMessageEventLogID());
			// no half-built OleDb object is left for a finalizer to end the process with
			user.CollectGarbage();
		}

		[Fact]
		public void UnknownTypeAndBadConfigurationGiveTheirOwnErrors()
		{
			// No databases are configured here. CreateTest(type, config) only needs the builder
			// rows from DalSettings.xml.
			user.Start(dir, false);

			Assert.Equal((int)DalError.BuilderNotFound, user.CreateTestError("Oracle", sql.BrowseConfig));
			Assert.Equal((int)DalError.XmlConfigurationError, user.CreateTestError("MSSql", AccessConfig));
			// "<AccessDatabase>" is never closed, so it is not well-formed XML. It is therefore
			// reported as CONFIGURATION_INVALID, unlike the well-formed but mismatched XML above.
			Assert.Equal((int)DalError.CONFIGURATION_INVALID, user.CreateTestError("Access", "<AccessDatabase>"));
		}

		[Fact]
		public void BuilderRowsThatCannotLoadAreSkippedAndAMissingSettingsFileFailsTheFactory()
		{
			// Three builder rows: one naming an assembly that is not in the folder, one naming a
			// class that is not accepted as a builder, and one valid row. Start must still
			// succeed, with only the last type usable.
			File.WriteAllText(Path.Combine(dir, "DalSettings.xml"), @"<DalSettings>
  <DalBuilder><Type>Gone</Type><Path>BradaTro.Dal.Gone.dll</Path><BuilderObject>BradaTro.Dal.GoneBuilder</BuilderObject></DalBuilder>
  <DalBuilder><Type>Wrong</Type><Path>BradaTro.Dal.MSSql.dll</Path><BuilderObject>BradaTro.Dal.MSSqlConnection</BuilderObject></DalBuilder>
  <DalBuilder><Type>MSSql</Type><Path>BradaTro.Dal.MSSql.dll</Path><BuilderObject>BradaTro.Dal.MSSqlBuilder</BuilderObject></DalBuilder>
</DalSettings>");
			user.Start(dir, false);
			Assert.Equal((int)DalError.BuilderNotFound, user.CreateTestError("Gone", sql.BrowseConfig));
			Assert.Equal((int)DalError.BuilderNotFound, user.CreateTestError("Wrong", sql.BrowseConfig));
			Assert.Equal(0, user.CreateTestError("MSSql", sql.BrowseConfig));
			// Disposes the factory and clears the field, so the next Start builds a new one.
			user.Stop();

			File.Delete(Path.Combine(dir, "DalSettings.xml"));
			// With the settings file gone, Start throws before it assigns the factory, so the
			// field stays null for Dispose.
			DalException e = Assert.Throws<DalException>(delegate { user.Start(dir, false); });
			Assert.Equal((int)DalError.FactoryFailed, e.GetMessageEventLogID());
		}

		/// <summary>
		/// The DAL's user (web page or archiver plug-in) in its own AppDomain.
		/// </summary>
		public class DalUser : MarshalByRefObject
		{
			private DalFactory factory;
			/// <summary>
			/// Set by the ConfigurationReset handler. As a manual-reset event it stays set, so a
			/// reset raised before WaitForReset is still seen.
			/// </summary>
			private ManualResetEvent reset = new ManualResetEvent(false);

			public void SetDatabases(string dir, Database[] databases, int active)
			{
				CSCoordinator coordinator = CSCoordinator.CreateInstance();
				coordinator.Init(dir);
				CSDatabases section = coordinator.DalConnections;
				section.Databases = databases;
				section.ActiveDatabase = active;
				// Assigning the changed section back to DalConnections is the step that hands the
				// new databases to the coordinator.
				coordinator.DalConnections = section;
			}

			public void Start(string dir, bool archiverMode)
			{
				// The configuration service is initialised on dir before the factory is created
				// from it.
				CSCoordinator.CreateInstance().Init(dir);
				factory = DalFactory.CreateInstance(dir, archiverMode);
				// The handler is attached only after CreateInstance returns, so only resets after
				// Start are counted.
				factory.ConfigurationReset += delegate { reset.Set(); };
			}

			public void Stop()
			{
				if (factory != null)
					factory.Dispose();
				factory = null;
			}

			public string List()
			{
				string list = "";
				foreach (DalConnectionName name in factory.GetConnectionsList())
					list += (list.Length > 0 ? " " : "") + name.Id + ":" + name.Name;
				return list;
			}

			public int Active()
			{
				return factory.GetActiveConnectionId();
			}

			public bool WaitForReset(int timeout)
			{
				return reset.WaitOne(timeout, false);
			}

			public void TestDatabase(int id)
			{
				factory.CreateTest(id).Test();
			}

			public int BrowseThreads(int id)
			{
				int total;
				// The returned threads are discarded; only the out total is reported.
				factory.CreateConnection(id).GetThreads(1, 20, new AdaToken[] { (AdaToken)12345L }, out total);
				return total;
			}

			public int CreateTestError(string type, string config)
			{
				try
				{
					// Returns 0 when Test completes. A DalException turns into its event log id,
					// and any other exception propagates to the test.
					factory.CreateTest(type, config).Test();
					return 0;
				}
				catch (DalException e)
				{
					return e.GetMessageEventLogID();
				}
			}

			public void CollectGarbage()
			{
				// Forcing a collection and running the finalizers now makes a failing finalizer
				// show up during this test.
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
		}
	}
}
