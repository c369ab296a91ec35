/*
 * Keeps directory entries in memory as a typed DataSet: three keyed tables for persons, e-mails
 * and groups, and two link tables that join persons to e-mails and to groups. Each table defines
 * its own columns through Define. The constructor adds the tables and then four named relations.
 * Rows go in through each table's Add...Row method, which calls AddRow. Typed rows read their
 * cells by column name and reach their parents by relation name, so those names must match across
 * the file.
 */
using System;
using System.Data;

namespace BradaTro.Ada.DE
{
	/// <summary>
	/// Typed DataSet behind AdaDirectoryCache: persons, e-mails, groups and their links.
	/// The named relations carry cascading foreign keys, so removing a parent removes its links.
	/// </summary>
	public class CacheDataset : DataSet
	{
		/// <summary>
		/// Field initializers build every table before the constructor body runs, so the accessors
		/// never return null.
		/// </summary>
		private PersonDataTable tablePerson = new PersonDataTable();
		private EmailDataTable tableEmail = new EmailDataTable();
		private GroupDataTable tableGroup = new GroupDataTable();
		private PersonEmailsDataTable tablePersonEmails = new PersonEmailsDataTable();
		private GroupPersonsDataTable tableGroupPersons = new GroupPersonsDataTable();

		public CacheDataset()
		{
			DataSetName = "CacheDataset";
			Tables.Add(tablePerson);
			Tables.Add(tableEmail);
			Tables.Add(tableGroup);
			Tables.Add(tablePersonEmails);
			Tables.Add(tableGroupPersons);
			// Each relation also adds a foreign-key constraint on the link column, so parents must
			// be added before the link rows that name them. These relation names are the ones
			// GetParentRow uses in the row classes.
			Relations.Add("PersonPersonEmails", tablePerson.Columns["ID"], tablePersonEmails.Columns["PersonID"]);
			Relations.Add("EmailPersonEmails", tableEmail.Columns["ID"], tablePersonEmails.Columns["EmailID"]);
			Relations.Add("GroupGroupPersons", tableGroup.Columns["ID"], tableGroupPersons.Columns["GroupID"]);
			Relations.Add("PersonGroupPersons", tablePerson.Columns["ID"], tableGroupPersons.Columns["PersonID"]);
		}

		public PersonDataTable Person { get { return tablePerson; } }
		public EmailDataTable Email { get { return tableEmail; } }
		public GroupDataTable Group { get { return tableGroup; } }
		public PersonEmailsDataTable PersonEmails { get { return tablePersonEmails; } }
		public GroupPersonsDataTable GroupPersons { get { return tableGroupPersons; } }

		/// <summary>
		/// Takes columns as name/type pairs, so columns must have an even length. For example
		/// ("ID", typeof(string), "TimeStamp", typeof(DateTime)) with key "ID" gives two columns
		/// keyed on ID. A null key leaves the table without a primary key.
		/// </summary>
		private static DataTable Define(DataTable table, string key, params object[] columns)
		{
			for(int i = 0; i < columns.Length; i += 2)
			{
				table.Columns.Add((string)columns[i], (Type)columns[i + 1]);
			}
			if(key != null)
			{
				table.PrimaryKey = new DataColumn[]{table.Columns[key]};
			}
			return table;
		}

		/// <summary>
		/// Values fill ItemArray by position, so they must follow the column order given to Define.
		/// Rows.Add then enforces the key and foreign-key constraints and throws on a duplicate ID
		/// or an unknown parent.
		/// </summary>
		private static DataRow AddRow(DataTable table, params object[] values)
		{
			DataRow row = table.NewRow();
			row.ItemArray = values;
			table.Rows.Add(row);
			return row;
		}

		public class PersonDataTable : DataTable
		{
			internal PersonDataTable() : base("Person")
			{
				Define(this, "ID", "ID", typeof(string), "UserName", typeof(string), "DisplayName", typeof(string), "Mail", typeof(string), "TimeStamp", typeof(DateTime));
			}
			/// <summary>
			/// Rows.Find searches the primary key and gives null when no row has this ID.
			/// </summary>
			public PersonRow FindByID(string id) { return (PersonRow)Rows.Find(id); }
			public PersonRow AddPersonRow(string id, string userName, string displayName, string mail, DateTime timeStamp)
			{
				return (PersonRow)AddRow(this, id, userName, displayName, mail, timeStamp);
			}
			protected override DataTable CreateInstance() { return new PersonDataTable(); }
			protected override Type GetRowType() { return typeof(PersonRow); }
			/// <summary>
			/// Returning the typed row here is what lets NewRow, and so AddRow's result, be cast to
			/// PersonRow. CreateInstance keeps cloned tables typed the same way.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new PersonRow(builder); }
		}

