/*
 * Turns an incoming Windows or generic identity into an AdaPrincipal for the remoting layer. Init
 * must run first, because it sets the internal identity and creates the configuration and
 * directory cache that every later call reads. OnAuthenticate returns a fixed System principal for
 * internal callers and a Guest principal when the directory lookup throws. Otherwise it builds an
 * AdaIdentity with a keyed token, a role list, and the deduplicated members of the groups the user
 * manages. All tokens come from HashStringPrivate, so they depend on the configured security key.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Principal;
using System.Configuration;
using System.Threading;
using BradaTro.Ada.Encryption;
using BradaTro.Ada.Security;
using BradaTro.Ada.Configuration;
using BradaTro.Ada.DE;
using BradaTro.Exceptions;

using IXROREL.Remoting;

namespace BradaTro.Ada.Security
{
    public class AdaAuthentication : MarshalByRefObject, IRemotingComponent		
	{
		#region Constants
		private const string _cat = "AdaAuthentication";
		// Tokens
		private const string fullAccessString = "FULLACCESS";
		// Identities

        private const string systemIdentityName = @"ADA\System";
        private const string guestIdentityName = @"ADA\Guest";

        private const string localSystem = @"NT AUTHORITY\SYSTEM";
		// Roles
		private const string systemRole = "System";
		private const string fullAccessRole = "FullAccess";
		private const string administratorRole = "Administrator";
		private const string userRole = "User";
		private const string guestRole = "Guest";
		#endregion
		#region Members
		/// <summary>
		/// Only the first constructed object is stored here. Other instances still work on their
		/// own, but their configuration and directoryCache stay null until Init is called on them.
		/// </summary>
		private static AdaAuthentication INSTANCE;
		private IAdaConfiguration configuration;
		private AdaDirectoryCache directoryCache;
		/// <summary>
		/// Static so the static IsInternalRequest can read it. When it is null, no caller is
		/// treated as internal by name.
		/// </summary>
		private static string internalIdentity;
		#endregion
		// CONSTRUCTORS/DESTRUCTORS
		public AdaAuthentication()
		{ 
			// Only the first construction is recorded, so CreateInstance hands that same object
			// back on every later call.
			if(INSTANCE == null)
			{
				INSTANCE = this;
			}
		}

		// SINGLETON PATTERN
		public static AdaAuthentication CreateInstance()
		{
			if(INSTANCE != null)
				return INSTANCE; 
			// Nothing exists yet, so the constructor stores this new object in INSTANCE and the
			// next call returns it.
			return new AdaAuthentication();
		}

		#region IRemotingComponent
		/// <summary>
		/// Must run before OnAuthenticate or any hashing, since both use configuration and
		/// directoryCache; it always returns true.
		/// </summary>
		public bool Init(string configDir)
		{
			Trace.WriteLine("Initializing from: " + configDir, _cat); 
			// initializes AdaAuthentication component
			// specify that system calls will use real system identity
			internalIdentity = ConfigurationSettings.AppSettings["InternalIdentity"]; 
			if (internalIdentity == null) 
			{
                // Without an InternalIdentity app setting, the process's own Windows account
                // counts as internal.
                internalIdentity = WindowsIdentity.GetCurrent().Name;
                Trace.WriteLine("Internal identity set: " + internalIdentity, _cat);
                // Only in the fallback case, threads in this AppDomain that have no principal of
                // their own get the System principal.
                AppDomain.CurrentDomain.SetThreadPrincipal(GetSystemPrincipal());
            }
		
			// create the authentication configuration
			configuration = new AdaConfigurationBradatro();
			// create directory cache
			directoryCache = AdaDirectoryCache.CreateInstance();
			return true;
		}
		
		public void UnInit()
		{}
		#endregion // IRemotingComponent

		#region Authentication
		#region OnAuthenticate
		/// <summary>
		/// Produces exactly one of three results: the System principal, the Guest principal, or a
		/// directory-built AdaPrincipal. Any exception is rethrown as AdaException.
		/// </summary>
		internal void OnAuthenticate(
			IIdentity identity, 
			out IPrincipal user)
		{
			Trace.WriteLine("OnAuthenticate: " + identity.Name, _cat);
			try
			{
				Trace.WriteLine("Create Identity >>", _cat);
				// determine if is internal call - system
				bool isInternal = IsInternalRequest(identity);
				if(isInternal)
				{
					// Internal callers never reach the directory, so they work even when the
					// account is not listed there.
					user = GetSystemPrincipal(); 
					Trace.WriteLine("User is INTERNAL. Return generic System principal <<", _cat);
					return;
                }

                Person p;
                try
                {
                    // Any exception from the lookup, not only an unknown user, leads to the Guest
                    // principal below.
                    p = directoryCache.GetUserInfoByName(identity.Name);
                }
                catch
                {

                    if (isInternal)
                    {
                        user = GetSystemPrincipal();
                        Trace.WriteLine("User is System but is not in AD. Return generic System principal <<", _cat);
                        return;
                    }

                    user = GetGuestPrincipal();
                    Trace.WriteLine("User is is not in AD. Return generic Guest principal <<", _cat);
                    return;

                }
				// get real name			
				string realName = p.DisplayName;
				// get user guid
                string guid = p.ID;
				Trace.WriteLine("User located: " + guid, _cat); 
				// The token is the keyed hash of the directory ID, so the same user gets a
				// different token if the security key changes.
				AdaToken guidToken = HashStringPrivate(guid); 
				AdaIdentity ident = new AdaIdentity(identity, realName, guidToken, guid, p.Mail);
				Trace.WriteLine("Identity created <<", _cat);
				// Create roles for user

				Trace.WriteLine("Discover roles >>", _cat);
				// roles	
				StringCollection roles = new StringCollection();
				// check administrtator
				WindowsIdentity wi = identity as WindowsIdentity;
				// Only Windows identities can earn the Administrator role; generic identities skip
				// this check.
				if(wi != null)
				{
					WindowsPrincipal wp = new WindowsPrincipal(wi);
					if(wp.IsInRole(WindowsBuiltInRole.Administrator))
					{
						roles.Add(administratorRole);
						Trace.WriteLine("User is Administrator", _cat);
					}
				}
				// check full access
				string faguid = configuration.GetFullAccessGroupGuid(); 
				Trace.WriteLine("Full access group GUID is:" + faguid, _cat);
				// A null or empty group GUID turns the full access role off without querying the
				// directory.
				if(faguid!=null && faguid.Length > 0 && directoryCache.IsUserInGroup(guid, faguid))
				{
					roles.Add(fullAccessRole);
					Trace.WriteLine("User is in full access group", _cat);
				}
				// check system identity
				if(isInternal)
				{
					roles.Add(systemRole);
					Trace.WriteLine("User is System", _cat);
				}
				// is authenticated
				roles.Add(userRole); 
				Trace.WriteLine("Roles discovery finished<<", _cat);
				// Create subordinates for user
				ArrayList subordinates = new ArrayList();
				Trace.WriteLine("Subordinates discovery", _cat);
				// The list is built from the user's directory ID; a null result means the user
				// manages no groups.
				string[] managedGroups = configuration.GetManagedGroupsGuids(guid);
				if(managedGroups != null)
				{
					Trace.WriteLine("User manages: " + managedGroups.Length + " groups", _cat);
					foreach(string managedGroup in managedGroups)
					{	
						// retrieve only users in this group
						Person[] persons = directoryCache.GetGroupMembers(managedGroup);
						foreach(Person pers in persons)
						{
                            AdaToken subToken = HashString(pers.ID);
                            AdaIdentity ai = new AdaIdentity(pers.UserName, pers.DisplayName, subToken, pers.ID, pers.Mail);

							// The scan over earlier entries is linear per member. For example, if
							// group A holds u1 and u2 and group B holds u2 and the user, the
							// subordinates end up as u1 and u2.
							bool isDuplicate = false;
							foreach(AdaIdentity a in subordinates)
							{
								if(a.Guid == ai.Guid)
								{
									isDuplicate = true; 
									Trace.WriteLine("Remove duplicate", _cat);
									break;
								}
							} 
							// check for self removal 
							if(ai.Guid == guid)
							{
								isDuplicate = true; 
								Trace.WriteLine("Remove self", _cat);
							}
							// add if not IsDuplicate
							if(!isDuplicate)
								subordinates.Add(ai);
						}
					}
				} 
				Trace.WriteLine("Preparing principal", _cat);
				// prepare
				string[] roleNames = new string[roles.Count]; 
				roles.CopyTo(roleNames, 0); 
				AdaIdentity[] subords = new AdaIdentity[subordinates.Count];
				subordinates.CopyTo(subords, 0);
				// create principal
				user = new AdaPrincipal(ident, roleNames, subords);
				Trace.WriteLine("Principal is ready. Identity:" + ident.Name + " roles: " + roles.Count + " subordinates: " + subordinates.Count, _cat);
			}
			catch(Exception e)
			{
				Trace.WriteLine("Error: OnAuthenticate - " + e.Message, _cat);
				throw new AdaException(AdaError.AuthentificationUnknownError, e);
			}
			catch
			{
				Trace.WriteLine("Error: OnAuthenticate - UNKNOWN", _cat);
				throw new AdaException(AdaError.AuthentificationUnknownError);
			}
		}
		#endregion
		
		/// <summary>
		/// Reuses an AdaPrincipal already on the thread. Otherwise it authenticates the thread's
		/// identity but does not assign the result to Thread.CurrentPrincipal.
		/// </summary>
		public AdaPrincipal Authenticate()
		{ 
			Trace.WriteLine("Authenticate", _cat);
			// first get current identity if any
			AdaPrincipal user = Thread.CurrentPrincipal as AdaPrincipal;
			if(user != null)
			{
				Trace.WriteLine("Principal is already assigned: " + user.Identity.Name, _cat);
				return user;
			}

			IPrincipal principal;
			OnAuthenticate(Thread.CurrentPrincipal.Identity, out principal);
			return principal as AdaPrincipal;
		}
		
		public AdaPrincipal Authenticate(IIdentity identity)
		{
			Trace.WriteLine("Authenticate identity", _cat);
			IPrincipal user;
			OnAuthenticate(identity, out user);
			return user as AdaPrincipal;
		}
		
		public AdaToken FullAccessToken
		{
			get
			{
				// Recomputed on every read, so it follows the current security key.
				return HashStringPrivate(AdaAuthentication.fullAccessString);
			}
		}
		
		#region HashString
		public AdaToken HashString(string original)
		{
			return HashStringPrivate(original);
		}
		
		private AdaToken HashStringPrivate(string original)
		{
			// gets hashing algorithm
			byte[] SecurityKey = this.configuration.GetSecurityKey();
			// The key is read and a new provider is built on every call. Equal inputs give equal
			// tokens only while the configured key is unchanged.
			return new AdaHashProvider(SecurityKey).GenerateToken(original);
		}

		#endregion // HashString
		#endregion // Authentication

		#region Identity Helpers
		// System identities
		private static AdaIdentity GetSystemIdentity()
		{
			GenericIdentity generic = new GenericIdentity(AdaAuthentication.systemIdentityName, "Generic");
			return new AdaIdentity(generic);
        }

        private static AdaIdentity GetGuestIdentity()
        {
            GenericIdentity generic = new GenericIdentity(AdaAuthentication.guestIdentityName, "Generic");
            return new AdaIdentity(generic);
        }

		internal static AdaPrincipal GetSystemPrincipal()
		{
			
			AdaIdentity system = AdaAuthentication.GetSystemIdentity();
			// The System principal holds the System role only and a null subordinate list; the
			// Guest principal follows the same shape.
			return new AdaPrincipal(system, new string[]{systemRole}, null);
        }

        internal static AdaPrincipal GetGuestPrincipal()
        {
            AdaIdentity guest = AdaAuthentication.GetGuestIdentity();
            return new AdaPrincipal(guest, new string[] { guestRole }, null);
        }
		
		private static bool IsInternalRequest(IIdentity incomingIdentity)
		{
			// determines incoming identity is internal or external
		
			// check if internal identity is set 
			if(AdaAuthentication.internalIdentity == null)
			{ 
				// no internal calls allowed use external for all
				return false;
			}
			// The internal identity is compared case-insensitively. For example, "domain\svc"
			// matches "DOMAIN\SVC", while ADA\System must match exactly. When internalIdentity is
			// null, even ADA\System is not internal.
			if(AdaAuthentication.internalIdentity.ToLower() == incomingIdentity.Name.ToLower())
			{
				return true;
			}
			else
			{
				// check system identity
				AdaIdentity system = GetSystemIdentity();
				if(system.Name == incomingIdentity.Name)
				{
					return true;
				} 
				else
				{
					return false;
				}
			}
		}

		#endregion // Identity Helpers
		public override object InitializeLifetimeService()
		{
			// A null lease lifetime keeps the remoted singleton alive for as long as the process
			// runs.
			return null;
		}
	}

}
