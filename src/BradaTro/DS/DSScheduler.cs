/*
 * Runs as a service plug-in that repeatedly reads the data-source settings from the coordinator
 * and fetches each active location through a provider built by DSFactory. Init must succeed before
 * Start, which launches one worker thread. The worker and Stop share stopEvent and the current
 * provider. Stop signals the event, terminates any provider that is running, and waits ten seconds
 * before aborting the thread.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Threading;
using BradaTro.CS;
using BradaTro.DataSources.Factory;
using IXROREL.Remoting;
using IXROREL.Svc;

namespace BradaTro.DS
{
	/// <summary>
	/// Service plug-in that fetches the mail of every active data source (CSDataSources) into
	/// DSTargetDir as .raw files, at once on Start and then every minute.
	/// </summary>
	public class DSScheduler : MarshalByRefObject, IServicePlugin
	{
		private const string _cat = "DSScheduler";
		private const string pluginName = "DSScheduler";
		private static readonly TimeSpan schedule = TimeSpan.FromMinutes(1);

		private IServiceHost hsParent = null;
		private string configDir;
		private string targetDir;
		private bool encodeStreams;
		private Thread workingProcess = null;
		private ManualResetEvent stopEvent = null;
		private volatile IProvider current = null;

		/// <summary>
		/// A null lease gives the remoted plug-in an unlimited lifetime, so the remoting lease does
		/// not disconnect it while the host still uses it.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public bool Init(IServiceHost host)
		{
			Trace.WriteLine("Init", _cat);

			hsParent = host;
			// A hosted run takes the directory from the host; a standalone run uses the
			// SettingsDir app setting, or the application base directory when that setting is
			// absent.
			if (host != null)
				configDir = host.GetConfigDir();
			else
				configDir = ConfigurationSettings.AppSettings["SettingsDir"] != null ? ConfigurationSettings.AppSettings["SettingsDir"] : AppDomain.CurrentDomain.BaseDirectory;

			try
			{
				RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
				targetDir = ConfigurationSettings.AppSettings["DSTargetDir"];
				// bool.Parse throws when EncodeStreams is missing or is not true or false, so Init
				// logs the error and returns false.
				encodeStreams = bool.Parse(ConfigurationSettings.AppSettings["EncodeStreams"]);
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error - Cannot configure: " + e.Message, _cat);
				LogException(e);
				return false;
			}

			Trace.WriteLine("Target directory: " + targetDir, _cat);
			return true;
		}

		public bool Start()
		{
			Trace.WriteLine("Start", _cat);

			stopEvent = new ManualResetEvent(false);
			workingProcess = new Thread(new ThreadStart(Processing));
			workingProcess.Start();
			return true;
		}

		public void Stop()
		{
			Trace.WriteLine("Stop", _cat);

			if (stopEvent != null)
			{
				stopEvent.Set();
				// Copied into a local because the worker clears current in its finally block,
				// which can happen between the null check and the Terminate call.
				IProvider provider = current;
				if (provider != null)
					provider.Terminate();

				if (workingProcess != null && !workingProcess.Join(TimeSpan.FromSeconds(10)))
				{
					Trace.WriteLine("Terminating thread", _cat);
					workingProcess.Abort();
				}
				workingProcess = null;
			}
		}

		public string GetPluginName()
		{
			return pluginName;
		}

		private void Processing()
		{
			// Runs a pass at once, then waits one minute between passes; the wait returns true as
			// soon as Stop sets the event, which ends the loop.
			do
			{
				try
				{
					CSCoordinator configuration = CSCoordinator.CreateInstance();
					IDictionary props = ChannelSinkProperties.Get(configuration);
					if (props != null)
						props["internal_calls"] = true;
					foreach (Location location in configuration.DataSources.Locations)
					{
						// Checked between locations, so a Stop during a long pass takes effect
						// before the next location starts.
						if (stopEvent.WaitOne(0, false))
							break;
						if (location.Active)
							Fetch(location);
					}
				}
				catch (Exception e)
				{
					Trace.WriteLine("Error - Cannot read data sources: " + e.Message, _cat);
					LogException(e);
				}
			}
			while (!stopEvent.WaitOne(schedule, false));
		}

		/// <summary>
		/// Runs one pass of the location's provider; errors are logged and the next location runs.
		/// </summary>
		private void Fetch(Location location)
		{
			Trace.WriteLine("Fetching " + location.Type + " " + location.DatasourceName, _cat);

			IProvider provider = null;
			try
			{
				provider = DSFactory.CreateBuilder(configDir, location.Type.ToString()).CreateProvider(location.Config.OuterXml);
				provider.InternalException += new InternalExceptionEventHandler(provider_InternalException);
				// Published before the stop check, so Stop either finds this provider to terminate
				// or the worker sees the signal and skips Process.
				current = provider;
				if (!stopEvent.WaitOne(0, false))
					provider.Process(new FileStreamProvider(targetDir, encodeStreams));
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error - Fetch failed: " + e.Message, _cat);
				LogException(e);
			}
			finally
			{
				current = null;
				if (provider is IDisposable)
					((IDisposable)provider).Dispose();
			}
		}

		private void provider_InternalException(object sender, InternalExceptionEventArgs e)
		{
			Trace.WriteLine("Error - " + e.Exception.Message, _cat);
			LogException(e.Exception);
		}

		private void LogException(Exception e)
		{
			if (hsParent != null)
				hsParent.LogException(pluginName, e);
		}
	}
}
