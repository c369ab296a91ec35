/*
 * Describes the maintenance settings as a DataSet with one Settings table of three columns, read
 * through the typed SettingsRow.
 */
namespace BradaTro.Maintenance
{
	using System.Data;
	using BradaTro.Utilities;

	/// <summary>
	/// MaintenanceSettings.xml: Settings (Interval in minutes, InactiveDbRun, CommandTimeout in seconds).
	/// </summary>
	public class MaintenanceSettings : DataSet
	{
		public MaintenanceSettings()
		{
			DataSetName = "MaintenanceSettings";
			// Columns are given as name/type pairs, and each getter below unboxes to the type
			// given here, so Interval must stay double and the other two int.
			Tables.Add(new SettingsTable<SettingsRow>("Settings", "Interval", typeof(double), "InactiveDbRun", typeof(int), "CommandTimeout", typeof(int)));
		}

		public SettingsTable<SettingsRow> Settings
		{
			get { return (SettingsTable<SettingsRow>)Tables["Settings"]; }
		}

		public class SettingsRow : DataRow
		{
			public SettingsRow(DataRowBuilder builder) : base(builder) {}

			public double Interval { get { return (double)this["Interval"]; } }

			public int InactiveDbRun { get { return (int)this["InactiveDbRun"]; } }

			public int CommandTimeout { get { return (int)this["CommandTimeout"]; } }
		}
	}
}
