/*
 * Hosts the back-end services as a console process. Start configures remoting from the process
 * config file and publishes each component from the "components" section that initialises. It then
 * starts the monitor plug-in and each configured plug-in, the latter each in its own AppDomain.
 * Main blocks until Enter or SIGTERM/SIGINT and then calls Stop, which stops the plug-ins, unloads
 * the domains and disconnects the components, in that order. A failing item is traced and skipped,
 * and the host goes on.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using IXROREL.Remoting;

namespace IXROREL.Svc
{
	/// <summary>
	/// The Attendant: the back end's service host. It publishes the remoting components listed in
	/// its config section "components" (URI = type) and runs the service plug-ins listed in
	/// "plugins" (type = assembly file), each in an AppDomain of its own with the plug-in's .config.
	/// </summary>
	public class Attendant : MarshalByRefObject, IServiceHost
	{
		private const string _cat = "Attendant";
		/// <summary>
		/// Holds only the components that initialised and were published, which are the ones Stop
		/// disconnects.
		/// </summary>
		private ArrayList components = new ArrayList();
		private ArrayList plugins = new ArrayList();
		/// <summary>
		/// A domain is added before its plug-in starts, so Stop also unloads the domain of a
		/// plug-in that failed.
		/// </summary>
		private ArrayList domains = new ArrayList();

		public static void Main()
		{
			Attendant host = new Attendant();
			host.Start();
			Console.WriteLine("Attendant running; press Enter (or send SIGTERM/SIGINT) to stop.");

			// Enter stops it; with no console input (stdin closed) only a signal does.
			ManualResetEvent stop = new ManualResetEvent(false);
			// ReadLine returns null once stdin is closed; the thread then ends without setting the
			// event.
			Thread input = new Thread(delegate() { if (Console.ReadLine() != null) stop.Set(); });
			// As background threads, neither waiter keeps the process alive once Main returns.
			input.IsBackground = true;
			input.Start();
			Thread signals = new Thread(delegate()
			{
				UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
				stop.Set();
			});
			signals.IsBackground = true;
			signals.Start();
			stop.WaitOne();

			host.Stop();
			Console.WriteLine("Attendant stopped.");
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void Start()
		{
			// Channels and remoting settings are loaded before any object is published.
			RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
			string configDir = GetConfigDir();

			NameValueCollection list = (NameValueCollection)ConfigurationSettings.GetConfig("components");
			foreach (string uri in list.Keys)
			{
				try
				{
					// Each key is the URI and its value the type name; GetType with true throws
					// for an unknown type, and the catch below traces that.
					IRemotingComponent component = (IRemotingComponent)Activator.CreateInstance(Type.GetType(list[uri], true));
					// Init gets the settings folder; a component that returns false is never
					// published.
					if (component.Init(configDir))
					{
						RemotingServices.Marshal((MarshalByRefObject)component, uri);
						components.Add(component);
						Trace.WriteLine("Published " + uri, _cat);
					}
					else
					{
						Trace.WriteLine("Error: Init failed, not published: " + uri, _cat);
					}
				}
				catch (Exception e)
				{
					LogException(uri, e);
				}
			}

			// The monitor runs in this domain and starts before any configured plug-in.
			Run(new RCWMarshalMonitor(), "Monitor");
			string binDir = AppDomain.CurrentDomain.BaseDirectory;
			list = (NameValueCollection)ConfigurationSettings.GetConfig("plugins");
			foreach (string type in list.Keys)
			{
				try
				{
					AppDomainSetup setup = new AppDomainSetup();
					setup.ApplicationBase = binDir;
					// The plug-in's config is its assembly file name plus ".config" in the bin
					// folder, so "X.dll" reads "X.dll.config".
					setup.ConfigurationFile = Path.Combine(binDir, list[type] + ".config");
					AppDomain domain = AppDomain.CreateDomain(type, null, setup);
					domains.Add(domain);
					// Loads the assembly file inside the new domain and returns a proxy to the
					// plug-in created there.
					Run((IServicePlugin)domain.CreateInstanceFromAndUnwrap(Path.Combine(binDir, list[type]), type), type);
				}
				catch (Exception e)
				{
					LogException(type, e);
				}
			}
		}

		private void Run(IServicePlugin plugin, string name)
		{
			try
			{
				// Start runs only if Init returns true, and the plug-in is kept for Stop only when
				// both succeed.
				if (plugin.Init(this) && plugin.Start())
				{
					plugins.Add(plugin);
					Trace.WriteLine("Started " + plugin.GetPluginName(), _cat);
				}
				else
				{
					Trace.WriteLine("Error: plug-in did not start: " + name, _cat);
				}
			}
			catch (Exception e)
			{
				LogException(name, e);
			}
		}

		public void Stop()
		{
			// Plug-ins stop in the order they started, the monitor first, and each is disposed if
			// it is IDisposable.
			foreach (IServicePlugin plugin in plugins)
			{
				try
				{
					plugin.Stop();
					if (plugin is IDisposable)
						((IDisposable)plugin).Dispose();
				}
				catch (Exception e)
				{
					LogException(plugin, e);
				}
			}
			foreach (AppDomain domain in domains)
			{
				try
				{
					// Domains are unloaded only after every plug-in has stopped.
					AppDomain.Unload(domain);
				}
				catch (Exception e)
				{
					LogException(_cat, e);
				}
			}
			foreach (IRemotingComponent component in components)
			{
				try
				{
					// The component is taken off remoting before UnInit, so remote clients no
					// longer reach it while it shuts down.
					RemotingServices.Disconnect((MarshalByRefObject)component);
					component.UnInit();
				}
				catch (Exception e)
				{
					LogException(_cat, e);
				}
			}
		}

		#region IServiceHost
		public string GetConfigDir()
		{
			// Gives null when appSettings has no SettingsDir key.
			return ConfigurationSettings.AppSettings["SettingsDir"];
		}

		public void LogException(string pluginName, Exception exception)
		{
			// Concatenation uses the exception's ToString, so the trace includes the type and
			// stack trace.
			Trace.WriteLine("Error in " + pluginName + ": " + exception, _cat);
		}

		public void LogException(IServicePlugin plugin, Exception exception)
		{
			LogException(plugin.GetPluginName(), exception);
		}
		#endregion
	}
}
