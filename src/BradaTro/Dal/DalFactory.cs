using System;
using System.IO;
using System.Xml;
using System.Data;
using System.Reflection;
using System.Diagnostics;
using System.Collections;

using BradaTro.Exceptions;

using BradaTro.CS;
using BradaTro.Dal.Elements;

namespace BradaTro.Dal
{
	/// <summary>
	/// Process-wide access point for the database layer. It loads the builders named in the
	/// settings file once, and loads central configuration on demand until a change notification
	/// drops it.
	/// </summary>
	public class DalFactory : IDisposable
	{
		#region fields

		private static DalFactory	INSTANCE				= null;

		private CSCoordinator		 configuration		= null;
		private CSNotifications	notifications		= null;
		private CSDatabases				csDatabases		= null;

		private bool									archiverMode		= false;
		private string								configDir				= null;

		private Hashtable						 builders				= null;

		private const string				 _cat					= "DalFactory";
		private const string				 settingsFile = "DalSettings.xml";

		#endregion


		#region factory

		public static DalFactory CreateInstance(string configDir, bool archiverMode)
		{
			return CreateInstance(configDir, archiverMode, true);
		}

		public static DalFactory CreateInstance(string configDir, bool archiverMode, bool loadConfig)
		{
			// Once an instance exists, later arguments are ignored. The first caller's directory
			// and mode stay in effect until Dispose clears the static reference.
			if (INSTANCE != null)
			{
				return INSTANCE;
			}

			// create new instance
			INSTANCE = new DalFactory(configDir, archiverMode, loadConfig);

			return INSTANCE;
		}

		#endregion

		#region notifications

		public event System.EventHandler ConfigurationReset;

		#endregion

		#region constructor, dispose

		internal DalFactory(string configDir, bool archiverMode, bool loadConfig)
		{
			this.configDir = configDir;

			string settings = Path.Combine(configDir, settingsFile);

			Trace.WriteLine("Initializing from: " + configDir,	_cat);

			// read config
			SettingsDS = new DalSettings();

			try
			{
				// SettingsDS must be filled before LoadComponents enumerates its builder rows.
				// Only IO and XML failures are wrapped as FactoryFailed; anything else propagates
				// unchanged.
				SettingsDS.ReadXml(settings, XmlReadMode.IgnoreSchema);
				LoadComponents();
			}
			catch (IOException ioe) 
			{
				Trace.WriteLine("Error: Load settings IO - " + ioe.Message, _cat);
				throw new DalException(DalError.FactoryFailed, ioe);
			}
			catch (XmlException xmle)
			{
				Trace.WriteLine("Error: Load settings Format - " + xmle.Message, _cat);
				throw new DalException(DalError.FactoryFailed, xmle);
			}

			Trace.WriteLine("Loading current configuration", _cat);

			// Must be set before LoadConfiguration, which reads it to decide whether to set the
			// channel property.
			this.archiverMode = archiverMode;
			Trace.WriteLine("Archiver mode: " + archiverMode, _cat);

			// With loadConfig false, the first AssureConfiguration call loads the configuration.
			if (loadConfig)
			{
				LoadConfiguration();
			}

			disposed = false;

			Trace.WriteLine("Initializing completed", _cat);
		}
				
		#endregion


		#region configuration (client library)

		public void AssureConfiguration()
		{
			Trace.WriteLine("Assure configuration", _cat);

			// only one thread can check for client initialization
			// at a time
			lock (this)
			{
				// if client is NOT initialized
				if (configuration == null)
				{
					LoadConfiguration();
				}
			}
		}
		
		public void ResetConfiguration()
		{
			Trace.WriteLine("Reset configuration", _cat);

			UnloadConfiguration();
		}

		#endregion

		#region code for internal initialization and uninitialization of configuration


