/*
 * Resolves e-mail addresses against an in-memory list of directory entries; every other engine
 * operation throws NotSupportedException. The first ResolveEmail call triggers LoadData, which
 * searches the global catalog once for people and groups that have a mail value, stores each as a
 * Person with a lowercased Mail, and sorts the list. Later calls binary-search that list under a
 * lock on it. The search root is fetched lazily and cached.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.DirectoryServices;

namespace BradaTro.Ada.DE
{
	/// <summary>
	/// Directory Engine
	/// </summary>
	public class AdaEngineLocal : BradaTro.Ada.DE.IAdaEngine, IDisposable
	{
		private const string _cat = "AdaEngineLocal";
		private const SearchScope _searchScope = SearchScope.Subtree;
		/// <summary>
		/// Filled on first read of SearchRoot; stays null if GetGCRoot throws, so the next read
		/// tries again.
		/// </summary>
		private DirectoryEntry _searchRoot = null;

		/// <summary>
		/// Sorted list of Person objects; an empty list means the data has not been loaded yet.
		/// </summary>
		private ArrayList _persons = new ArrayList();
		private string[] _props = new string[]{"objectGUID", "mail"};

		#region Constructor
		
		public AdaEngineLocal() : base()
		{			
			Trace.WriteLine("AdaEngineLocal: constructed", _cat);
		}
		#endregion

		#region IAdaEngine Members

		/// <summary>
		/// ResolveEmail is the only implemented member of this interface here.
		/// </summary>
		public Person[] FindPerson(string sQuery)
		{
			throw new NotSupportedException();
		}

		public Person OpenPerson(string sID)
		{
			throw new NotSupportedException();
		}

		public Group[] GetGroupsOfUser(Person person)
		{
			throw new NotSupportedException();
		}

		public Group[] FindGroup(string sQuery)
		{
			throw new NotSupportedException();
		}

		public Group OpenGroup(string sID)
		{
			throw new NotSupportedException();
		}

		public Person[] GetGroupMembers(Group group)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Load failures from LoadData propagate to the caller. Errors inside the search are only
		/// traced, so a null sEmail yields an empty array.
		/// </summary>
		public Person[] ResolveEmail(string sEmail)
		{
			ArrayList res = new ArrayList();
			
			Trace.WriteLine("ResolveEmail: " + sEmail, _cat);
			// Stays -1 unless BinarySearch finds a match; BinarySearch returns a negative value
			// when nothing matches.
			int id = -1;
			lock(_persons)
			{
				// LoadData checks Count again under the same lock, which this thread already
				// holds, so the data is loaded only once.
				if(_persons.Count==0)
				{
					Trace.WriteLine("ResolveEmail: first time call, loading data...", _cat);
					LoadData();
				}

				try
				{
					Person p = new Person();
					// Lowercased because LoadData lowercases every stored Mail.
					p.Mail = sEmail.ToLower();
					id = _persons.BinarySearch(p, new PersonComparer());
				}
				catch(Exception ex)
				{
					Trace.WriteLine(ex, _cat);
				}
			}
		
			if(id >= 0)
			{
				Trace.WriteLine("ResolveEmail: data found", _cat);
				// Entries sharing the mail lie next to the one found in the sorted list; all of
				// them are returned.
				string mail = ((Person)_persons[id]).Mail;
				// Example: if entries 4, 5 and 6 share the mail and the search hits 5, id walks
				// back to 4 and the loop adds 4, 5 and 6.
				while(id > 0 && ((Person)_persons[id-1]).Mail == mail)
					id--;
				for(; id < _persons.Count && ((Person)_persons[id]).Mail == mail; id++)
					res.Add(_persons[id]);
			}
			else
			{
				Trace.WriteLine("ResolveEmail: data not found", _cat);
			}
	
			return (Person[])res.ToArray(typeof(Person));
		}

		public Person ResolveUser(string sUserName)
		{
			throw new NotSupportedException();
		}

		public Group ResolveGroup(string sGroupName)
		{
			throw new NotSupportedException();
		}

		public bool IsUserInGroup(string sUserID, string sGroupID)
		{
			throw new NotSupportedException();
		}

		#endregion

		#region Private Members

		private DirectoryEntry SearchRoot
		{
			get
			{
				if(_searchRoot==null)
				{
					_searchRoot = this.GetGCRoot();
				}
				return _searchRoot;				
			}
		}

		private DirectoryEntry GetGCRoot()
		{
			try
			{
				Trace.WriteLine("GetGCRoot", _cat);
				// The first child of the "GC:" binding is used as the search root; the container
				// itself is disposed once that child is taken.
				DirectoryEntry root = new DirectoryEntry("GC:");
				IEnumerator en = root.Children.GetEnumerator();
				en.MoveNext();
				DirectoryEntry dirRoot = (DirectoryEntry)en.Current;
				root.Dispose();
				return dirRoot;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("GetGCRoot. Error: " + ex.Message, _cat);
				// Any failure reaches callers as an ApplicationException with the original
				// exception inside.
				throw new ApplicationException("cannot retrieve GC root", ex);
			}						
		}


		private void LoadData()
		{
			try
			{
				lock(_persons)
				{
					if(_persons.Count==0)
					{
						Trace.WriteLine("LoadData: lock acquired", _cat);
						try
						{
							// Matches person or group objects that have any mail value, searching
							// the whole subtree. Groups are stored as Person objects too.
							DirectorySearcher searcher = 
								new DirectorySearcher(this.SearchRoot, "(&(|(objectClass=person)(objectClass=group))(mail=*))", _props, _searchScope);
							// A nonzero PageSize makes the search paged, so results come back in
							// pages of 100.
							searcher.PageSize = 100;
							using(SearchResultCollection ress = searcher.FindAll())
							{
								foreach(SearchResult res in ress)
								{
									Person p = new Person();
									p.ProxyEmails = new ArrayList();
									p.ID = Utils.ConvertHexToString((Array)res.Properties["objectGUID"][0]);
									
									if(res.Properties["mail"]!=null && res.Properties["mail"].Count>0)
									{
										p.Mail = res.Properties["mail"][0].ToString().ToLower();
									}
									else
									{
										// The mail=* filter normally guarantees a value, so this
										// empty fallback is only a guard.
										p.Mail = string.Empty;
									}
									_persons.Add(p);
								}
							}
						}
						catch(Exception ex)
						{
							Trace.WriteLine(string.Format("ERROR: LoadData: failed to fill data[{0}]", ex.Message), _cat);
							// An exception here discards entries already added, so the next call
							// loads again because Count is zero.
							_persons.Clear();
							throw;	//continue throwing so the task fails and does not get in inconsistent state
						}
						Trace.WriteLine(string.Format("LoadData: num entries[{0}], sorting data...", _persons.Count), _cat);
						// Sorting must finish before the lock is released, because callers
						// binary-search the list under the same lock.
						_persons.Sort(new PersonComparer());
					}									
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(string.Format("ERROR: LoadData: failed to load data from directory[{0}]", ex.Message), _cat);
				throw;	//continue throwing so the task fails and does not get in inconsistent state
			}
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Only traces; the cached search root is not released here.
		/// </summary>
		public void Dispose()
		{
			Trace.WriteLine("AdaEngineLocal: disposed", _cat);
		}
		#endregion
	}
}
