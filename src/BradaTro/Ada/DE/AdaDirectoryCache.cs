using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using System.Threading;

namespace BradaTro.Ada.DE
{
	/// <summary>
	/// Centralizes directory access operations
	/// </summary>
	public class AdaDirectoryCache :IDisposable
	{
		// Trace category. 
		const string _cat = "AdaCache";

		// Cache size
		const int _iCacheSize = 5000;

		// Static singleton
		static AdaDirectoryCache _instance = null;

		// Singleton creation lock
		static readonly object _instanceLock = new object();

		// Underlying engine
		private IAdaEngine			_engine;
		// Caching
		private CacheDataset		_cache = new CacheDataset();
		// Membership cache
		private Hashtable			_cacheMembership = new Hashtable();
		// Cache locker
		private ReaderWriterLock	_cacheLock = new ReaderWriterLock();
		// Default lock timeout
		private TimeSpan			_timeout	= TimeSpan.FromSeconds(30);
		// Cleanup timeout
		private TimeSpan			_cleanupTimeout = TimeSpan.FromMinutes(5);
		// Cleanup thread
		private Thread				_thCleanupThread= null;
		// Thread stop signal
		private ManualResetEvent	_evStop			= new ManualResetEvent(false);
		// Cache entry time to leave
		private TimeSpan			_cacheTTL		= TimeSpan.FromMinutes(10);

		/// <summary>
		/// Default constructor, initializes local data, starts cleanup task and loads underlying engine
		/// </summary>
		private AdaDirectoryCache()
		{
			// Any failure from here to the end of the try falls back to AdaEngineAD, so a missing
			// or bad engine setting never stops construction.
			Trace.WriteLine("AdaCache: constructed", _cat);
			
			try
			{
				// Create underlying engine

				// Read in engine configuration
				string sPath			= ConfigurationSettings.AppSettings["ProductPath"];
				string sEngineString	= ConfigurationSettings.AppSettings["DirectoryEngine"];


				// Split engine string
				Trace.WriteLine("AdaCache: engine string: "+sEngineString, _cat);
				// DirectoryEngine must be "<assembly file>;<full type name>". If the setting is
				// missing, Split throws on null, and the outer catch loads the default engine.
				string[]	engine_parms		= sEngineString.Split(';');
			
				// An extra ';' or a missing type part fails this check; it is not silently
				// trimmed.
				if(engine_parms.Length != 2)
				{
					Trace.WriteLine("ERROR: AdaCache: invalid engine string", _cat);
					throw new ArgumentException("Invalid directory engine string");
				}

				// Load engine
				Assembly	engine_assembly		= null;
				try
				{
					// If the assembly part is an absolute path, Path.Combine ignores ProductPath.
					string sEnginePath		= Path.Combine(sPath, engine_parms[0]);
					Trace.WriteLine("AdaCache: loading engine from: "+sEnginePath, _cat);
					engine_assembly			= Assembly.LoadFrom(sEnginePath);
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: AdaCache: failed to load assembly[{0}]", e.Message), _cat);
					// The rethrow reaches the outer catch, which falls back to the default engine.
					throw;
				}
			
				// Create an instance of the engine
				Type	engine_type	= engine_assembly.GetType(engine_parms[1]);

				// Assembly.GetType returns null for an unknown type name instead of throwing.
				if(engine_type == null)
				{
					Trace.WriteLine("ERROR: AdaCache: engine type is invalid", _cat);
					throw new ApplicationException("Invalid engine type");
				}
			
				// The interface is checked before CreateInstance, so an unrelated type is never
				// built.
				if(!typeof(IAdaEngine).IsAssignableFrom(engine_type))
				{
					Trace.WriteLine("ERROR: AdaCache: ada engine interface is not supported", _cat);
					throw new ApplicationException("Engine interface not supported");	
				}		
			
				try
				{
                    // The engine type needs a public parameterless constructor.
                    _engine = (IAdaEngine)Activator.CreateInstance(engine_type);

				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: AdaCache: failed to create engine instance[{0}]", e.Message), _cat);
					throw;
				}
			}
			catch(Exception e)
			{
				// Otherwise load default
				Trace.WriteLine(string.Format("WARNING: AdaCache: failed to load engine dynamically[{0}], loading default AdaEngine...", e.Message), _cat);
				
				// Create default engine instance
				_engine			= new AdaEngineAD();
			}

			// Start reaping thread for cache cleanup
			_thCleanupThread	= new Thread(new ThreadStart(CleanupThread));
			// A background thread, so it does not keep the host process alive.
			_thCleanupThread.IsBackground = true;
			_thCleanupThread.Start();

			Trace.WriteLine("AdaCache: engine constructed", _cat);
		}