		// initialize client library located on priavte variable configuration
		private void LoadConfiguration()
		{
			Trace.WriteLine("Load configuration", _cat);

			try
			{
				configuration = CSCoordinator.CreateInstance();

				if (archiverMode)
				{
					// we need to channels marked as "internal_channels"
					// (in config file) to listen at the same URL
					System.Collections.IDictionary props =
						IXROREL.Remoting.ChannelSinkProperties.Get(configuration);

					props["internal_calls"] = true;
				}

				csDatabases			 = configuration.DalConnections;

				// get notification class and register for event changes
				// station descriptions
				notifications		 = CSCoordinator.CreateNotifications();

				// register for notifications
				notifications.SettingsChanged +=
					new SettingsChangedEventHandler(
						notifications_SettingsChanged);
			}
			catch (ConfigurationException eInit)
			{
				Trace.WriteLine("Error-Init. Cannot load configuration: " + eInit.Message, _cat);
				throw new DalException(DalError.FactoryFailed, eInit);
			}
		}

		// uninitialize cleint library and releases references and event handlers
		private void UnloadConfiguration()
		{
			Trace.WriteLine("Unload configuration", _cat);

			// make sure that all shared data will be single access
			// if two threads will attempt to unload client
			// at a time, we must guarantee, that unloading proceeds once
			lock (this)
			{
				// if client is initialized
				if (configuration != null)
				{
					// A failed detach is only logged, so the references below are still cleared.
					try
					{
						// unregister for notifications
						notifications.SettingsChanged -=
							new SettingsChangedEventHandler(
								notifications_SettingsChanged);
					}
					catch
					{
						Trace.WriteLine("Warning: Event detach failed", _cat);
					}

					// Clearing configuration is what makes the next AssureConfiguration reload.
					csDatabases		= null;
					notifications	= null;
					configuration = null;
				}
			}
		}
		#endregion

		#region builder management


		private void LoadComponents()
		{
			Trace.WriteLine("Load builders", _cat);

			builders = new Hashtable();

			String productPath  = System.Configuration.ConfigurationSettings.
				AppSettings["ProductPath"];

			foreach (DalSettings.DalBuilderRow builderRow in 
				SettingsDS.DalBuilder)
			{
				string path = builderRow.Path;

				// If the file is not found under ProductPath, it is taken from beside this
				// assembly (its original place, also when shadow-copied).
				if (productPath != null && File.Exists(Path.Combine(productPath, path)))
				{
					// XML contains relative path and running in product
					// (not dev)
					path = Path.Combine(productPath, path);
				}
				else
				{
					path = Path.Combine(Path.GetDirectoryName(
						new Uri(typeof(IDalBuilder).Assembly.CodeBase).LocalPath), path);
				}

				Assembly builderAssemb;

				try
				{
					Trace.WriteLine("Loading builder from: " + path, _cat);
					// Only IO failures skip the entry here. A failed builder never stops the loop,
					// so the factory can end up with no builders.
					builderAssemb = Assembly.LoadFrom(path);
				}
				catch (IOException ioe)
				{
					Trace.WriteLine("Warning: Cannot load DAL buider, IO: " + ioe.Message, _cat);
					continue;
				}

				Trace.WriteLine("LoadComponents. Assembly loaded: " + path,
					_cat);

				// create a type definition of a object we want to have
				Type builderType = builderAssemb.GetType(
					builderRow.BuilderObject);
				
				if (builderType == null)
				{
					Trace.WriteLine(
						"Warning-LoadComponents. Type not found: " + 
						builderRow.BuilderObject + ", assembly: " + path, _cat);
					continue;
				} 
				else if (!typeof(IDalBuilder).IsAssignableFrom(builderType))
				{
					Trace.WriteLine(
						"Warning-LoadComponents. Type not supported: " + 
						builderRow.BuilderObject + ", assembly: " + path, _cat);
					continue;
				}

				// now create the object with specified type and assign it
				// to builders (inside instantinate it)
				Trace.WriteLine(
					"LoadComponents. Create object: " + path + ", " + 
					builderRow.BuilderObject, _cat);

				// get DalBuilder and initialize it
				try
				{
					// The cast cannot yield null, because the type was checked against IDalBuilder
					// above.
					IDalBuilder builder =
						Activator.CreateInstance(builderType) 
						as IDalBuilder;

					// initialize dal builder
					Trace.WriteLine("LoadComponents. Initialize builder",
						_cat);
					// A builder that refuses Init is not registered, so its type later fails with
					// BuilderNotFound.
					if (!builder.Init(configDir))
					{
						Trace.WriteLine(
							"Warning: LoadComponents. Cannot initialize: " + 
							path + ", " + builderRow.BuilderObject, _cat);

						continue;
					}

					// register builder to the table
					builders[builderRow.Type] = builder;

					Trace.WriteLine(
						"LoadComponents. Component initialized OK",
						_cat);
				}
				catch (Exception e)
				{
					Trace.WriteLine(
						"Warning: LoadComponents. Cannot instantiate builder: " + 
						path + ", " + builderRow.BuilderObject + " error: " + 
						e.Message, _cat);
				}
				catch
				{
					Trace.WriteLine(
						"Warning: LoadComponents. Cannot instantiate builder: UNKNOWN", 
						_cat);
				}
			}
		}

