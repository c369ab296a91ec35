/*
 * Handler that creates the DalFactory for the current session, provided the settings step has set
 * configurationLoaded. The factory is built from the SettingsDir app setting, or from the
 * application base directory. AssureConfiguration then runs while impersonating the request's
 * Windows user, and the factory is stored in session as dalFactory so later requests reuse it. On
 * success the session gets dalLoaded, which CacheTest and TestPassed check; a silent instance,
 * used by the loader module, keeps the failure text out of the response but still sets 500.
 */
using System;
using System.Net.Sockets;
using System.Web;
using System.Web.SessionState;
using System.Security.Principal;
using System.Diagnostics;
using System.Configuration; 
using System.Runtime.Remoting.Messaging;
using BradaTro.Dal;

namespace BradaTro.Web
{
	public class DalTest : IHttpHandler, IRequiresSessionState
	{		
		private const string _cat = "WebLoader";
		private bool silent;

		public DalTest()
		{			
		}		

		public DalTest(bool silent)
		{
			this.silent = silent;
		}

		private bool VerifyConfiguration(HttpApplication app)
		{			
			if ((app.Session["configurationLoaded"] == null) || (!(bool)app.Session["configurationLoaded"]))
			{
				Trace.WriteLine("DalTest: Configuration not loaded", _cat);
				return false;
			}						
			return true;
		}

		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context)
		{			
			Trace.WriteLine("DalTest", _cat);
			HttpApplicationState app = context.Application;

			HttpResponse resp = context.Response;
			string statusString = "";

			//Configuration must load before DAL
			if ((context.Session != null) && !VerifyConfiguration(context.ApplicationInstance))
			{										
				string msg = "Settings not loaded";
				int eventId = 4000;

				statusString = String.Format("{0}: {1}", eventId, msg);
				resp.StatusCode = 500;
				if (!silent)
					resp.Write(statusString);
				return;				
			}

            lock (this)
            {
                // Without a session the configuration check is skipped and a new factory is
                // created on every call, since there is nowhere to keep it.
                DalFactory factory = null;
                if (context.Session != null)
                    factory = context.Session["dalFactory"] as DalFactory;

                if (factory == null)
                {
                    try
                    {
                        string configDir = ConfigurationSettings.AppSettings["SettingsDir"];
                        // A missing SettingsDir key falls back to the directory the application
                        // runs from.
                        if (configDir == null) configDir = AppDomain.CurrentDomain.BaseDirectory;


                        Trace.WriteLine("Loading DAL from: " + configDir, _cat);
                        factory = DalFactory.CreateInstance(configDir, false, false);


                        //impersonate dal to assure configuration file
                        //Dal loads configuration _only_ from config  dir, nothing else is checked
                        //If you have to check for config file for DAL before calling DalFactory.CreateInstance
                        WindowsImpersonationContext ic = null;
                        try
                        {
                            // The cast needs a WindowsIdentity on the request; AssureConfiguration
                            // runs as that user, and the factory is put in session only after it
                            // returns.
                            ic = ((WindowsIdentity)context.User.Identity).Impersonate();

                            factory.AssureConfiguration();

                            if (context.Session != null)
                                context.Session["dalFactory"] = factory;
                        }
                        finally
                        {
                            ic.Undo();
                        }
                    }
                    catch (Exception x)
                    {
                        Trace.WriteLine("Error: DAL create - " + x.Message, _cat);
                        // The error is traced and rethrown, so the status never becomes 200 and
                        // dalLoaded is not written.
                        throw;
                    }
                }
                else
                    Trace.WriteLine("DAL is present in session", _cat);                
            }


			resp.StatusCode = 200;

			if (context.Session != null)
				context.Session["dalLoaded"] = true;
		}

		public bool IsReusable
		{
			get{return true;}
		}

		#endregion

		public static bool TestPassed(HttpContext context)
		{
			return (context.Session != null) && (context.Session["dalLoaded"] != null);
		}				
	}
}
