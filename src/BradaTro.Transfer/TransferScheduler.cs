/*
 * Runs a background worker that periodically asks a DLE COM component to transfer data out of the
 * currently active database. Init resolves the settings directory, configures remoting, reads the
 * cycle interval and creates the DLE instance; Start then obtains the configuration, notification
 * and authentication services and launches the worker thread. Each cycle reads the active
 * database's archive configuration, turns it into connection arguments and calls Transfer, passing
 * this object as the callback. Stop sets the shared stopEvent, asks DLE to kill a running
 * transfer, and joins or aborts the worker, so Init must succeed before Start, and Stop does
 * nothing until Start has created the event.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using BradaTro.CS;
using BradaTro.Ada.Security;
using BradaTro.Dle;
using BradaTro.Exceptions;
using BradaTro.Dal;

namespace BradaTro.Transfer
{
	public class TransferScheduler : MarshalByRefObject, IXROREL.Svc.IServicePlugin, IDisposable, BradaTro.Dle.DLECallBack, BradaTro.Dle.IDLECallBack
	{
		private const string _cat = "TransferScheduler";

		private IXROREL.Svc.IServiceHost hsParent = null;

		private const string pluginName = "TransferScheduler";
		private const string configFile ="TransferSettings.xml";

		/// <summary>
		/// Fixed DLE arguments: the instance number goes to Initialize, while the database id and
		/// the two type codes go to each Transfer call.
		/// </summary>
		private const int LANDETRO_DLE_INSTANCE_ARCHIVER = 40;
		private const string LANDETRO_DLE_DB_ID_ARCHIVER = "8F58E9CA-31C2-4528-8CE9-93CD07927522";
		private const int V_DLE_ACCESS = 0;
		private const int V_DLE_SQL = 1;

		private string configDir;

		/// <summary>
		/// Starts true so that a Dispose after a failed or skipped Init releases nothing; only the
		/// last step of a successful Init clears it.
		/// </summary>
		private bool disposed = true;
		/// <summary>
		/// Set in Start only when the TransferForceGC app setting is exactly the string "true"; any
		/// other value or a missing key leaves it false.
		/// </summary>
		private bool forceGC = false;

		// additional services
		private CSCoordinator configuration;
		private CSNotifications notifications;
		private CSDatabases databases;
		private AdaAuthentication ada;

		/// <summary>
		/// Worker thread and stop signal are shared by Start, Stop, Processing and Dispose; Start
		/// creates a fresh event each time it runs.
		/// </summary>
		private Thread workingProcess;
		private ManualResetEvent stopEvent;
		/// <summary>
		/// Wait between transfer cycles, from the first settings row's Interval in minutes, e.g.
		/// Interval 15 gives a 15-minute wait.
		/// </summary>
		private TimeSpan schedule;

		// DLE is not usefull to be a user so create it directly
		private DLEManageClass dle;

		[ MTAThread ]
		static void Main(string[] args)
		{
			TransferScheduler ts = new TransferScheduler();
			if (!ts.Init( null ))
				return;
			ts.Start();

			Console.WriteLine( "The host application is currently running. Press Enter to exit." );
			Console.ReadLine();

			ts.Stop();
		}

		public TransferScheduler()
		{
		}

		/// <summary>
		/// Returns false after tracing, and logging when a host exists, for remoting or settings
		/// failures, but a DLE COM failure is thrown as a TransferException instead.
		/// </summary>
		public bool Init(IXROREL.Svc.IServiceHost host)
		{
			Trace.WriteLine( "Init", pluginName );

			hsParent = host;

			// get current settings directory
			if(host!=null)
			{
				configDir = host.GetConfigDir();
			}
			else
			{
				// Without a host the directory comes from the SettingsDir app setting, or failing
				// that the application base directory.
				string sInstallDir = ConfigurationSettings.AppSettings[ "SettingsDir" ];
				if( sInstallDir != null )
				{
					configDir = sInstallDir;
				}
				else
				{
					configDir = AppDomain.CurrentDomain.BaseDirectory;
				}
			}

			// configure remoting
			try
			{
				// Applies the channels declared in the application's config file; only a
				// RemotingException is handled here.
				RemotingConfiguration.Configure( AppDomain.CurrentDomain.SetupInformation.ConfigurationFile );
			}
			catch( RemotingException err )
			{
				Trace.WriteLine( "Error - Cannot configure remoting: " + err.Message , pluginName );

				if( hsParent != null )
				{
					hsParent.LogException( GetPluginName(), new TransferException( TransferError.InitFailed, err ) );
				}

				return false;
			}

			// read local settings
			try
			{
				string fileName = Path.Combine( configDir, configFile );
				Trace.WriteLine( "Start. Loading settings from: " + fileName, pluginName );

				TransferSettings settings = new TransferSettings();
				settings.ReadXml( fileName, XmlReadMode.IgnoreSchema );
				
				// An empty Settings table makes this index throw, which the general Exception
				// handler below turns into an InitFailed log and a false result.
				schedule = TimeSpan.FromMinutes( settings.Settings[ 0 ].Interval );
			}
			catch( IOException err )
			{
				Trace.WriteLine( "Error - Cannot read settings. IO: " + err.Message, pluginName );
				if( hsParent != null ) 
				{
					hsParent.LogException( GetPluginName(), new TransferException( TransferError.InitFailed, err ) );
				}
				return false;
			}
			catch( Exception err )
			{
				Trace.WriteLine( "Error - Cannot read settings. Format: " + err.Message, pluginName );
				if( hsParent != null ) 
				{
					hsParent.LogException( GetPluginName(), new TransferException( TransferError.InitFailed, err ) );
				}
				return false;
			}
			catch
			{
				Trace.WriteLine( "Error - Cannot read settings: UNKNOWN", pluginName );
				if( hsParent != null ) 
				{
					hsParent.LogException( GetPluginName(), new TransferException( TransferError.InitFailed ) );
				}
				return false;
			}

			// create new copy of DLE instance (this is exe not a service so we cannot use current instance from dle.dll)
			Trace.WriteLine( "Creating DLE instance", pluginName );
			string file = ConfigurationSettings.AppSettings[ "ProductPath" ];
			file = Path.Combine( file, "registrykey.ini" );
			try
			{
				Trace.WriteLine( "Initializing DLE from: " + file, pluginName );
				dle = new DLEManageClass();
				dle.Initialize( file, LANDETRO_DLE_INSTANCE_ARCHIVER );
				Trace.WriteLine( "DLE initialized ok", pluginName );
			}
			catch( COMException err ) 
			{
				Trace.WriteLine( "Error: failed to initialize DLE. Message:" + err.Message, pluginName );
				dle = null;
				// dle is cleared before throwing, and disposed stays true, so a later Dispose does
				// not try to release a COM object.
				throw new TransferException( TransferError.InitFailed, err );
			}

			disposed = false;
			return true;
		}

		/// <summary>
		/// Needs Init first for schedule and dle; a configuration or security failure returns false
		/// before any thread is started.
		/// </summary>
		public bool Start()
		{
			Trace.WriteLine( "Start", pluginName );

			Trace.WriteLine( "Loading configuration", pluginName );
			try
			{
				configuration = CSCoordinator.CreateInstance();
				IDictionary channelProperties = IXROREL.Remoting.ChannelSinkProperties.Get( configuration );
				channelProperties[ "internal_calls" ] = true;

				databases = configuration.DalConnections;
				
				notifications = CSCoordinator.CreateNotifications();
				// Keeps databases current when the DAL connection settings change; Stop detaches
				// this handler.
				notifications.SettingsChanged += new SettingsChangedEventHandler( csc_SettingsChanged );
			}
			catch( BradaTro.Exceptions.ConfigurationException err ) 
			{
				Trace.WriteLine( "Error-Init. Cannot load configuration: " + err.Message , pluginName );
				if( hsParent != null )
				{
					hsParent.LogException( GetPluginName(), err );
				}

				return false;
			}

			try
			{
				ada = AdaAuthentication.CreateInstance();
				IDictionary channelProperties = IXROREL.Remoting.ChannelSinkProperties.Get( ada );
				channelProperties[ "internal_calls" ] = true;
			}
			catch( AdaException err ) 
			{
				Trace.WriteLine( "Error-Init. Cannot initialize security: " + err.Message , pluginName );
				if( hsParent != null )
				{
					hsParent.LogException( GetPluginName(), err );
				}

				return false;
			}

			// read additional settings
			if( ConfigurationSettings.AppSettings[ "TransferForceGC" ] == "true" ) 
			{
				forceGC = true;
			}
			Trace.WriteLine( "Starting worker thread, interval=" + schedule.TotalMinutes, pluginName );
			stopEvent = new ManualResetEvent( false );
			workingProcess = new Thread( new ThreadStart( Processing ) );
			// Start does not wait for the worker; the first transfer runs only after the startup
			// offset plus one full interval.
			workingProcess.Start();

			return true;
		}

		/// <summary>
		/// Order matters: the event is set first so the worker's waits return, then KillTransfer so
		/// a running Transfer call can end, then a join of up to three seconds before Abort.
		/// </summary>
		public void Stop()
		{
			Trace.WriteLine( "Stop", pluginName );

			if( stopEvent != null )
			{
				stopEvent.Set();

				// try to abort worker thread
				if( dle != null )
				{
					try
					{
						// A failure to set the kill flag is only traced, and shutdown goes on.
						dle.KillTransfer = 1;
					}
					catch
					{
						Trace.WriteLine( "Warning: failed to kill dle", pluginName );
					}
				}

				if( workingProcess != null )
				{
					// give user chance to wake it up and stop
					if( workingProcess.Join( TimeSpan.FromSeconds( 3 ) ) )
					{
						Trace.WriteLine( "Thread stoped", pluginName );
					}
					else
					{
						Trace.WriteLine( "Terminating thread", pluginName );
						workingProcess.Abort();
					}
				}

				workingProcess = null;

				try
				{
					// A new delegate built from the same target and method matches the one added
					// in Start, so removal works; any failure here is traced and ignored.
					notifications.SettingsChanged -= new SettingsChangedEventHandler( csc_SettingsChanged );
				}
				catch
				{
					Trace.WriteLine( "Warning: Event detach failed", pluginName );
				}

				Trace.WriteLine( "Full stop", pluginName );
			}
		}

		public string GetPluginName()
		{
			return( pluginName );
		}

		/// <summary>
		/// Timing example: TransferTimeout "30" and a 10-minute schedule put the first transfer
		/// 10.5 minutes after Start, and later ones every 10 minutes after the previous cycle ends.
		/// </summary>
		private void Processing()
		{
			// get start offset 
			int offset = 0;
			string offsetSetting = ConfigurationSettings.AppSettings[ "TransferTimeout" ];
			if( offsetSetting != null )
			{
				offset = Convert.ToInt32( offsetSetting );
			}

			Trace.WriteLine( "Worker thread started. Wait " + offset + " seconds ", pluginName );

			if( stopEvent != null )
			{
				// sleep initial interval
				if( stopEvent.WaitOne( TimeSpan.FromSeconds( offset ), false ) )
				{
					Trace.WriteLine( "Shutting down worker thread", pluginName );
					return;
				}

				// loop until stop event appear
				while( ! stopEvent.WaitOne( schedule, false ) )
				{
					Trace.WriteLine( "Processing. Start", pluginName );
					try
					{
						// get db connection
						int active = databases.ActiveDatabase;
						if( active == -1 )
						{
							Trace.WriteLine( "Warning: Active database is not set", pluginName );
							// continue goes back to the wait, so the active database is checked
							// again after the next interval.
							continue;
						}

						// get connection settings
						Database dal = databases.Databases[ active ];

						// check if signaled
						if(stopEvent.WaitOne( 0, true ) == true)
						{
							Trace.WriteLine( "Stop requested!", pluginName );
							break;
						}

						// fill data
						string DBId = LANDETRO_DLE_DB_ID_ARCHIVER;
						int DBType = V_DLE_ACCESS;

						// access
						string DBFilePath = "";

						// sql
						string DBServer = "";
						string DBDatabase = "";
						string DBUser = "";
						string DBPassword = "";
						int DBAuthenticationType = 0;

						// The archive configuration XML is deserialized into the typed
						// configuration that matches dal.Type.
						try
						{
							// Any other database type leaves DBType at V_DLE_ACCESS, with empty
							// connection strings, and Transfer is still called.
							switch( dal.Type )
							{
								case DatabaseType.Access:
								{
									Trace.WriteLine( "Database is MS Access", pluginName );
									DBType = V_DLE_ACCESS;
									XmlSerializer ser = new XmlSerializer( typeof( BradaTro.Dal.AccessConfiguration ) );
									StringReader sr = new System.IO.StringReader( dal.ConfigArchive.OuterXml );
									BradaTro.Dal.AccessConfiguration conf = (BradaTro.Dal.AccessConfiguration) ser.Deserialize( sr );

									DBFilePath = conf.File;
									break;
								}
								case DatabaseType.MSSql:
								{
									Trace.WriteLine( "Database is MSSQL", pluginName );
									DBType = V_DLE_SQL;
									XmlSerializer ser = new XmlSerializer( typeof( BradaTro.Dal.MSSqlConfiguration ) );
									StringReader sr = new System.IO.StringReader( dal.ConfigArchive.OuterXml );
									BradaTro.Dal.MSSqlConfiguration conf = (BradaTro.Dal.MSSqlConfiguration) ser.Deserialize( sr );

									DBServer = conf.Server;
									DBDatabase = conf.Database;
									DBUser = conf.Login;
									DBPassword = conf.Password;

									if( conf.AuthenticationType != MSSqlAuthentication.SqlServer )
									{
										// 0 is kept only for an SQL Server login. Every other
										// authentication type is passed as -1.
										DBAuthenticationType = -1;
									}

									break;
								}
							}
						}
						catch( System.Xml.XmlException err )
						{
							Trace.WriteLine( "Error: Cannot parse config string", pluginName );
							throw new TransferException( TransferError.SettingsLoadFailed, err );
						}
						catch( System.InvalidOperationException err )
						{
							Trace.WriteLine( "Error: Cannot parse config string", pluginName );
							throw new TransferException( TransferError.SettingsLoadFailed, err );
						}

						// start DLE
						Trace.WriteLine( "Calling DLE.Transfer", pluginName );
						try
						{
							// Passes this object as the DLE callback; the callback member it
							// implements is GetOwnerNameHashValue.
							dle.Transfer( DBId, DBType, DBFilePath, DBServer, DBDatabase, DBUser, DBPassword, DBAuthenticationType, this );
						}
						catch( COMException err ) 
						{
							Trace.WriteLine( "Error: failed to call DLE.Transfer. Message:" + err.Message, pluginName );
							// The DLE instance is kept, so the next cycle calls Transfer again.
							throw new TransferException( TransferError.TransferFailed, err );
						}

						Trace.WriteLine( "Processing. Finished", pluginName );

						// force cleanup if configured
						if( forceGC ) 
						{
							Trace.WriteLine( "Cleanup...", pluginName );
							GC.Collect();
							GC.WaitForPendingFinalizers();
							Trace.WriteLine( "Done", pluginName );
						}
					}
					catch( TransferException err )
					{
						Trace.WriteLine( "Error: " + err.Message, pluginName );
						if( hsParent != null )
						{
							hsParent.LogException( this, err );
						}
					}
					catch( Exception err ) 
					{
						Trace.WriteLine( "Error: Processing: " + err.Message, pluginName );
						if( hsParent != null )
						{
							hsParent.LogException( this, new TransferException( TransferError.TransferFailed, err ) );
						}
					}
					catch
					{
						Trace.WriteLine( "Error: Processing: UNKNOWN", pluginName );
						if( hsParent != null )
						{
							hsParent.LogException( this, new TransferException( TransferError.TransferFailed ) );
						}
					}
				}

				Trace.WriteLine( "Shutting down worker thread", pluginName );
			}
		}

		/// <summary>
		/// Suppresses finalization because the DLE object has already been released.
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Managed members, the thread and the event, are touched only when called from Dispose;
		/// the DLE object is released on both the Dispose and the finalizer path.
		/// </summary>
		protected void Dispose( bool disposing )
		{
			if( ! disposed )
			{
				if( disposing == true )
				{
					// dispose stuff
					if(workingProcess!=null)
					{
						// stop processing
						Stop();
					}

					// close events
					if(stopEvent!=null)
					{
						stopEvent.Close();
					}
				}

				// destroy DLE
				if( dle != null )
				{
					// decrement reference for parent class first
					int t = 0;
					// Releases repeatedly until the wrapper's reference count reaches zero; for a
					// non-COM object the count is taken as 0 and the loop ends.
					do
					{
						t = Marshal.IsComObject( dle ) ? Marshal.ReleaseComObject( dle ) : 0;
					}while( t > 0 );
					dle = null;
				}
			}

			// Set unconditionally so repeated calls do nothing.
			disposed = true;
		}

		~TransferScheduler()
		{
			// Passes false so only the DLE object is released, since other managed objects may
			// already be finalized.
			Dispose( false );
		}

		#region events
		/// <summary>
		/// Reacts only to the DALConnections section; the new databases reference is picked up by
		/// the worker on its next cycle.
		/// </summary>
		private void csc_SettingsChanged( object sender,SettingsEventArgs e )
		{
			try
			{
				if( e.SectionChanged == CSType.DALConnections )
				{
					Trace.WriteLine( "SettingsChanged", pluginName );
					databases = configuration.DalConnections;
				}
			}
			catch( BradaTro.Exceptions.ConfigurationException err ) 
			{
				Trace.WriteLine( "Error: SettingsChanged - " + err.Message, pluginName );
				if( hsParent != null )
				{
					hsParent.LogException( GetPluginName(), err );
				}
			}
		}
		#endregion

		// disable MBR lease
		public override object InitializeLifetimeService() 
		{
			// A null lease means the remoting infrastructure never expires this object while it is
			// in use as a callback.
			return null;
		}

		#region implemention

		/// <summary>
		/// Hashes the owner name through the authentication service created in Start; any failure
		/// is traced, logged to the host if present, and rethrown to the caller.
		/// </summary>
		public long GetOwnerNameHashValue( string Owner )
		{
			try
			{
				return (long) ada.HashString( Owner );
			}
			catch( AdaException err ) 
			{
				Trace.WriteLine( "Error-GetOwnerNameHashValue. Cannot resolve hash: " + err.Message , pluginName );
				if( hsParent != null )
				{
					hsParent.LogException( GetPluginName(), err );
				}

				throw;
			}
			catch( Exception err ) 
			{
				Trace.WriteLine( "Error-GetOwnerNameHashValue. Cannot resolve hash: " + err.Message , pluginName );
				if( hsParent != null )
				{
					hsParent.LogException( GetPluginName(), err );
				}

				throw;
			}
		}
		#endregion
	}
}
