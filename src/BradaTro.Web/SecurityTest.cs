/*
 * Authenticates the request's Windows user through AdaAuthentication and caches the resulting
 * AdaPrincipal per session. An application-wide reset key can expire every cached principal at
 * once. ProcessRequest requires remotingLoaded and an authenticated request, resolves the
 * principal through GetUserPrincipal, and rejects a principal in the Guest role with 401. The
 * loader module also calls GetUserPrincipal on each request to set the thread principal, so
 * session storage, the per-session cache entry and the reset key are all managed here.
 */
using System;
using System.Web;  
using System.Web.Caching;
using System.Web.SessionState;
using BradaTro.Ada.Security;
using System.Diagnostics;
using System.Security.Principal;


namespace BradaTro.Web
{
	public class SecurityTest : IHttpHandler, IRequiresSessionState
	{				
		private const string _cat = "WebLoader";
		private bool silent;
		/// <summary>
		/// Name of the cache entry that every per-session entry depends on; InitializeSecurity also
		/// locks on it.
		/// </summary>
		private static string globalSecurityReset = "RESET_SECURITY";
		private const string guestRole = "Guest";
		/// <summary>
		/// Sliding expiry in minutes for the per-session cache entry; once it expires, the
		/// session's principal is authenticated again.
		/// </summary>
		private const int cacheTimeoutMin = 5;
		
		public SecurityTest()
		{
		}

		public SecurityTest(bool silent)
		{
			this.silent = silent;
		}
	
		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context)
		{			
			Trace.WriteLine("SecurityTest", _cat);
			HttpApplicationState app = context.Application;			
			
			HttpResponse resp = context.Response;
			string statusString = "";
		
			//remoting must be up and running
			if ((app["remotingLoaded"] == null) || (!(bool)app["remotingLoaded"]))
			{										
				string msg = "Remoting not loaded";
				int eventId = 4000;

				statusString = String.Format("{0}: {1}", eventId, msg);
				resp.StatusCode = 500;
				if (!silent)
					resp.Write(statusString);
				Trace.WriteLine("Warning: SecurityTest, Remoting not loaded", _cat);
				return;				
			}

			//Require authentication
			if ((context.User == null) || (!context.Request.IsAuthenticated))
			{										
				string msg = "Unauthorized";
				int eventId = 4000;
				statusString = String.Format("{0}: {1}", eventId, msg);
				resp.StatusCode = 401;
				if (!silent)
					resp.Write(statusString);
					
				Trace.WriteLine("Warning: SecurityTest - Unathorized", _cat);
				return;
			}
						
			try	
			{
				AdaPrincipal adaPrin = GetUserPrincipal(context);			
				string user = ((AdaIdentity)adaPrin.Identity).Name;
				string displayName = ((AdaIdentity)adaPrin.Identity).DisplayName;
				
				statusString = " - " + user + " (" + displayName + ")";
				
				Trace.WriteLine("AdaAuthentication" + statusString, _cat);			
				// A Guest principal resets the global key, so every session's cached principal,
				// not only this one, is authenticated again on its next request.
				if (adaPrin.IsInRole(guestRole))
				{
					//reset global security
					ResetSecurity(context.Cache);

					string msg = "Unauthorized. Identity was resolved to Guest or local account, make sure that you specify the domain account";
					int eventId = 4001;
					statusString = String.Format("{0}: {1}", eventId, msg);
					resp.StatusCode = 401;
					if (!silent)
						resp.Write(statusString);

					Trace.WriteLine("Warning: SecurityTest - Unathorized. Identity resolved to Guest", _cat);
					return;
				}
				else
					resp.StatusCode = 200;

			}
			catch (LANDETRO.Common.LocalizedException x)
			{
				// Localized exceptions supply their own event id and message; other exceptions
				// fall to the general handler with id 4000 and the full exception text.
				string msg = x.GetLocalizedMessage();
				int eventId = x.GetMessageEventLogID();
				statusString = String.Format("{0}: {1}", eventId, msg);
				resp.StatusCode = 500;
				Trace.WriteLine("Error: " + msg, _cat);
			}
			catch (Exception x)
			{								
				string msg = x.ToString();
				int eventId = 4000;

				statusString = String.Format("{0}: {1}", eventId, msg);
				resp.StatusCode = 500;
				Trace.WriteLine("Error: " + msg, _cat);				
			}      
			// Both catch blocks rely on this write, so a silent instance still sets 500 but writes
			// nothing; on success the text is the user name and display name.
			if (!silent)
				resp.Write(statusString);
		}
		
