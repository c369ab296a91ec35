/*
 * Runs a plugin that watches one envelope queue folder and passes each envelope through a chain of
 * filter objects loaded from assemblies listed in a settings file. Init finds the config
 * directory, configures remoting, reads the schedule interval and loads the filters. Start then
 * connects to the coordinator and licensing services, reads the queue folder and launches a worker
 * thread. The worker waits on a stop event, a run event set by file-system notifications, or the
 * interval timeout. Each wake-up other than stop scans the folder, and an envelope's files are
 * deleted only when its filter chain finishes without error. Calls must go Init, then Start, then
 * Stop or Dispose.
 */
namespace BradaTro.Logging
{
	#region using
	using System;
	using System.IO;
	using System.Configuration;
	using System.Data;
	using System.Threading;
	using System.Security.Cryptography;
	using System.Reflection;
	using System.ComponentModel;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Lifetime;
	using System.Runtime.Remoting.Messaging;
	using System.Runtime.Remoting;
	using System.Diagnostics;
	using System.Collections;
	using BradaTro.Exceptions;
	using IXROREL.Svc;
	using BradaTro.CS;
	using BradaTro.Licensing;
	using BradaTro.Enveloping;
	using BradaTro.Dle;
	#endregion


	/// <summary>
	/// Log plugin
	/// </summary>
	public class LogScheduler : MarshalByRefObject, IServicePlugin, IDisposable 
	{ 	
		const string _cat			  = "LogScheduler";
		const string pluginName		  = "LogScheduler";
		const string configFile		  = "LogSettings.xml";
		/// <summary>
		/// The Renamed handler compares against this case-insensitively, while the watcher filter
		/// and the folder scan use the literal pattern "*.envelope".
		/// </summary>
		const string envelopeExt	  = ".envelope";		
		string configDir;
		LogSettings settings;
		ArrayList filters;
		CSArchiving csArchiving;
		CSSecurity csSecurity;					// Non null if correct security key is provided			
		string sourceDir;
		bool forceGC = false;					// Test option, forces garbage collection after each processing
		/// <summary>
		/// Coordinator proxy created in Start and queried again on SettingsChanged to refresh
		/// csArchiving and csSecurity.
		/// </summary>
		CSCoordinator configuration;
		CSNotifications notifications;
		RCInformation licInfo;
		FileSystemWatcher watcher;
		/// <summary>
		/// Manual-reset, so once Stop sets it, it stays signaled and every later WaitOne(0) check
		/// in the scan and filter loops returns true; this is how a stop spreads through the nested
		/// loops.
		/// </summary>
		ManualResetEvent stopEvent;
		/// <summary>
		/// Set by the watcher handlers to request an immediate pass; the worker resets it after
		/// each pass.
		/// </summary>
		ManualResetEvent runEvent;
		Thread workingProcess;
		/// <summary>
		/// Interval from the first settings row, in minutes; used as the WaitAny timeout that
		/// drives scheduled passes.
		/// </summary>
		TimeSpan schedule;


		/// <summary>
		/// Batch mode support
		/// </summary>
		/// <param name="args"></param>
		[MTAThread()]
		static void Main(string[] args)
		{
			// Standalone mode: a null host makes Init take the config directory from app settings,
			// and every host callback is skipped.
			LogScheduler host = new LogScheduler();
			if (!host.Init(null))
				return;
			host.Start();

			// Write the message to stdout
			Console.WriteLine("The host application is currently running. Press Enter to exit.");

			// Read a character from the standard input stream.
			Console.ReadLine();

			host.Stop();
		}

		/// <summary>
		/// Null in standalone mode, which is why every LogException call is guarded.
		/// </summary>
		IServiceHost hsParent = null;


		public LogScheduler()
		{

		}


