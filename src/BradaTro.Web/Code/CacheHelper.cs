/*
 * Caches per-session browsing data in the ASP.NET application cache and invalidates it through a
 * chain of key dependencies. The RESET_DB key is the root. Each session gets a RESET_DB_{session}
 * marker that depends on the root, and each session-and-user pair gets a
 * RESET_BRS_{session}_{user} marker that depends on the session marker. Thread pages, counts and
 * messages depend on the user marker, and accounts depend on the session marker, so removing any
 * marker evicts every entry beneath it. Data keys also include the connection id, so different
 * connections within one session cache separately.
 */
#region Using directives

using System;
using System.Web.Caching;
using System.Web;

using BradaTro.Dal;

#endregion Using directives

namespace BradaTro.Web.Code
{
	public class CacheHelper
	{
		#region Other constants

		/// <summary>
		/// This is the root key that session markers depend on; nothing in this class inserts or
		/// removes it.
		/// </summary>
		const string globalDbReset = "RESET_DB";
		const string browseReset = "RESET_BRS";

		const string threadsCache = "THR_DB";
		const string threadsCountCache = "THRCNT_DB";
		const string emailCountsCache = "EMLCNT_DB";
		const string messagesCache = "MSG_DB";
		const string accountsCache = "ACCCNT_DB";

		#endregion Other constants

		#region Constructor

		public CacheHelper( HttpContext context, int connectionId )
		{
			this.context = context;
			this.connectionId = connectionId;
		}

		#endregion Constructor

		#region Data members

		private HttpContext context;
		private int connectionId;

		#endregion Data members

		#region Private methods

		/// <summary>
		/// Markers are created lazily, parent first. Asking for a browse dependency creates the
		/// session marker if it is missing, and that marker depends on the root key.
		/// </summary>
		private CacheDependency GetFullResetDependency()
		{
			string fullResetKey = string.Format( "{0}", globalDbReset );
			return new CacheDependency( null, new string[] { fullResetKey } );
		}

		private CacheDependency GetDbResetDependency()
		{
			string dbResetKey = string.Format( "{0}_{1}", globalDbReset, context.Session.SessionID );
			if( context.Cache[dbResetKey] == null )
			{
				// NotRemovable stops memory pressure from dropping the marker, which would
				// otherwise evict all of its dependent data at once.
				context.Cache.Insert( dbResetKey, DateTime.Now, GetFullResetDependency(),
					Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration,
					CacheItemPriority.NotRemovable, null );
			}
			return new CacheDependency( null, new string[] { dbResetKey } );
		}

		private CacheDependency GetBrowseResetDependency( string user )
		{
			string resetKey = string.Format( "{0}_{1}_{2}", browseReset, context.Session.SessionID, user );
			if( context.Cache[resetKey] == null )
			{
				context.Cache.Insert( resetKey, DateTime.Now, GetDbResetDependency(),
					Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration,
					CacheItemPriority.NotRemovable, null );
			}
			return new CacheDependency( null, new string[] { resetKey } );
		}

		#endregion Private methods

		#region Public methods

		/// <summary>
		/// Removing the session marker evicts every browse marker of this session and the accounts
		/// entry, and through them all thread, count and message entries. A fresh marker is then
		/// inserted so later saves have something to depend on.
		/// </summary>
		public void DatabaseReset()
		{
			string key = string.Format( "{0}_{1}", globalDbReset, context.Session.SessionID );
			context.Cache.Remove( key );
			context.Cache.Insert( key, DateTime.Now, GetFullResetDependency(),
				Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration,
				CacheItemPriority.NotRemovable, null );
		}

		#endregion Public methods

		#region Threads cache

		public void SaveThreads( DalThreadsCollection threads, string user, int page )
		{
			// For example, session S, connection 3, user "bob" and page 2 give the key
			// THR_DB_S_3_bob_2.
			string key = string.Format( "{0}_{1}_{2}_{3}_{4}", threadsCache, context.Session.SessionID, connectionId, user, page );
			context.Cache.Insert( key, threads, GetBrowseResetDependency( user ) );
		}

