/*
 * Describes the transfer settings as a DataSet with one Settings table, whose Interval cell is
 * read as a double through SettingsRow.
 */
namespace BradaTro.Transfer
{
	using System.Data;
	using BradaTro.Utilities;

	/// <summary>
	/// TransferSettings.xml: Settings (Interval, minutes between transfers).
	/// </summary>
	public class TransferSettings : DataSet
	{
		public TransferSettings()
		{
			DataSetName = "TransferSettings";
			Tables.Add(new SettingsTable<SettingsRow>("Settings", "Interval", typeof(double)));
		}

		public SettingsTable<SettingsRow> Settings
		{
			// The cast holds because the constructor added the table under this same name.
			get { return (SettingsTable<SettingsRow>)Tables["Settings"]; }
		}

		public class SettingsRow : DataRow
		{
			public SettingsRow(DataRowBuilder builder) : base(builder) {}

			public double Interval { get { return (double)this["Interval"]; } }
		}
	}
}
