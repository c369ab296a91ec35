namespace BradaTro.Dal
{
	using System;
	using System.Configuration;
	using System.Diagnostics;

	using IXROREL.Remoting;

	/// <summary>
	/// Remoted factory of database tests: the Attendant publishes it, so a web page that news it up
	/// runs the test in the archiver's process and account.
	/// </summary>
	public class DalTests : MarshalByRefObject, IRemotingComponent
	{
		private const string _cat = "DalTests";

		private string configDir = null;

		public DalTests()
		{
		}

		#region IRemotingComponent

		public bool Init(string configDir)
		{
			Trace.WriteLine("Initializing from: " + configDir, _cat);
			this.configDir = configDir;
			return true;
		}

		public void UnInit()
		{
		}

		#endregion

		/// <summary>
		/// Creates a test for the builder of the given type (a DatabaseType name) and its XML configuration.
		/// </summary>
		public IDalTest CreateTest(string type, string configString)
		{
			string dir = configDir;
			if (dir == null)
				dir = ConfigurationSettings.AppSettings["SettingsDir"];
			if (dir == null)
				dir = AppDomain.CurrentDomain.BaseDirectory;

			return DalFactory.CreateInstance(dir, true, false).CreateTest(type, configString);
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
