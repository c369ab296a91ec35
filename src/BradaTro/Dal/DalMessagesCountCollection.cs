using System;
using System.Collections;

namespace BradaTro.Dal
{
	// -----------------------------------------------------------------
	/// <summary>
	/// DalMessagesCountCollection is a strongly typed collection that holds DalMessagesCount objects
	/// </summary>
	public class DalMessagesCountCollection : CollectionBase
	{
		#region Constructors

		//constructor
		public DalMessagesCountCollection()
		{
		}

		//--------------------------------------------------------------------
		#endregion

		#region Collection methods

		//insert at index
		public void Insert(int index, DalMessagesCount cnt)
		{
			this.InnerList.Insert(index, cnt);
		}	//end method

		//remove
		public void Remove(DalMessagesCount cnt)
		{
			this.InnerList.Remove(cnt);
		}	//end method

		//contains
		public bool Contains(DalMessagesCount cnt)
		{
			return this.InnerList.Contains(cnt);
		}	//end method

		//index of
		public int IndexOf(DalMessagesCount cnt)
		{
			return this.InnerList.IndexOf(cnt);
		}	//end method

		//add
		public int Add(DalMessagesCount cnt)
		{
			return this.InnerList.Add(cnt);
		}	//end method

		//--------------------------------------------------------------------
		#endregion

		#region Properties

		//this[int] - get\set
		public DalMessagesCount this[int index]
		{
			get
			{
				return (DalMessagesCount) this.InnerList[index];
			}	//end get

			set
			{
				this.InnerList[index] = value;
			}	//end set
		}	//end this[]

		//--------------------------------------------------------------------
		#endregion

		#region Sort

		//sort by guids
		public void SortByGuids()
		{
			// ArrayList.Sort is unstable, so counts with equal guids may swap places.
			DalMessagesCountGuidComparer nR = new DalMessagesCountGuidComparer();
			this.InnerList.Sort(nR);
		}	//end sort

		//sort by display name
		public void SortByDisplayName()
		{
			DalMessagesCountDisplayNameComparer nR = new DalMessagesCountDisplayNameComparer();
			// Also unstable: entries sharing a display name may change relative order.
			this.InnerList.Sort(nR);
		}	//end sort

		//find by guid
		public int FindByGuid(string guid)
		{
			// Valid only after SortByGuids, since BinarySearch assumes guid order; the comparer
			// gets the guid string alongside elements. A hit gives its index, a miss the negative
			// complement of the insertion point, e.g. -3 means insert at 2.
			return this.InnerList.BinarySearch(guid, new DalMessagesCountGuidComparer());
		}	//end method

		#endregion

	}	//end class
	// -----------------------------------------------------------------
}
