/*
 * Runs as a host service plugin that checks licence state on a background thread and emails the
 * administrator an evaluation warning, an above-user-limit warning or an expiry notice. Init must
 * succeed before Start: it finds the settings directory, configures remoting from the application
 * config file and reads the polling interval. Start opens the configuration and
 * licence-information objects, subscribes to settings changes and launches the worker. The worker
 * records what it has sent as timestamps in the licensing section, with DateTime(0) meaning not
 * sent, and writes the section back only when they change. The worker thread and the
 * SettingsChanged handler share csLicensing; Stop and Dispose end the worker through stopEvent.
 */
using System;
using System.IO;
using System.Data;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;

using IXROREL.Svc;
using LANDETRO.Common;

using BradaTro.Exceptions;
using BradaTro.CS;

namespace BradaTro.Licensing
{
	#region ========================= class NotificationsScheduler

	/// <summary>
	/// Summary description for sheduler.
	/// </summary>
	public class NotificationsScheduler : MarshalByRefObject, IServicePlugin, IDisposable
	{
		#region Data members

		// Category for logging
		private const string _cat = "LicensingNotifications";

		/// <summary>
		/// Null when run standalone through Main, so every report to the host is guarded by a null
		/// check and otherwise only traced.
		/// </summary>
		private IServiceHost hsParent = null;

		// Name
		private const string	pluginName	= "Licensing Notifications";

		// Configuration file
		private const string	configFile	= "LNSettings.xml";

		//how many days to wait before sending notifications
		private const int evalNotificationDays = 15;

		//////////////
		////////// Private data members start 
		private	string				configDir;		// App.config directory
		private Thread				workingProcess;	// Worker thread
		private ManualResetEvent	stopEvent;		// Event to stop worker thread
		/// <summary>
		/// Set by Init from the settings file's Interval in minutes; it is the wait before each
		/// processing pass.
		/// </summary>
		private TimeSpan			schedule;		// Re-read from disk interval ( in min )

		private CSCoordinator configuration;
		private CSNotifications notifications;
		/// <summary>
		/// Read from configuration.Licensing; the worker changes its sent timestamps and assigns it
		/// back, and the change handler replaces it.
		/// </summary>
		private CSLicensing csLicensing;
		private RCInformation licInfo;

		/// <summary>
		/// Starts true so Dispose before a successful Start does nothing; Start clears it only
		/// after the configuration has loaded.
		/// </summary>
		private bool disposed = true;
		////////// Private data members end

		#endregion

		#region Test Main

