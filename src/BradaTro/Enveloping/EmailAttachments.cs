using System.Collections;

namespace BradaTro.Enveloping
{
	/// <summary>
	/// Email Attachments collection class
	/// </summary>
	[System.Serializable]
	public class EmailAttachments : System.Collections.ICollection, System.Collections.IEnumerable
	{		
		#region Variables
		/// <summary>
		/// Only Add fills this list, so the cast in the indexer never fails for stored items.
		/// </summary>
		private	ArrayList attachs=new ArrayList();
		#endregion

		#region Public properties
		/// <summary>
		/// Email Attachment by Index
		/// </summary>
		public EmailAttachment this[int index]
		{
			// Throws ArgumentOutOfRangeException when index is negative or not below Count.
			get 
			{
				return (EmailAttachment)attachs[index];
			}
		}

		/// <summary>
		/// Copies all the elements of the current one-dimensional
		/// System.Array to the specified one-dimensional System.Array starting at the specified destination 
		/// System.Array index
		/// </summary>
		/// <param name="a">The array to copy</param>
		/// <param name="index">An array that is the destination of the elements</param>
		public void CopyTo(System.Array a, int index) 
		{
			// Throws if the target array has too little room from index onward for Count items.
			attachs.CopyTo(a,index);
		}

		/// <summary>
		/// Attachments count
		/// </summary>
		public int Count 
		{
			get 
			{
				return attachs.Count;
			}
		}
		
		/// <summary>
		/// object to object to synchronize access to the System.Collections.ICollection
		/// </summary>
		public object SyncRoot 
		{
			// Callers lock on this object; no member here takes the lock itself.
			get 
			{
				return this;
			}
		}

		/// <summary>
		/// Gets a value indicating whether access to the System.Collections.ICollection 
		/// is synchronized (thread safe)
		/// </summary>
		public bool IsSynchronized 
		{
			get 
			{
				return false;
			}
		}

		/// <summary>
		/// Return enumerator that can be used to iterate through a collection
		/// </summary>
		public IEnumerator GetEnumerator() 
		{
			return attachs.GetEnumerator();
		}
		#endregion

		#region Public methods
		
		/// <summary>
		/// Null and duplicate attachments are accepted and stored as given.
		/// </summary>
		public void Add(EmailAttachment newAttachment)
		{
			attachs.Add(newAttachment);
		}
		#endregion
	}
}
