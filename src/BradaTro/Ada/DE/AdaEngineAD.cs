using System;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.DirectoryServices;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.Remoting;

namespace BradaTro.Ada.DE
{
	/*
		Comparer implementation for sorting array of Persons
	*/
	internal class PersonComparer : IComparer
	{
		/// <summary>
		/// Orders Person values by Mail with String.CompareTo, which is culture-sensitive. Both
		/// arguments are cast to Person, so a null or any other type throws instead of comparing.
		/// </summary>
		public int Compare(object x, object y)
		{
			Person p1 = (Person)x;
			Person p2 = (Person)y;

			return p1.Mail.CompareTo(p2.Mail);
		}
	}

    /// <summary>
    /// Enumerates users and groups using ADSI
    /// </summary>
    public class AdaEngineAD : IAdaEngine, IDisposable
    {
		#region Types...

		/// <summary>
		/// Owned by this instance: it is created on first use of SearchRoot and disposed in
		/// Dispose.
		/// </summary>
		private System.DirectoryServices.DirectoryEntry _searchRoot = null;
		
		#endregion

		#region Constructors... 
        /// <summary>
        /// Initialize object constructor
        /// </summary>
        public AdaEngineAD()
        {
		}

		#endregion

		#region Private Members

		private const string _sPrefix = "GC:/";
		private const string _cat = "DirectoryEngineAD";

		/// <summary>
		/// AD Entry to search within.
		/// </summary>
		/// <remarks>Lazily retrieves GC root.</remarks>
		private System.DirectoryServices.DirectoryEntry SearchRoot
		{
			get
			{
				// If GetGCRoot throws, the field stays null, so the next access tries again.
				if (_searchRoot == null)
				{
					_searchRoot = GetGCRoot();			
				}

				return _searchRoot;
			}
		}

		private SearchScope  _searchScope = System.DirectoryServices.SearchScope.Subtree;
		/// <summary>
		/// Every attribute read by CreatePersonFromSearchResult must be listed here. A SearchResult
		/// only holds the properties that were requested.
		/// </summary>
		private string[] _personPropsToLoad = {"cn", "displayName", "proxyAddresses", "sAMAccountName", "objectGUID", "distinguishedName", "mail"};
		/// <summary>
		/// primaryGroupToken is listed because CreateGroupFromSearchResult casts its first value
		/// without checking that it is present.
		/// </summary>
		private string[] _groupPropsToLoad = {"cn", "name", "primaryGroupToken", "proxyAddresses", "sAMAccountName", "objectGUID", "distinguishedName"};

		/// <summary>
		/// Shared by all instances. It is read and written only under _domaincachelock.
		/// </summary>
		static private DateTime _domaincachestamp;
		/// <summary>
		/// Guards both _domaincache and _domaincachestamp. GetDomainsList holds it for the whole
		/// refresh, including the directory round trips.
		/// </summary>
		static private readonly object _domaincachelock = new object();
		/// <summary>
		/// Maps a domain naming context DN to its NetBIOS name, e.g. "DC=example,DC=com" to
		/// "EXAMPLE". Callers get this same instance, so changing it would affect every instance.
		/// </summary>
		static private NameValueCollection _domaincache = new NameValueCollection();
		/// <summary>
		/// Makes Dispose run its cleanup only once.
		/// </summary>
		bool _bDisposed = false;

		#endregion

		#region Open/FindObjects

		/// <summary>
		/// Open group by org ID.
		/// </summary>
		public Group OpenGroup(string sID)
		{
			Group grp;
			// The ID is expected in the string form that Utils.ConvertHexToString makes from
			// objectGUID, the same form GetGroupMembers passes in.
			string sQuery = _sPrefix + "/<GUID=" + sID + ">";

			try
			{
				Trace.WriteLine(String.Format("OpenGroup: opening group using query[{0}]...", sQuery), _cat);

				using (DirectoryEntry entry = new DirectoryEntry(sQuery))
				{
					// Passing null makes the helper fetch the domain list itself.
					grp = CreateGroupFromDirEntry(entry, null);
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(String.Format("ERROR: OpenGroup: failed to open group[{0}] with err[{1}]", sID, e.Message), _cat);
				throw;
			}

			return grp;
		}
		
		/// <summary>
		/// Search for group by query... .
		/// </summary>
		public Group[] FindGroup(string sQuery)
		{
			ArrayList groups = new ArrayList();

			Trace.WriteLine(String.Format("FindGroup: searching for group[{0}]...", sQuery), _cat);

			try
			{
				// Fetched once for the whole result set, so the helpers do not look up the cache
				// for every row.
				NameValueCollection domains = GetDomainsList();

				using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, sQuery, _groupPropsToLoad, _searchScope))
				{
					// A non-zero PageSize turns on paged searching, so result sets larger than the
					// server's per-request limit are still returned in full.
					searcher.PageSize = 100;
					// SearchResultCollection holds unmanaged resources, so it is disposed after
					// the loop.
					using (SearchResultCollection results = searcher.FindAll())
					foreach(SearchResult entry in results)
					{
				   		groups.Add(CreateGroupFromSearchResult(entry, domains));
					}
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(String.Format("ERROR: FindGroup: failed to find group[{0}] using filter[{1}]", e.Message, sQuery), _cat);
				throw;
			}

			return (Group[])groups.ToArray(typeof(Group));
		}


