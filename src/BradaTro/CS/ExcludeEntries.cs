/*
 * Wraps a private ArrayList as a collection of ExcludeEntry items, passing count, copying,
 * enumeration, sorting and removal on to it; items can only be added through Add, so the indexer's
 * cast holds.
 */
namespace BradaTro.CS
{
	using System;
	using System.Collections;

	[Serializable()]
	public class ExcludeEntries : ICollection
	{
		private ArrayList entries = new System.Collections.ArrayList();
		
		public ExcludeEntry this[int index]  
		{  
			get  
			{  
				return (ExcludeEntry)entries[index];  
			}  
		}  
		
		public void CopyTo(Array a, int index)  
		{ 
			entries.CopyTo(a,index); 
		}  
		
		public int Count  
		{  
			get  
			{  
				return entries.Count; 
			}  
		}  
		
		/// <summary>
		/// The collection itself is the lock object, and IsSynchronized is false, so callers that
		/// share it across threads must lock it themselves.
		/// </summary>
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
			return entries.GetEnumerator();
		}
		
		public void Add(ExcludeEntry newEntry)
		{
			entries.Add(newEntry); 
		}
		
		public void Sort(System.Collections.IComparer comparer)
		{
			entries.Sort(comparer); 
		}
		
		public void Remove(ExcludeEntry newEntry)
		{
			// Removes the first matching entry by Equals, and does nothing if none matches.
			entries.Remove(newEntry); 
		}
		
		public void RemoveAt(int index)
		{
			entries.RemoveAt(index); 
		}
	}
}