		public DalThreadsCollection LoadThreads( string user, int page )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}_{4}", threadsCache, context.Session.SessionID, connectionId, user, page );
			return context.Cache[key] as DalThreadsCollection;
		}

		/// <summary>
		/// page is a string here, but it formats the same way, so "2" removes the entry saved with
		/// page 2.
		/// </summary>
		public void ResetThreads( string user, string page )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}_{4}", threadsCache, context.Session.SessionID, connectionId, user, page );
			context.Cache.Remove( key );
		}

		#endregion Threads cache

		#region Threads count cache

		public void SaveThreadsCount( int count, string user )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}", threadsCountCache, context.Session.SessionID, connectionId, user );
			context.Cache.Insert( key, count, GetBrowseResetDependency( user ) );
		}

		public int LoadThreadsCount( string user )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}", threadsCountCache, context.Session.SessionID, connectionId, user );
			// The count must already be cached. A missing entry makes Cache[key] null, and the
			// ToString call then throws.
			return int.Parse( context.Cache[key].ToString() );
		}

		public void ResetThreadsCount( string user )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}", threadsCountCache, context.Session.SessionID, connectionId,
			  user );
			context.Cache.Remove( key );
		}

		#endregion Threads count cache

		#region Emails count cache

		public void SaveEmailCounts( System.Collections.Hashtable emailsCounts, string user )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}", emailCountsCache, context.Session.SessionID, connectionId, user );
			context.Cache.Insert( key, emailsCounts, GetBrowseResetDependency( user ) );
		}

		public System.Collections.Hashtable LoadEmailCounts( string user )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}", emailCountsCache, context.Session.SessionID, connectionId, user );
			return context.Cache[key] as System.Collections.Hashtable;
		}

		public void ResetEmailCounts( string user )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}", emailCountsCache, context.Session.SessionID, connectionId, user );
			context.Cache.Remove( key );
		}

		#endregion Emails count cache

		#region Messages cache

		/// <summary>
		/// Messages expire two minutes after saving even if no reset happens. BelowNormal priority
		/// lets the cache drop them earlier under memory pressure.
		/// </summary>
		private TimeSpan messagesExpiration = TimeSpan.FromMinutes( 2 );

		public void SaveMessages( DalMessagesDataSet messages, string user, int threadId )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}_{4}", messagesCache,
				context.Session.SessionID, connectionId, user, threadId );
			context.Cache.Insert( key, messages, GetBrowseResetDependency( user ),
				DateTime.Now.Add( messagesExpiration ),
				Cache.NoSlidingExpiration,
				CacheItemPriority.BelowNormal, null );
		}

		public DalMessagesDataSet LoadMessages( string user, int threadId )
		{
			string key = string.Format( "{0}_{1}_{2}_{3}_{4}", messagesCache,
				context.Session.SessionID, connectionId, user, threadId );
			return context.Cache[key] as DalMessagesDataSet;
		}		

		#endregion Messages cache
	
		#region Browsing cache

		/// <summary>
		/// The browse marker has no connection id, so removing it evicts the user's threads, counts
		/// and messages for every connection in the session.
		/// </summary>
		public void ResetBrowsing( string user )
		{
			string key = string.Format( "{0}_{1}_{2}", browseReset,
				context.Session.SessionID, user );
			context.Cache.Remove( key );
		}

		#endregion Browsing cache

		#region Accounts cache

		public void SaveAccounts( DalMessagesCountCollection accounts )
		{
			string key = string.Format( "{0}_{1}_{2}", accountsCache,
				context.Session.SessionID, connectionId );
			// Accounts depend on the session marker, so ResetBrowsing leaves them in place but
			// DatabaseReset evicts them.
			context.Cache.Insert( key, accounts, GetDbResetDependency() );
		}

		public DalMessagesCountCollection LoadAccounts()
		{
			string key = string.Format( "{0}_{1}_{2}", accountsCache,
				context.Session.SessionID, connectionId );
			return context.Cache[key] as DalMessagesCountCollection;
		}

		public void ResetAccounts()
		{
			string key = string.Format( "{0}_{1}_{2}", accountsCache,
				context.Session.SessionID, connectionId );
			context.Cache.Remove( key );
		}

		#endregion Accounts cache
	}
}
