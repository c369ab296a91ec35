using System;
using System.Collections;

#region BradaTro.Dal

namespace BradaTro.Dal
{
	/// <summary>
	/// DalAddressesCollection is a strongly typed collection that holds DalAddress objects
	/// </summary>
	public class DalAddressesCollection : CollectionBase
	{
		#region Constructors

		//constructor
		public DalAddressesCollection()
		{
		}

		//--------------------------------------------------------------------
		#endregion

		#region Collection methods

		//insert at index
		public void Insert(int index, DalAddress address)
		{
			// Index may equal Count to append; anything larger throws ArgumentOutOfRangeException.
			// Going through InnerList skips the OnInsert hooks of CollectionBase.
			this.InnerList.Insert(index, address);
		}	//end method

		//remove
		public void Remove(DalAddress address)
		{
			// Only the first entry equal by Equals is removed; an absent address is ignored
			// without error.
			this.InnerList.Remove(address);
		}	//end method

		//contains
		public bool Contains(DalAddress address)
		{
			return this.InnerList.Contains(address);
		}	//end method

		//index of
		public int IndexOf(DalAddress address)
		{
			// Returns -1 when the address is absent.
			return this.InnerList.IndexOf(address);
		}	//end method

		//add
		public int Add(DalAddress address)
		{
			// Returns the new element's index, which is the old Count.
			return this.InnerList.Add(address);
		}	//end method

		//--------------------------------------------------------------------
		#endregion

		#region Properties

		//this[int] - get\set
		public DalAddress this[int index]
		{
			get
			{
				return (DalAddress) this.InnerList[index];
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
