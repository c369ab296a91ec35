using System;
using System.Collections;

#region BradaTro.Dal

namespace BradaTro.Dal
{
	/// <summary>
	/// DalAttachmentsCollection is a strongly typed collection that holds DalAttachment objects
	/// </summary>
	public class DalAttachmentsCollection : CollectionBase
	{
		#region Constructors

		//constructor
		public DalAttachmentsCollection()
		{
		}

		//--------------------------------------------------------------------
		#endregion

		#region Collection methods

		//insert at index
		public void Insert(int index, DalAttachment attachment)
		{
			// Index may range from 0 to Count inclusive; Count appends and anything outside throws
			// ArgumentOutOfRangeException.
			this.InnerList.Insert(index, attachment);
		}	//end method

		//remove
		public void Remove(DalAttachment attachment)
		{
			// Removes only the first match found by Equals, and does nothing if the attachment is
			// missing.
			this.InnerList.Remove(attachment);
		}	//end method

		//contains
		public bool Contains(DalAttachment attachment)
		{
			return this.InnerList.Contains(attachment);
		}	//end method

		//index of
		public int IndexOf(DalAttachment attachment)
		{
			// A missing attachment gives -1.
			return this.InnerList.IndexOf(attachment);
		}	//end method

		//add
		public int Add(DalAttachment attachment)
		{
			return this.InnerList.Add(attachment);
		}	//end method

		//--------------------------------------------------------------------
		#endregion

		#region Properties

		//this[int] - get\set
		public DalAttachment this[int index]
		{
			get
			{
				// Throws ArgumentOutOfRangeException unless 0 <= index < Count; a stored null
				// comes back as null.
				return (DalAttachment) this.InnerList[index];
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