		/// <summary>
		/// Creates static instance of AdaCache
		/// Is thread safe
		/// </summary>
		/// <returns></returns>
		public static AdaDirectoryCache CreateInstance()
		{
			// The lock ensures concurrent first callers share one instance and start only one
			// cleanup thread.
			lock(_instanceLock)
			{
				if(_instance == null)
				{
					_instance	= new AdaDirectoryCache();
				}
			}

			return _instance;
		}

		/// <summary>
		/// Thread function for cleaning up cache
		/// </summary>
		private void CleanupThread()
		{
			Trace.WriteLine("Cleanup thread started...", _cat);
			
			// Wait for events
			while(true)
			{
				// WaitOne returns true on the stop signal and false on the 5 minute timeout. An
				// entry can therefore live up to TTL plus one interval, about 15 minutes, before
				// removal.
				try
				{
					// Wait for either cleanup time or stop event
					if(_evStop.WaitOne(_cleanupTimeout, false))
					{
						// Stop processing thread
						Trace.WriteLine("Stop signal received for cleanup thread", _cat);
						break;
					}
				
					// Cleanup cache
					try
					{
						// The writer lock keeps readers from walking child rows while rows are
						// removed. A timeout throws, and the inner catch logs it.
						_cacheLock.AcquireWriterLock(_timeout);
						
						// Timestamp of cutoff
						DateTime	cutTimeStamp	= DateTime.Now - _cacheTTL;

						// Dump stats
						Trace.WriteLine(string.Format("CacheStats: persons[{0}], groups[{1}], emails[{2}], cutoff[{3:s}]", 
							_cache.Person.Rows.Count,
							_cache.Group.Rows.Count,
							_cache.Email.Rows.Count,
							cutTimeStamp), 
							_cat);

						// Select expired persons
						string	strSelector	= 
							string.Format("timestamp < #{0:s}#", cutTimeStamp);
						
						// Delete expired persons
						CacheDataset.PersonRow[]	expiredPersons	= 
							(CacheDataset.PersonRow[])_cache.Person.Select(strSelector);

						// Select returns a detached array, so removing rows inside the loop does
						// not disturb it.
						if(expiredPersons.Length > 0)
						{
							Trace.WriteLine(string.Format("Found {0} person(s) to cleanup", expiredPersons.Length), _cat);
						
							// Delete expired persons
							foreach(CacheDataset.PersonRow person in expiredPersons)
							{
								_cache.Person.Rows.Remove(person);
							}
						}

						// Select epxired emails
						CacheDataset.EmailRow[]		expiredEmails	= 
							(CacheDataset.EmailRow[])_cache.Email.Select(strSelector);
						
						if(expiredEmails.Length > 0)
						{
							Trace.WriteLine(string.Format("Found {0} email(s) to delete", expiredEmails.Length), _cat);
						
							// Delete expired emails
							foreach(CacheDataset.EmailRow email in expiredEmails)
							{
								_cache.Email.Rows.Remove(email);
							}
						}

						// Select expired groups
						CacheDataset.GroupRow[]		expiredGroups	=
							(CacheDataset.GroupRow[])_cache.Group.Select(strSelector);
					
						if(expiredGroups.Length > 0)
						{
							Trace.WriteLine(string.Format("Found {0} group(s) to delete", expiredGroups.Length), _cat);

							// Delete groups
							foreach(CacheDataset.GroupRow group in expiredGroups)
							{
								_cache.Group.Rows.Remove(group);
							}
						}
					

						// Save changes
						_cache.AcceptChanges();
					
						// Cleanup membership entries
						Trace.WriteLine("Cleaning up membership data...", _cat);
					
						// Keys are collected first because removing from a Hashtable while
						// enumerating it throws.
						ArrayList	deletedEntries	= new ArrayList();

						foreach(DictionaryEntry entry in _cacheMembership)
						{
							MembershipEntry	me	= (MembershipEntry)entry.Value;
						
							if(me.timeStamp < cutTimeStamp)
							{
								// Mark deleted
								deletedEntries.Add(entry.Key);
							}
						}
					
						foreach(object deletedKey in deletedEntries)
						{
							_cacheMembership.Remove(deletedKey);
						}
					
						Trace.WriteLine("Cleaning up membership data complete", _cat);
					}
					catch(Exception e)
					{
						Trace.WriteLine(string.Format("ERROR: Exception occured while cleaning up the cache[{0}]", e.Message), _cat);
						// RejectChanges puts back any removals not yet accepted, so a failed pass
						// leaves the tables as they were.
						_cache.RejectChanges();
					}
					finally
					{
						_cacheLock.ReleaseWriterLock();
					}
				}
				catch(ThreadAbortException e)
				{
					// Dispose aborts this thread if it misses the join timeout. The abort is
					// re-raised after this catch, so the break only reaches the final trace.
					Trace.WriteLine("ERROR: Aborting cleanup thread: "+e.Message, _cat);
					break;
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("ERROR: Exception in cleanup thread[{0}]", e.Message), _cat);
				}
			}

