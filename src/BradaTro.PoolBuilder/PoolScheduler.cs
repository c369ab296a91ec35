/*
 * Runs as a hosted plugin that, on a timer, moves archiving to the next database in a pool. Init
 * stores the host and its config directory and must precede Start, which loads configuration and
 * licensing objects, builds the timer on a separate thread and subscribes to settings changes that
 * refresh the cached database lists. On each tick, unless licensing reports expiry, Process takes
 * the priority-1 pool entry. Five days before the swap minute it tests connectivity and mails a
 * reminder; once that minute is reached it appends a dated database, makes it active,
 * reprioritizes the pool and schedules the next swap.
 */
using System;
using System.Collections;
using System.Xml;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

using IXROREL.Svc;
using BradaTro.CS;
using BradaTro.Dal;
using BradaTro.Exceptions;
using BradaTro.Licensing;
using BradaTro.PoolBuilder;

namespace BradaTro.PoolBuilder
{
	public class PoolScheduler : MarshalByRefObject, IServicePlugin
	{
		const string _cat = "PoolBuilder";
		const string timerSettings = "PSettings.xml";
		private CSCoordinator configuration;
		private CSDatabases csDatabases;
		private CSNotifications notifications;
		private CSDbPool DbPool;
		private RCInformation licInfo;
		private	bool	isExpired;

		XmlDocument m_xmlDoc = null;
		
		private IServiceHost svcHost;

		private System.Timers.Timer aTimer;
		private string configDir;

		public PoolScheduler()
		{}
		
		/// <summary>
		/// Returning null gives this remoting object an unlimited lease, so the host's reference to
		/// it does not expire.
		/// </summary>
		public override object InitializeLifetimeService() 
		{
			return null;
		}

		public bool Init(IServiceHost host)
		{
			Trace.WriteLine( "Initialising Pool Builder Service Plugin " + host.ToString(), _cat );
			try 
			{
				svcHost = host;
				RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
				// setTimer and testConnection both read configDir, so Start must not run until
				// Init has succeeded.
				configDir = svcHost.GetConfigDir();
			}
			catch(Exception ex)
			{
				Trace.WriteLine( "Error-Initialize Components. Cannot initialize pool: " + ex.Message, _cat );
				if( host != null )
					host.LogException( GetPluginName(), new PoolExceptions( PoolError.InitFailed, ex ) );
				return false;
			}
			return true;
		}
		
		public bool Start()
		{
			try
			{
				configuration = CSCoordinator.CreateInstance();

				IDictionary channelProperties = IXROREL.Remoting.ChannelSinkProperties.Get( configuration );
				// The same "internal_calls" entry is set on the licensing proxy below, before
				// either object is used.
				channelProperties["internal_calls"] = true;

				csDatabases = configuration.DalConnections;
				notifications = CSCoordinator.CreateNotifications();
				DbPool = configuration.PoolConnections;
				licInfo = RCInformation.CreateInstance();
				IDictionary channelPropertiesLic = IXROREL.Remoting.ChannelSinkProperties.Get( licInfo );
				channelPropertiesLic["internal_calls"] = true;
				isExpired = false;
				Trace.WriteLine("Pool Builder Started ", _cat);
				// Building the timer on its own thread lets Start return without waiting to read
				// PSettings.xml.
				Thread ProcessThread = new Thread(new ThreadStart(setTimer));

				try
				{
					ProcessThread.Start();
					Trace.WriteLine("Process Thread started successfully ", _cat);
				}
				catch (ThreadStateException)
				{
					Trace.WriteLine("Error: ThreadStateException ", _cat);
				}

				notifications.SettingsChanged += new SettingsChangedEventHandler( csc_SettingsChanged );
			}
			catch(Exception ex)
			{
				Trace.WriteLine( "Error-Start: " + ex.Message, _cat );
				if( svcHost != null )
					svcHost.LogException( GetPluginName(), new PoolExceptions( PoolError.SettingsLoadFailed, ex ) );
				return false;
			}
			return true;
		}

		public void Stop()
		{
			if(aTimer != null)
			{
				aTimer.Enabled = false;
				aTimer.Dispose();
				aTimer = null;
			}
			if(notifications != null)
				notifications.SettingsChanged -= new SettingsChangedEventHandler( csc_SettingsChanged );
			Trace.WriteLine("Pool Builder Plugin stopped ", _cat);
		}

		public string GetPluginName()
		{
			return _cat;
		}

