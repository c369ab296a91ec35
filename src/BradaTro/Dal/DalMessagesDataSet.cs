/*
 * Builds by hand a typed DataSet holding one thread's messages: a single table whose rows are
 * DalMessagesRow objects with typed accessors, and a relation from each row's ID to the ParentID
 * of its replies. The table overrides the row-creation hooks so every new row is a DalMessagesRow.
 * It also overrides CreateInstance so that copies and clones of the table keep the typed class.
 */
namespace BradaTro.Dal
{
	using System;
	using System.Collections;
	using System.Data;

	/// <summary>
	/// Typed DataSet of the messages of one thread: table DalMessages keyed by ID, with the
	/// self-relation ID -> ParentID that the message tree binds to.
	/// </summary>
	public class DalMessagesDataSet : DataSet
	{
		private DalMessagesDataTable tableDalMessages;

		public DalMessagesDataSet()
		{
			DataSetName = "DalMessagesDataSet";
			tableDalMessages = new DalMessagesDataTable();
			Tables.Add(tableDalMessages);
			// The final true creates constraints: ID must be unique, and a non-null ParentID must
			// name an existing ID. A null ParentID marks a root message.
			Relations.Add(new DataRelation("DalMessagesDalMessages",
				tableDalMessages.IDColumn, tableDalMessages.ParentIDColumn, true));
		}

		public DalMessagesDataTable DalMessages
		{
			get { return tableDalMessages; }
		}

		public class DalMessagesDataTable : DataTable, IEnumerable
		{
			public DalMessagesDataTable() : base("DalMessages")
			{
				DataColumn id = Columns.Add("ID", typeof(int));
				Columns.Add("ThreadID", typeof(int));
				Columns.Add("ParentID", typeof(int));
				Columns.Add("DT", typeof(DateTime));
				Columns.Add("From", typeof(string));
				Columns.Add("Recipients", typeof(string));
				Columns.Add("Subject", typeof(string));
				Columns.Add("Size", typeof(int));
				// Making ID the primary key is what allows FindByID to search with Rows.Find.
				PrimaryKey = new DataColumn[] { id };
			}

			public DataColumn IDColumn
			{
				get { return Columns["ID"]; }
			}

			public DataColumn ParentIDColumn
			{
				get { return Columns["ParentID"]; }
			}

			public int Count
			{
				get { return Rows.Count; }
			}

			public DalMessagesRow this[int index]
			{
				get { return (DalMessagesRow)Rows[index]; }
			}

			public DalMessagesRow FindByID(int id)
			{
				// Returns null when no row has that ID.
				return (DalMessagesRow)Rows.Find(id);
			}

			public IEnumerator GetEnumerator()
			{
				return Rows.GetEnumerator();
			}

			protected override Type GetRowType()
			{
				return typeof(DalMessagesRow);
			}

			/// <summary>
			/// Called whenever a row is created; returning DalMessagesRow here is what makes the
			/// casts in the indexer and FindByID valid.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new DalMessagesRow(builder);
			}

			protected override DataTable CreateInstance()
			{
				return new DalMessagesDataTable();
			}
		}

		public class DalMessagesRow : DataRow
		{
			internal DalMessagesRow(DataRowBuilder rb) : base(rb)
			{
			}

			public int ID
			{
				get { return (int)this["ID"]; }
				set { this["ID"] = value; }
			}

			public int ThreadID
			{
				get { return (int)this["ThreadID"]; }
				set { this["ThreadID"] = value; }
			}

			public int ParentID
			{
				// Casting DBNull throws for a root message, so call IsParentIDNull first; the
				// From, Recipients and Subject getters fail the same way and each has its own null
				// check.
				get { return (int)this["ParentID"]; }
				set { this["ParentID"] = value; }
			}

			public DateTime DT
			{
				get { return (DateTime)this["DT"]; }
				set { this["DT"] = value; }
			}

			public string From
			{
				get { return (string)this["From"]; }
				set { this["From"] = value; }
			}

			public string Recipients
			{
				get { return (string)this["Recipients"]; }
				set { this["Recipients"] = value; }
			}

			public string Subject
			{
				get { return (string)this["Subject"]; }
				set { this["Subject"] = value; }
			}

			public int Size
			{
				get { return (int)this["Size"]; }
				set { this["Size"] = value; }
			}

			public bool IsParentIDNull()
			{
				return IsNull("ParentID");
			}

			public void SetParentIDNull()
			{
				this["ParentID"] = DBNull.Value;
			}

			public bool IsFromNull()
			{
				return IsNull("From");
			}

			public bool IsRecipientsNull()
			{
				return IsNull("Recipients");
			}

			public bool IsSubjectNull()
			{
				return IsNull("Subject");
			}
		}
	}
}
