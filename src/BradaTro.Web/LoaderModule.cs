/*
 * HTTP module that, before each handler runs, checks that the start-up chain (remoting, security,
 * settings, DAL, cache) has completed for the application and the session, and restarts it if not.
 * Each handler in the chain records its success in application or session state, and this module
 * reads those markers through the handler's TestPassed. GET requests missing a marker are
 * redirected to the start page, while POST and SOAP requests first try to run every handler in
 * order, silently, within the same request. It also rejects unusual request paths and sets the
 * thread culture from the browser's first language.
 */
using System;
using System.Web;
using System.Web.SessionState;
using BradaTro.Ada.Security;
using System.Diagnostics;

using System.IO;
using System.Globalization;
using System.Threading;

namespace BradaTro.Web
{
	public class LoaderModule : IHttpModule	, IRequiresSessionState
	{
		private const string _cat = "WebLoader";
		private const string defaultPage = "default.htm";
		private const string remotingConfigPage = "remotingconfig.aspx";

		public LoaderModule()
		{			
		}

		#region IHttpModule Members
		public void Init(HttpApplication context)
		{
			context.PreRequestHandlerExecute +=new EventHandler(context_PreRequestHandlerExecute);
		}

		public void Dispose()
		{
		}

		#endregion

		private bool VerifyRemoting(HttpApplication app)
		{			
			if ((app.Application["remotingLoaded"] == null) || (!(bool)app.Application["remotingLoaded"]))
			{
				Trace.WriteLine("Remoting not initialized", _cat);
				return false;
			}						
			return true;
		}

		private bool VerifyConfiguration(HttpApplication app)
		{
			if (!SettingsTest.TestPassed(app.Context))
			{
				Trace.WriteLine("Configuration not loaded", _cat);
				return false;
			}

			return true;
		}

		private bool VerifyPrincipal(HttpApplication app)
		{						
			if (!SecurityTest.TestPassed(app.Context))
			{
				Trace.WriteLine("Not authenticated", _cat);
				return false;
			}

			return true;
		}

		private bool VerifyDal(HttpApplication app)
		{			
			if (!DalTest.TestPassed(app.Context))
			{
				Trace.WriteLine("Dal not loaded", _cat);
				return false;
			}	
			
			return true;
		}

		private bool VerifyCache(HttpApplication app)
		{			
			if (!CacheTest.TestPassed(app.Context))
			{
				Trace.WriteLine("Cache not loaded", _cat);
				return false;
			}							
			return true;
		}

		private void ReInitialize(HttpApplication app)
		{						
			Trace.WriteLine("Reinitialize", _cat);			
			// The raw URL becomes the start page's query string; e.g. application path /app and
			// raw URL /app/x.aspx?id=1 give /app/default.htm?/app/x.aspx?id=1. Response.Redirect
			// ends the response, so nothing after this call runs for the request.
			string redir = String.Format("{0}/{1}?{2}", app.Request.ApplicationPath, defaultPage, app.Request.RawUrl);
			app.Response.Redirect(redir);
		}

		/// <summary>
		/// Runs each handler in dependency order against the current response and stops at the
		/// first that leaves a status other than 200. The handlers report only through the status
		/// they set, so the check reads the response rather than a return value.
		/// </summary>
		private bool ReInitializeSilent(HttpApplication app)
		{						
			Trace.WriteLine("Reinitialize, silent", _cat);
			
			//remoting
			Trace.WriteLine("Remoting", _cat);
			RemotingTest remTest = new RemotingTest(true);
			remTest.ProcessRequest(app.Context);
			if (app.Response.StatusCode != 200)			
			{
				Trace.WriteLine("Warning: silent failed", _cat);
				return false;
			}

			//security
			Trace.WriteLine("Security", _cat);
			SecurityTest secTest = new SecurityTest(true);
			secTest.ProcessRequest(app.Context);
			if (app.Response.StatusCode != 200)			
			{
				Trace.WriteLine("Warning: silent failed", _cat);
				return false;
			}

			//settings
			Trace.WriteLine("Settings", _cat);
			SettingsTest setTest = new SettingsTest(true);
			setTest.ProcessRequest(app.Context);
			if (app.Response.StatusCode != 200)			
			{
				Trace.WriteLine("Warning: silent failed", _cat);
				return false;
			}
			
			//dal
			Trace.WriteLine("DAL", _cat);
			DalTest dalTest = new DalTest(true);
			dalTest.ProcessRequest(app.Context);
			if (app.Response.StatusCode != 200)			
			{
				Trace.WriteLine("Warning: silent failed", _cat);
				return false;
			}

			//cache
			Trace.WriteLine("Cache", _cat);
			CacheTest cacheTest = new CacheTest(true);
			cacheTest.ProcessRequest(app.Context);
			if (app.Response.StatusCode != 200)			
			{
				Trace.WriteLine("Warning: silent failed", _cat);
				return false;
			}

			return true;
		}