		/// <summary>
		/// The Interval attribute of the first Settings element is in minutes: "5" gives 5 × 60000
		/// = 300000 ms. Text that does not convert keeps the one-minute default, but the try covers
		/// only that conversion.
		/// </summary>
		private void setTimer()
		{
			m_xmlDoc = new XmlDocument();
			double interval = (60 * 1000); //setting to one minute by default	

			if(File.Exists(Path.Combine(configDir,timerSettings)))
			{
				m_xmlDoc.Load (Path.Combine(configDir,timerSettings));
				string strInterval= ((XmlElement)m_xmlDoc.GetElementsByTagName("Settings").Item(0)).Attributes["Interval"].Value;

				try
				{
					interval = Convert.ToDouble (strInterval) * (60*1000);
				}

				catch (Exception ex)
				{
					Trace.WriteLine( "Not a valid time interval " + ex.Message, _cat );
				}
			}

			// System.Timers.Timer raises Elapsed repeatedly on thread pool threads until Stop
			// disables and disposes it.
			aTimer = new System.Timers.Timer();
			aTimer.Elapsed+=new System.Timers.ElapsedEventHandler(OnTimedEvent);
			aTimer.Interval=interval; // convert to milliseconds
			aTimer.Enabled=true;
		}

		private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
		{
			if(licInfo.SoftwareMode != LicensingMode.Expired)	//Check if expired after the initial 
			{
				Process();
			}
			else 
			{
				// isExpired limits the expiry trace to once; Start resets it to false.
				if(!isExpired)
				{
					Trace.WriteLine("MailArchiver is expired: no database swaps will take place ", _cat);
					isExpired=true;
				}
			}
		}

		public void Process()
		{
			ArrayList a = new ArrayList();
			
			try
			{
				// Enabled is held as text, so it must convert to a Boolean, and "false" written
				// elsewhere in this class turns the pool off.
				if(System.Convert.ToBoolean(DbPool.Enabled) && DbPool.Databases.Length>0)
				{
					for (int count=0;count < DbPool.Databases.Length;count++)
					{
						if(DbPool.Databases[count].Priority==1)
						{
							// The reminder minute is NextSwapDate minus five days, truncated to
							// minutes and compared by equality. It fires only on a tick landing in
							// that exact minute, which the one-minute default interval makes
							// likely.
							string nextSwapDate = System.Convert.ToDateTime(DbPool.NextSwapDate).AddDays(-5).ToString("yyyy-MM-dd HH:mm");
								
							if(System.Convert.ToDateTime(nextSwapDate).CompareTo(System.Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))) == 0)
							{
									// A failed test also disables the pool, and the break then
									// ends the scan without swapping.
									if(testConnection(count))
									{
										sendEmail(configuration.Other.AdminEmail.ToString(),
													"poolreminder",
													"", DbPool.Databases[count].DatabaseName + "_" + DateTime.Today.Month.ToString().PadLeft(2,'0') + DateTime.Now.Year.ToString());
									}
									else
									{
										break;
									}
							}
							// The swap runs once the swap date has been reached or passed.
							if(System.Convert.ToDateTime(DbPool.NextSwapDate).CompareTo(System.Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm")))<=0)
							{
									if(testConnection(count))
									{
									
									//Currently selected database informationq when swap date reached
									foreach(Database d in csDatabases.Databases )
										a.Add(d); 

									// The name appends "_", a two-digit month and a four-digit
									// year, so pool entry Arc in month 7 becomes Arc_07 plus the
									// year. Types other than MSSql and Access add nothing, leaving
									// the last existing database active.
									switch(DbPool.Databases[count].Type)
									{
										case DatabaseType.MSSql:
											a.Add(new Database(DatabaseType.MSSql, DbPool.Databases[count].DatabaseName+ "_" + DateTime.Today.Month.ToString().PadLeft(2,'0') + DateTime.Now.Year.ToString(),
												DbPool.Databases[count].Visible, DbPool.Databases[count].ConfigArchive, DbPool.Databases[count].ConfigBrowse));
											break;
											
										case DatabaseType.Access:
											a.Add(new Database(DatabaseType.Access, DbPool.Databases[count].DatabaseName+ "_" + DateTime.Today.Month.ToString().PadLeft(2,'0') + DateTime.Now.Year.ToString(),
												DbPool.Databases[count].Visible, DbPool.Databases[count].ConfigArchive, DbPool.Databases[count].ConfigBrowse));
											break;
									}

									Database[] newDb = new Database[a.Count];
									a.CopyTo(newDb);
									csDatabases.Databases = newDb;
									// Because the new database was appended last, pointing
									// ActiveDatabase at the final index makes it the one archived
									// to.
									csDatabases.ActiveDatabase = csDatabases.Databases.Length -1;	//Set Active database to last added position
									configuration.DalConnections = csDatabases;
					
									a.Clear();
									// Every priority-1 entry is dropped and each remaining entry
									// is decremented in place, so priorities 1, 2, 3 become 1, 2.
									foreach(PoolDatabase pd in DbPool.Databases)
									{
										if(pd.Priority!=1)
										{
											pd.Priority-=1;		
											a.Add(pd);
										}									
									}

									PoolDatabase[] newDbPool = new PoolDatabase[a.Count];
									a.CopyTo(newDbPool);
									DbPool.Databases = newDbPool; 

									string date = DbPool.NextSwapDate;
									// Day 1 pins the next swap to the first of the month,
									// Schedule.Month months on, with the old time of day kept.
									string newSwapDate = getNextSwapDate(System.Convert.ToDateTime(date),1,DbPool.Schedule.Month).ToString("yyy-MM-dd HH:mm");

									// When the pool is now empty, NextSwapDate is left unchanged,
									// and the pool is disabled instead.
									if(DbPool.Databases.Length==0)
									{
										DbPool.Enabled = "false";
										sendEmail(configuration.Other.AdminEmail.ToString(),
												  "nopooldb",
												configuration.DalConnections.Databases[configuration.DalConnections.ActiveDatabase].DatabaseName,"");
										Trace.WriteLine("Swap performed. No more pool databases available; schedule set to inactive", _cat);
									}
									else
									{
										DbPool.NextSwapDate = newSwapDate;
										sendEmail(configuration.Other.AdminEmail.ToString(),"swapsuccessful",
												configuration.DalConnections.Databases[configuration.DalConnections.ActiveDatabase].DatabaseName,"");
										Trace.WriteLine("Schdeule Active and next swap date set to " + newSwapDate, _cat);
									}

									// The reordered pool is written back in both branches, so the
									// consumed entry is gone even when the pool is disabled.
									configuration.PoolConnections = DbPool;
									
								}
							
							}

							// Only the first priority-1 entry is handled per tick; this break ends
							// the loop whether or not a swap happened.
							break;
						}
					}
				} 
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error-Process: " + e.Message, _cat);
				if( svcHost != null )
					svcHost.LogException( GetPluginName(), new PoolExceptions( PoolError.PoolFailed, e ) );
			} 
		}