		public class EmailDataTable : DataTable
		{
			internal EmailDataTable() : base("Email")
			{
				// The key is the second column, so AddEmailRow takes the address before the ID.
				Define(this, "ID", "Email", typeof(string), "ID", typeof(string), "TimeStamp", typeof(DateTime));
			}
			public EmailRow AddEmailRow(string email, string id, DateTime timeStamp)
			{
				return (EmailRow)AddRow(this, email, id, timeStamp);
			}
			protected override DataTable CreateInstance() { return new EmailDataTable(); }
			protected override Type GetRowType() { return typeof(EmailRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new EmailRow(builder); }
		}

		public class GroupDataTable : DataTable
		{
			internal GroupDataTable() : base("Group")
			{
				Define(this, "ID", "ID", typeof(string), "GroupName", typeof(string), "PrimaryGroupToken", typeof(int), "TimeStamp", typeof(DateTime));
			}
			public GroupRow FindByID(string id) { return (GroupRow)Rows.Find(id); }
			public GroupRow AddGroupRow(string id, string groupName, int primaryGroupToken, DateTime timeStamp)
			{
				return (GroupRow)AddRow(this, id, groupName, primaryGroupToken, timeStamp);
			}
			protected override DataTable CreateInstance() { return new GroupDataTable(); }
			protected override Type GetRowType() { return typeof(GroupRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new GroupRow(builder); }
		}

		public class PersonEmailsDataTable : DataTable
		{
			internal PersonEmailsDataTable() : base("PersonEmails")
			{
				// Link tables have no primary key, so they are read through the relations rather
				// than through Rows.Find.
				Define(this, null, "PersonID", typeof(string), "EmailID", typeof(string));
			}
			public PersonEmailsRow AddPersonEmailsRow(PersonRow person, EmailRow email)
			{
				// Only the two IDs are stored, and the add succeeds only if rows with those IDs
				// are already in Person and Email.
				return (PersonEmailsRow)AddRow(this, person.ID, email.ID);
			}
			protected override DataTable CreateInstance() { return new PersonEmailsDataTable(); }
			protected override Type GetRowType() { return typeof(PersonEmailsRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new PersonEmailsRow(builder); }
		}

		public class GroupPersonsDataTable : DataTable
		{
			internal GroupPersonsDataTable() : base("GroupPersons")
			{
				Define(this, null, "PersonID", typeof(string), "GroupID", typeof(string));
			}
			public GroupPersonsRow AddGroupPersonsRow(PersonRow person, GroupRow group)
			{
				return (GroupPersonsRow)AddRow(this, person.ID, group.ID);
			}
			protected override DataTable CreateInstance() { return new GroupPersonsDataTable(); }
			protected override Type GetRowType() { return typeof(GroupPersonsRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new GroupPersonsRow(builder); }
		}

		public class PersonRow : DataRow
		{
			internal PersonRow(DataRowBuilder builder) : base(builder) {}
			public string ID { get { return (string)this["ID"]; } }
			public string UserName { get { return (string)this["UserName"]; } }
			public string DisplayName { get { return (string)this["DisplayName"]; } }
			public string Mail { get { return (string)this["Mail"]; } }
			/// <summary>
			/// TimeStamp is the only column with a setter. The other getters cast straight to their
			/// type and throw on a DBNull cell.
			/// </summary>
			public DateTime TimeStamp { get { return (DateTime)this["TimeStamp"]; } set { this["TimeStamp"] = value; } }
		}

		public class EmailRow : DataRow
		{
			internal EmailRow(DataRowBuilder builder) : base(builder) {}
			public string Email { get { return (string)this["Email"]; } }
			public string ID { get { return (string)this["ID"]; } }
			public DateTime TimeStamp { get { return (DateTime)this["TimeStamp"]; } set { this["TimeStamp"] = value; } }
		}

		public class GroupRow : DataRow
		{
			internal GroupRow(DataRowBuilder builder) : base(builder) {}
			public string ID { get { return (string)this["ID"]; } }
		}

		public class PersonEmailsRow : DataRow
		{
			internal PersonEmailsRow(DataRowBuilder builder) : base(builder) {}
			/// <summary>
			/// Looks the parent up through the named relation, so renaming a relation in the
			/// constructor means renaming it here too.
			/// </summary>
			public PersonRow PersonRow { get { return (PersonRow)GetParentRow("PersonPersonEmails"); } }
			public EmailRow EmailRow { get { return (EmailRow)GetParentRow("EmailPersonEmails"); } }
		}

		public class GroupPersonsRow : DataRow
		{
			internal GroupPersonsRow(DataRowBuilder builder) : base(builder) {}
			public PersonRow PersonRow { get { return (PersonRow)GetParentRow("PersonGroupPersons"); } }
		}
	}
}