		private void context_PreRequestHandlerExecute(object sender, System.EventArgs e)
		{			
			HttpApplication app = (HttpApplication)sender;			
			Trace.WriteLine("PreRequest: " + app.Request.RawUrl, _cat);			

			string path = app.Request.FilePath;
			// Strips the application path and its slash, then lowercases the rest; e.g.
			// application path /app and file path /app/DalTest.ashx give daltest.ashx. For the
			// root path /, TrimEnd leaves an empty string, so only the leading slash is removed.
			path = path.Remove(0, app.Request.ApplicationPath.TrimEnd('/').Length+1).ToLower();
			
			// Script resources (WebResource.axd) come without a session, like the check handlers.
			bool isAspx = path.IndexOf(".ashx") >=0 || path.EndsWith(".axd");
			bool isAsmx = path.IndexOf(".asmx") >=0;		

			// The check handlers need remoting already loaded and otherwise go back to the start
			// page. They are .ashx paths, so the session checks below skip them.
			switch (path)
			{
				case "securitytest.ashx":				
				case "settingstest.ashx":				
				case "daltest.ashx":				
				case "cachetest.ashx":	
					//remoting must be up and running
					if (!VerifyRemoting(app))
						ReInitialize(app);
					break;					
			}

			//further test that must be perform on all requests
			if (!isAspx && (path!=remotingConfigPage))
			{
				// Web service GET requests skip the checks; other web service verbs go through
				// them like pages.
				bool webServiceGet = false;
				if (isAsmx)
				{					
					//web service call - page load is not called - continue;
					Trace.WriteLine("Web service call", _cat);
					if (String.Compare(app.Request.RequestType, "GET", true)==0)
						webServiceGet = true;
				}

				if (!webServiceGet)
				{
					// The checks short-circuit in the order principal, configuration, DAL, cache,
					// so the first missing session marker decides. POST and SOAP requests get one
					// silent attempt at the whole chain before falling back to the redirect.
					bool initialized = true;

					//Verify that all requirements are fullfiled
					if (!VerifyPrincipal(app) ||
						!VerifyConfiguration(app) ||
						!VerifyDal(app) ||
						!VerifyCache(app))
					{
						//try silent reinit for posts
						//this allows to preserve html monitor state of application, otherwise html monitor would be reset to start page
						//quite helpful for long Ada.SQL statements execution or any other operation that takes a lot of time
						//posts usually are infrequent
						if ((String.Compare(app.Request.RequestType, "POST", true)==0) || (String.Compare(app.Request.RequestType, "SOAP", true)==0))
						{						
							Trace.WriteLine(app.Request.RequestType + " request. Try silent", _cat);
							initialized = ReInitializeSilent(app);
							if (!initialized)
								ReInitialize(app);
						}
						else
						{
							ReInitialize(app);
							initialized = false;
						}
					}
				
					if (initialized)
					{
						//put principal in place
						try
						{
							// Returns the session's cached principal or authenticates again, and
							// it becomes the thread principal for the handler; any failure sends
							// the user back to the start page.
							AdaPrincipal principal = SecurityTest.GetUserPrincipal(app.Context);
							System.Threading.Thread.CurrentPrincipal = principal;					
						}
						catch(Exception x)
						{
							Trace.WriteLine("Warning: Principal failed. Reinitialize. " + x.Message, _cat);
							ReInitialize(app);
						}
					}
				}
			}			

			// A path containing a backslash, or a physical path that Path.GetFullPath would change
			// when normalizing it, is answered with 404.
			if (app.Request.Path.IndexOf('\\') >=0 || Path.GetFullPath(app.Request.PhysicalPath) != app.Request.PhysicalPath)
				throw new HttpException(404, "not found");
			
			// Try to create a culture that matches the first language on the request list.
			try
			{
				// Only the first listed language is used; if a culture cannot be created from it,
				// the empty catch swallows the exception and the request goes on.
				if (app.Request.UserLanguages!=null && app.Request.UserLanguages.Length>0)
				{
					Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(app.Request.UserLanguages[0]);
					Thread.CurrentThread.CurrentUICulture = new CultureInfo(app.Request.UserLanguages[0]);
				}
			}
			catch (Exception)
			{				
			}
		}
	}
}