		public bool IsReusable
		{
			get { return true;}
		}
		#endregion

		private static AdaPrincipal AuthenticateUser(HttpContext context)
		{	
			WindowsImpersonationContext ic=null;
			AdaPrincipal adaP = null;
			Trace.WriteLine("Accessing AdaAuthentication", _cat);
			try
			{								
				// Authenticate runs while impersonating the request's Windows identity; the cast
				// needs a WindowsIdentity.
				ic = ((WindowsIdentity)context.User.Identity).Impersonate();

				AdaAuthentication authentication = new AdaAuthentication();
				adaP =  authentication.Authenticate();		
			}
			finally
			{				
				ic.Undo();
			}
			return adaP;
		}		

		/// <summary>
		/// Creates the reset key only when it is absent, locking on the static key name so
		/// concurrent first requests do not both insert it. The entry is marked not removable, so
		/// it stays until ResetSecurity replaces it.
		/// </summary>
		private static void InitializeSecurity(Cache cache)
		{			
			string key = globalSecurityReset;
			//only create required
			lock (globalSecurityReset)		
				if (cache[key]==null)
				{
					cache.Insert(key, DateTime.Now, 
						null, Cache.NoAbsoluteExpiration, 
						Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, 
						null);
					Trace.WriteLine("Global security initialized", _cat);
				}
		}

		/// <summary>
		/// Removing the key expires every S_ entry that depends on it, and reinserting it at once
		/// gives new per-session entries a key to depend on.
		/// </summary>
		public static void ResetSecurity(Cache cache)
		{
			Trace.WriteLine("Reset global security", _cat);
			string globalKey = globalSecurityReset;

			//Remove existing key and invalidate dependencies of this key
			cache.Remove(globalKey);			
			
			//All existing session dependencies are now invalidated, next call to GetUserPrincipal will re-authenticate and create new dependency			
			cache.Insert(globalKey, DateTime.Now, 
				null, Cache.NoAbsoluteExpiration, 
				Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, 
				null);
		}
		

		private static System.Web.Caching.CacheDependency GetResetDependency()
		{
			string key = String.Format("{0}", globalSecurityReset);
			string[] keyArray = new string[]{key};	
			// Depends on no files, only on the reset cache key.
			return new System.Web.Caching.CacheDependency(null, keyArray);			
		}

		private static AdaPrincipal UpdateUserPrincipal(HttpContext context)
		{					
			Trace.WriteLine("Update principal", _cat);
			//users not typical, update
			AdaPrincipal ap = AuthenticateUser(context);
			if (context.Session!=null)
			{				
				context.Session["adaPrincipal"] = ap;

				//make dependency between cached principal and security reset
				//i.e. security reset will prompt securitytest.ashx to initialize security by calling this very same method
				string ckey = String.Format("S_{0}", context.Session.SessionID);
				// The S_ entry holds no data; its presence means the session principal is still
				// valid. It disappears after 5 idle minutes or when the reset key changes, and
				// GetUserPrincipal then authenticates again; e.g. session id abc gives key S_abc.
				context.Cache.Insert(ckey, "", GetResetDependency(), Cache.NoAbsoluteExpiration, 
					TimeSpan.FromMinutes(cacheTimeoutMin), CacheItemPriority.High, null);
			}	
																			
			return ap;
		}
		
		//encapsulate security in securitytest: that way, only one spot is responsible for authorizing users
		//creates and manages all security dependencies
		public static AdaPrincipal GetUserPrincipal(HttpContext context)
		{
			Trace.WriteLine("Get principal", _cat);
		
			InitializeSecurity(context.Cache);			

			//create dependency that is appropriate for this user
			if (context.Session==null)
			{
				// Without a session nothing can be cached, so every call authenticates.
				return UpdateUserPrincipal(context);
			}
			else
			{
				//create dependency that is appropriate for this user
				string ckey = String.Format("S_{0}", context.Session.SessionID);
				// The session principal is reused only while its S_ marker is still cached; if
				// either is missing, a fresh authentication stores both again.
				if ( (context.Cache[ckey]!=null) && (context.Session["adaPrincipal"]!=null))
				{
					return (AdaPrincipal)context.Session["adaPrincipal"];
				}
				else
				{
					//users not typical, update
					return UpdateUserPrincipal(context);
				}
			}			
		}
		
		public static bool TestPassed(System.Web.HttpContext context)
		{
			return (context.Session!=null) && (context.Session["adaPrincipal"]!=null);
		}		
	}
}
