/*
 * Reports the running .NET runtime version and operating system version in a plain 200 response,
 * and writes the same line to the trace under the WebLoader category; it keeps no per-request
 * state, so one instance may be reused.
 */
using System;
using System.Diagnostics;
using System.Web;
using BradaTro.CS;


namespace BradaTro.Web
{
	public class AspNetTest : IHttpHandler
	{
		private const string _cat = "WebLoader";

		public AspNetTest()
		{
		}

		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context)
		{
			HttpResponse resp = context.Response;				
			string statusString = String.Format(" - .NET Framework: {0}; {1}", Environment.Version, Environment.OSVersion);
			resp.Write(statusString);
			resp.StatusCode = 200;
			Trace.WriteLine("AspNetTest: OK -" + statusString, _cat);
		}

		public bool IsReusable
		{
			get { return true;}
		}

		#endregion
	}
}