		/// <summary>
		/// Builds separate DAL tests from the archive and browse configuration XML of one pool
		/// entry. Each test has its own try, so both run even if the first fails. Any failure mails
		/// "poolconnection" and disables the pool before false is returned.
		/// </summary>
		public bool testConnection(int currentDatabase)
		{
			bool archive;
			bool browse;
			
			string type = (DbPool.Databases[currentDatabase].Type).ToString();
			XmlElement testXmlArchive = DbPool.Databases[currentDatabase].ConfigArchive;
			XmlElement testXmlBrowse = DbPool.Databases[currentDatabase].ConfigBrowse;
			String xmlArch = testXmlArchive.OuterXml;
			String xmlBrow = testXmlBrowse.OuterXml;

			DalFactory m_df = DalFactory.CreateInstance( configDir, false, false);
						
			Trace.WriteLine(string.Format("Testing database connectivity for database {0} priority {1} which is to be used in next swap ",DbPool.Databases[currentDatabase].DatabaseName,DbPool.Databases[currentDatabase].Priority),_cat);

			try 
			{
				IDalTest m_dalTest = m_df.CreateTest(type, xmlArch);
				m_dalTest.TestArchiving();
				Trace.WriteLine("Testing Archiving Connection - OK ",_cat);
				archive=true;
			}
			catch(Exception) 
			{
				Trace.WriteLine("Testing Archiving Connection - Failed", _cat);
				archive=false;
			}
					
			try 
			{
				IDalTest m_dalTest = m_df.CreateTest(type, xmlBrow);
				m_dalTest.TestBrowsing();
				Trace.WriteLine("Testing Browsing Connection - OK ",_cat);
				browse = true;
			}	
		
			catch (Exception) 
			{
				Trace.WriteLine("Testing Browsing Connection - Failed ",_cat);
				browse = false;

			}

			if(!archive || !browse)
			{

				sendEmail(configuration.Other.AdminEmail.ToString(),
					"poolconnection",
					"",DbPool.Databases[currentDatabase].DatabaseName);
				Trace.WriteLine("Test failed. Please check your database configuration or select a different database. ", _cat);
			}
			
			if(archive && browse)
			{
				return true;
			}

			// Disabling here means one failed check stops all later reminders and swaps until the
			// pool is re-enabled in settings.
			DbPool.Enabled = "false";
			configuration.PoolConnections = DbPool;
			
			return false;
			
		}