		#endregion



		#region configuration change notifications

		private void notifications_SettingsChanged(object sender,
			SettingsEventArgs e)
		{
			try
			{
				// Only changes to the DAL connections section drop the configuration. It is
				// unloaded before listeners run, so a listener that calls back in triggers a fresh
				// load.
				if (e.SectionChanged == CSType.DALConnections)
				{
					// notify listeners, that settings changed
					Trace.WriteLine("SettingsChanged", _cat);
					UnloadConfiguration();

					// notify about configuration reset
					OnConfigurationReset();
				}
			}
			catch (ConfigurationException ex)
			{
				Trace.WriteLine("Error: SettingsChanged - " + ex.Message, _cat);
			}
		}

		#endregion

		#region event invocation

		private void OnConfigurationReset()
		{
			// With no listeners attached, nothing is raised.
			if (ConfigurationReset != null)
			{
				ConfigurationReset(this, new EventArgs());
			}
		}

		#endregion


		#region common IDalFactory

		// return connection IDs and names
		public DalConnectionName[] GetConnectionsList()
		{
			Trace.WriteLine("GetConnectionsList", _cat);

			// make sure configuration is loaded
			AssureConfiguration();

			// create list extensible
			ArrayList list = new ArrayList();

			// The ID is the position in Databases, counting hidden entries, so IDs can have gaps.
			// For example, with A visible, B hidden and C visible, the IDs returned are 0 and 2.
			for (int i = 0; i < csDatabases.Databases.Length; i++)
			{
				Database currentConnection = csDatabases.Databases[i];

				Trace.WriteLine("Connection: " + currentConnection.DatabaseName, _cat);

				if (currentConnection.Visible)
				{
					// for each database add equivalent element to the list
					list.Add(new DalConnectionName(i, currentConnection));
				}
				else
				{
					Trace.WriteLine("Connection is invisible", _cat);
				}
			}

			Trace.WriteLine("GetConnectionsList. Connections found: " + list.Count,
				_cat);

			return (DalConnectionName[])list.ToArray(typeof(DalConnectionName));
		}

		// return ID of currently active database
		public int GetActiveConnectionId()
		{
			Trace.WriteLine("GetActiveConnectionId", _cat);

			// make sure configuration is loaded
			AssureConfiguration();

			// Returned as stored; it is not checked against the database range or visibility.
			return csDatabases.ActiveDatabase;
		}

		// create a new disconnected connection object from given settings
		private IDalConnection CreateConnection(string type, string configString, 
			int connectionId)
		{
			Trace.WriteLine("CreateConnection, type=" + type, _cat);

			IDalBuilder concreteBuilder =  (IDalBuilder)builders[type];

			if (concreteBuilder == null)
			{
				Trace.WriteLine("Warning: CreateConnection: builder does not exist: "
					+ type, _cat);

				throw new DalException(DalError.BuilderNotFound);
			}

			// ask builder to create new Connection
			try
			{
				IDalConnection connection = concreteBuilder.CreateConnection(
					configString, connectionId);

				Trace.WriteLine("Connection is ready: " + connection.GetType(), _cat);

				return connection;
			}
			catch (DalException)
			{
				// rethrow exception, if builder already thrown it
				throw;
			}
			catch (Exception eInit)
			{
				Trace.WriteLine("Error: Cannot create connection - " + eInit, _cat);
				throw new DalException(DalError.BuilderFailed, eInit);
			}
			catch
			{
				Trace.WriteLine("Error: Cannot create connection UNKNOWN", _cat);
				throw new DalException(DalError.Unknown);
			}
		}