		/// <summary>
		/// Get list of groups the user is belong to
		/// </summary>
		public Group[] GetGroupsOfUser(Person person)
		{
			ArrayList groups = new ArrayList();
			Group grp;
			Trace.WriteLine("GetGroupsOfUser: >>", _cat);

			string path = _sPrefix + "/<GUID=" + person.ID + ">";

			try
			{
				NameValueCollection domains = GetDomainsList();

				using (DirectoryEntry entry = new DirectoryEntry(path))
				{
					// tokenGroups is a constructed attribute and is not in the default property
					// cache. It must be requested explicitly before the loop reads it. It holds
					// the SIDs of all groups the user belongs to, nested ones included.
					entry.RefreshCache(new string[]{"tokenGroups"});          
		
					foreach(byte[] sid in entry.Properties["tokenGroups"])
					{
						grp = OpenGroupBySid(BradaTro.Ada.DE.Utils.ConvertHexToString(sid), domains);
						groups.Add(grp);
					}
				}
			}
			catch(Exception e)
			{
				// Errors are logged and not rethrown, so the caller gets whatever groups were
				// collected before the failure, possibly none.
				Trace.WriteLine(String.Format("ERROR: GetGroupsOfUser: exception while enumerating user groups[{0}]", e.Message), _cat);
			}
			
			Trace.WriteLine("GetGroupsOfUser: <<", _cat);
			return (Group[])groups.ToArray(typeof(Group));
		}


