/*
 * Describes the logging settings as a DataSet with two tables: Settings, holding Interval, and
 * Filter, whose rows pair a Path with a FilterObject string. Each table is reached by the name it
 * was added under, so the names in the constructor and the accessors must match.
 */
namespace BradaTro.Logging
{
	using System.Data;
	using BradaTro.Utilities;

	/// <summary>
	/// LogSettings.xml: Settings (Interval, minutes) and the Filter rows (Path, FilterObject) in the
	/// order the filters run.
	/// </summary>
	public class LogSettings : DataSet
	{
		public LogSettings()
		{
			DataSetName = "LogSettings";
			Tables.Add(new SettingsTable<SettingsRow>("Settings", "Interval", typeof(double)));
			Tables.Add(new SettingsTable<FilterRow>("Filter", "Path", typeof(string), "FilterObject", typeof(string)));
		}

		public SettingsTable<SettingsRow> Settings
		{
			get { return (SettingsTable<SettingsRow>)Tables["Settings"]; }
		}

		public SettingsTable<FilterRow> Filter
		{
			get { return (SettingsTable<FilterRow>)Tables["Filter"]; }
		}

		public class SettingsRow : DataRow
		{
			public SettingsRow(DataRowBuilder builder) : base(builder) {}

			public double Interval { get { return (double)this["Interval"]; } }
		}

		public class FilterRow : DataRow
		{
			public FilterRow(DataRowBuilder builder) : base(builder) {}

			/// <summary>
			/// Both getters cast straight to string, so a DBNull cell throws InvalidCastException
			/// rather than giving null.
			/// </summary>
			public string Path { get { return (string)this["Path"]; } }

			public string FilterObject { get { return (string)this["FilterObject"]; } }
		}
	}
}
