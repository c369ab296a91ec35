// Stands in for the ADO Connection, Recordset, Record and Fields objects (ADODB, a COM library).
// No OLE DB provider exists on this machine, so opening fails the way ADO fails without one.
namespace ADODB
{
	using System;
	using System.Collections;
	using System.Runtime.InteropServices;

	internal sealed class AdoErrors
	{
		internal const int ProviderNotFound = unchecked((int)0x800A0E7A);
		internal const int ObjectClosed = unchecked((int)0x800A0E78);
		internal const int ItemNotFound = unchecked((int)0x800A0CC1);

		internal static COMException Closed()
		{
			return new COMException("Operation is not allowed when the object is closed.", ObjectClosed);
		}
	}

	public class Field
	{
		private object value;

		public virtual object Value
		{
			get { return value; }
			set { this.value = value; }
		}
	}

	/// <summary>Named fields of an open object; a missing name fails as in ADO.</summary>
	public class Fields : IEnumerable
	{
		private Hashtable items = new Hashtable();

		public virtual Field this[object index]
		{
			get
			{
				Field f = (Field)items[index];
				if (f == null)
					throw new COMException("Item cannot be found in the collection corresponding to the requested name or ordinal.", AdoErrors.ItemNotFound);
				return f;
			}
		}

		/// <summary>
		/// ADO's Fields.Update saves changed field values to the object; this stub's body does
		/// nothing.
		/// </summary>
		public virtual void Update()
		{
		}

		public virtual IEnumerator GetEnumerator()
		{
			return items.Values.GetEnumerator();
		}
	}

	public class Connection
	{
		private string provider = "MSDASQL";
		private int state = (int)ObjectStateEnum.adStateClosed;

		public string Provider
		{
			get { return provider; }
			set { provider = value; }
		}

		public int State
		{
			get { return state; }
		}

		public void Open(string connectionString, string userID, string password, int options)
		{
			throw new COMException(string.Format("Provider cannot be found. It may not be properly installed. [{0}]", provider), AdoErrors.ProviderNotFound);
		}

		public void Execute(string commandText, out object recordsAffected, int options)
		{
			recordsAffected = null;
			if (state != (int)ObjectStateEnum.adStateOpen)
				throw AdoErrors.Closed();
		}

		public void Close()
		{
			if (state != (int)ObjectStateEnum.adStateOpen)
				throw AdoErrors.Closed();
			state = (int)ObjectStateEnum.adStateClosed;
		}
	}

	public class ConnectionClass : Connection
	{
	}

	public class Recordset
	{
		private int state = (int)ObjectStateEnum.adStateClosed;
		private int cacheSize = 1;
		private CursorLocationEnum cursorLocation = CursorLocationEnum.adUseServer;

		public int State
		{
			get { return state; }
		}

		public int CacheSize
		{
			get { return cacheSize; }
			set { cacheSize = value; }
		}

		public CursorLocationEnum CursorLocation
		{
			get { return cursorLocation; }
			set { cursorLocation = value; }
		}

		/// <summary>Needs an open Connection; none can be opened here.</summary>
		public void Open(object source, object activeConnection, CursorTypeEnum cursorType, LockTypeEnum lockType, int options)
		{
			// Even with an open Connection this stub leaves the Recordset closed, where ADO would
			// open it.
			Connection conn = activeConnection as Connection;
			if (conn == null || conn.State != (int)ObjectStateEnum.adStateOpen)
				throw AdoErrors.Closed();
		}

		public bool EOF
		{
			get { CheckOpen(); return true; }
		}

		public Fields Fields
		{
			get { CheckOpen(); return new Fields(); }
		}

		public void MoveNext()
		{
			CheckOpen();
		}

		public void Delete(AffectEnum affectRecords)
		{
			CheckOpen();
		}

		public void Close()
		{
			CheckOpen();
			state = (int)ObjectStateEnum.adStateClosed;
		}

		private void CheckOpen()
		{
			if (state != (int)ObjectStateEnum.adStateOpen)
				throw AdoErrors.Closed();
		}
	}

	public class RecordsetClass : Recordset
	{
	}

	public class Record
	{
		private ObjectStateEnum state = ObjectStateEnum.adStateClosed;

		public ObjectStateEnum State
		{
			get { return state; }
		}

		/// <summary>Opens a row of an open Recordset; none can be opened here.</summary>
		public void Open(object source, object activeConnection, ConnectModeEnum mode, RecordCreateOptionsEnum createOptions, RecordOpenOptionsEnum options, string userName, string password)
		{
			// ADO also accepts a URL or a Command as source; this stub takes only an open
			// Recordset and otherwise fails with the closed-object error.
			Recordset rs = source as Recordset;
			if (rs == null || rs.State != (int)ObjectStateEnum.adStateOpen)
				throw AdoErrors.Closed();
		}

		public Fields Fields
		{
			get
			{
				if (state != ObjectStateEnum.adStateOpen)
					throw AdoErrors.Closed();
				return new Fields();
			}
		}

		public void Close()
		{
			if (state != ObjectStateEnum.adStateOpen)
				throw AdoErrors.Closed();
			state = ObjectStateEnum.adStateClosed;
		}
	}
}