		#region Plugin initialization
		/// <summary>
		/// Initializes the plugin with host settings 
		/// </summary>
		/// <param name="host">Service host, null if run in standalone mode</param>
		/// <returns></returns>
		public bool Init(IServiceHost host)
		{
			Trace.WriteLine("Init", pluginName);

			hsParent = host;

			if (host != null) 
			{	
				configDir = host.GetConfigDir();
			}
			else
			{	
				string value;

				// The SettingsDir app setting wins; without it the settings file is expected next
				// to the executable.
				value =  ConfigurationSettings.AppSettings["SettingsDir"];
				if (value != null) configDir = value;
				else configDir = AppDomain.CurrentDomain.BaseDirectory;
			}

			try
			{
				// A remoting failure ends Init before settings or filters are touched.
				RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			}
			catch (RemotingException e)
			{
				Trace.WriteLine("Error - Cannot configure remoting: " + e.Message, pluginName);
				
				if (hsParent != null)  hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.InitFailed, e));
				
				return false;		
			}
			
			try
			{
				string settingsFile = Path.Combine(configDir, configFile);
				
				Trace.WriteLine("Start. Loading settings from: " + settingsFile, pluginName);
    
				settings = new LogSettings();
				settings.ReadXml(settingsFile, System.Data.XmlReadMode.IgnoreSchema);
		
			
				// Only the first Settings row is used; for example Interval 15 gives a 15-minute
				// timeout. An empty table throws here, and the general catch turns that into a
				// failed Init.
				schedule = TimeSpan.FromMinutes(settings.Settings[0].Interval);
			}
			catch (IOException e)
			{
				Trace.WriteLine("Error - Cannot read settings. IO: " + e.Message, pluginName);
                if (hsParent != null)  hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.SettingsLoadFailed, e));
                
				return false;
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error - Cannot read settings. Format: " + e.Message, pluginName);
                if (hsParent != null) hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.SettingsLoadFailed, e));
				
				return false;
			}
			catch
			{
				Trace.WriteLine("Error - Cannot read settings: UNKNOWN", pluginName);
                if (hsParent != null) hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.SettingsLoadFailed));
				
				return false;
			}
			

			// Load and initialize filter objects
			return LoadFilters();
		}
		#endregion Plugin initialization



		/// <summary>
		/// Worker thread
		/// </summary>
		public bool Start()
		{
			Trace.WriteLine("Start", pluginName);

			Trace.WriteLine("Loading configuration", pluginName);

			try
			{
				// Only ConfigurationException is caught below; any other exception from these
				// calls leaves Start.
				configuration = CSCoordinator.CreateInstance();
				IDictionary channelProperties = IXROREL.Remoting.ChannelSinkProperties.Get(configuration);
				channelProperties["internal_calls"] = true;
				
				csArchiving = configuration.Archiving;
				csSecurity	= configuration.Security;
				
				notifications	= BradaTro.CS.CSCoordinator.CreateNotifications();
				// Stop detaches this handler again.
				notifications.SettingsChanged +=new SettingsChangedEventHandler(notifications_SettingsChanged);
		
				licInfo = BradaTro.Licensing.RCInformation.CreateInstance();
				channelProperties = IXROREL.Remoting.ChannelSinkProperties.Get(licInfo);
				channelProperties["internal_calls"] = true;
			
			}
			catch (BradaTro.Exceptions.ConfigurationException e)
			{
				Trace.WriteLine("Error-Init. Cannot load configuration: " + e.Message, pluginName);
                if (hsParent != null)  hsParent.LogException(this.GetPluginName(), e);
							
				return false;
			}


			// Obtain target folder 
			sourceDir = ConfigurationSettings.AppSettings["EnvelopeTargetDir"];
			Trace.WriteLine("Source directory:" + sourceDir, pluginName);

			// Only the exact string "true" turns the option on.
			if (ConfigurationSettings.AppSettings["LogForceGC"] == "true") forceGC = true;

			// Arms Dispose, which does nothing while this flag is true.
			disposed = false;

			Trace.WriteLine("Starting worker thread, interval=" + schedule.TotalMinutes, pluginName);
			// Both events are created fresh and unsignaled on each Start, and are read by the
			// worker, the watcher handlers and the stop callbacks.
			stopEvent = new ManualResetEvent(false);
			runEvent = new ManualResetEvent(false);

			workingProcess = new Thread(new ThreadStart(this.ProcessingThread));
			workingProcess.Start();
			return true;
		}

		/// <summary>
		/// Stops worker thread
		/// </summary>
		public void Stop()
		{
			Trace.WriteLine("Stop", pluginName);

			// A null stopEvent means Start never reached thread creation, so Stop does nothing.
			if (stopEvent != null)
			{
				// Setting this first wakes the worker and also fires any callback registered in
				// ProcessFile, so the filter that is currently running gets Terminate.
				stopEvent.Set();
				try
				{	
					notifications.SettingsChanged -= new BradaTro.CS.SettingsChangedEventHandler(notifications_SettingsChanged);
				}
				catch
				{
					Trace.WriteLine("Warning: Event detach failed", pluginName);
				}
				
				if (workingProcess != null)
				{
					// The worker gets three seconds to finish its current step before it is
					// aborted.
					if (workingProcess.Join(TimeSpan.FromSeconds(3.0))) 
					{
						Trace.WriteLine("Thread stoped", pluginName);
					}
					else
					{	
						Trace.WriteLine("Terminating thread", pluginName);
						workingProcess.Abort();
					}
				}
				workingProcess = null;
				
				// Filters are disposed only after the worker has joined or been aborted. The list
				// itself is kept.
				if (filters != null)
				{
					foreach (ILogFilter filter in filters)
					{	
						try
						{
							IDisposable disposable = filter as IDisposable;
							if (disposable != null) disposable.Dispose();
						}
						catch
						{
							Trace.WriteLine("Warning: Filter dispose failed", pluginName);
						}
					}
				}

				Trace.WriteLine("Full stop", pluginName);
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
		/// Loads and creates filter components
		/// </summary>
		/// <returns msg="Filter initialization result"></returns>
		bool LoadFilters()
		{
			Trace.WriteLine("Load filters", pluginName);
			filters = new ArrayList();

			// Load assemblies
			string productDir = ConfigurationSettings.AppSettings["ProductPath"];

			// One filter per row, and row order is the order in which ProcessFile runs them.
			foreach (LogSettings.FilterRow filterRow in settings.Filter) 
			{	 
				string filterPath = filterRow.Path;

				// A path that exists under ProductPath is used in its combined form; otherwise the
				// path is passed to LoadFrom as written.
				if (File.Exists(Path.Combine(productDir, filterPath))) filterPath = Path.Combine(productDir, filterPath);

				Assembly filterAssembly;
				try
				{
					Trace.WriteLine("Loading filter from: " + filterPath, pluginName);

					// Only IOException is handled here and skips the row; missing files arrive as
					// FileNotFoundException, which is an IOException.
					filterAssembly = Assembly.LoadFrom(filterPath);
				}
				catch (IOException e)
				{
					Trace.WriteLine("Warning: Cannot load filter, IO: " + e.Message, pluginName);
					if (hsParent != null) hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.FilterAssemblyNotFound, e));
					continue;
				}
				Trace.WriteLine("LoadFilters. Assembly loaded: " + filterPath, pluginName);
												
				// FilterObject must be the full type name. GetType returns null rather than
				// throwing when it is absent.
				Type filterType = filterAssembly.GetType(filterRow.FilterObject); 

				if (filterType == null) 
				{
					Trace.WriteLine("Warning: LoadFilters. Type not found: " + filterRow.FilterObject + ", assembly: " + filterPath, pluginName);
					if (hsParent != null) hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.FilterTypeNotFound));
					continue;
				}
 
				// The type must implement ILogFilter, or it is skipped with a logged error.
				if (!typeof(ILogFilter).IsAssignableFrom(filterType))
				{
					Trace.WriteLine("Warning-LoadFilters. Type not supported: " + filterRow.FilterObject + ", assembly: " + filterPath, pluginName);
					if (hsParent != null) hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.FilterTypeNotSupported));
					continue;
				}
 
				Trace.WriteLine("LoadFilters. Create object: " + filterPath + ", " + filterRow.FilterObject, pluginName);
				ILogFilter filter;
				try
				{
					filter = Activator.CreateInstance(filterType) as ILogFilter;
					Trace.WriteLine("LoadFilters. Initialize filter", pluginName);
					// sourceDir is read here as well as in Start, because Init runs before Start
					// and the filters need the envelope queue folder.
					sourceDir = ConfigurationSettings.AppSettings["EnvelopeTargetDir"];
					// Each filter gets the envelope queue folder; a filter whose Init returns
					// false is never added.
					if (!filter.Init(sourceDir))
					{
						Trace.WriteLine("Warning: LoadFilters. Cannot initialize: " + filterPath + ", " + filterRow.FilterObject, pluginName);
						if (hsParent != null) hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.FilterInitFailed));
						continue;
					}
    
					filters.Add(filter);
		
					Trace.WriteLine("LoadFilters. Component initialized OK", pluginName);
				}
				catch (LoggingException e)
				{
					Trace.WriteLine("Warning: LoadFilters. Cannot instantiate filter: " + filterPath + ", " + filterRow.FilterObject 
						+ " error: " + e.Message, pluginName);
					if (hsParent != null) hsParent.LogException(this.GetPluginName(), e);
				}
				catch (Exception e)
				{
					Trace.WriteLine("Warning: LoadFilters. Cannot instantiate filter: " + filterPath + ", " + filterRow.FilterObject 
						+ " error: " + e.Message, pluginName);
					if (hsParent != null) hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.FilterInitFailed, e));
				}
				catch
				{
					Trace.WriteLine("Warning: LoadFilters. Cannot instantiate filter: UNKNOWN", pluginName);
					if (hsParent != null) hsParent.LogException(this.GetPluginName(), new LoggingException(LogError.FilterInitFailed));
				}
			}

			// Always succeeds; failures of single filters are only logged, and the remaining rows
			// still load.
			return true;
		}

		#region Triggers

		void watcher_Created(object sender, FileSystemEventArgs e)
		{
			Trace.WriteLine("Processing triggered by new file", pluginName);
			// Created fires only for names matching the watcher's "*.envelope" filter, so this
			// simply requests a pass.
			runEvent.Set();
		}

		void watcher_Renamed(object sender, RenamedEventArgs e)
		{
			// Only a rename whose new name ends in .envelope, in any letter case, triggers a pass;
			// for example x.tmp renamed to x.ENVELOPE does.
			if (Path.GetExtension(e.Name).ToLower() == envelopeExt.ToLower())
			{
				Trace.WriteLine("Processing triggered by renamed file", pluginName);
				runEvent.Set();
			}
		}
		#endregion


		/// <summary>
		/// Thread process. Runs main loop
		/// </summary>
		void ProcessingThread()
		{
			Trace.WriteLine("Processing. Start", pluginName);

			try
			{ 
				// The LogTimeout setting, in seconds, delays watching and processing after start;
				// a non-numeric value throws and ends the thread through the catch-all below.
				int stabilizationTimeout = 0;
			
				string strTO = ConfigurationSettings.AppSettings["LogTimeout"];
				if (strTO != null) stabilizationTimeout = Convert.ToInt32(strTO);

				Trace.WriteLine("Worker thread started. Wait " + stabilizationTimeout + " seconds ", pluginName);
				// A stop during the start-up delay ends the thread without creating a watcher or
				// processing anything.
				if (!stopEvent.WaitOne(TimeSpan.FromSeconds(stabilizationTimeout), false))
				{
					Trace.WriteLine("Starting watching folder: " + sourceDir, pluginName);
					// Create a new FileSystemWatcher and set its properties.
					watcher = new FileSystemWatcher();
					watcher.Path = sourceDir;
					// Watch envelope files
					watcher.Filter = "*.envelope";
						
					// FileName notifications cover creation, deletion and renaming, not content
					// writes.
					watcher.NotifyFilter = NotifyFilters.FileName;
					// Add event handlers.
					watcher.Created += new FileSystemEventHandler(watcher_Created);
					watcher.Renamed +=new RenamedEventHandler(watcher_Renamed);	

					// Begin watching.
					watcher.EnableRaisingEvents = true;

					// Order matters: WaitAny returns the lowest signaled index, so a stop at index
					// 0 wins over a pending run request at index 1.
					ManualResetEvent[] handles = new ManualResetEvent[2];
					handles[0] = stopEvent;
					handles[1] = runEvent;
					
					// No pass runs at start-up; the first one waits for a file event or the
					// interval. A timeout returns WaitTimeout, which is not 0, so it keeps the
					// loop running.
					int index = WaitHandle.WaitAny(handles, schedule, false);

					// Makes the expired message appear once per expired stretch instead of on
					// every wake-up.
					bool isExpired = false;
					while (index != 0)
					{
						// License is expired - skip processing
						if (licInfo.SoftwareMode == LicensingMode.Expired)
						{
							if (!isExpired) 
							{
								Trace.WriteLine("Product is in expired mode, exiting", pluginName);
								isExpired = true;
							}

							// A new-file signal stays set until reset, and would spin this wait
							runEvent.Reset();
							// Reflect current status
							index = WaitHandle.WaitAny(handles, schedule, false);

							continue;
						}
						else
						{
							isExpired = false;
						}

						// Timeout and notification lead to the same pass; the distinction is only
						// traced.
						if (index == WaitHandle.WaitTimeout)
							Trace.WriteLine("Processing by schedule", pluginName);
						else
							Trace.WriteLine("Processing by notification", pluginName);

						// The watcher is disabled during the pass, so files arriving meanwhile
						// raise no event and wait for the next notification or timeout.
						ProcessQueueFolder();
						// Reset after the pass so the next WaitAny blocks instead of returning
						// index 1 at once.
						runEvent.Reset();
						
						// Reflect current status
						index = WaitHandle.WaitAny(handles, schedule, false);
					}
					Trace.WriteLine("Shutting down worker thread", pluginName);
				}
			}
			catch
			{
				// Any exception, including from ProcessQueueFolder, ends the worker; the finally
				// still detaches the watcher. Disposing the watcher is left to Dispose.
				Trace.WriteLine("Error: Unhandled exception. Thread will be terminated", pluginName);
			}
			finally
			{
				if (watcher != null)
				{
					watcher.EnableRaisingEvents = false;
					
					// Detach watcher events
					watcher.Created -= new FileSystemEventHandler(watcher_Created);
					watcher.Renamed -= new RenamedEventHandler(watcher_Renamed);	
				}					
			}
		}


		/// <summary>
		/// Enumerates and processes files in envelope queue folder
		/// </summary>
		void ProcessQueueFolder()
		{
			// Holds the instance lock for the whole pass, so two passes cannot overlap.
			lock (this) // Protect scheduler from re-entrancy
			{
				// Temporary disable watcher
				watcher.EnableRaisingEvents = false;

				Trace.WriteLine("Processing folder: " + sourceDir, pluginName);

				try
				{
					// A snapshot at the start of the pass; envelopes added later wait for the next
					// pass.
					string [] files = Directory.GetFiles(sourceDir, "*.envelope");

					foreach (string file in files)
					{
						FileStream fs = null;
				
						// Check if file is ready
						try
						{
							// Opening for read is a readiness probe. If it fails, the loop waits
							// 100 ms, or returns on stop, and then still hands the file to
							// ProcessFile.
							fs = new FileStream(file, FileMode.Open, FileAccess.Read); 
						}
						catch
						{
							// File is locked
							Trace.WriteLine("File is in use. Wait...", pluginName);
							// Returning here still runs the outer finally, which turns the watcher
							// back on.
							if (stopEvent.WaitOne(TimeSpan.FromMilliseconds(100), true)) return;
						}
						finally
						{
							if (fs != null) fs.Close();
						}

						// Handle file
						ProcessFile(file);
			
						// Check for stop event
						if (stopEvent.WaitOne(0, true)) return;
					}

					// Generally GC is invoked by runtime as needed but it could be tested.
					if (forceGC)
					{
						Trace.WriteLine("Cleanup...", pluginName);
						
						// Cleanup resources
						GC.Collect();
						// Waits for finalizers so released filter resources are gone before the
						// next wait.
						GC.WaitForPendingFinalizers();

						Trace.WriteLine("Done", pluginName);
					}
				}
				finally
				{
					// Enable watcher
					if (watcher != null) watcher.EnableRaisingEvents = true;
				}

				Trace.WriteLine("Processing completed", pluginName);
			}
		}


		/// <summary>
		/// Processes next scheduled item
		/// </summary>
		/// <param name="file"></param>
		void ProcessFile(string file)
		{
			// Guards against a call before Start has created the stop event.
			if (stopEvent != null) 
			{
				try
				{
					if (stopEvent.WaitOne(0, true))
					{
						Trace.WriteLine("Stop requested!", pluginName);
						return;
					}

					Trace.WriteLine("Processing file: " + file, pluginName);
				
					Envelope envelope = Envelope.Load(file);
					// Archive is set on every envelope before any filter sees it.
					envelope.Archive = true;

					// A source or body path that does not exist as written is taken as relative to
					// the envelope's folder; for example queue\a.envelope with Body.File "a.body"
					// becomes queue\a.body, then made absolute.
					if (envelope.Source.File.Length != 0)
					{
						if (!File.Exists(envelope.Source.File)) envelope.Source.File = Path.Combine(Path.GetDirectoryName(file), envelope.Source.File);
						envelope.Source.File = Path.GetFullPath(envelope.Source.File);
					}
	
					if (envelope.Body.File.Length != 0)
					{
						if (!File.Exists(envelope.Body.File)) envelope.Body.File = Path.Combine(Path.GetDirectoryName(file), envelope.Body.File);
						envelope.Body.File = Path.GetFullPath(envelope.Body.File);
					}

					// The resolved paths are captured before the filters run, so the deletes below
					// use them even if a filter changes the envelope.
					string sBodyFile = envelope.Body.File;
					string sSourceFile = envelope.Source.File;	
			
					// Run filters
					foreach (ILogFilter filter in this.filters)
					{
						// Returning on stop leaves all files in place, so the envelope is
						// processed again on the next run.
						if (stopEvent.WaitOne(0, true))
						{
							Trace.WriteLine("Stop requested!", pluginName);
							Trace.WriteLine("Files will not be removed", pluginName);
							return;
						}
				
						// Trace filter name
						Trace.WriteLine("Filter: " + filter.ToString(), pluginName);

						// Capture events. When log scheduler is stopped then filter.Terminate is called
						RegisteredWaitHandle handle = ThreadPool.RegisterWaitForSingleObject(stopEvent, 
							new WaitOrTimerCallback(this.StopFilter), 
							filter, Timeout.Infinite,
							true);

						try
						{
							ILogFilterSecurity securityFilter = filter as ILogFilterSecurity;
							bool res;
							// Filters that also implement ILogFilterSecurity receive the security
							// settings as a third argument.
							if (securityFilter != null) res = securityFilter.Process(envelope, csArchiving, csSecurity);
							else res = filter.Process(envelope, csArchiving);

							// False skips the remaining filters, but the item still counts as
							// completed and its files are deleted.
							if (!res)
							{
								// Filter requested to cancel further processing
								Trace.WriteLine("Filter requested to stop processing", pluginName);
								break;
							}
						}
						catch (LoggingException e)
						{
							Trace.WriteLine("Error: Filter failed: " + filter.ToString() +  ",  error: " + e.Message, pluginName);
							if (hsParent != null) hsParent.LogException(this.GetPluginName(), e);
							Trace.WriteLine("Warning: files will not be removed", pluginName);

							// This is file specific error - don't halt the logger, simply exit
							return;
						}
						finally
						{
							// Don't monitor timer events anymode
							if (handle != null) handle.Unregister(null);
						}
					}
						
					Trace.WriteLine("Item completed", pluginName);

					// Remove processed files
					if (sBodyFile.Length != 0)	File.Delete(sBodyFile);
					if (sSourceFile.Length != 0) File.Delete(sSourceFile);
					File.Delete(file);
	             
	
					// Remove all chunks
					string pattern = Path.GetFileNameWithoutExtension(file) + ".*";
					foreach (string chunkFile in Directory.GetFiles(Path.GetDirectoryName(file), pattern))
					{
						File.Delete(chunkFile);
					}
				}
				catch (Exception e)
				{
					Trace.WriteLine("Error: Processing: " + e.Message, pluginName);
                    // Any failure in loading, filtering or deleting is logged here, and the scan
                    // goes on with the next file.
                    if (hsParent != null)  hsParent.LogException(this, e);
				}
				catch
				{
					Trace.WriteLine("Error: Processing: UNKNOWN", pluginName);
				}
			}
		}

		/// <summary>
		/// Callback registered in ProcessFile; state is the filter that was running, and timedOut
		/// cannot be true with the infinite timeout used there.
		/// </summary>
		void StopFilter(object state, bool timedOut)
		{
			Trace.WriteLine("Stop filter", pluginName);
			try
			{
				ILogFilter filter = state as ILogFilter;
				if (filter != null) filter.Terminate();
			}
			catch (Exception e)
			{
				Trace.WriteLine("Warning: filter.Terminate failed: " + e.Message, pluginName);
			}
		}

		#region Dispose pattern

		/// <summary>
		/// Starts true so Dispose does nothing until Start has run.
		/// </summary>
		bool disposed = true;
		/// <summary>
		/// Dispose method
		/// </summary>
		public void Dispose()
		{
			if (!disposed) 
			{
				// Stop clears workingProcess, so Dispose after an explicit Stop skips calling it
				// again.
				if (workingProcess != null) Stop();
				if (stopEvent != null) stopEvent.Close();
				if (runEvent != null) runEvent.Close();
				if (watcher != null) 
				{
					watcher.Dispose();
					watcher = null;
				}

				disposed = true;
				stopEvent = null;
				watcher = null;
				GC.SuppressFinalize(this); 
			}

		}

		/// <summary>
		/// Just in case...
		/// </summary>
		~LogScheduler()
		{
			Dispose();
		}
		#endregion Dispose pattern


		#region Configuration events

		/// <summary>
		/// Swaps in fresh archiving or security settings; ProcessFile reads these fields when it
		/// runs the next filter.
		/// </summary>
		void notifications_SettingsChanged(object sender, SettingsEventArgs e)
		{
			try
			{  
				if (e.SectionChanged == CSType.Archiving)
				{
					Trace.WriteLine("SettingsChanged (archiving)", pluginName);
					csArchiving = configuration.Archiving;
				}
			
				if (e.SectionChanged == CSType.Security)
				{
					Trace.WriteLine("SettingsChanged (security)", pluginName);
					csSecurity	  = configuration.Security;
				}
			}
			catch (BradaTro.Exceptions.ConfigurationException ce)
			{
				Trace.WriteLine("Error: SettingsChanged - " + ce.Message, pluginName);
                if (hsParent != null)  hsParent.LogException(GetPluginName(), ce);
			}
		}

		#endregion Configuration events

		#region ILease Members

		/// <summary>
		/// Do not do leasing
		/// </summary>
		/// <returns></returns>
		public override object InitializeLifetimeService()
		{
			// Null gives the remoted object an infinite lease, so remoting never disconnects it
			// for inactivity.
			return null;
		}
		#endregion
	}
}
