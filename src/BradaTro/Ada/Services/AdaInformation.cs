using System;
using System.Collections;
using BradaTro.Ada.DE;
using BradaTro.Ada.Security;
using IXROREL.Remoting;

namespace BradaTro.Ada.Services
{
	/// <summary>
	/// Directory questions for the web and the Enveloper, answered from AdaDirectoryCache.
	/// Published by the Attendant; clients get a proxy from "new AdaInformation()".
	/// </summary>
	public class AdaInformation : MarshalByRefObject, IRemotingComponent
	{
		public bool Init(string configDir)
		{
			AdaDirectoryCache.CreateInstance();
			return true;
		}

		public void UnInit()
		{
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		private static AdaIdentity ToIdentity(Person p)
		{
			return new AdaIdentity(p.UserName, p.DisplayName, p.ID, p.Mail);
		}

		private static AdaIdentity[] ToIdentities(Person[] persons)
		{
			AdaIdentity[] result = new AdaIdentity[persons.Length];
			for(int i = 0; i < persons.Length; i++)
			{
				result[i] = ToIdentity(persons[i]);
			}
			return result;
		}

		public AdaIdentity[] GetAccounts()
		{
			return ToIdentities(AdaDirectoryCache.CreateInstance().GetAccounts());
		}

		public AdaGroup[] GetGroups()
		{
			Group[] groups = AdaDirectoryCache.CreateInstance().GetGroups();
			AdaGroup[] result = new AdaGroup[groups.Length];
			for(int i = 0; i < groups.Length; i++)
			{
				result[i] = new AdaGroup(groups[i].GroupName, groups[i].DisplayName, groups[i].ID);
			}
			return result;
		}

		public AdaIdentity GetUserByID(string guid)
		{
			return ToIdentity(AdaDirectoryCache.CreateInstance().GetUserInfoByID(guid));
		}

		/// <summary>
		/// Unknown IDs are left out.
		/// </summary>
		public AdaIdentity[] GetUsersByIDs(string[] guids)
		{
			ArrayList result = new ArrayList();
			foreach(string guid in guids)
			{
				try
				{
					result.Add(GetUserByID(guid));
				}
				catch(Exception e)
				{
					System.Diagnostics.Trace.WriteLine("GetUsersByIDs: skipped " + guid + " - " + e.Message, "AdaInformation");
				}
			}
			return (AdaIdentity[])result.ToArray(typeof(AdaIdentity));
		}

		/// <summary>
		/// The user's mail and proxy addresses, each once whatever its case.
		/// </summary>
		public string[] GetEmailsByUser(AdaIdentity identity)
		{
			Person p = AdaDirectoryCache.CreateInstance().GetUserInfoByID(identity.Guid);
			ArrayList all = new ArrayList();
			all.Add(p.Mail);
			all.AddRange(p.ProxyEmails);
			Hashtable seen = new Hashtable(StringComparer.OrdinalIgnoreCase);
			ArrayList result = new ArrayList();
			foreach(string email in all)
			{
				if(email != null && email.Length > 0 && !seen.ContainsKey(email))
				{
					seen[email] = true;
					result.Add(email);
				}
			}
			return (string[])result.ToArray(typeof(string));
		}

		public AdaIdentity[] GetUsersByEmail(string email)
		{
			return ToIdentities(AdaDirectoryCache.CreateInstance().GetUsersByEmail(email));
		}

		/// <summary>
		/// One slot per address, in order: null when nobody matched, else an ArrayList of AdaIdentity.
		/// </summary>
		public ArrayList[] GetUsersByEmails(string[] emails)
		{
			ArrayList[] result = new ArrayList[emails.Length];
			for(int i = 0; i < emails.Length; i++)
			{
				AdaIdentity[] users = GetUsersByEmail(emails[i]);
				if(users.Length > 0)
				{
					result[i] = new ArrayList(users);
				}
			}
			return result;
		}
	}
}
