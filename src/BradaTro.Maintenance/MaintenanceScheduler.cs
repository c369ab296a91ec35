/*
 * Runs periodic database maintenance, either inside a service host as a plugin or on its own as a
 * console program through Main. Init picks the settings directory, configures remoting and reads
 * the pass interval, the inactive-database ratio and the command timeout from
 * MaintenanceSettings.xml. Start then builds the DAL factory and launches a worker thread that
 * runs Processing. That thread waits on a ManualResetEvent it shares with Stop, and on each pass
 * it calls Maintenance on the active connection and, on some passes, on the others. Init must run
 * before Start, because Start and Processing use the values that Init stores.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting;
using System.Configuration;
using System.IO;

using LANDETRO.Common;

using IXROREL.Svc;

using BradaTro.Dal;
using BradaTro.Exceptions;

namespace BradaTro.Maintenance
{
	/// <summary>
	/// Deriving from MarshalByRefObject lets a caller in another AppDomain reach the plugin through
	/// a proxy.
	/// </summary>
	public class MaintenanceScheduler  : System.MarshalByRefObject, IServicePlugin, IDisposable
	{
		private const string _cat = "MaintenanceScheduler";
		private const string pluginName = "MaintenanceScheduler";
		private const string configFile = "MaintenanceSettings.xml";
		private string configDir;
		private BradaTro.Dal.DalFactory dalFactory = null;
		private bool forceGC = false;
		private Thread workingProcess = null;
		/// <summary>
		/// Once Stop sets this event it stays set, so every later wait by the worker returns at
		/// once.
		/// </summary>
		private ManualResetEvent stopEvent = null;
		private TimeSpan schedule;
		/// <summary>
		/// This is the pass ratio for non-active databases, and the modulo test in Processing uses
		/// it.
		/// </summary>
		private int inactiveDbRun;
		private TimeSpan commandTimeout;
		private IServiceHost hsParent=null;


		private bool disposed;


		/// <summary>
		/// Console main entry point.
		/// </summary>
		[MTAThread]
		static void Main(string[] args) 
		{
			// With a null host, Init takes the settings directory from the SettingsDir app
			// setting, or else from the application base directory.
			MaintenanceScheduler scheduler = new MaintenanceScheduler();

			if (!scheduler.Init(null))
				return;
			scheduler.Start();

			System.Console.WriteLine("The host application is currently running. Press Enter to exit.");
			System.Console.ReadLine();

			scheduler.Stop();
		}


		/// <summary>
		/// Plugin constructor.
		/// </summary>
		public MaintenanceScheduler()
		{
			// Disposed starts as true and only a successful Start clears it, so Dispose releases
			// nothing on an instance that never started.
			disposed = true;
		}


		/// <summary>
		/// Initializes this instance
		/// </summary>
		public bool Init(IServiceHost host)
		{
			Trace.WriteLine("Init", _cat);

			hsParent = host;

			if (host != null)
			{
				configDir = host.GetConfigDir();
			}
			else
			{
				string cfg = ConfigurationSettings.AppSettings["SettingsDir"];

				if (cfg != null)
				{
					configDir = cfg;
				}
				else
				{
					configDir = AppDomain.CurrentDomain.BaseDirectory;
				}
			}

			// Configure remoting
			try
			{
				// Remoting is configured from the current AppDomain's own configuration file, and
				// a RemotingException makes Init fail before any settings are read.
				RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			}
			catch (RemotingException rex)
			{
				Trace.WriteLine("Error - Cannot configure remoting: " + rex.Message, _cat);
				if (hsParent != null)
					hsParent.LogException(this.GetPluginName(), new MaintenanceException(MaintenanceError.InitFailed, rex));

				return false;
			}

			// Load settings
			try
			{
				string configPath = Path.Combine(configDir, configFile);

				Trace.WriteLine("Start. Loading settings from: " + configPath, _cat);

				MaintenanceSettings settings = new MaintenanceSettings();

				// The schema is ignored, so only the data in the file matters.
				settings.ReadXml(configPath, System.Data.XmlReadMode.IgnoreSchema);

				// Only the first settings row is used, and an empty table throws here, which makes
				// Init return false through the general catch. For example, Interval 5 gives a
				// five-minute schedule, which Start logs as 300 seconds.
				schedule = TimeSpan.FromMinutes(settings.Settings[0].Interval);
				inactiveDbRun = settings.Settings[0].InactiveDbRun;
				commandTimeout = TimeSpan.FromSeconds(settings.Settings[0].CommandTimeout);
			}
			catch (IOException ex)
			{
				Trace.WriteLine("Error - Cannot read settings. IO: " + ex.Message, _cat);
				if (hsParent != null)
					hsParent.LogException(this.GetPluginName(), new MaintenanceException(MaintenanceError.InitFailed, ex));

				return false;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Error - Cannot read settings. Format: " + ex.Message, _cat);
				if (hsParent != null)
					hsParent.LogException(this.GetPluginName(), new MaintenanceException(MaintenanceError.InitFailed, ex));

				return false;
			}
			catch
			{
				Trace.WriteLine("Error - Cannot read settings: UNKNOWN", _cat);
				if (hsParent != null)
					hsParent.LogException(this.GetPluginName(), new MaintenanceException(MaintenanceError.InitFailed));

				return false;
			}


			return true;
		}


		/// <summary>
		/// Start plugin processing
		/// </summary>
		public bool Start()
		{
			Trace.WriteLine("Start", _cat);

			
			Trace.WriteLine("Loading DAL", _cat);
			try
			{
                dalFactory = DalFactory.CreateInstance(configDir, true);
			}
			catch (DalException ex)
			{
				Trace.WriteLine("Error-Init. Cannot load DAL: " + ex.Message, _cat);
				if (hsParent != null)
					hsParent.LogException(this.GetPluginName(), ex);

				return false;
			}
			catch (BradaTro.Exceptions.ConfigurationException ex)
			{
				Trace.WriteLine("Error-Init. Cannot load configuration: " + ex.Message, _cat);
				if (hsParent != null)
					hsParent.LogException(this.GetPluginName(), ex);

				return false;
			}

			// The test is ordinal, so only the exact lowercase string "true" turns on forced
			// collection.
			if (ConfigurationSettings.AppSettings["MaintenanceForceGC"] == "true")
				forceGC = true;

			// Clearing the flag here means Dispose will stop the thread and release the event and
			// the factory.
			disposed = false;

			Trace.WriteLine("Starting worker thread, interval=" + schedule.TotalSeconds + " seconds, process inactive db every " 
				+ inactiveDbRun + " times, timeout: " + commandTimeout.TotalSeconds + " seconds", _cat);

			// A fresh, unset event is created on each Start, so the worker of this run is not
			// stopped by an event set by an earlier Stop.
			stopEvent = new ManualResetEvent(false);
			workingProcess = new Thread(new ThreadStart(Processing));
			workingProcess.Start();

			return true;
		}


		/// <summary>
		/// Stop plugin processing
		/// </summary>
		public  void Stop()
		{
			Trace.WriteLine("Stop", _cat);

            if (stopEvent != null)
            {
                // Setting the event wakes the worker from any of its waits, and the Join below
                // then gives it up to three seconds to leave its loop.
                stopEvent.Set();

                if (workingProcess != null)
                {
                    // wait for thread stop
                    if (workingProcess.Join(TimeSpan.FromSeconds(3)))
                    {
                        Trace.WriteLine("Thread stoped", _cat);
                    }
                    else
                    {
                        // kill thread
                        Trace.WriteLine("Terminating thread", _cat);

                        workingProcess.Abort();
                    }
                }

                // The event stays set and is not closed here, and Dispose closes it later.
                workingProcess = null;

                Trace.WriteLine("Full stop", _cat);
            }

		
		}


		/// <summary>
		/// Returns plugin name
		/// </summary>
		/// <returns></returns>
		public string GetPluginName()
		{
			return pluginName;
		}


		/// <summary>
		/// Plugin processing
		/// </summary>
		private void Processing()
		{
			int startDelay = 0;
			// MaintenanceTimeout gives the startup delay in whole seconds, and when it is absent
			// there is no delay.
			string delaySetting = ConfigurationSettings.AppSettings["MaintenanceTimeout"];

			if (delaySetting != null)
			{
				startDelay = Convert.ToInt32(delaySetting);
			}

			Trace.WriteLine("Worker thread started. Wait " + startDelay + " seconds ", _cat);

			long iteration = 0;

			if (stopEvent != null)
			{
				// The first pass runs only after the start delay plus one full schedule. For
				// example, MaintenanceTimeout 60 with Interval 5 gives a first pass six minutes
				// after Start.
				if (!stopEvent.WaitOne(TimeSpan.FromSeconds(startDelay), false))
				{
					// WaitOne returns false on timeout, so the loop body runs once per schedule
					// until the event is set.
					while (!stopEvent.WaitOne(schedule, false))
					{
						Trace.WriteLine("Processing. Start", _cat);

						try
						{
							DalConnectionName[] arrConnections = dalFactory.GetConnectionsList();

							Trace.WriteLine("Connections found:" + arrConnections.Length, _cat);

							int activeId = dalFactory.GetActiveConnectionId();

							// Processing goes on with a negative id, but then only inactive
							// databases are maintained, and only on their ratio passes.
							if (activeId < 0)
							{
								Trace.WriteLine("Warning: no active connection set", _cat);
							}

							// processing
							for (int i=0; i < arrConnections.Length; i++)
							{
								// This check polls the event without blocking, so a stop request
								// takes effect between databases and not during one.
								if (stopEvent.WaitOne(0, true))
								{
									break;
								}

								string name= arrConnections[i].Name;

								// Inactive databases run when the next iteration number is a
								// multiple of inactiveDbRun; with 3 they run on iterations 2, 5,
								// 8, so every third run. The active one runs every time, and a
								// negative activeId matches no id.
								if ((iteration + 1) % inactiveDbRun == 0 || arrConnections[i].Id == activeId)
								{
									if (arrConnections[i].Id == activeId)
									{
										Trace.WriteLine("Process active database: " + name, _cat);
									}
									else
									{
										Trace.WriteLine("Process inactive database: " + name, _cat);
									}

									IDalConnection dalConnection = null;
									try
									{
										dalConnection = dalFactory.CreateConnection(arrConnections[i].Id);
							
										dalConnection.Maintenance(commandTimeout);

									}
									catch (Exception ex)
									{
										Trace.WriteLine("Error: Processing: " + ex.Message, _cat);
										if (hsParent != null)
											hsParent.LogException(this, new MaintenanceException( MaintenanceError.MaintenanceFailed, ex));
									}
									catch
									{
										Trace.WriteLine("Error: Processing: UNKNOWN", _cat);
										if (hsParent != null)
											hsParent.LogException(this, new MaintenanceException( MaintenanceError.MaintenanceFailed));
									}

									Trace.WriteLine("Processing " + name + " completed", _cat);
								}
							}

							// The counter grows after every pass, including passes where no
							// inactive database ran, so the ratio counts passes and not database
							// runs.
							iteration ++;

							// Checking for a stop here skips the forced collection when shutting
							// down.
							if (stopEvent.WaitOne(0, true)) 
							{ 
								Trace.WriteLine("Stop requested!", _cat);

								break; // Terminate loop immediately.
							}

							Trace.WriteLine("Processing. Finished", _cat);

							// cleanup
							if (forceGC)
							{
								Trace.WriteLine("Cleanup...", _cat);

								GC.Collect();
								// Waiting for pending finalizers lets objects released by the pass
								// be finalized before the thread sleeps again.
								GC.WaitForPendingFinalizers();

								Trace.WriteLine("Done", _cat);
							}

						}
						catch (LocalizedException ex)
						{
							Trace.WriteLine("Error: " + ex.Message, _cat);
							if (hsParent != null)
								hsParent.LogException(this, ex);

						}
						catch (Exception ex)
						{
							Trace.WriteLine("Error: Processing: " + ex.Message, _cat);
							if (hsParent != null)
								hsParent.LogException(this, ex);
						}
						catch
						{
							Trace.WriteLine("Error: Processing: UNKNOWN", _cat);
						}
					}
				}

				Trace.WriteLine("Shutting down worker thread", _cat);
			}
		}


		#region IDisposable Members
		public void Dispose() 
		{
			Dispose(true);

			GC.SuppressFinalize(this); 
		}


		/// <summary>
		/// Clean up all of the resources used by the plugin
		/// </summary>
		/// <param name="disposing"></param>
		protected void Dispose(bool disposing)
		{
			// A call from the finalizer passes false, and then only the flag is set and nothing
			// else is touched.
			if(!this.disposed)
			{
				if(disposing)
				{
                    // need to dispose managed resources if being called manually
                    if (workingProcess != null)
                    {
                        // Stop signals the worker and waits for it before the event is closed
                        // below.
                        Stop();
                    }

                    if (stopEvent != null)
                    {
                        stopEvent.Close();
                    }

					dalFactory.Dispose();
				}
			}

			disposed=true;
		}


		// The class destructor. It is automatically called when an object of this
		// class is being garbage collected
		~MaintenanceScheduler()
		{
			// The finalizer passes false because other managed objects may already have been
			// finalized.
			Dispose(false);
		}
		#endregion


		public override object InitializeLifetimeService()
		{
			// Returning null gives the remoting lease no expiry, so the object is not disconnected
			// for being idle.
			return null;
		}
	}
}
