using System;
using System.Collections;

#region BradaTro.Dal

namespace BradaTro.Dal
{
	/// <summary>
	/// DalMessagesCollection is a strongly typed collection that holds DalMessage objects
	/// </summary>
	public class DalMessagesCollection : CollectionBase
	{
		#region Constructors

		//constructor
		public DalMessagesCollection()
		{
		}

		//--------------------------------------------------------------------
		#endregion

		#region Collection methods

		//insert at index
		public void Insert(int index, DalMessage message)
		{
			// Index equal to Count appends. InnerList bypasses the OnInsert and OnValidate hooks
			// of CollectionBase.
			this.InnerList.Insert(index, message);
		}	//end method

		//remove
		public void Remove(DalMessage message)
		{
			// Only the first equal message goes; a message not in the list leaves it unchanged.
			this.InnerList.Remove(message);
		}	//end method

		//contains
		public bool Contains(DalMessage message)
		{
			return this.InnerList.Contains(message);
		}	//end method

		//index of
		public int IndexOf(DalMessage message)
		{
			// Gives -1 if the message is not present.
			return this.InnerList.IndexOf(message);
		}	//end method

		//add
		public int Add(DalMessage message)
		{
			// The returned index equals Count before the add, e.g. 0 for an empty list.
			return this.InnerList.Add(message);
		}	//end method

		//--------------------------------------------------------------------
		#endregion

		#region Properties

		//this[int] - get\set
		public DalMessage this[int index]
		{
			get
			{
				return (DalMessage) this.InnerList[index];
			}	//end get

			set
			{
				this.InnerList[index] = value;
			}	//end set
		}	//end this[]

		//--------------------------------------------------------------------
		#endregion
	}	//end class
}	//end namespace
#endregion