		/// <summary>
		/// Check if the user is a member of group
		/// </summary>
		public bool IsUserInGroup(string sUserID, string sGroupID)
		{
			Trace.WriteLine("IsUserInGroup: >>", _cat);

			string userPath = _sPrefix + "/<GUID=" + sUserID + ">";
			string groupPath = _sPrefix + "/<GUID=" + sGroupID + ">";
			string groupSid;
			string userGroupSid;

			try
			{
				NameValueCollection domains = GetDomainsList();

				using (DirectoryEntry group = new DirectoryEntry(groupPath))
				{
					using (DirectoryEntry user = new DirectoryEntry(userPath))
					{
						// The group's SID goes into the same string form as the tokenGroups
						// entries, so membership becomes a plain string comparison.
						groupSid = Utils.ConvertHexToString((Array)group.Properties["objectSid"][0]);
					
						user.RefreshCache(new string[]{"tokenGroups"});          
		
						// Because tokenGroups includes nested memberships, this also finds
						// indirect membership.
						foreach(byte[] sid in user.Properties["tokenGroups"])
						{
							userGroupSid = Utils.ConvertHexToString(sid);
							if(userGroupSid == groupSid)
							{
								Trace.WriteLine("IsUserInGroup: <<", _cat);
								return true;
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				// A failure returns false, the same answer as "not a member".
				Trace.WriteLine(String.Format("ERROR: IsUserInGroup: exception while enumerating user groups[{0}]", e.Message), _cat);
			}
			
			Trace.WriteLine("IsUserInGroup: <<", _cat);
			return false;
		}

		/// <summary>
		/// enumerate group's members.
		/// </summary>
		public DE.Person[] GetGroupMembers(DE.Group group)
		{
			// persons is keyed by the objectGUID string, so a user reached through several paths
			// appears once. groups records visited group IDs.
			Hashtable persons = new Hashtable();
			Hashtable groups = new Hashtable();

			// Marks the starting group as visited, so a cycle that leads back to it does not
			// expand it again.
			groups[group.ID] = true;

			GetGroupMembers(group, ref persons, ref groups);
			
			// Order follows Hashtable enumeration, which is unspecified.
			Person[] array = new Person[persons.Values.Count];
			persons.Values.CopyTo(array, 0);

			return array;
		}


		/// <summary>
		/// Open person by org ID.
		/// </summary>
		public Person OpenPerson(string sID)
		{
			Person person;

			string sQuery = _sPrefix + "/<GUID=" + sID + ">";

			try
			{
				Trace.WriteLine(String.Format("OpenPerson: opening person using query[{0}]...", sQuery), _cat);

				using (DirectoryEntry entry = new DirectoryEntry(sQuery))
				{
					person = CreatePersonFromDirEntry(entry, null);
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(String.Format("ERROR: OpenPerson: failed to open person[{0}] with err[{1}]", sID, e.Message), _cat);
				throw;
			}

			// Only reached when the bind and conversion succeed; failures are rethrown above.
			Trace.WriteLine(String.Format("OpenPerson: resulting person user name[{0}]", person.UserName), _cat);

			return person;
		}

		/// <summary>
		/// Search the directory for the user using given query.
		/// </summary>
		public Person[] FindPerson(string sQuery)
		{
			ArrayList persons = new ArrayList();

			try
			{
				// Loaded before the search so one domain map serves every result.
				NameValueCollection domains = GetDomainsList();

				Trace.WriteLine(String.Format("FindPerson: searching for person using query[{0}]...", sQuery), _cat);

				using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, sQuery, _personPropsToLoad, _searchScope))
				{
					searcher.PageSize = 100;
					using (SearchResultCollection results = searcher.FindAll())
					foreach(SearchResult entry in results)
					{
						Person p = CreatePersonFromSearchResult(entry, domains);
						Trace.WriteLine(String.Format("FindPerson: resulting person user name[{0}]", p.UserName), _cat);
						persons.Add(p);
					}
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(String.Format("ERROR: FindPerson: failed to search the directory[{0}] using\tquery[{1}]", e.Message, sQuery), _cat);
				throw;
			}

			return (Person[])persons.ToArray(typeof(Person));
		}

			/// <summary>
		/// Find person by e-mail.
		/// </summary>
		public Person[] ResolveEmail(string sEmail)
		{
			ArrayList arr = new ArrayList();
			Trace.WriteLine(String.Format("ResolveEmail: ({0})>>", sEmail), _cat);

			try
			{
				// Matches objects whose proxyAddresses has the value "smtp:" plus the address. The
				// address is escaped so characters like '*' or '(' cannot change the filter.
				string query = "(proxyaddresses=smtp:" + EscapeFilterValue(sEmail) + ")";
				string[] PropsToLoad = {"objectClass", "objectGuid", "primaryGroupToken"};

				using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, query, PropsToLoad, _searchScope))
				{
					searcher.PageSize = 100;
					// Only the first match is used, even if several objects share the address.
					SearchResult res = searcher.FindOne();

					if (res == null)
					{
						Trace.WriteLine("ResolveEmail: no AD object exists with such email, exiting...", _cat);
						return (Person[])arr.ToArray(typeof(Person));
					}

					// Takes the last objectClass value, which AD lists as the most specific class.
					// A user reads "user" rather than "top" or "person".
					string sObjectClass = res.Properties["objectClass"][res.Properties["objectClass"].Count-1].ToString();
					Trace.WriteLine(String.Format("ResolveEmail: object class[{0}]", sObjectClass), _cat);

					if (sObjectClass == "user")
					{
						// The GUID from the search is reopened through OpenPerson, which binds the
						// object and reads its full attributes.
						Person p = OpenPerson(BradaTro.Ada.DE.Utils.ConvertHexToString((Array)res.Properties["objectGuid"][0]));
						arr.Add(p);
					}
					else if (sObjectClass == "group")
					{
						BradaTro.Ada.DE.Group group2;
				
						// Only ID and PrimaryGroupToken matter to GetGroupMembers; the names are
						// placeholders shown only in its trace output.
						group2.GroupName = "unresolved";
						group2.DisplayName = "unresolved";
						group2.ID = BradaTro.Ada.DE.Utils.ConvertHexToString((Array)res.Properties["objectGuid"][0]);
						// primaryGroupToken was requested in PropsToLoad above, so it is present
						// here for a group.
						group2.PrimaryGroupToken = (int)res.Properties["primaryGroupToken"][0];
			
						Person[] persons = GetGroupMembers(group2);
						arr.AddRange(persons);
					}
					else
					{
						Trace.WriteLine("WARNING: ResolveEmail: unknown class", _cat);
					}
				}
			}
			catch(Exception e)
			{
				// Errors are swallowed and the persons gathered so far are returned, which may be
				// none.
				Trace.WriteLine(String.Format("ERROR: ResolveEmail: exception while resolving the email[{0}]", e.Message), _cat);
			}
			
			Trace.WriteLine("ResolveEmail: <<", _cat);
			return (Person[])arr.ToArray(typeof(Person));
		}

			/// <summary>
		/// Find person by user name.
		/// </summary>
		public Person ResolveUser(string sUserName)
		{
			Trace.WriteLine(String.Format("ResolveUser: ({0})>>", sUserName), _cat);

			Person person;
			// Input must look like "DOMAIN\name". Splitting at the first backslash turns
			// "EXAMPLE\ann" into sPath "EXAMPLE" and sName "ann".
			int nIndex = sUserName.IndexOf('\\');
			
			if (nIndex < 0)
			{
				Trace.WriteLine("ResolveUser: username is invalid ( missing \\ )", _cat);
				throw new ApplicationException("username is invalid");
			}

			string sPath = sUserName.Substring(0, nIndex);
			string sName = sUserName.Substring(nIndex + 1);

			NameValueCollection domains = GetDomainsList();

			// Scans the cached NetBIOS names without regard to case. On a match, sPath becomes the
			// domain DN key, e.g. "DC=example,DC=com".
			for (nIndex = 0; nIndex < domains.Count; nIndex++)
			{
				if (domains[nIndex].ToLower() == sPath.ToLower())
				{
					sPath = domains.Keys[nIndex];
					break;
				}
			}

			// The loop variable is reused: it equals Count only when no entry matched, which
			// includes an empty domain list.
			if (nIndex >= domains.Count)
			{
				Trace.WriteLine("WARNING: ResolveUser: cannot find user's domain in the domain list", _cat);
				throw new ApplicationException("cannot find user's domain in the domain list");
			}

			try
			{
				// Appends the domain DN to the GC root path, so the search covers only that
				// domain's subtree.
				using (DirectoryEntry path = new DirectoryEntry(SearchRoot.Path + "/" + sPath))
				{
					using (DirectorySearcher searcher = new DirectorySearcher(path, "(&(objectCategory=user)(sAMAccountName=" + EscapeFilterValue(sName) + "))", _personPropsToLoad, _searchScope))
					{
						searcher.PageSize = 100;

						// sAMAccountName is unique within a domain, so FindOne is enough once the
						// search is confined to one domain.
						SearchResult srchRes = searcher.FindOne();
						if (srchRes == null)
						{
							Trace.WriteLine("ResolveUser: cannot find the user", _cat);
							// Thrown inside the try block, so it is also logged by the catch below
							// and then rethrown to the caller.
							throw new ApplicationException("cannot find user");
						}

						Trace.WriteLine("Creating person", _cat);
						person = CreatePersonFromSearchResult(srchRes, null);
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format("ERROR: ResolveUser: failed while searching for the user[{0}]", e.Message), _cat);
				throw;
			}

			Trace.WriteLine("ResolveUser: <<", _cat);
			return person;
		}

		/// <summary>
		/// Resolve a group...
		/// </summary>
		public Group ResolveGroup(string sGroupName)
		{
			Trace.WriteLine(String.Format("ResolveGroup: ({0})>>", sGroupName), _cat);

			Group group;	
			// Same "DOMAIN\name" split and domain lookup as ResolveUser, but filtered on
			// objectCategory=group.
			int nIndex = sGroupName.IndexOf('\\');
			
			if (nIndex < 0)
			{
				Trace.WriteLine("ResolveGroup: groupname is invalid ( missing \\ )", _cat);
				throw new ApplicationException("groupname is invalid");
			}

			string sPath = sGroupName.Substring(0, nIndex);
			string sName = sGroupName.Substring(nIndex + 1);

			NameValueCollection domains = GetDomainsList();

			for (nIndex = 0; nIndex < domains.Count; nIndex++)
			{
				if (domains[nIndex].ToLower() == sPath.ToLower())
				{
					sPath = domains.Keys[nIndex];
					break;
				}
			}

			if (nIndex >= domains.Count)
			{
				Trace.WriteLine("WARNING: ResolveGroup: cannot find group's domain in the domain list", _cat);
				throw new ApplicationException("cannot find group's domain in the domain list");
			}

			try
			{
				using (DirectoryEntry path = new DirectoryEntry(SearchRoot.Path + "/" + sPath))
				{
					using (DirectorySearcher searcher = new DirectorySearcher(path, "(&(objectCategory=group)(sAMAccountName=" + EscapeFilterValue(sName) + "))", _groupPropsToLoad, _searchScope))
					{
						searcher.PageSize = 100;

						SearchResult srchRes = searcher.FindOne();
						if (srchRes == null)
						{
							Trace.WriteLine("ResolveGroup: cannot find the group", _cat);
							throw new ApplicationException("cannot find group");
						}

						Trace.WriteLine("Creating group", _cat);
						// Passing null makes the helper load the domain list itself.
						group = CreateGroupFromSearchResult(srchRes, null);
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format("ERROR: ResolveGroup: failed while searching for the group[{0}]", e.Message), _cat);
				throw;
			}

			Trace.WriteLine("ResolveGroup: <<", _cat);
			return group;
		}

		#endregion

		#region Misc. Utils

		/// <summary>
		/// Escapes LDAP filter special characters as backslash plus two hex digits. The backslash
		/// is replaced first so the escapes added later are not escaped again. Example: "a*b("
		/// becomes "a\2ab\28". A null input is returned unchanged.
		/// </summary>
		internal static string EscapeFilterValue(string value)
		{
			if (value == null)
				return value;

			return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
		}

		private NameValueCollection GetDomainsList()
		{
			Trace.WriteLine("GetDomainsList: >>", _cat);
			lock (_domaincachelock)
			{
				// if available in the cache then retrieve the list from there...
				if (_domaincache.Count > 0)
				{
					if (System.DateTime.Now.Subtract(_domaincachestamp) < System.TimeSpan.FromHours(1.0))
					{
						Trace.WriteLine("GetDomainsList: using cache <<", _cat);
						return _domaincache;
					}

					//the list is out of date; retrieve a fresh one...
				}

				NameValueCollection da = new NameValueCollection();

				try
				{
					// domain object for retrieving root node
					using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
					{
						// The configuration naming context holds the Partitions container, which
						// has one child entry per directory partition.
						string distinguishName = rootDSE.Properties["configurationNamingContext"][0].ToString();
						string bindingString = "LDAP://CN=Partitions," + distinguishName;
						Trace.WriteLine("GetDomainsList: looking for partitions in: " + bindingString, _cat); 

						using (DirectoryEntry de = new DirectoryEntry(bindingString))
						{
							foreach (DirectoryEntry dm in de.Children) 
							{
								Trace.WriteLine("GetDomainsList. Partition found:" + dm.Properties["nCName"].Value.ToString(), _cat);
								// Partitions without an nETBIOSName value are skipped, so only
								// entries with a NetBIOS name go into the map.
								if (dm.Properties["nETBIOSName"] != null && dm.Properties["nETBIOSName"].Value != null)
								{
									da[dm.Properties["nCName"].Value.ToString()] = dm.Properties["nETBIOSName"].Value.ToString();
									Trace.WriteLine("GetDomainsList. Domain found:" + dm.Properties["nETBIOSName"].Value.ToString(), _cat);
								}
							}
						}
					}

					// The stamp and the cache are replaced only after the enumeration succeeds. On
					// failure, both keep their old values.
					_domaincachestamp = System.DateTime.Now;

					// The cache reference now points to the new collection. Callers already
					// holding the old list keep it unchanged.
					_domaincache = da;
					Trace.WriteLine("GetDomainsList: saved to cache", _cat);
				}
				catch(Exception e)
				{
					// After a failure, the possibly partial list "da" is returned to this caller
					// without being cached, and the next call tries again.
					Trace.WriteLine("Warning: GetDomainsList: " + e.Message, _cat);
				}

				Trace.WriteLine("GetDomainList: <<", _cat);

				// On success, this is the same instance that was just stored in the cache.
				return da;
			}
		}

		private Group OpenGroupBySid(string sID, NameValueCollection domains)
		{
			Group grp;
			string sQuery = _sPrefix + "/<SID=" + sID + ">";

			try
			{
				Trace.WriteLine(String.Format("OpenGroupBySid: opening group using query[{0}]...", sQuery), _cat);

				using (DirectoryEntry entry = new DirectoryEntry(sQuery))
				{
					grp = CreateGroupFromDirEntry(entry, null);
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(String.Format("ERROR: OpenGroup: failed to open group[{0}] with err[{1}]", sID, e.Message), _cat);
				throw;
			}

			return grp;
		}

		#endregion

		#region Private Methods...

		/// <summary>
		/// Person is a struct: its fields are set one by one on an unassigned local, and every
		/// field must be set before it is returned.
		/// </summary>
		private Person CreatePersonFromSearchResult(SearchResult srchRes, NameValueCollection domains)
		{
			Person p;

			if (srchRes.Properties["displayName"] != null && srchRes.Properties["displayName"].Count > 0)
			{
				p.DisplayName = srchRes.Properties["displayName"][0].ToString();
			}
			else
			{
				p.DisplayName = srchRes.Properties["cn"][0].ToString();
			}

			// objectGUID is required; a result without it throws here.
			p.ID = BradaTro.Ada.DE.Utils.ConvertHexToString((Array)srchRes.Properties["objectGUID"][0]);

			p.UserName = string.Empty;
			if (srchRes.Properties["distinguishedName"] != null)
			{
				string dn = srchRes.Properties["distinguishedName"][0].ToString();
				// Takes the DN from the first ",DC=" on, skipping the comma.
				// "CN=Ann,OU=Staff,DC=example,DC=com" gives "DC=example,DC=com", which maps to
				// "EXAMPLE\". If ",DC=" is missing, IndexOf returns -1, so the whole DN is used
				// and "UNKNOWN\" results.
				string domain = dn.Substring(dn.IndexOf(",DC=") + 1);

				if (domains == null)
					domains = GetDomainsList();

				if (domains[domain] != null)
				{
					p.UserName = domains[domain] + @"\";
				}
				else
				{
					p.UserName = @"UNKNOWN\";
				}
			}

			// Falls back to cn when sAMAccountName is absent, so "EXAMPLE\ann" or "EXAMPLE\<cn>"
			// results.
			if (srchRes.Properties["sAMAccountName"] != null && srchRes.Properties["sAMAccountName"].Count > 0)
			{
				p.UserName += srchRes.Properties["sAMAccountName"][0].ToString();
			}
			else
			{
				p.UserName += srchRes.Properties["cn"][0].ToString();
			}

			if (srchRes.Properties["mail"] != null && srchRes.Properties["mail"].Count > 0)
			{
				p.Mail = srchRes.Properties["mail"][0].ToString();
			}
			else
			{
				// An empty string, never null, marks "no mail". GetGroupMembers relies on this
				// when it drops users without mail.
				p.Mail = string.Empty;
			}

			p.ProxyEmails = new ArrayList();
			if (srchRes.Properties["proxyAddresses"] != null)
			{
				foreach(Object proxyAddress in srchRes.Properties["proxyAddresses"])
				{
					string addr = proxyAddress.ToString().ToLower();
					if(addr.StartsWith("smtp:"))
					{
						p.ProxyEmails.Add(addr.Substring(5));
					}
				}
			}

			return p;
		}

		/// <summary>
		/// Same rules as CreatePersonFromSearchResult, but it reads from a bound entry. Here
		/// sAMAccountName has no cn fallback.
		/// </summary>
		private Person CreatePersonFromDirEntry(DirectoryEntry entry, NameValueCollection domains)
		{
			Person p;
			p.ID = Utils.ConvertHexToString((Array)entry.Properties["objectGUID"][0]);

			if (entry.Properties["displayName"] != null && entry.Properties["displayName"].Count > 0)
			{
				p.DisplayName = entry.Properties["displayName"][0].ToString();
			}
			else
			{
				p.DisplayName = entry.Properties["cn"][0].ToString();
			}

			p.UserName = string.Empty;
			if (entry.Properties["distinguishedName"] != null)
			{
				string dn = entry.Properties["distinguishedName"][0].ToString();
				string domain = dn.Substring(dn.IndexOf(",DC=") + 1);

				if (domains == null)
					domains = GetDomainsList();

				if (domains[domain] != null)
				{
					p.UserName = domains[domain] + @"\";
				}
				else
				{
					p.UserName = @"UNKNOWN\";
				}
			}			

			// Throws if the entry has no sAMAccountName.
			p.UserName += entry.Properties["sAMAccountName"][0].ToString();

			if (entry.Properties["mail"] != null && entry.Properties["mail"].Count > 0)
			{
				p.Mail = entry.Properties["mail"][0].ToString();
			}
			else
			{
				p.Mail = string.Empty;
			}

			p.ProxyEmails = new ArrayList();
			if (entry.Properties["proxyAddresses"] != null)
			{
				foreach(Object proxyAddress in entry.Properties["proxyAddresses"])
				{
					string addr = proxyAddress.ToString().ToLower();
					if(addr.StartsWith("smtp:"))
					{
						p.ProxyEmails.Add(addr.Substring(5));
					}
				}
			}

			return p;
		}

		/// <summary>
		/// GroupName is built as "DOMAIN\sAMAccountName" with the same DN-to-domain rule as for
		/// persons. DisplayName comes from name, or from cn if name is absent.
		/// </summary>
		private Group CreateGroupFromSearchResult(SearchResult entry, NameValueCollection domains)
		{
			Group grp;

			grp.ID = BradaTro.Ada.DE.Utils.ConvertHexToString((Array)entry.Properties["objectGUID"][0]);

			grp.GroupName = string.Empty;
			if (entry.Properties["distinguishedName"] != null)
			{
				string dn = entry.Properties["distinguishedName"][0].ToString();
				string domain = dn.Substring(dn.IndexOf(",DC=") + 1);

				if (domains == null)
					domains = GetDomainsList();

				if (domains[domain] != null)
				{
					grp.GroupName = domains[domain] + @"\";
				}
				else
				{
					grp.GroupName = @"UNKNOWN\";
				}
			}

			grp.GroupName += entry.Properties["sAMAccountName"][0].ToString();

			if (entry.Properties["name"] != null && entry.Properties["name"].Count > 0)
			{
				grp.DisplayName = entry.Properties["name"][0].ToString();
			}
			else
			{
				grp.DisplayName = entry.Properties["cn"][0].ToString();
			}

			// primaryGroupToken is a constructed integer attribute; GetGroupMembers matches it
			// against users' primaryGroupID.
			grp.PrimaryGroupToken = (int)entry.Properties["primaryGroupToken"][0];
			
			return grp;
		}

		private Group CreateGroupFromDirEntry(DirectoryEntry entry, NameValueCollection domains)
		{
			Group grp;

			grp.ID = BradaTro.Ada.DE.Utils.ConvertHexToString((Array)entry.Properties["objectGUID"][0]);			

			grp.GroupName = string.Empty;
			if (entry.Properties["distinguishedName"] != null)
			{
				string dn = entry.Properties["distinguishedName"][0].ToString();
				string domain = dn.Substring(dn.IndexOf(",DC=") + 1);

				if (domains == null)
					domains = GetDomainsList();

				if (domains[domain] != null)
				{
					grp.GroupName = domains[domain] + @"\";
				}
				else
				{
					grp.GroupName = @"UNKNOWN\";
				}
			}

			grp.GroupName += entry.Properties["sAMAccountName"][0].ToString();

			if (entry.Properties["name"] != null && entry.Properties["name"].Count > 0)
			{
				grp.DisplayName = entry.Properties["name"][0].ToString();
			}
			else
			{
				grp.DisplayName = entry.Properties["cn"][0].ToString();
			}

			// primaryGroupToken is constructed and not in a bound entry's default cache, so it
			// must be loaded explicitly before it is read.
			entry.RefreshCache(new string[]{"primaryGroupToken"});
			grp.PrimaryGroupToken = (int)entry.Properties["primaryGroupToken"][0];
			
			return grp;
		}

		private void GetGroupMembers(Group group, ref Hashtable persons, ref Hashtable groups)
		{
			Trace.WriteLine(String.Format("GetGroupMembers: >> using group[{0}]...", group.GroupName), _cat);
			NameValueCollection domains;

			try
			{
				// Primary-group membership is stored in the user's primaryGroupID and not in the
				// group's "member" list, so a separate search is needed. It takes only users with
				// a mail value and leaves out cn values starting with "SystemMailbox{".
				string query = "(&(objectCategory=user)(mail=*)(primaryGroupID="+ group.PrimaryGroupToken + ")(!(cn=SystemMailbox{*)))";
			
				domains = GetDomainsList();

				using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, query, _personPropsToLoad, _searchScope))
				{
					searcher.PageSize = 100;


					using (SearchResultCollection results = searcher.FindAll())
					{
						foreach(SearchResult res in results)
						{
							string objectGuid = BradaTro.Ada.DE.Utils.ConvertHexToString((Array)res.Properties["objectGuid"][0]);
							
							// Users already collected, through another path or another group, are
							// not built again.
							if(persons.Contains(objectGuid) == false)
							{
								Person p = CreatePersonFromSearchResult(res, domains);
								persons[objectGuid] = p;
							}
						}
					}
				}

				Trace.WriteLine("GetGroupMembers: enumerating \"member\" attribute...", _cat);
	
				string sPath = _sPrefix + "/<GUID=" + group.ID + ">";
		
				using (DirectoryEntry entry = new DirectoryEntry(sPath))
				{
					foreach(string sDN in entry.Properties["member"])
					{
						sPath = _sPrefix + "/" + sDN;
		
						using (DirectoryEntry me = new DirectoryEntry(sPath))
						{
							string sGuid = Utils.ConvertHexToString((Array)me.Properties["objectGuid"][0]);
			
							if(persons.Contains(sGuid) == false)
							{
								// The last objectClass value is the most specific one, as in
								// ResolveEmail.
								string sClass = me.Properties["objectClass"][me.Properties["objectClass"].Count-1].ToString();
			
								if (sClass == "user")
								{
									Person p = CreatePersonFromDirEntry(me, domains);
									// Matches the mail=* condition of the search above: members
									// without mail are not collected.
									if (p.Mail != string.Empty)
									{
										persons[sGuid] = p;
									}
								}
								else if (sClass == "group")
								{
									// Each nested group is expanded at most once, which stops
									// cycles and repeated work for groups reached through several
									// parents.
									if(groups.Contains(sGuid) == false)
									{
										groups[sGuid] = true;
										// The group is reopened by GUID to get its
										// primaryGroupToken. The recursive call then fills the
										// same two tables.
										Group g = OpenGroup(sGuid);
										GetGroupMembers(g, ref persons, ref groups);
									}
								}
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(String.Format("ERROR: GetGroupMembers: failed to retrieve group members[{0}] using id[{1}]", e.Message, group.GroupName), _cat);
				// The rethrow passes up through every recursion level to the public caller, so a
				// failure anywhere discards all collected members.
				throw;
			}

			Trace.WriteLine("GetGroupMembers: <<", _cat);
		}

		private DirectoryEntry GetGCRoot()
		{
			DirectoryEntry  de;
			
			try
			{
				Trace.WriteLine("GetGCRoot", _cat);

				// Binding "GC:" and listing its children gives the global catalog root objects.
				// Only the first child is used as the search root.
				de = new DirectoryEntry("GC:");
				IEnumerator enumr = de.Children.GetEnumerator();

				enumr.MoveNext();
				DirectoryEntry gc = (DirectoryEntry)enumr.Current;

				(de as Component).Dispose();
				return gc;
			}
			catch(Exception e)
			{
				Trace.WriteLine("GetGCRoot. Error: " + e.Message, _cat);
				throw new ApplicationException("cannot retrieve GC root", e);
			}
		}

		#endregion

		#region IDirectoryEngine Members

		/// <summary>
		/// Unlike ResolveEmail, this lets directory errors reach the caller. It returns an empty
		/// string when no object has the address.
		/// </summary>
		public string GetObjectClassByEmail(string sEmail, out string sHomeMDB)
		{
			sHomeMDB = string.Empty;
			string query = "(proxyaddresses=smtp:" + EscapeFilterValue(sEmail) + ")";
			string[] PropsToLoad = {"objectClass", "homeMDB"};

			using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, query, PropsToLoad, _searchScope))
			{
				searcher.PageSize = 100;
				SearchResult res = searcher.FindOne();

				if (res == null)
				{
					Trace.WriteLine("GetObjectClassByEmail: no AD object exists with such email, exiting...", _cat);
					return string.Empty;
				}

				// The most specific class, as in ResolveEmail; sHomeMDB is only filled for objects
				// that carry homeMDB.
				string sObjectClass = res.Properties["objectClass"][res.Properties["objectClass"].Count-1].ToString();
				// Objects without a mailbox store, such as groups and contacts, have no homeMDB and
				// keep the empty string.
				if (res.Properties["homeMDB"].Count > 0)
					sHomeMDB = res.Properties["homeMDB"][0].ToString();

				return sObjectClass;
			}
		}

		public void Dispose()
		{
			// Safe to call more than once. Only the instance's search root is released; the static
			// domain cache is left as it is.
			if (_bDisposed == false)
			{
				if (_searchRoot != null)
				{
					(_searchRoot as Component).Dispose();
				}
				_bDisposed = true;
			}
		}

		#endregion
	}
}
