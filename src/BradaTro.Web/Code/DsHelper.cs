using System;
using System.Diagnostics;
using System.Web;

using BradaTro.DS;

namespace BradaTro.Web.Code
{
	/// <summary>
	/// This is a directory service helper class, that encapsulates the directory service connection tests
	/// </summary>
	public class DSHelper
	{
		private const string _cat = "WebDS";
		private HttpContext context;

		/// <summary>
		/// Set by CreateTest. Test() dereferences it, so CreateTest must run first on the same
		/// instance.
		/// </summary>
		private IProviderTest test;


		/// <summary>
		/// Initializes a new instance of the DSHelper class.
		/// </summary>
		/// <param name="context"></param>
		public DSHelper(HttpContext context)
		{
			this.context = context;
		}

		/// <summary>
		/// Create a directory service test given a name and a configuration string
		/// </summary>
		/// <param name="type"></param>
		/// <param name="configString"></param>
		public void CreateTest(string type, string configString)
		{
			try
			{
				System.Security.Principal.WindowsImpersonationContext wic = null;
				try
				{
					// Creating the test impersonates the request user, and Test() does the same.
					// Both steps therefore run as that user, not as the worker process.
					wic = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					DSTests dsTests = new DSTests();
					test = dsTests.CreateTest(type, configString);
				}
				finally
				{
					wic.Undo();
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error: DSHelper CreateTest - " + ex.Message, _cat);
				throw;
			}
		}

		/// <summary>
		/// Carry out the Directory Service connection test
		/// </summary>
		public void Test()
		{
			try
			{
				System.Security.Principal.WindowsImpersonationContext wic = null;
				try
				{
					wic = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					test.Test();
				}
				finally
				{
					wic.Undo();
				}
			}
			catch(Exception ex)
			{
				// Traced and rethrown so the page can show the failure to the user.
				Trace.WriteLine("DSHelper test failed - " + ex.Message, _cat);
				throw;
			}
		}
	}
}