		[MTAThread]
		static void Main(string[] args) 
		{
			// With a null host, Init takes the directory from the SettingsDir app setting or the
			// application base directory.
			NotificationsScheduler s = new NotificationsScheduler();
			if (!s.Init(null))
				return;
			s.Start();
			Console.WriteLine("The host application is currently running. Press Enter to exit.");
			Console.ReadLine();
			s.Stop();
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		public NotificationsScheduler()
		{
		}

		#endregion

		#region IServicePlugin

		/// <summary>
		/// Init Scheduler
		/// 
		/// Load settings and configuration
		/// 
		/// 1. Read working directory
		/// 2. Read settings
		/// 3. Read CS config
		/// </summary>
		/// <returns></returns>
		public bool Init(IServiceHost host)
		{
			Trace.WriteLine("Init", _cat);

			hsParent = host;

			// 1. read working directory
			if( host != null )
			{
				configDir = host.GetConfigDir();
			}
			else
			{
				string s = ConfigurationSettings.AppSettings["SettingsDir"];
				if( s != null )
					configDir = s;
				else
					configDir = AppDomain.CurrentDomain.BaseDirectory;
			}

			// configure remoting
			try
			{	// configure remoting
				// Runs before Start creates the coordinator and licence-information objects, so
				// their remoting setup is read first.
				RemotingConfiguration.Configure( AppDomain.CurrentDomain.SetupInformation.ConfigurationFile );
			}
			catch(RemotingException e)
			{
				Trace.WriteLine("Error - Cannot configure remoting: " + e.Message, _cat);
				if(hsParent != null)
					hsParent.LogException(GetPluginName(),
						new LicNotifyException(LicNotifyError.InitFailed, e));
				return false;
			}

			// read settings
			try
			{
				string path = Path.Combine(configDir, configFile);
				
				Trace.WriteLine("Start. Loading settings from: " + path, _cat);
				
				LicNotifySettings settings = new LicNotifySettings();
				// ReadSchema takes the schema from the file itself; an empty Settings table makes
				// Settings[0] throw, which the general catch turns into a false return.
				settings.ReadXml(path, XmlReadMode.ReadSchema);
				// For example, an Interval of 60 becomes a one-hour wait between passes.
				schedule  = TimeSpan.FromMinutes(settings.Settings[0].Interval);
			}
			catch(IOException e)
			{
				Trace.WriteLine("Error - Cannot read settings. IO: " + e.Message, _cat);
				if(hsParent != null)
					hsParent.LogException(GetPluginName(),
						new LicNotifyException(LicNotifyError.InitFailed, e));
				return false;
			}
			catch(Exception e)
			{
				Trace.WriteLine("Error - Cannot read settings. Format: " + e.Message, _cat);
				if(hsParent != null)
					hsParent.LogException(GetPluginName(),
						new LicNotifyException(LicNotifyError.InitFailed, e));
				return false;
			}
			catch
			{
				// Reached only for exceptions that do not derive from Exception.
				Trace.WriteLine("Error - Cannot read settings: UNKNOWN", _cat);
				if(hsParent != null)
					hsParent.LogException(GetPluginName(),
						new LicNotifyException(LicNotifyError.InitFailed));
				return false;
			}
			return true;
		}

		public bool Start()
		{
			Trace.WriteLine("Start", _cat);

			// 3. Load configuration
			Trace.WriteLine("Loading configuration", _cat);
			try
			{	// Load Configuration
				configuration = CSCoordinator.CreateInstance();

				IDictionary props = IXROREL.Remoting.ChannelSinkProperties.Get(configuration);
				// Sets the internal_calls channel-sink property on this proxy; the same is done
				// for licInfo below.
				props["internal_calls"] = true;

                // Read once here; later changes arrive through notifications_SettingsChanged.
                this.csLicensing = this.configuration.Licensing;

				this.notifications = CSCoordinator.CreateNotifications();
				this.notifications.SettingsChanged += new SettingsChangedEventHandler(notifications_SettingsChanged);

                this.licInfo = RCInformation.CreateInstance();
                props = IXROREL.Remoting.ChannelSinkProperties.Get(licInfo);
                props["internal_calls"] = true;
			}
			catch(BradaTro.Exceptions.ConfigurationException e)
			{
				Trace.WriteLine("Error-Init. Cannot load configuration: " + e.Message, _cat);
				if(hsParent != null)
					hsParent.LogException(GetPluginName(), e);
				return false;
			}

			disposed = false;

			Trace.WriteLine("Starting worker thread, interval=" + schedule.TotalSeconds + " seconds", _cat);

			// start worker thread
			stopEvent = new ManualResetEvent(false);
			workingProcess = new Thread(new ThreadStart(this.Processing));
			workingProcess.Start();
			return true;
		}

		public void Stop()
		{
			Trace.WriteLine("Stop", _cat);

			// signal to exit
			if(stopEvent != null)
			{
				// Wakes the worker from either its initial delay or its interval wait; a pass
				// already running finishes first.
				stopEvent.Set();
				try
				{
					// Removing a new delegate works because delegates compare equal by target and
					// method.
					this.notifications.SettingsChanged -= new SettingsChangedEventHandler(notifications_SettingsChanged);
				}
				catch
				{
					Trace.WriteLine("Warning: Event detach failed", _cat);
				}
				// wait for thread to stop
				if(workingProcess != null)
				{
					// A pass still sending mail can exceed three seconds, in which case the thread
					// is aborted.
					if(workingProcess.Join(TimeSpan.FromSeconds(3.0)))
						Trace.WriteLine("Thread stoped", _cat);
					else // abort thread
					{
						Trace.WriteLine("Terminating thread", _cat);
						workingProcess.Abort();
					}
				}
				// stopEvent is kept, so a second Stop only sets it again and skips the join.
				workingProcess = null;
				Trace.WriteLine("Full stop", _cat);
			}
		}

		public string GetPluginName()
		{
			return pluginName;
		}

		#endregion

		#region Worker thread

		private void Processing()
		{
			// LicNotifyTimeout is an initial delay in seconds; with no setting there is none.
			int timeOut = 0;

			string s = ConfigurationSettings.AppSettings["LicNotifyTimeout"];
			if( s != null )
				timeOut = Convert.ToInt32( s );

			Trace.WriteLine("Worker thread started. Wait " + timeOut + " seconds ", _cat);

			if( stopEvent != null )
			{
				// initial delay in order for server to start
				if( ! stopEvent.WaitOne( TimeSpan.FromSeconds( timeOut ), false ) )
				{
					while(!stopEvent.WaitOne(schedule, false))
					{
						Trace.WriteLine("Processing. Start", _cat);
						try
						{
							// lets see what the previous state was.. just log information
							bool SendWarnings = true;
							// A timestamp other than DateTime(0) means that notice was already
							// sent and must not be repeated.
							if(this.csLicensing.EvalSent != new DateTime(0)) 
							{
								SendWarnings = false;
							}

							bool SendExpired = true;
							if(this.csLicensing.EvalExpiredSent != new DateTime(0)) 
							{
								SendExpired = false;
							}

							Trace.WriteLine("Previous status - warnings sent:" + !SendWarnings + ", expired sent:" + !SendExpired, _cat);

							//need to update when setings were sent
							bool UpdateSettings = false;

							int daysLeft = 0;
							bool hasEvalExpiredNotification = this.licInfo.EvalExpiredNotification(out daysLeft);

							// Traced cases: 10 days left with EvalSent unset sends one warning for
							// 10 days; 20 days left sends nothing, since over 15 clears
							// SendWarnings; 0 days with EvalExpiredSent unset sends the expiry
							// notice.
							if(hasEvalExpiredNotification) 
							{
								//if it has a notification, need to double check to see if the notification was downloaded after the message
								//was sent.. In this case some days might be left, so need to resend an evaluation warning rather than an
								//expired message

								//see if it was downloaded only on the last days
								if(daysLeft > 0) 
								{
									//only need to resend the warning
									SendExpired = false;
								}

								//if more than X days.. reset to send evaluation messages
								if(daysLeft > evalNotificationDays) 
								{
									//the warning needs to be resend
									SendWarnings = false;
								}

								//to send expired notification, 2 options
								//we reached 0 days and haven't sent it yet
								//previous days were used to reset the warnings variable
								if(SendExpired)
								{
									// Timestamps are set only after the send returns; if sending
									// throws they stay unset and the next pass retries.
									SendExpiredMessage();
									this.csLicensing.EvalExpiredSent = DateTime.Now;
									//need to reset eval sent
									this.csLicensing.EvalSent = DateTime.Now;
									UpdateSettings = true;
								}
								else if(SendWarnings) //or send the warning
								{
									SendEvalMessage(daysLeft);
                                    // From now on SendWarnings starts false, so each warning goes
                                    // out once until the reset branch clears it.
                                    this.csLicensing.EvalSent = DateTime.Now;
									UpdateSettings = true;
								}
							}
							//if no eval notification, check for GP if above user limit
							else if(this.licInfo.AboveUserLimitGPNotification(out daysLeft))
							{
								// Same rules as the evaluation branch, except no 15-day limit: any
								// positive day count allows one above-limit warning.
								if(daysLeft > 0) 
								{
									//only need to resend the warning
									SendExpired = false;
								}

								if(SendExpired)
								{
									// The expiry template is reused here, and both timestamps are
									// set, silencing later warnings too.
									SendExpiredMessage();
									this.csLicensing.EvalExpiredSent = DateTime.Now;
									//need to reset eval sent
									this.csLicensing.EvalSent = DateTime.Now;
									UpdateSettings = true;
								}
								else if(SendWarnings) //or send the warning
								{
									SendAboveULMessage(daysLeft);
									this.csLicensing.EvalSent = DateTime.Now;
									UpdateSettings = true;
								}

							}
							else
							{
								//the needs not have an old sent value
								if(!SendExpired || !SendWarnings)
								{
									// Neither condition holds any more, so old timestamps are
									// cleared and a future condition notifies again.
									Trace.WriteLine("Processing. Reset settings", _cat);

									this.csLicensing.EvalSent = new DateTime(0);
									this.csLicensing.EvalExpiredSent = new DateTime(0);
									UpdateSettings = true;

								}
							}

							if(UpdateSettings)
							{
								Trace.WriteLine("Settings should be updated", _cat);
								// Written back only when a timestamp changed, so quiet passes do
								// not touch the configuration.
								this.configuration.Licensing = this.csLicensing;
							}

							Trace.WriteLine("Processing. Finished", _cat);
						}
						catch(LocalizedException e)
						{
							Trace.WriteLine("Error: " + e.Message, _cat);
							if(hsParent != null)
								hsParent.LogException(this, e);
						}
						catch(Exception e)
						{
							Trace.WriteLine("Error: Processing: " + e.Message, _cat);
							if(hsParent != null)
								hsParent.LogException(this, e);
						}
						catch
						{
							Trace.WriteLine("Error: Processing: UNKNOWN", _cat);
						}
					}
				}
				// Reached after a stop signal, whether during the initial delay or between passes.
				Trace.WriteLine("Shutting down worker thread", _cat);
			}
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Synonims to Stop
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// Only the disposing path releases resources; from the finalizer it just marks the object
		/// disposed.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if(!disposed)
			{
				if(disposing)
				{
					// Stop is called only if a worker was started; stopEvent is then closed after
					// the thread has joined or been aborted.
					if(workingProcess != null)
						Stop();

					if(stopEvent != null)
						stopEvent.Close();
				}
			}
			disposed = true;
		}

		~NotificationsScheduler()
		{
			Dispose(false);
		}

		#endregion

		#region MarshalByRefObject
		
		public override object InitializeLifetimeService()
		{
			// A null lease keeps this remoted object alive for as long as its host runs.
			return null;
		}

		#endregion

        #region Events

        private void notifications_SettingsChanged(object sender, SettingsEventArgs e)
		{
			try 
			{	
				// Other sections are ignored; only licensing data feeds the worker's decisions.
				if(e.SectionChanged == CSType.Licensing) 
				{	//read again
					Trace.WriteLine("SettingsChanged", _cat);
                    // The worker's next pass uses the new object; a pass already running may still
                    // hold the old one.
                    this.csLicensing = this.configuration.Licensing;
				}
			}
			catch(BradaTro.Exceptions.ConfigurationException ce)
			{
				Trace.WriteLine("Error: SettingsChanged - " + ce.Message, _cat);	
				if(this.hsParent != null) 
					this.hsParent.LogException(this.GetPluginName(), ce);
			}

		}
		#endregion


        #region NS

        /// <summary>
        /// The admin email is both sender and sole recipient; [DAYS] in the template is replaced
        /// with the day count.
        /// </summary>
        private void SendEvalMessage(int days)
        {
            Trace.WriteLine("SendEvalMessage, days left:" + days, _cat);

            string Sender = this.configuration.Other.AdminEmail;
            string eval = "http://templates.landetro.com/mailarchiver/eval";

            Hashtable h = new Hashtable();
            h["[DAYS]"] = days.ToString();

            Trace.WriteLine("Creating NS", _cat);
            try
            {
                // The using block disposes the notification object after submission, even when
                // Submit throws.
                using (IXROREL.NS.NotificationObject no = new IXROREL.NS.NotificationObject(eval))
                {
                    IXROREL.NS.MessageEnvelope me = new IXROREL.NS.MessageEnvelope();
                    me.Sender = Sender;
                    me.AddRecipient(Sender);

                    Trace.WriteLine("Resolving template", _cat);
                    no.ResolveTemplates(h);

                    Trace.WriteLine("Sending", _cat);
                    no.Submit(me);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: NS - " + ex.Message, _cat);
                // Rethrown so the worker's catch logs it and the sent timestamp is not recorded.
                throw;
            }
        }

        /// <summary>
        /// Same flow as SendEvalMessage with the above-limit template; its day count comes from
        /// AboveUserLimitGPNotification.
        /// </summary>
        private void SendAboveULMessage(int days)
        {
            Trace.WriteLine("SendAboveULMessage, GP days left:" + days, _cat);

            string Sender = this.configuration.Other.AdminEmail;
            string eval = "http://templates.landetro.com/mailarchiver/abovelimit";

            Hashtable h = new Hashtable();
            h["[DAYS]"] = days.ToString();

            Trace.WriteLine("Creating NS", _cat);
            try
            {
                using (IXROREL.NS.NotificationObject no = new IXROREL.NS.NotificationObject(eval))
                {
                    IXROREL.NS.MessageEnvelope me = new IXROREL.NS.MessageEnvelope();
                    me.Sender = Sender;
                    me.AddRecipient(Sender);

                    Trace.WriteLine("Resolving template", _cat);
                    no.ResolveTemplates(h);

                    Trace.WriteLine("Sending", _cat);
                    no.Submit(me);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: NS - " + ex.Message, _cat);
                throw;
            }
        }

        /// <summary>
        /// Passes an empty table, so no placeholders are replaced in the expiry template.
        /// </summary>
        private void SendExpiredMessage()
        {
            Trace.WriteLine("SendExpiredMessage", _cat);

            string Sender = this.configuration.Other.AdminEmail;
            string eval = "http://templates.landetro.com/mailarchiver/expired";

            Hashtable h = new Hashtable();

            Trace.WriteLine("Creating NS", _cat);
            try
            {
                using (IXROREL.NS.NotificationObject no = new IXROREL.NS.NotificationObject(eval))
                {
                    IXROREL.NS.MessageEnvelope me = new IXROREL.NS.MessageEnvelope();
                    me.Sender = Sender;
                    me.AddRecipient(Sender);

                    Trace.WriteLine("Resolving template", _cat);
                    no.ResolveTemplates(h);

                    Trace.WriteLine("Sending", _cat);
                    no.Submit(me);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: NS - " + ex.Message, _cat);
                throw;
            }
        }
        #endregion
	}

	#endregion
}
