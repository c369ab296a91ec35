/*
 * Handler that, once the DAL step has stored a factory in session, makes sure an application cache
 * key exists and that a configuration-reset event from the session's DalFactory refreshes it.
 * ProcessRequest first checks the session flag dalLoaded and answers 500 if it is missing.
 * Otherwise it calls InitializeCache and sets cacheLoaded in session, which TestPassed and the
 * loader module read later. The request context is kept in a field for the event callback, so
 * instances are not reused.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.Caching;
using System.Diagnostics;
using BradaTro.Dal;

namespace BradaTro.Web
{
	public class CacheTest : IHttpHandler, IRequiresSessionState
	{
		private const string _cat = "WebLoader";
		private HttpContext context;
		private bool silent;
		private static string globalDbReset = "RESET_DB";

		public CacheTest()
		{
		}

		public CacheTest(bool silent)
		{
			this.silent = silent;
		} 

		private bool VerifyDal(HttpApplication app)
		{			
			// A missing flag and a flag set to false both count as not loaded;
			// DalTest.ProcessRequest is what sets it to true.
			if ((app.Session["dalLoaded"] == null) || (!(bool)app.Session["dalLoaded"]))
			{
				Trace.WriteLine("CacheTest: Dal is not loaded", _cat);
				return false;
			}						
			return true;
		}

		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context)
		{			
			Trace.WriteLine("CacheTest", _cat);
			this.context = context;
			HttpApplicationState app = context.Application;

			HttpResponse resp = context.Response;
			string statusString = "";

			//DAL must be loaded
			if (!VerifyDal(context.ApplicationInstance))
			{										
				string msg = "Dal not loaded";
				int eventId = 4000;

				statusString = String.Format("{0}: {1}", eventId, msg);
				resp.StatusCode = 500;
				resp.Write(statusString);
				return;				
			}

			InitializeCache();
			resp.StatusCode = 200;

			context.Session["cacheLoaded"] = true;
		}

		public bool IsReusable
		{
			get { return false;}
		}

		#endregion

		private void InitializeCache()
		{
			string globalKey = globalDbReset;			
			DalFactory factory;
			lock (this)
			{				
				// Only the first request that finds RESET_DB absent subscribes to the event and
				// inserts the key. Later requests from any session just trace, so the subscription
				// belongs to the first session's factory.
				if (context.Cache[globalKey] == null)
				{
					factory = context.Session["dalFactory"] as DalFactory;
					if (factory == null)
					{	
						// A missing factory means the DAL step stored none; the exception leaves
						// ProcessRequest before cacheLoaded is set.
						throw new ObjectDisposedException("dalFactory");
					}					

					//Make sure to wire event only once					
					factory.ConfigurationReset +=new EventHandler(dalFactory_ConfigurationReset);

					context.Cache.Insert(globalKey, DateTime.Now, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
				}
				else
					Trace.WriteLine("Cache already initialized", _cat);
			}
		}

		private void dalFactory_ConfigurationReset(object sender, EventArgs e)
		{
			//Remove existing key and invalidate dependencies of this key
			string globalKey = globalDbReset;
			// Removing and then reinserting the key with a fresh timestamp invalidates cache
			// entries that depend on RESET_DB, while the key itself stays present and is never
			// evicted.
			context.Cache.Remove(globalKey);
			context.Cache.Insert(globalKey, DateTime.Now, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
		}

		public static bool TestPassed(HttpContext context)
		{
			return (context.Session != null) && (context.Session["cacheLoaded"] != null);
		}		
	}
}
