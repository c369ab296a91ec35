/*
 * Handler that checks, once remoting is loaded, that configuration can be read: it creates a
 * CSCoordinator while impersonating the request's Windows user and reads the product version and
 * build. Success sets configurationLoaded in session, which DalTest and the loader module require.
 * Once per application it also stores a ConfigHolder built on the application cache as
 * notificationHolder. Failures report 500 with an event id and message; a silent instance writes
 * nothing but sets the same status.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Diagnostics;
using BradaTro.CS;

namespace BradaTro.Web
{
	public class SettingsTest : IHttpHandler, IRequiresSessionState
	{		
		private const string _cat = "WebLoader";
		private bool silent;

		public SettingsTest()
		{
		}

		
		public SettingsTest(bool silent)
		{
			this.silent = silent;
		}		

		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context)
		{						
			Trace.WriteLine("SettingsTest", _cat);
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
				Trace.WriteLine("Warning: SettingsTest, Remoting not loaded", _cat);
				return;				
			}
									
			//settings
			try
			{					
				//try to initialize
				WindowsImpersonationContext ic = null;
				Trace.WriteLine("Accessing Configuration", _cat);
				try
				{
					ic = ((WindowsIdentity)context.User.Identity).Impersonate();

					CSCoordinator c = CSCoordinator.CreateInstance();			
					CSOther o = c.Other;
					statusString = String.Format(" - Version: {0}, build {1}", o.ProductVersion, o.ProductBuild);
					// The 200 status is set early, but any exception after it reaches the catch
					// blocks, which set 500 again.
					resp.StatusCode = 200;

					if (context.Session != null)
						context.Session["configurationLoaded"] = true;
				}
				finally
				{
					ic.Undo();
				}

				//settings changed notification
				if (app["notificationHolder"] == null)
				{
					// Only the first successful request stores a holder; later ones find
					// notificationHolder set and skip this step.
					ConfigHolder ch = new ConfigHolder(context.Cache);
					app["notificationHolder"] = ch;
				}
			}
			catch (LANDETRO.Common.LocalizedException x)
			{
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
			if (!silent)
				resp.Write(statusString);		
		}		

		public bool IsReusable
		{
			get { return true;}
		}
		#endregion

		public static bool TestPassed(HttpContext context)
		{
			return (context.Session != null) && (context.Session["configurationLoaded"] != null);
		}		
	}
}
