using System;
using IXROREL.Svc;

namespace BradaTro.PoolBuilder
{
	/// <summary>
	/// This is a console host that writes log calls to standard output. It is handed to plug-ins in
	/// other AppDomains (the upgrade tool's Enveloper), so it is marshalled by reference.
	/// </summary>
	public class SVCHost : MarshalByRefObject, IServiceHost
	{
		public SVCHost ()
		{}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void LogEvent( string Message, int EventID)
		{
			Console.Out.WriteLine(Message + ": " + EventID);
		}

		public void LogException(string PluginName, Exception Exception )
		{
			Console.Out.WriteLine("{0}: {1}", PluginName, Exception.Message );
		}

		void IXROREL.Svc.IServiceHost.LogException(IXROREL.Svc.IServicePlugin Plugin, Exception Exception )
		{
			Console.Out.WriteLine("{0}: {1}", Plugin.ToString(), Exception.Message );
		}

		public string GetConfigDir()
		{
			// The settings folder is read from the SettingsDir appSetting.
			return System.Configuration.ConfigurationSettings.AppSettings[ "SettingsDir" ]; 
		}
	}
}
