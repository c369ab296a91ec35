// Stand-in for Active Directory, which AdaEngineAD reads through System.DirectoryServices and which
// Mono cannot reach: an IAdaEngine over a small XML directory file, <SettingsDir>/Directory.xml
// (users with DOMAIN\name, display name, mail, proxy addresses and IDs; groups and their members).
// Chosen by the appSetting DirectoryEngine = "ActiveDirectory.dll;ActiveDirectory.DirectoryFileEngine".
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Xml;
using BradaTro.Ada.DE;

namespace ActiveDirectory
{
	public class DirectoryFileEngine : IAdaEngine
	{
		private XmlDocument directory = new XmlDocument();

		public DirectoryFileEngine()
		{
			directory.Load(Path.Combine(ConfigurationManager.AppSettings["SettingsDir"], "Directory.xml"));
		}

		private XmlElement Find(string kind, string attribute, string value)
		{
			foreach(XmlElement e in directory.DocumentElement.SelectNodes(kind))
			{
				if(string.Compare(e.GetAttribute(attribute), value, true) == 0)
				{
					return e;
				}
			}
			return null;
		}

		private XmlElement Get(string kind, string attribute, string value)
		{
			XmlElement e = Find(kind, attribute, value);
			if(e == null)
			{
				throw new ApplicationException("cannot find " + kind + " " + value);
			}
			return e;
		}

		private static Person ToPerson(XmlElement e)
		{
			Person p;
			p.ID = e.GetAttribute("id");
			p.UserName = e.GetAttribute("name");
			p.DisplayName = e.GetAttribute("displayName");
			p.Mail = e.GetAttribute("mail");
			// like proxyAddresses: every SMTP address, the primary one included, lower case
			p.ProxyEmails = new ArrayList();
			if(p.Mail.Length > 0)
			{
				p.ProxyEmails.Add(p.Mail.ToLower());
			}
			foreach(XmlElement proxy in e.SelectNodes("proxy"))
			{
				p.ProxyEmails.Add(proxy.InnerText.Trim().ToLower());
			}
			return p;
		}

		private static Group ToGroup(XmlElement e)
		{
			Group g;
			g.ID = e.GetAttribute("id");
			g.GroupName = e.GetAttribute("name");
			g.DisplayName = e.GetAttribute("displayName");
			g.PrimaryGroupToken = 0;
			return g;
		}

		/// <summary>
		/// Users of the group and of the groups nested in it, each once.
		/// </summary>
		private void CollectMembers(XmlElement group, ArrayList users, Hashtable seen)
		{
			seen[group.GetAttribute("id").ToLower()] = true;
			foreach(XmlElement member in group.SelectNodes("member"))
			{
				string id = member.GetAttribute("ref");
				if(seen.ContainsKey(id.ToLower()))
				{
					continue;
				}
				XmlElement user = Find("user", "id", id);
				if(user != null)
				{
					seen[id.ToLower()] = true;
					users.Add(user);
				}
				else
				{
					XmlElement nested = Find("group", "id", id);
					if(nested != null)
					{
						CollectMembers(nested, users, seen);
					}
				}
			}
		}

		private ArrayList Members(XmlElement group)
		{
			ArrayList users = new ArrayList();
			CollectMembers(group, users, new Hashtable());
			return users;
		}

		/// <summary>
		/// The query is an LDAP filter for all mail-enabled users; here that is every user with mail.
		/// </summary>
		public Person[] FindPerson(string sQuery)
		{
			ArrayList persons = new ArrayList();
			foreach(XmlElement user in directory.DocumentElement.SelectNodes("user[@mail!='']"))
			{
				persons.Add(ToPerson(user));
			}
			return (Person[])persons.ToArray(typeof(Person));
		}

		public Person OpenPerson(string sID)
		{
			return ToPerson(Get("user", "id", sID));
		}

		public Group[] GetGroupsOfUser(Person person)
		{
			ArrayList groups = new ArrayList();
			foreach(XmlElement group in directory.DocumentElement.SelectNodes("group"))
			{
				if(IsUserInGroup(person.ID, group.GetAttribute("id")))
				{
					groups.Add(ToGroup(group));
				}
			}
			return (Group[])groups.ToArray(typeof(Group));
		}

		/// <summary>
		/// The query is an LDAP filter for all security groups; here that is every group.
		/// </summary>
		public Group[] FindGroup(string sQuery)
		{
			ArrayList groups = new ArrayList();
			foreach(XmlElement group in directory.DocumentElement.SelectNodes("group"))
			{
				groups.Add(ToGroup(group));
			}
			return (Group[])groups.ToArray(typeof(Group));
		}

		public Group OpenGroup(string sID)
		{
			return ToGroup(Get("group", "id", sID));
		}

		/// <summary>
		/// Mail-enabled users of the group, nested groups included.
		/// </summary>
		public Person[] GetGroupMembers(Group group)
		{
			ArrayList persons = new ArrayList();
			foreach(XmlElement user in Members(Get("group", "id", group.ID)))
			{
				if(user.GetAttribute("mail").Length > 0)
				{
					persons.Add(ToPerson(user));
				}
			}
			return (Person[])persons.ToArray(typeof(Person));
		}

		/// <summary>
		/// The user owning the address, or the members of the group owning it.
		/// </summary>
		public Person[] ResolveEmail(string sEmail)
		{
			foreach(XmlElement user in directory.DocumentElement.SelectNodes("user"))
			{
				if(ToPerson(user).ProxyEmails.Contains(sEmail.ToLower()))
				{
					return new Person[]{ToPerson(user)};
				}
			}
			XmlElement group = Find("group", "mail", sEmail);
			if(group != null && sEmail.Length > 0)
			{
				return GetGroupMembers(ToGroup(group));
			}
			return new Person[0];
		}

		public Person ResolveUser(string sUserName)
		{
			return ToPerson(Get("user", "name", sUserName));
		}

		public Group ResolveGroup(string sGroupName)
		{
			return ToGroup(Get("group", "name", sGroupName));
		}

		public bool IsUserInGroup(string sUserID, string sGroupID)
		{
			XmlElement group = Find("group", "id", sGroupID);
			if(group == null)
			{
				return false;
			}
			foreach(XmlElement user in Members(group))
			{
				if(string.Compare(user.GetAttribute("id"), sUserID, true) == 0)
				{
					return true;
				}
			}
			return false;
		}
	}
}
