/*
 * These tests run the configuration coordinator in AppDomains of their own over a fresh temporary
 * settings folder per test. Create<T> makes each instance in a new domain and records that domain,
 * so Dispose can unload them all before deleting the folder. A restart is an unload followed by a
 * new coordinator on the same folder. Nested Attendant and Subscriber classes publish the
 * coordinator on a loopback tcp channel and subscribe to its change notifications from a third
 * domain.
 */
namespace BradaTro.Tests.CS
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Tcp;
	using System.Threading;
	using System.Xml;
	using BradaTro.CS;
	using BradaTro.Exceptions;
	using Xunit;

	/// <summary>
	/// The configuration service as the Attendant runs it: created in its own AppDomain, Init'ed
	/// with the settings folder, used by callers in other AppDomains (so every section crosses
	/// remoting).
	/// </summary>
	public class CSCoordinatorTests : IDisposable
	{
		private string dir;
		/// <summary>
		/// Every domain that Create&lt;T&gt; makes goes here; Dispose unloads each one before the
		/// settings folder is deleted.
		/// </summary>
		private ArrayList domains = new ArrayList();

		public CSCoordinatorTests()
		{
			dir = Path.Combine(Path.GetTempPath(), "cs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			foreach (AppDomain domain in domains)
				AppDomain.Unload(domain);
			Directory.Delete(dir, true);
		}

		private T Create<T>(string name)
		{
			// Reusing the current domain's setup information gives the new domain the same
			// application base, so it loads the same assemblies.
			AppDomain domain = AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
			domains.Add(domain);
			// For MarshalByRefObject types such as Attendant and Subscriber, the unwrapped object
			// is a proxy, and calls on it run inside the new domain.
			return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
		}

		// An Attendant start: a fresh AppDomain whose coordinator reads the settings folder.
		private CSCoordinator StartAttendant()
		{
			CSCoordinator coordinator = Create<CSCoordinator>("Attendant");
			// Init reports success as a bool; asserting it makes a folder that could not be read
			// fail here rather than at a later getter.
			Assert.True(coordinator.Init(dir));
			return coordinator;
		}

		private static XmlElement Element(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document.DocumentElement;
		}

		[Fact]
		public void SectionSavedIsReadBackAfterRestart()
		{
			CSCoordinator coordinator = StartAttendant();
			CSDatabases databases = coordinator.DalConnections;
			databases.Databases = new Database[] { new Database(DatabaseType.MSAccess, "Archive", true,
				Element("<AccessConfiguration><Path>a.mdb</Path></AccessConfiguration>"), Element("<AccessConfiguration><Path>b.mdb</Path></AccessConfiguration>")) };
			databases.ActiveDatabase = 0;
			// The changed section is assigned back through the setter, and the test relies on that
			// step to store it.
			coordinator.DalConnections = databases;
			CSOther other = coordinator.Other;
			other.AdminEmail = "admin@example.com";
			coordinator.Other = other;

			// domains[0] is the first coordinator's domain. Clearing the list afterwards keeps
			// Dispose from unloading it a second time, which would throw.
			AppDomain.Unload((AppDomain)domains[0]);
			domains.Clear();
			coordinator = StartAttendant();

			Assert.Equal("admin@example.com", coordinator.Other.AdminEmail);
			Database database = coordinator.DalConnections.Databases[0];
			Assert.Equal(0, coordinator.DalConnections.ActiveDatabase);
			// the DAL builder key that DalSettings.xml names
			Assert.Equal("Access", database.Type.ToString());
			// The first XmlElement passed to the Database constructor comes back as ConfigArchive,
			// and the second as ConfigBrowse, both with identical outer XML.
			Assert.Equal("<AccessConfiguration><Path>a.mdb</Path></AccessConfiguration>", database.ConfigArchive.OuterXml);
			Assert.Equal("<AccessConfiguration><Path>b.mdb</Path></AccessConfiguration>", database.ConfigBrowse.OuterXml);
		}

		[Fact]
		public void SubscriberInAnotherAppDomainIsToldOfTheChange()
		{
			Attendant attendant = Create<Attendant>("Attendant");
			CSCoordinator coordinator = attendant.Start(dir);
			Subscriber subscriber = Create<Subscriber>("Plugin");
			// Start needs attendant.Url, which is set only inside attendant.Start, so the order of
			// these calls matters.
			subscriber.Start(attendant.Url);

			CSDbPool pool = coordinator.PoolConnections;
			pool.Databases = new PoolDatabase[] { new PoolDatabase(Element("<MSSqlConfiguration><Server>a</Server></MSSqlConfiguration>"), null, DatabaseType.MSSql, true, "Pool1", 1) };
			// Assigning the section fires SettingsChanged in the Plugin domain. The handler
			// formats it as the section name, a space, and the first pool database's archive XML.
			coordinator.PoolConnections = pool;

			// the subscriber reads the section back through its own proxy when told
			Assert.Equal("DatabasePool <MSSqlConfiguration><Server>a</Server></MSSqlConfiguration>", subscriber.WaitForChange(20000));
		}

		[Fact]
		public void RollbackSaveLeavesStoredSettingsAsTheyWere()
		{
			CSCoordinator coordinator = StartAttendant();
			CSLicensing licensing = coordinator.Licensing;
			licensing.Key = "first";
			coordinator.Licensing = licensing;

			// While saving is suspended, the getter still returns the stored key. The assertion on
			// "first" before RollbackSave checks exactly that.
			coordinator.SuspendSave();
			licensing.Key = "second";
			coordinator.Licensing = licensing;
			CSOther other = coordinator.Other;
			other.SmtpPort = 2525;
			coordinator.Other = other;
			Assert.Equal("first", coordinator.Licensing.Key);
			// Rollback discards both pending sections. No Other file is written, and SmtpPort
			// reads as 25 without one.
			coordinator.RollbackSave();

			Assert.Equal("first", coordinator.Licensing.Key);
			Assert.Equal(25, coordinator.Other.SmtpPort);
			Assert.False(File.Exists(Path.Combine(dir, "BradaTro.Configuration.Other.xml")));

			coordinator.SuspendSave();
			coordinator.Licensing = licensing;
			coordinator.Other = other;
			// The same modified objects, reassigned under a new suspension, take effect only once
			// CommitSave runs.
			coordinator.CommitSave();
			Assert.Equal("second", coordinator.Licensing.Key);
			Assert.Equal(2525, coordinator.Other.SmtpPort);
		}

		[Fact]
		public void UnreadableSectionReachesCallerAsConfigurationException()
		{
			CSCoordinator coordinator = StartAttendant();
			// The truncated XML is written after Init has succeeded, so the failure comes from
			// reading the section on demand.
			File.WriteAllText(Path.Combine(dir, "BradaTro.Configuration.Security.xml"), "<CSSecurity><KeyType>");

			ConfigurationException e = Assert.Throws<ConfigurationException>(delegate { CSSecurity security = coordinator.Security; });
			Assert.Equal((int)ConfigurationError.LoadFailed, e.GetMessageEventLogID());
		}

		/// <summary>
		/// The Attendant's part: publish the coordinator on a tcp channel on this machine.
		/// </summary>
		public class Attendant : MarshalByRefObject
		{
			public string Url;

			public CSCoordinator Start(string dir)
			{
				Hashtable properties = new Hashtable();
				properties["port"] = 0;
				properties["bindTo"] = "127.0.0.1";
				properties["machineName"] = "127.0.0.1";
				BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
				// The Full filter level lets the server deserialize object references and
				// delegates sent by callers; the default Low level rejects them.
				formatter.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
				TcpServerChannel channel = new TcpServerChannel(properties, formatter);
				ChannelServices.RegisterChannel(channel, false);

				CSCoordinator coordinator = new CSCoordinator();
				coordinator.Init(dir);
				// Marshal publishes this existing instance, so every proxy to CSCoordinator.rem
				// reaches the coordinator returned below.
				RemotingServices.Marshal(coordinator, "CSCoordinator.rem");
				Url = channel.GetUrlsForUri("CSCoordinator.rem")[0];
				return coordinator;
			}
		}

		/// <summary>
		/// A plug-in's part: a client of the published coordinator that subscribes to changes.
		/// </summary>
		public class Subscriber : MarshalByRefObject
		{
			private CSNotifications notifications;
			/// <summary>
			/// The handler runs on a remoting thread while WaitForChange runs on the test's thread,
			/// which is why the queue is synchronized.
			/// </summary>
			private Queue changes = Queue.Synchronized(new Queue());
			private AutoResetEvent changed = new AutoResetEvent(false);

			public void Start(string url)
			{
				ChannelServices.RegisterChannel(new TcpClientChannel(), false);
				// After this registration, CSCoordinator instances created in this domain are
				// proxies to the published coordinator at url.
				RemotingConfiguration.RegisterWellKnownClientType(typeof(CSCoordinator), url);
				notifications = CSCoordinator.CreateNotifications();
				notifications.SettingsChanged += new SettingsChangedEventHandler(notifications_SettingsChanged);
			}

			private void notifications_SettingsChanged(object sender, SettingsEventArgs e)
			{
				PoolDatabase database = CSCoordinator.CreateInstance().PoolConnections.Databases[0];
				changes.Enqueue(e.SectionChanged.ToString() + " " + database.ConfigArchive.OuterXml);
				changed.Set();
			}

			public string WaitForChange(int timeout)
			{
				// WaitOne is skipped when a change is already queued. It returns early because an
				// AutoResetEvent that was set before the wait stays signalled. After the timeout,
				// the result is null and the caller's assertion fails.
				if (changes.Count == 0)
					changed.WaitOne(timeout, false);
				return changes.Count > 0 ? (string)changes.Dequeue() : null;
			}
		}
	}
}
