namespace BradaTro.Dal.Elements
{
	using System;
	using System.Collections;
	using System.Data;

	/// <summary>
	/// Typed DataSet of DalSettings.xml: one DalBuilder row (Type, Path, BuilderObject) per builder.
	/// </summary>
	public class DalSettings : DataSet
	{
		private DalBuilderDataTable tableDalBuilder;

		public DalSettings()
		{
			DataSetName = "DalSettings";
			tableDalBuilder = new DalBuilderDataTable();
			Tables.Add(tableDalBuilder);
		}

		public DalBuilderDataTable DalBuilder
		{
			get { return tableDalBuilder; }
		}

		public class DalBuilderDataTable : DataTable, IEnumerable
		{
			/// <summary>
			/// No primary key: rows keep file order, and duplicate Type rows are not rejected.
			/// </summary>
			public DalBuilderDataTable() : base("DalBuilder")
			{
				Columns.Add("Type", typeof(string));
				Columns.Add("Path", typeof(string));
				Columns.Add("BuilderObject", typeof(string));
			}

			public int Count
			{
				get { return Rows.Count; }
			}

			/// <summary>
			/// Indexes rows in the same order that GetEnumerator walks them.
			/// </summary>
			public DalBuilderRow this[int index]
			{
				get { return (DalBuilderRow)Rows[index]; }
			}

			public IEnumerator GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			protected override Type GetRowType()
			{
				return typeof(DalBuilderRow);
			}

			/// <summary>
			/// Makes the rows DalBuilderRow, so the cast in the indexer holds.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new DalBuilderRow(builder);
			}

			protected override DataTable CreateInstance()
			{
				return new DalBuilderDataTable();
			}
		}

		public class DalBuilderRow : DataRow
		{
			internal DalBuilderRow(DataRowBuilder rb) : base(rb)
			{
			}

			public string Type
			{
				// Each getter throws InvalidCastException when that column is missing from the XML
				// row (DBNull).
				get { return (string)this["Type"]; }
				set { this["Type"] = value; }
			}

			public string Path
			{
				get { return (string)this["Path"]; }
				set { this["Path"] = value; }
			}

			public string BuilderObject
			{
				get { return (string)this["BuilderObject"]; }
				set { this["BuilderObject"] = value; }
			}
		}
	}
}
