using System;
using System.Collections;

namespace BradaTro.Enveloping
{
	/// <summary>
	/// Owners of the mail.
	/// </summary>
	[Serializable]
	public class EmailUsers :  System.Collections.ICollection, System.Collections.IEnumerable
	{
		private	ArrayList users=new ArrayList();

		public EmailUser this[int index]
		{
			get 
			{
				return (EmailUser)users[index];
			}
		}

		public void CopyTo(Array a, int index) 
		{
			users.CopyTo(a,index);
		}

		public int Count 
		{
			get 
			{
				return users.Count;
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
			return users.GetEnumerator();
		}

		public void Add(EmailUser newUser)
		{
			users.Add(newUser);
		}
	}
}