			Trace.WriteLine("Cleanup thread finished...", _cat);	
		}

		/// <summary>
		/// Escape SQL string in case quote was used in names
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		private static string EscapeString(string str)
		{
			// DataTable filter literals are quoted with single quotes, so O'Neil becomes O''Neil
			// inside 'O''Neil'.
			return str.Replace("'", "''");
		}

		#region IAdaEngine implementation

		/// <summary>
		/// Returns list of all accounts in directory
		/// </summary>
		/// <returns></returns>
		public Person[] GetAccounts()
		{
			// LDAP filter: user objects with both mail and sAMAccountName set, excluding entries
			// whose cn starts with "SystemMailbox{".
			return _engine.FindPerson("(&(objectCategory=user)(mail=*)(sAMAccountName=*)(!(cn=SystemMailbox{*)))");
		}

		/// <summary>
		/// Returns list of all groups in directory
		/// </summary>
		/// <returns></returns>
		public Group[] GetGroups()
		{
			// The bitwise-AND matching rule selects groups whose groupType has the 0x80000000 bit
			// set. This method is not cached.
			return _engine.FindGroup("(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648))");
		}
		

		/// <summary>
		/// Returns all group members
		/// </summary>
		/// <param name="sID">Group ID</param>
		/// <returns></returns>
		public Person[] GetGroupMembers(string sID)
		{
			Trace.WriteLine(string.Format("GetGroupMembers: grpid[{0}]", sID), _cat);
			
			// Query cache first
			try
			{
				// Acquire cache lock
				_cacheLock.AcquireReaderLock(_timeout);

				// Look for group in group table
				CacheDataset.GroupRow	gr	= _cache.Group.FindByID(sID);

				if(gr == null)
				{
					Trace.WriteLine("GetGroupMembers: not found, resolving...", _cat);
				}
				else
				{
					Trace.WriteLine("GetGroupMembers: cache hit, assembling data...", _cat);
					
					// Found, return person rows
					ArrayList	peopleList	= new ArrayList();
					
					// The relation name must match the one defined in CacheDataset, or
					// GetChildRows throws.
					foreach(DataRow relationRow in gr.GetChildRows("GroupGroupPersons"))
					{
						// Build person info from cached person
						CacheDataset.GroupPersonsRow	cachedMemberRow	= (CacheDataset.GroupPersonsRow)relationRow;
						Person							member			= this.AssemblePersonFromRow(cachedMemberRow.PersonRow);
						peopleList.Add(member);
					}
					
					// Build array and return
					Trace.WriteLine(string.Format("GetGroupMembers: returning assembled data[{0}]...", peopleList.Count), _cat);
					return (Person[])peopleList.ToArray(typeof(Person));
				}
			}
			finally
			{
				// Release lock
				_cacheLock.ReleaseReaderLock();
			}



			// Resolve group and its members
			Group	resolvedGroup		= _engine.OpenGroup(sID);
			// The engine is queried outside any lock, so slow directory calls do not block other
			// cache users.
			Person[]	resolvedMembers	= _engine.GetGroupMembers(resolvedGroup);

			// Empty results are not stored, so a group with no members goes to the engine on every
			// call.
			Trace.WriteLine(string.Format("GetGroupMembers: members resolved[{0}]", resolvedMembers.Length), _cat);
			
			// Finally, store in cache
			// Note: sometimes we may end up with an empty list
			if(resolvedMembers.Length > 0)
			{
				// Another caller may have cached this group between the two locks. AddGroupRow
				// then throws on the duplicate ID, the catch rolls back, and the resolved members
				// are still returned.
				Trace.WriteLine("GetGroupMembers: adding to cache...", _cat);
				
				try
				{
					// Note: must always lock cache for reads or the worker thread may jump
					// in during the middle of enumeration
					_cacheLock.AcquireWriterLock(_timeout);
					
					// Get current date & time
					DateTime	dt		= DateTime.Now;
		
					// Insert group row
					CacheDataset.GroupRow	parentGroup	= _cache.Group.AddGroupRow(resolvedGroup.ID, resolvedGroup.GroupName, resolvedGroup.PrimaryGroupToken, dt);
				
					// Add members to cache
					foreach(Person relatedPerson in resolvedMembers)
					{
						Trace.WriteLine("Adding person: "+relatedPerson.UserName, _cat);
						
						CacheDataset.PersonRow	cachedPerson	= this.AddPersonToCache(relatedPerson, dt);

						Trace.WriteLine("Adding GroupPersonsRow", _cat);
						
						// Insert into personids table
						_cache.GroupPersons.AddGroupPersonsRow(cachedPerson, parentGroup);
					}
		
					Trace.WriteLine("Accepting changes", _cat);
					
					// Accept changes only if not locked out of writer's lock
					_cache.AcceptChanges();
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("GetGroupMembers: failed to add to cache[{0}], ignoring", e.Message), _cat);
					// Only changes not yet accepted are dropped; rows accepted earlier stay
					// cached.
					_cache.RejectChanges();
				}
				finally
				{
					// The cache write is best-effort; the caller receives the engine result
					// whether or not caching succeeded.
					_cacheLock.ReleaseWriterLock();
				}
			}		
		
