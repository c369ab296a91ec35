namespace IXROREL.Svc
{
	using System;

	/// <summary>
	/// A background service run by the Attendant in an AppDomain of its own.
	/// </summary>
	public interface IServicePlugin
	{
		bool Init(IServiceHost host);
		bool Start();
		void Stop();
		string GetPluginName();
	}

	/// <summary>
	/// What the Attendant offers its plug-ins: the settings folder and an error log.
	/// </summary>
	public interface IServiceHost
	{
		string GetConfigDir();
		void LogException(string pluginName, Exception exception);
		void LogException(IServicePlugin plugin, Exception exception);
	}
}
