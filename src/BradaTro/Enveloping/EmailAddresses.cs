/*
 * Keeps EmailAddress items in an untyped ArrayList and adds typed indexing and Add on top. The
 * ICollection members pass straight through to that list. EmailHeader exposes one instance through
 * its getter-only Addresses property.
 */
using System;
using System.Collections;

namespace BradaTro.Enveloping
{
	/// <summary>
	/// Summary description for EmailAddresses.
	/// </summary>
	[Serializable]
	public class EmailAddresses :  System.Collections.ICollection, System.Collections.IEnumerable
	{
		#region Variables
		private	ArrayList addresses=new ArrayList();
		#endregion

		#region Public Properties
		public EmailAddress this[int index]
		{
			get 
			{
				// An index outside 0 to Count-1 throws ArgumentOutOfRangeException from the
				// underlying ArrayList.
				return (EmailAddress)addresses[index];
			}
		}

		public void CopyTo(Array a, int index) 
		{
			addresses.CopyTo(a,index);
		}

		public int Count 
		{
			get 
			{
				return addresses.Count;
			}
		}
		
		public object SyncRoot 
		{
			get 
			{
				return this;
			}
		}

		public bool IsSynchronized 
		{
			get 
			{
				return false;
			}
		}

		public IEnumerator GetEnumerator() 
		{
			return addresses.GetEnumerator();
		}
		#endregion

		#region Public Methods
		public void Add(EmailAddress newAddress)
		{
			addresses.Add(newAddress);
		}
		#endregion
	}
}
