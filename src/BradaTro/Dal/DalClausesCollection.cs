/*
 * Keeps DalClause objects in an ArrayList behind ICollection, in insertion order; Add and the int
 * indexer also let XmlSerializer rebuild the list.
 */
using System;
using System.Collections;

using BradaTro.Exceptions;

namespace BradaTro.Dal
{
	[Serializable]
	public class DalClausesCollection : ICollection
	{
		ArrayList clauses = new ArrayList();

		public DalClause this[int index]
		{
			get
			{
				// Add takes only DalClause, so this cast cannot fail; null entries return null.
				return (DalClause)clauses[index];
			}
		}
		public void CopyTo(Array a, int index)
		{
			clauses.CopyTo(a, index);
		}
		public int Count
		{
			get 
			{ 
				return clauses.Count; 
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
			return clauses.GetEnumerator();
		}
		public void Add( DalClause newClause )
		{
			clauses.Add( newClause );
		}

	}
}
