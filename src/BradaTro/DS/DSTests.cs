using System;
using System.Configuration;
using BradaTro.DataSources.Factory;
using IXROREL.Remoting;

namespace BradaTro.DS
{
	/// <summary>
	/// Data-source tests for the web (DsHelper): published by the Attendant, or created locally
	/// where no remoting is configured.
	/// </summary>
	public class DSTests : MarshalByRefObject, IRemotingComponent
	{
		private string configDir = ConfigurationSettings.AppSettings["SettingsDir"];

		public bool Init(string configDir)
		{
			this.configDir = configDir;
			return true;
		}

		public void UnInit()
		{
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public IProviderTest CreateTest(string type, string configString)
		{
			return DSFactory.CreateBuilder(configDir, type).CreateTest(configString);
		}
	}
}