			Trace.WriteLine("GetGroupMembers: returning...", _cat);	
			return resolvedMembers;
		}

		/// <summary>
		/// Resolves email address to actual user names
		/// </summary>
		/// <param name="sEmail">
		/// Email address to resolve
		/// </param>
		/// <returns>
		/// List of previously resolved user names
		/// </returns>
		public Person[] GetUsersByEmail(string sEmail)
		{
			Trace.WriteLine("GetUsersByEmail: looking for: "+sEmail, _cat);

			// Query cache first
			try
			{
				// Acquire cache lock
				_cacheLock.AcquireReaderLock(_timeout);

				// Look for email address in email table
				string					strFilter	= string.Format("email='{0}'", EscapeString(sEmail));
				CacheDataset.EmailRow[]	eml			= (CacheDataset.EmailRow[])_cache.Email.Select(strFilter);
			
				// Email rows are looked up by address text; only the first match is used for the
				// people list.
				if(eml.Length == 0)
				{
					Trace.WriteLine("GetUsersByEmail: not found, resolving...", _cat);
				}
				else
				{
					Trace.WriteLine(string.Format("GetUsersByEmail: cache hit[{0}], assembling data...", eml.Length), _cat);
				
					// Found, return person rows
					ArrayList		peopleList	= new ArrayList();
		
					// Build person info from each cached person
					foreach(DataRow relationRow in eml[0].GetChildRows("EmailPersonEmails"))
					{
						CacheDataset.PersonEmailsRow	cachedID		= (CacheDataset.PersonEmailsRow)relationRow;
						Person							parsedPerson	= this.AssemblePersonFromRow(cachedID.PersonRow);
					
						// Add to list
						peopleList.Add(parsedPerson);
					}
				
					Trace.WriteLine("GetUsersByEmail: returning assembled data...", _cat);
					return (Person[])peopleList.ToArray(typeof(Person));
				}
			}
			finally
			{
				_cacheLock.ReleaseReaderLock();
			}

			// Resolve email
			Person[]	resolved		= _engine.ResolveEmail(sEmail);
			
			Trace.WriteLine(string.Format("GetUsersByEmail: found[{0}] person(s)", resolved.Length), _cat);

			// If found, make sure cached
			if(resolved.Length > 0)
			{	
				Trace.WriteLine("GetUsersByEmail: adding to cache...", _cat);
				
				// Insert data in cache
				try
				{
					// Acquire cache writer lock
					_cacheLock.AcquireWriterLock(_timeout);
					
					// Add each person in cache
					
					// Get current date & time
					DateTime			dt			= DateTime.Now;
				
					// Add email
					string				emailID		= System.Guid.NewGuid().ToString();
					// Email rows are keyed by a random GUID; the address itself is only a
					// searchable column.
					CacheDataset.EmailRow	emailRow	= _cache.Email.AddEmailRow(sEmail, emailID, dt);
					
					foreach(Person person in resolved)
					{
						// This overload also links each person to the looked-up address, so a
						// repeat lookup finds them through the relation.
						this.AddPersonToCache(person, emailRow, dt);
					}
				
					// Accept changes
					_cache.AcceptChanges();
				}
				catch(Exception e)
				{
					Trace.WriteLine(string.Format("GetUsersByEmail: failed to put resolved data into cache[{0}], ignoring", e.Message), _cat);
					_cache.RejectChanges();
				}
				finally
				{
					_cacheLock.ReleaseWriterLock();
				}
			}
			
			// Return resolved data
			return resolved;
		}


		/// <summary>
		/// Returns specific username entry
		/// </summary>
		/// <param name="sUserName">User name</param>
		/// <returns></returns>
		public Person GetUserInfoByName(string sUserName)
		{
			Trace.WriteLine("GetUsersByName: looking for: "+sUserName, _cat);

			// Query cache first
			try
			{
				// Acquire cache lock
				_cacheLock.AcquireReaderLock(_timeout);

				// Look for user name in person table
				string 						strFilter	= string.Format("username='{0}'", EscapeString(sUserName));
				CacheDataset.PersonRow[]	persons		= (CacheDataset.PersonRow[])_cache.Person.Select(strFilter);
			
				if(persons.Length == 0)
				{
					Trace.WriteLine("GetUserInfoByName: not found, resolving...", _cat);
				}
				else
				{
					Trace.WriteLine(string.Format("GetUserInfoByName: cache hit[{0}], assembling data...", persons.Length), _cat);

					// Return assembled row
					Person	person	= this.AssemblePersonFromRow(persons[0]);
				
					Trace.WriteLine("GetUserInfoByName: returning assembled data...", _cat);
					return person;
				}
			}
			finally
			{
				_cacheLock.ReleaseReaderLock();
			}

			// Resolve name
			Person resolved	= _engine.ResolveUser(sUserName);

			// Unlike the list lookups, a single resolved person is always cached, whatever the
			// engine returned.
			Trace.WriteLine("GetUserInfoByName: resovled, adding to cache...", _cat);

			// Cache
			try
			{
				// Acquire lock
				_cacheLock.AcquireWriterLock(_timeout);
			
				// Add in cache
				this.AddPersonToCache(resolved, DateTime.Now);

				// Save changes
				_cache.AcceptChanges();
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("GetUserInfoByName: failed to add person to cache[{0}], ignoring", e.Message), _cat);
				_cache.RejectChanges();
			}
			finally
			{
				_cacheLock.ReleaseWriterLock();
			}

			Trace.WriteLine("GetUserInfoByName: returning...", _cat);		
			return resolved;
		}


		/// <summary>
		/// Returns specific person entry
		/// </summary>
		/// <param name="sID">Person ID</param>
		/// <returns></returns>
		public Person GetUserInfoByID(string sID)
		{
			Trace.WriteLine("GetUserInfoByID: looking for: "+sID, _cat);

			// Query cache first
			try
			{
				// Acquire cache lock
				_cacheLock.AcquireReaderLock(_timeout);

				// Look for person ID in person table
				CacheDataset.PersonRow	person	= _cache.Person.FindByID(sID);
			
				if(person == null)
				{
					Trace.WriteLine("GetUserInfoByID: not found, resolving...", _cat);
				}
				else
				{
					Trace.WriteLine("GetUserInfoByID: cache hit, assembling data...", _cat);

					// Return assembled row
					Person	outPerson	= this.AssemblePersonFromRow(person);
				
					Trace.WriteLine("GetUserInfoByID: returning assembled data...", _cat);
					return outPerson;
				}
			}
			finally
			{
				_cacheLock.ReleaseReaderLock();
			}

			// Resolve person object
			Person resolved = _engine.OpenPerson(sID);

			// As with lookup by name, the resolved person is cached unconditionally.
			Trace.WriteLine("GetUserInfoByID: resolved, adding to cache...", _cat);

			// Cache
			try
			{
				// Acquire lock
				_cacheLock.AcquireWriterLock(_timeout);

				// Add in cache
				this.AddPersonToCache(resolved, DateTime.Now);

				// Save changes
				_cache.AcceptChanges();
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("GetUserInfoByID: failed to add person to cache[{0}], ignoring", e.Message), _cat);
				_cache.RejectChanges();
			}
			finally
			{
				_cacheLock.ReleaseWriterLock();
			}

			Trace.WriteLine("GetUserInfoByID: returning...", _cat);		
			return resolved;
		}



		/// <summary>
		/// Resolves specific group by name
		/// </summary>
		/// <param name="sGroupName"></param>
		/// <returns></returns>
		public Group GetGroupInfoByName(string sGroupName)
		{
			// Group lookups by name or ID always go to the engine and are never cached.
			return _engine.ResolveGroup(sGroupName);
		}

		/// <summary>
		/// Resolves group by ID
		/// </summary>
		/// <param name="sID"></param>
		/// <returns></returns>
		public Group GetGroupInfoByID(string sID)
		{
			return _engine.OpenGroup(sID);
		}

		/// <summary>
		/// Returns array of groups user is member of
		/// </summary>
		/// <param name="sID">User id</param>
		/// <returns></returns>
		public Group[] GetGroupsOfUser(string sID)
		{
			// Only the ID is meaningful to the engine here; the other fields are set because every
			// field of the local must be assigned before the value can be passed.
			Person	person;
			person.UserName		= string.Empty;
			person.DisplayName	= string.Empty;
			person.ID			= sID;
			person.Mail			= string.Empty;
			person.ProxyEmails	= new ArrayList();

			return _engine.GetGroupsOfUser(person);
		}


		/// <summary>
		/// Checks whether a user is in a group
		/// </summary>
		/// <param name="sUserID"></param>
		/// <param name="sGroupID"></param>
		/// <returns></returns>
		public bool IsUserInGroup(string sUserID, string sGroupID)
		{
			Trace.WriteLine(string.Format("IsUserInGroup: usrid[{0}], grpid[{1}]", sUserID, sGroupID), _cat);


			// The key is the two IDs joined with no separator, e.g. "u1" + "g2" gives "u1g2".
			string	strCacheKey			= sUserID	+ sGroupID;
			bool	bResult				= false;
			
			// Query cache first
			try
			{
				// Acquire cache lock
				_cacheLock.AcquireReaderLock(_timeout);

				// Look for membership in membership cache
				if(_cacheMembership.ContainsKey(strCacheKey))
				{
					Trace.WriteLine("IsUserInGroup: cache hit, assembling data...", _cat);
					
					// A cached false answer is returned just like true, so negative results are
					// also remembered until expiry.
					bResult	= ((MembershipEntry)_cacheMembership[strCacheKey]).b;
					
					Trace.WriteLine(string.Format("IsUserInGroup: returning {0}...", bResult), _cat);
					return bResult;
				}
				
			}
			finally
			{
				_cacheLock.ReleaseReaderLock();
			}

			// Resolve
			try
			{
				// The engine call runs under the writer lock, so every cache reader waits while
				// membership is resolved.
				_cacheLock.AcquireWriterLock(_timeout);

				Trace.WriteLine("IsUserInGroup: not found, resolving...", _cat);

				// Resolve membership
				bResult	= _engine.IsUserInGroup(sUserID, sGroupID);
				
				// Create membership entry
				MembershipEntry	me	= new MembershipEntry();

				// Record timestamp
				me.timeStamp			= DateTime.Now;
				me.b					= bResult;

				// Add to membership
				_cacheMembership[strCacheKey]	= me;
				
				//
				// Note: The cache does not maintain any size or limit on number of entries. Cache is only
				// flushed periodically by an asynchronouse thread
				//

				Trace.WriteLine(string.Format("IsUserInGroup: returning {0}...", bResult), _cat);
				return bResult;
			}
			finally
			{
				_cacheLock.ReleaseWriterLock();
			}
		}

		#endregion IAdaEngine implementation

		#region Cache helper methods


		/// <summary>
		/// Adds person to the cache
		/// </summary>
		/// <param name="person"></param>
		/// <param name="emailRow"></param>
		/// <param name="timeStamp"></param>
		private void AddPersonToCache(Person person, CacheDataset.EmailRow emailRow, DateTime timeStamp)
		{			
			// Add to cache personid, persons tables
			string					strFilter	= string.Format("id='{0}'", person.ID);
			// This overload differs from the one below only by also linking the person to
			// emailRow.
			CacheDataset.PersonRow[]	p			= (CacheDataset.PersonRow[])_cache.Person.Select(strFilter);
			CacheDataset.PersonRow		cachedPerson;
			
			if(p.Length == 0)
			{
				// Add person
				cachedPerson	= _cache.Person.AddPersonRow(person.ID, person.UserName, person.DisplayName, person.Mail, timeStamp);
			}
			else
			{			
				// Person already existed, update the timestamp
				cachedPerson				= p[0];
				// Refreshing the timestamp restarts the TTL for a person seen again.
				p[0].TimeStamp	= timeStamp;
			}

			// Add mapping
			_cache.PersonEmails.AddPersonEmailsRow(cachedPerson, emailRow);

			// Add proxy emails if needed
			foreach(string email in person.ProxyEmails)
			{
				// Each proxy address is stored once. A new address gets a fresh row; an existing
				// one has its TTL refreshed.
				CacheDataset.EmailRow[] emailRows	= 
					(CacheDataset.EmailRow[])_cache.Email.Select(string.Format("email='{0}'", EscapeString(email)));

				if(emailRows.Length == 0)
				{
					// Insert
					string				emailID		= System.Guid.NewGuid().ToString();
					CacheDataset.EmailRow	newRow		= _cache.Email.AddEmailRow(email, emailID, timeStamp);	
					
					// Add person mapping
					_cache.PersonEmails.AddPersonEmailsRow(cachedPerson, newRow);
				}
				else
				{
					// Exists, update timestamp
					emailRows[0].TimeStamp			= timeStamp;

					// Add person mapping
					CacheDataset.PersonEmailsRow[] personEmailRows	=
						(CacheDataset.PersonEmailsRow[])_cache.PersonEmails.Select(string.Format("PersonID='{0}' and EmailID='{1}'", person.ID, emailRows[0].ID));

					// The mapping is added only if missing, to avoid duplicate person/email pairs.
					if(personEmailRows.Length == 0)
					{
						_cache.PersonEmails.AddPersonEmailsRow(cachedPerson, emailRows[0]);
					}
				}
			}
		}

		/// <summary>
		/// Adds person to the cache
		/// </summary>
		/// <param name="person"></param>
		/// <param name="timeStamp"></param>
		private CacheDataset.PersonRow AddPersonToCache(Person person, DateTime timeStamp)
		{
			// Add to cache personid, persons tables
			string						strFilter	= string.Format("id='{0}'", person.ID);
			// The same lookup and insert as the overload above, without the email link; the row is
			// returned so callers can build relations on it.
			CacheDataset.PersonRow[]	p			= (CacheDataset.PersonRow[])_cache.Person.Select(strFilter);
			CacheDataset.PersonRow		cachedPerson;
			
			if(p.Length == 0)
			{
				cachedPerson	= _cache.Person.AddPersonRow(person.ID, person.UserName, person.DisplayName, person.Mail, timeStamp);
			}
			else
			{			
				// Person already existed, update the timestamp
				cachedPerson				= p[0];
				p[0].TimeStamp	= timeStamp;
			}

			// Add proxy emails if needed
			foreach(string email in person.ProxyEmails)
			{
				CacheDataset.EmailRow[] emailRows	= 
					(CacheDataset.EmailRow[])_cache.Email.Select(string.Format("email='{0}'", EscapeString(email)));

				if(emailRows.Length == 0)
				{
					// Insert
					string				emailID		= System.Guid.NewGuid().ToString();
					CacheDataset.EmailRow	newRow		= _cache.Email.AddEmailRow(email, emailID, timeStamp);	
					
					// Add person mapping
					_cache.PersonEmails.AddPersonEmailsRow(cachedPerson, newRow);
				}
				else
				{
					// Exists, update timestamp
					emailRows[0].TimeStamp			= timeStamp;

					// Add person mapping
					CacheDataset.PersonEmailsRow[] personEmailRows	=
						(CacheDataset.PersonEmailsRow[])_cache.PersonEmails.Select(string.Format("PersonID='{0}' and EmailID='{1}'", person.ID, emailRows[0].ID));

					// The mapping is added only if missing, to avoid duplicate person/email pairs.
					if(personEmailRows.Length == 0)
					{
						_cache.PersonEmails.AddPersonEmailsRow(cachedPerson, emailRows[0]);
					}
				}
			}

			// The caller must still call AcceptChanges or RejectChanges; this method only stages
			// rows.
			return cachedPerson;
		}

		/// <summary>
		/// Builds person info from row
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		private Person AssemblePersonFromRow(CacheDataset.PersonRow row)
		{
			// Build person info
			Person outPerson;
			outPerson.ID				= row.ID;
			outPerson.DisplayName		= row.DisplayName;
			outPerson.UserName			= row.UserName;
			// A new list is built on every call, so callers never share the list with the cache.
			outPerson.ProxyEmails		= new ArrayList();
			outPerson.Mail				= row.Mail;

			// Gather email addresses
			foreach(DataRow emailRow in row.GetChildRows("PersonPersonEmails"))
			{
				CacheDataset.PersonEmailsRow	cachedEmail	= (CacheDataset.PersonEmailsRow)emailRow;
				// ProxyEmails comes from the cached mappings, so it may hold addresses added by
				// earlier email lookups as well as those returned by the engine.
				outPerson.ProxyEmails.Add(cachedEmail.EmailRow.Email);
			}

			return outPerson;
		}
		#endregion Cache helper methods

	
		// Cache dump function, for debugging purposes only
		public void SaveCache(string sFileName)
		{
			// Writes the whole cache DataSet as XML. No lock is taken.
			_cache.WriteXml(sFileName);
		}

		#region IDisposable implementation

		/// <summary>
		/// Dispose object instance
		/// </summary>
		public void Dispose()
		{
			// The thread is signalled first, then given up to _timeout to exit before it is
			// aborted.
			Trace.WriteLine("Stopping cleanup thread...", _cat);
			
			// Set event
			_evStop.Set();

			try
			{
				// Wait for cleanup thread to join
				if(!_thCleanupThread.Join(_timeout))
				{
					Trace.WriteLine("Cleanup thread did not finish in timely fashion, aborting...", _cat);
					
					// Abort thread
					_thCleanupThread.Abort();
				}
			}
			catch(Exception e)
			{
				// A failure while stopping is only logged, so the event is still closed below.
				Trace.WriteLine(string.Format("ERROR: Exception occured while trying to stop cleanup thread[{0}]", e.Message), _cat);
			}
			
			// Close event
			_evStop.Close();

			Trace.WriteLine("Cleanup thread stopped, disposal complete", _cat);
		}

		#endregion IDisposable implementation
	}
}
