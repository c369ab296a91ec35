using System;
using System.Collections;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BradaTro.Ada.DE;
using IXROREL.Remoting;

namespace BradaTro.Ada.Services
{
	public enum ExLocationType
	{
		MAILBOX,
		PUBLIC_FOLDER,
		OTHER
	}

	public enum UrlType
	{
		File,
		Http
	}

	/// <summary>
	/// An Exchange store found in the directory and the recipient it journals to: the recipient's
	/// ADS path and address, its kind, the server that holds it and whether that is this machine.
	/// </summary>
	[Serializable]
	public class AdaExchangeLocation
	{
		public string ADSPath;
		public string Email;
		public string Server;
		public string StoreName;
		public bool IsLocal;
		public ExLocationType Type;
	}

	/// <summary>
	/// Exchange store discovery through Active Directory: the mailbox and public folder stores of
	/// the configuration naming context, and the store URLs of a mailbox.
	/// </summary>
	public class AdaExchange : MarshalByRefObject, IRemotingComponent
	{
		public static AdaExchange CreateInstance()
		{
			return new AdaExchange();
		}

		public bool Init(string configDir)
		{
			return true;
		}

		public void UnInit()
		{
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// One location per store (msExchPrivateMDB, msExchPublicMDB). Its recipient is the one the
		/// store journals to (msExchMessageJournalRecipient), so stores that journal to one
		/// recipient share its ADS path: a mailbox (MAILBOX, on the server of its home store), a
		/// public folder (PUBLIC_FOLDER) or anything else (OTHER). A store that journals nowhere
		/// has no ADS path and no address, and the store's own server.
		/// </summary>
		public static AdaExchangeLocation[] GetLocationsInternal()
		{
			ArrayList locations = new ArrayList();
			using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
			using (DirectoryEntry configuration = new DirectoryEntry("LDAP://" + rootDSE.Properties["configurationNamingContext"][0]))
			using (DirectorySearcher searcher = new DirectorySearcher(configuration, "(|(objectClass=msExchPrivateMDB)(objectClass=msExchPublicMDB))",
				new string[] { "cn", "distinguishedName", "msExchMessageJournalRecipient" }, SearchScope.Subtree))
			{
				searcher.PageSize = 100;
				using (SearchResultCollection stores = searcher.FindAll())
				{
					foreach (SearchResult store in stores)
					{
						AdaExchangeLocation location = new AdaExchangeLocation();
						location.StoreName = store.Properties["cn"][0].ToString();
						location.Server = ServerOf(store.Properties["distinguishedName"][0].ToString());
						location.Type = ExLocationType.OTHER;
						if (store.Properties["msExchMessageJournalRecipient"].Count > 0)
						{
							using (DirectoryEntry recipient = new DirectoryEntry("LDAP://" + store.Properties["msExchMessageJournalRecipient"][0]))
							{
								location.ADSPath = recipient.Path;
								location.Email = (string)recipient.Properties["mail"].Value;
								if (recipient.Properties["homeMDB"].Value != null)
								{
									location.Type = ExLocationType.MAILBOX;
									location.Server = ServerOf(recipient.Properties["homeMDB"].Value.ToString());
								}
								else if (recipient.SchemaClassName == "publicFolder")
									location.Type = ExLocationType.PUBLIC_FOLDER;
							}
						}
						location.IsLocal = String.Compare(location.Server, Environment.MachineName, true) == 0;
						locations.Add(location);
					}
				}
			}
			return (AdaExchangeLocation[])locations.ToArray(typeof(AdaExchangeLocation));
		}

		public AdaExchangeLocation[] GetLocations()
		{
			try
			{
				return GetLocationsInternal();
			}
			catch (Exception e) when (!e.GetType().IsSerializable)
			{
				throw Remotable(e);
			}
		}

		/// <summary>
		/// The store URL of the mailbox with this SMTP address, found in the global catalog: the
		/// ExOLEDB file URL, which opens it on its own server only, or the HTTP URL on the server of
		/// its home store.
		/// </summary>
		public string GetStoreUrl(string mailbox, UrlType type)
		{
			try
			{
				using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
				using (DirectoryEntry forest = new DirectoryEntry("GC://" + rootDSE.Properties["rootDomainNamingContext"][0]))
				using (DirectorySearcher searcher = new DirectorySearcher(forest, "(&(proxyAddresses=smtp:" + AdaEngineAD.EscapeFilterValue(mailbox) + ")(homeMDB=*))",
					new string[] { "homeMDB", "mailNickname" }, SearchScope.Subtree))
				{
					SearchResult user = searcher.FindOne();
					if (user == null)
						throw new ArgumentException("No Exchange mailbox has the address " + mailbox);
					string alias = user.Properties["mailNickname"][0].ToString();
					if (type == UrlType.File)
						return "file://./backofficestorage/" + mailbox.Substring(mailbox.IndexOf('@') + 1) + "/MBX/" + alias;
					return "http://" + ServerOf(user.Properties["homeMDB"][0].ToString()) + "/exchange/" + alias;
				}
			}
			catch (Exception e) when (!e.GetType().IsSerializable)
			{
				throw Remotable(e);
			}
		}

		/// <summary>
		/// Mono's directory error (Novell's LdapException) cannot be serialized, so it cannot go
		/// back to a remote caller: it goes as the COMException ADSI throws, with its message.
		/// </summary>
		private static COMException Remotable(Exception e)
		{
			return new COMException(e.GetType().Name + ": " + e.Message);
		}

		/// <summary>
		/// The server of a store, from the store's DN: ...,CN=InformationStore,CN=server,CN=Servers,...
		/// </summary>
		private static string ServerOf(string storeDN)
		{
			return Regex.Match(storeDN, ",CN=InformationStore,CN=([^,]+),CN=Servers,", RegexOptions.IgnoreCase).Groups[1].Value;
		}
	}
}