		// create a new disconnected connection object from given settings
		public IDalConnection CreateConnection(string type, string configString)
		{
			// -1 marks a connection not tied to a configured database ID.
			return CreateConnection(type, configString, -1);
		}

		// create a new disconnected connection object for specified database ID
		public IDalConnection CreateConnection(int connectionId)
		{
			Trace.WriteLine("CreateConnection. ID=" + connectionId, _cat);

			// make sure configuration is loaded
			AssureConfiguration();

			// check if ID is ok
			if (connectionId < 0 || connectionId >= csDatabases.Databases.Length)
			{
				throw new ArgumentException("connectionId");
			}

			DatabaseType type				= csDatabases.Databases[connectionId].Type;
			string				configString;

			// Archiver mode uses the archive settings of the database, otherwise the browse
			// settings.
			if (archiverMode)
			{
				configString = csDatabases.Databases[connectionId].ConfigArchive.
					OuterXml;
			}
			else
			{
				configString = csDatabases.Databases[connectionId].ConfigBrowse.
					OuterXml;
			}

			return CreateConnection(type.ToString(), configString, connectionId);
		}

		#endregion


		#region common IDalFactory - test

		// create a new disconnected test object from given settings
		// type = type of builder - based on configuration XML
		public IDalTest CreateTest(string type, string configString)
		{
			Trace.WriteLine("CreateConnection. type=" + type, _cat);

			IDalBuilder concreteBuilder =  (IDalBuilder)builders[type];

			if (concreteBuilder == null)
			{
				Trace.WriteLine("Warning: CreateTest: builder does not exist: "
					+ type, _cat);

				throw new DalException(DalError.BuilderNotFound);
			}

			// ask builder to create new test
			try
			{
				IDalTest test = concreteBuilder.CreateTest(configString);

				Trace.WriteLine("Test is ready: " + test.GetType(), _cat);

				return test;
			}
			catch (DalException)
			{
				throw;
			}
			catch (Exception eInit)
			{
				Trace.WriteLine("Error: Cannot create test - " + eInit.Message, _cat);
				throw new DalException(DalError.BuilderFailed, eInit);
			}
			catch
			{
				Trace.WriteLine("Error: Cannot create test UNKNOWN", _cat);
				throw new DalException(DalError.Unknown);
			}
		}

		// create a new disconnected test object for specified database ID
		public IDalTest CreateTest(int connectionId)
		{
			Trace.WriteLine("CreateTest. ID=" + connectionId, _cat);

			// make sure configuration is loaded
			AssureConfiguration();

			// check if ID is ok
			if (connectionId < 0 || connectionId >= csDatabases.Databases.Length)
			{
				throw new ArgumentException("connectionId");
			}

			DatabaseType type				= csDatabases.Databases[connectionId].Type;
			string				configString;

			if (archiverMode)
			{
				configString = csDatabases.Databases[connectionId].ConfigArchive.
					OuterXml;
			}
			else
			{
				configString = csDatabases.Databases[connectionId].ConfigBrowse.
					OuterXml;
			}

			return CreateTest(type.ToString(), configString);
		}

		#endregion


		#region implement IDisposable

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// The finalizer passes false and skips unloading, leaving the notification objects
				// untouched.
				if (disposing)
				{
					UnloadConfiguration();
				}
			}

			disposed = true;

			// make sure, that the static reference will be discarded
			// however, the clients might hold it anyway :)
			INSTANCE = null;
		}

		#endregion

		#region other

		/// <summary>
		/// Starts true and is cleared only as the constructor's last step, so an object whose
		/// constructor threw never unloads from its finalizer.
		/// </summary>
		private bool disposed = true;

		private DalSettings	SettingsDS = null;

		~DalFactory()
		{
			Dispose(false);
		}

		#endregion
	}
}
