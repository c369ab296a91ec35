/*
 * First step of the start-up chain: reads the remoting client address from remoting.config, checks
 * that a TCP connection to it opens, then configures .NET remoting from that file once per
 * application. Each failure sets status 500 with an event id and message, and the first failure
 * links to the configuration page, passing the current param value on as its url. Success is
 * recorded as remotingLoaded in application state, which the security and settings handlers and
 * the loader module all require. A silent instance, used by the loader module, keeps the failure
 * text out of the response but still sets the status.
 */
using System;
using System.Xml;
using System.Web;
using System.Runtime.Remoting;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Net.Sockets;
using System.Diagnostics;

namespace BradaTro.Web
{
	public class RemotingTest : IHttpHandler
	{		
		private const string _cat = "WebLoader";
		private bool silent;
		private string config = "remoting.config";
		private const string remotingConfigPage = "remotingconfig.aspx";
		
		public RemotingTest()
		{
		}

		public RemotingTest(bool silent)
		{
			this.silent = silent;
		}

		/// <summary>
		/// Takes host and port from the first client/wellknown url attribute; a missing file, bad
		/// XML or an unparseable url is traced and returned as false.
		/// </summary>
		private static bool ParseRemotingUrl(string configFile, out string host, out int port)
		{
			host = "";
			port = 0;
			try
			{
				XmlDocument xd = new XmlDocument();
				xd.XmlResolver = null;
				xd.Load(configFile);
				XmlNodeList nodePath = xd.SelectNodes("//client/wellknown/@url");

				if (nodePath.Count == 0)			
					return false;											

				string connectionUrl = nodePath[0].Value;
				UriBuilder ub = new UriBuilder(connectionUrl);
				host = ub.Host;
				port = ub.Port;
				return true;
			}
			catch (Exception x)
			{
				Trace.WriteLine("Error: ParseRemotingUrl - " + x.Message, _cat);
				return false;
			}
		}

		private static bool VerifyConnection(string host, int port)
		{			
			TcpClient tc = null;
			Trace.WriteLine("VerifyConnection - " + host + ":" + port, _cat);
			try
			{
				tc = new TcpClient(host, port);
				return true;
			}
			catch (Exception x)
			{
				Trace.WriteLine("VerifyConnection - failed: " + x.Message, _cat);
				return false;
			}
			finally
			{
				if (tc != null)
					tc.Close();
			}
		}



		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context)
		{					
			HttpApplicationState app = context.Application;		
			HttpResponse resp = context.Response;
			string statusString = "";
			string url;
			int port;


			string configFile = Path.Combine(context.Request.PhysicalApplicationPath, config);
			string param = "";
			if (context.Request["param"]!=null)		
				param = context.Request["param"];

			// e.g. application path /app and param /app/page.aspx give
			// /app/remotingconfig.aspx?url=%2fapp%2fpage.aspx.
			string configurationUrl = String.Format("{0}/{1}?url={2}", context.Request.ApplicationPath, remotingConfigPage, HttpUtility.UrlEncode(param));
			
			Trace.WriteLine("RemotingTest", _cat);
			//Verify connection is configured
			if (!ParseRemotingUrl(configFile, out url, out port))
			{				
				// The link is attribute-encoded because the message is HTML written straight into
				// the response.
				string msg = String.Format("Remoting is not configured.<br/>"+
											" Click <a href=\"{0}\">here</a> to configure", HttpUtility.HtmlAttributeEncode(configurationUrl));
				int eventId = 4100;

				statusString = String.Format("{0}: {1}", eventId, msg);
				resp.StatusCode = 500;
				if (!silent)
					resp.Write(statusString);
				
				Trace.WriteLine("Remoting is not configured", _cat);
				return;
			}
										
			//Verify connection is open
			if (!VerifyConnection(url, port))
			{										
				string msg = "Remoting connection failed.<br/>"+
					" Verify that LANDETRO MailArchiver Attendant is running";
				int eventId = 4100;

				statusString = String.Format("{0}: {1}", eventId, msg);
				resp.StatusCode = 500;
				if (!silent)
					resp.Write(statusString);
				
				Trace.WriteLine("Connection failed", _cat);
				return;
			}

		
			//remote config file first
			app.Lock();
			// Application state stays locked during the check and the configure call, so
			// concurrent requests configure remoting only once. The first success also clears
			// initializationCompleted from application state.
			try
			{
				if ((app["remotingLoaded"] == null) || (!(bool)app["remotingLoaded"]))
				{
					Trace.WriteLine("Initializing remoting from " + configFile, _cat);
					RemotingConfiguration.Configure(configFile);
					app["remotingLoaded"] = true;
					app.Remove("initializationCompleted");
				}	
			}
			catch (Exception x)
			{										
				string msg = String.Format("Remoting failed to initialize<br/>", x.ToString());
				int eventId = 4100;
				statusString = String.Format("{0}: {1}", eventId, msg);
				resp.StatusCode = 500;
				if (!silent)
					resp.Write(statusString);

				Trace.WriteLine("Error: Remoting failed to initialize - " + x.Message, _cat);
				return;				
			}
			finally
			{
				app.UnLock();
			}

			// On success statusString is still empty, so only the 200 status signals the result.
			resp.Write(statusString);
			resp.StatusCode = 200;					
		}

		public bool IsReusable
		{
			get { return true;}
		}

		#endregion

		/// <summary>
		/// Checks only that the key exists, not its value.
		/// </summary>
		public static bool TestPassed(HttpContext context)
		{
			return context.Application["remotingLoaded"]!=null;
		}
	}
}
