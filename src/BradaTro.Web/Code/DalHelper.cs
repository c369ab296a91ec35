using System;
using System.Diagnostics;
using System.Web;

using BradaTro.Dal;

namespace BradaTro.Web.Code
{
	/// <summary>
	/// This is a D.A.L. helper class, that encapsulates most of the D.A.L. configuration hassle
	/// </summary>
	internal class DalHelper
	{

		private const string _cat = "WebDal";
		private HttpContext context;
		DalFactory dalFactory;

		/// <summary>
		/// Initializes a new instance of the DalHelper class.
		/// </summary>
		/// <param name="context"></param>
		public DalHelper(HttpContext context)
		{
			this.context = context;
			// The factory comes from session state and must be placed there before this helper is
			// built. A missing factory is only traced here, and every later call depends on it
			// being set.
			this.dalFactory = context.Session["dalFactory"] as DalFactory;
			if(this.dalFactory == null)
			{
				Trace.WriteLine("Error: DAL is missing", _cat);
			}
			else
			{
				Trace.WriteLine("Using DAL from session", _cat);
			}
		}


		/// <summary>
		/// Retrieve the configured connections list from the D.A.L.
		/// </summary>
		public DalConnectionName[] GetConnectionsList(out int activeConnection)
		{
			// Configuration is loaded while impersonating the request's Windows user. The active
			// id and the connection list are read after the identity has been reverted.
			Trace.WriteLine("GetConnectionsList", _cat);
			activeConnection = 0;
			try
			{
				System.Security.Principal.WindowsImpersonationContext wic = null;
				DalConnectionName[]	cons;
				Trace.WriteLine("Accessing DAL", _cat);
				try
				{
					// The cast requires the request to carry a Windows identity, which means
					// Windows authentication.
					wic = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					dalFactory.AssureConfiguration();
				}
				finally
				{
					// Undo sits in finally so the worker identity is restored even when
					// AssureConfiguration throws.
					wic.Undo();
				}
				
				// activeConnection stays 0 if anything before this line throws. The exception is
				// then traced and rethrown.
				activeConnection = this.dalFactory.GetActiveConnectionId();
				cons = this.dalFactory.GetConnectionsList();
				Trace.WriteLine("Total visible connections: " + cons.Length + ", active:" + activeConnection, _cat);
				return cons;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error: GetConnections - " + ex.Message, _cat);
				throw;
			}
		}

		/// <summary>
		/// Create a Dal connection given an ID
		/// </summary>
		/// <param name="connectionId"></param>
		/// <returns></returns>
		public IDalConnection CreateDalConnection(int connectionId)
		{
			Trace.WriteLine("CreateDalConnection", _cat);
			try
			{
				System.Security.Principal.WindowsImpersonationContext wic = null;
				Trace.WriteLine("Accessing Dal", _cat);
				try
				{
					wic = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					dalFactory.AssureConfiguration();
				}
				finally
				{
					wic.Undo();
				}

				// The connection is created after impersonation has ended, so only loading the
				// configuration runs as the user.
				IDalConnection connection = dalFactory.CreateConnection(connectionId);
					return connection;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error: DAL CreateConnection - " + ex.Message, _cat);
				throw;
			}
		}

		/// <summary>
		/// Create a Dal connection given a name and a configuration string
		/// </summary>
		/// <param name="type"></param>
		/// <param name="configString"></param>
		/// <returns></returns>
		public IDalConnection CreateDalConnection(string type, string configString)
		{
			Trace.WriteLine("CreateDalConnection, type: "+type, _cat);
			try
			{
				// Unlike the id-based overload, this one neither impersonates nor calls
				// AssureConfiguration first.
				IDalConnection connection = dalFactory.CreateConnection(type, configString);
				return connection;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error: DAL CreateConnection - " + ex.Message, _cat);
				throw;
			}
		}


		/// <summary>
		/// Create a Dal test given a name and a configuration string
		/// </summary>
		/// <param name="type"></param>
		/// <param name="configString"></param>
		/// <returns></returns>
		public IDalTest CreateDalTest(string type, string configString)
		{
			Trace.WriteLine("CreateDalTest, type: "+type, _cat);
			try
			{
				IDalTest test = dalFactory.CreateTest(type, configString);
				return test;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error: DAL CreateTest - " + ex.Message, _cat);
				throw;
			}
		}

		public IDalTest CreateRemoteDalTest(string type, string configString)
		{
			Trace.WriteLine("CreateRemoteDalTest, type: "+type, _cat);
			// Remote tests use a new DalTests instance rather than the factory held in session.
			DalTests remoteFactory = new DalTests();
			try
			{
				System.Security.Principal.WindowsImpersonationContext wic = null;
				Trace.WriteLine("Accessing Dal", _cat);
				try
				{
					wic = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					// The test is created and returned while impersonating. The finally reverts
					// the identity before the caller receives the test.
					return remoteFactory.CreateTest(type, configString);
				}
				finally
				{
					wic.Undo();
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error: DAL CreateRemoteTest - " + ex.Message, _cat);
				throw;
			}
		}

		/// <summary>
		/// Re-initialize Dal object with settings file
		/// </summary>
		public void ResetConfiguration()
		{
			Trace.WriteLine("Reset configuration", _cat);
			try
			{
				// Failures are traced and rethrown, so the caller decides how to report them.
				this.dalFactory.ResetConfiguration();
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error: DAL ResetConfiguration - " + ex.Message, _cat);
				throw;
			}
		}
	}
}
