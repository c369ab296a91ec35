/*
 * Describes the Enveloper's settings as a DataSet holding one Settings table, whose Interval and
 * MaxRequests cells are read through the typed SettingsRow.
 */
namespace BradaTro.Enveloping
{
	using System.Data;
	using BradaTro.Utilities;

	/// <summary>
	/// ESettings.xml: Settings (Interval, minutes between scans; MaxRequests, items in work at once).
	/// </summary>
	public class EnveloperSettings : DataSet
	{
		public EnveloperSettings()
		{
			DataSetName = "EnveloperSettings";
			// The getters below unbox with these exact types, so Interval must stay float and
			// MaxRequests int, or every read throws InvalidCastException.
			Tables.Add(new SettingsTable<SettingsRow>("Settings", "Interval", typeof(float), "MaxRequests", typeof(int)));
		}

		public SettingsTable<SettingsRow> Settings
		{
			get { return (SettingsTable<SettingsRow>)Tables["Settings"]; }
		}

		public class SettingsRow : DataRow
		{
			public SettingsRow(DataRowBuilder builder) : base(builder) {}

			public float Interval { get { return (float)this["Interval"]; } }

			public int MaxRequests { get { return (int)this["MaxRequests"]; } }
		}
	}
}
