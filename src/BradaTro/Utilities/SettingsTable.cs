namespace BradaTro.Utilities
{
	using System;
	using System.Collections;
	using System.Data;

	/// <summary>
	/// Table of a typed settings DataSet (LogSettings, TransferSettings, ...): rows of type TRow, by
	/// index or foreach. Columns map to XML attributes, so both &lt;Settings Interval="5"/&gt; and
	/// &lt;Settings&gt;&lt;Interval&gt;5&lt;/Interval&gt;&lt;/Settings&gt; are read.
	/// </summary>
	public class SettingsTable<TRow> : DataTable, IEnumerable where TRow : DataRow
	{
		public SettingsTable()
		{
		}

		/// <param name="columns">Pairs of column name and type.</param>
		public SettingsTable(string name, params object[] columns) : base(name)
		{
			for (int i = 0; i < columns.Length; i += 2)
				Columns.Add((string)columns[i], (Type)columns[i + 1]).ColumnMapping = MappingType.Attribute;
		}

		public TRow this[int index]
		{
			get { return (TRow)Rows[index]; }
		}

		public IEnumerator GetEnumerator()
		{
			return Rows.GetEnumerator();
		}

		protected override Type GetRowType()
		{
			return typeof(TRow);
		}

		protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
		{
			return (TRow)Activator.CreateInstance(typeof(TRow), new object[] { builder });
		}
	}
}