		/// <summary>
		/// Fills the template placeholders and submits the notification named by notPath, with the
		/// admin address as both sender and recipient. [SWAPDATE] holds the current time, not the
		/// scheduled one.
		/// </summary>
		private void sendEmail(string adminEmail, string notPath, string currentDb, string poolDb)
		{
			string webAddress = "http://templates.landetro.com/mailarchiver/";
			Hashtable myTable = new Hashtable();
			myTable["[DATE]"] = DateTime.Now;
			myTable["[FROM]"] = adminEmail;
			myTable["[To]"] = adminEmail;
			myTable["[ACTIVEDB]"] = currentDb;
			myTable["[POOLDB]"] = poolDb;
			myTable["[SWAPDATE]"] = System.DateTime.Now.ToString("dd MMM yyyy HH:mm");

			using(IXROREL.NS.NotificationObject no = new IXROREL.NS.NotificationObject( Path.Combine(webAddress,notPath) ))
			{
				no.ResolveTemplates( myTable );
				IXROREL.NS.MessageEnvelope me = new IXROREL.NS.MessageEnvelope();
				me.AddRecipient( adminEmail );
				me.Sender = adminEmail;
				no.Submit( me );
			}
		}

		/// <summary>
		/// If Date is not in the future, it moves Month months ahead, or Month − 1 when Day is
		/// later in the month than Date and fits it. A future Date moves only when its day differs
		/// from Day. The day is then set to Day, clamped to the month's length. For example, Day 1,
		/// Month 3 and a past date on the 15th at 10:00 give the first of the month three months on
		/// at 10:00.
		/// </summary>
		private DateTime getNextSwapDate(DateTime Date, int Day, int Month)
		{
			if(Date.CompareTo(Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm")))<=0)
			{
				if(Day>Date.Day && Day <=(DateTime.DaysInMonth(Date.Year,Date.Month)))
				{
					Date = Date.AddMonths(Month-1);
				}
				else
				{
					Date = Date.AddMonths(Month);
				}
			}

			else
			{
				if(Day>Date.Day)
				{
					Date = Date.AddMonths(Month-1);
				}
				else if(Day<Date.Day)
				{
					Date = Date.AddMonths(Month);
				}
			}

			// Clamping keeps a Day of 31 valid in shorter months, giving the 30th or the last day
			// of February.
			if(DateTime.DaysInMonth(Date.Year,Date.Month) < Day)
			{
				Date= new DateTime(Date.Year,Date.Month,DateTime.DaysInMonth(Date.Year,Date.Month),Date.Hour,Date.Minute,Date.Second);
			}
			else
			{
				Date = new DateTime(Date.Year,Date.Month,Day,Date.Hour,Date.Minute,Date.Second);
			}

			// A result still before the current minute is fed back in and advanced again until it
			// is at or after now.
			if(Date.CompareTo(Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))) >= 0)
				return Date;
			else
				return getNextSwapDate(Date,Day,Month);

		}

		/// <summary>
		/// Refreshes only the cached reference for the changed section, so the next tick reads
		/// current settings. Only ConfigurationException is caught, and any other exception reaches
		/// whatever raised the event.
		/// </summary>
		private void csc_SettingsChanged( object sender, SettingsEventArgs e )
		{
			try
			{
				if ( e.SectionChanged == CSType.DALConnections )
				{
					Trace.WriteLine("CS Settings Changed", _cat);
					csDatabases = configuration.DalConnections;
				}

				if ( e.SectionChanged == CSType.DatabasePool )
				{
					Trace.WriteLine("DbPool Settings Changed", _cat);
					DbPool = configuration.PoolConnections;
				}
			}
			catch ( BradaTro.Exceptions.ConfigurationException ex )
			{
				Trace.WriteLine("Error: SettingsChanged - " + ex.Message, _cat);
				if( svcHost != null )
					svcHost.LogException( GetPluginName(), ex );
			}
		}
	}
}
