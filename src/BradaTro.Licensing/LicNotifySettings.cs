/*
 * Describes the licence notifier's settings as a DataSet with one Settings table, whose Interval
 * cell is read as a double through SettingsRow.
 */
namespace BradaTro.Licensing
{
	using System.Data;
	using BradaTro.Utilities;

	/// <summary>
	/// LNSettings.xml: Settings (Interval, minutes between licence checks).
	/// </summary>
	public class LicNotifySettings : DataSet
	{
		public LicNotifySettings()
		{
			DataSetName = "LicNotifySettings";
			Tables.Add(new SettingsTable<SettingsRow>("Settings", "Interval", typeof(double)));
		}

		public SettingsTable<SettingsRow> Settings
		{
			get { return (SettingsTable<SettingsRow>)Tables["Settings"]; }
		}

		public class SettingsRow : DataRow
		{
			public SettingsRow(DataRowBuilder builder) : base(builder) {}

			/// <summary>
			/// Unboxing needs the double column type declared in the constructor, and a DBNull cell
			/// throws here.
			/// </summary>
			public double Interval { get { return (double)this["Interval"]; } }
		}
	}
}
