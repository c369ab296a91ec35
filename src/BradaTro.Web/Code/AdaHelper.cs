/*
 * Wraps calls into the Ada security services for the web layer. Each backend member casts the
 * request's user identity to WindowsIdentity and impersonates it. It then creates a fresh Ada
 * service object, returns that object's result, and undoes the impersonation in a finally block;
 * errors go to the trace under the WebAda category and are rethrown unchanged. The static
 * shortcuts read Thread.CurrentPrincipal instead, so they reflect whatever principal the request
 * pipeline has put on the thread. The comparers order identities and groups for display, and
 * IsLocalExchange probes the local machine through a native library.
 */
#region Using directives

using System;
using System.Text;
using System.Threading;
using System.Security;
using System.Web;
using System.Security.Principal;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;


using BradaTro.Ada.Services;
using BradaTro.Ada.Security;

#endregion

namespace BradaTro.Web.Code
{
	#region Callbacks

	#region Comparers

	/// <summary>
	/// Sorts AdaIdentity entries with the special Guid values "*" and "%" first, in that order,
	/// followed by everyone else ordered by DisplayName.
	/// </summary>
	public class UsersComparer : IComparer
	{
		public int Compare(Object x, Object y)
		{
			AdaIdentity ux = x as AdaIdentity;
			AdaIdentity uy = y as AdaIdentity;
			// Anything that is not an AdaIdentity, including null, compares equal to every other
			// entry.
			if( ux == null || uy == null )
			{
				return 0;
			}

			// same guids? they're the same
			if( ux.Guid == uy.Guid )
			{
				return 0;
			}

			// special entries are top
			if( ux.Guid == "*" )
			{
				return -1;
			}
			if( uy.Guid == "*" )
			{
				return 1;
			}
			if( ux.Guid == "%" )
			{
				return -1;
			}
			if( uy.Guid == "%" )
			{
				return 1;
			}

			// String.CompareTo is culture-sensitive. A null DisplayName on the first argument
			// makes this call throw.
			return ux.DisplayName.CompareTo( uy.DisplayName );
		}
	}

	/// <summary>
	/// Orders AdaGroup entries by DisplayName only. Non-groups and nulls compare equal.
	/// </summary>
	public class GroupsComparer : IComparer
	{
		public int Compare(Object x, Object y)
		{
			AdaGroup gx = x as AdaGroup;
			AdaGroup gy = y as AdaGroup;
			if( gx == null || gy == null )
			{
				return 0;
			}

			// no need to verify guids

			return gx.DisplayName.CompareTo( gy.DisplayName );
		}
	}

	#endregion Comparers

	#endregion Callbacks



	/// <summary>
	/// utility class for access
	/// </summary>
	internal class AdaHelper
	{
		#region Constants

		/// <summary>
		/// These role names are passed to IPrincipal.IsInRole by the static shortcuts below.
		/// </summary>
		private const string fullAccessRole = "FullAccess";
		private const string administratorRole = "Administrator";

		#endregion Constants

		#region Logging constants

		private const string _cat = "WebAda";

		#endregion Logging constants

		#region LocalExchange

		/// <summary>
		/// Native probe used only by IsLocalExchange. It returns zero on success and fills the two
		/// out integers and a caller-sized string buffer.
		/// </summary>
		[DllImport("xs2knfo.dll")]
		private static extern	Int32		xs2knfo_ise2korlater(
							out Int32			pflags,
							out Int32			pverixsrv,
							StringBuilder	lpszserialnumber,
							Int32				cbsize
							);

		#endregion LocalExchange

		#region Data

		/// <summary>
		/// Every backend call impersonates this request's user, so the request must be
		/// authenticated with a WindowsIdentity.
		/// </summary>
		private HttpContext			context;

		#endregion Data

		#region Constructor

		public AdaHelper( HttpContext context )
		{
			this.context = context;
		}

		#endregion Constructor

		#region Static shortcuts

		public static bool IsAdministrator
		{
			get
			{
				return Thread.CurrentPrincipal.IsInRole( administratorRole );
			}
		}

		public static bool IsFullAccess
		{
			get
			{
				return Thread.CurrentPrincipal.IsInRole( fullAccessRole );
			}
		}

		public static AdaPrincipal CurrentUser
		{
			get
			{
				// Returns null when the thread principal is not an AdaPrincipal. CurrentUserTokens
				// relies on it being non-null.
				return Thread.CurrentPrincipal as AdaPrincipal;
			}
		}

		#endregion Static shortcuts

		#region Backend Interface

		/// <summary>
		/// generates a full access ADA token
		/// </summary>
		public AdaToken FullAccessToken
		{
			get
			{
				try
				{
					// impersonate the current user
					System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
					Trace.WriteLine( "FullAccessToken: Accessing Ada", _cat );
					try
					{
						// The cast requires Windows authentication on the request. The Ada object
						// is created only after impersonation starts, so both its construction and
						// the call run under the caller's account.
						impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
						AdaAuthentication auth = new AdaAuthentication();
						return auth.FullAccessToken;
					}
					finally
					{
						// Undo runs on every exit, including the return above, so the thread is
						// back on the process identity before the caller continues.
						impersonationContext.Undo();
					}
				}
				catch( Exception e )
				{
					Trace.WriteLine( "Error: Ada FullAccessToken - " + e.Message, _cat );
					throw;
				}
			}
		}

		/// <summary>
		/// gets available exchange locations
		/// </summary>
		public AdaExchangeLocation[] GetExchangeLocations()
		{
			try
			{

				// impersonate the current user
				System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
				Trace.WriteLine( "GetExchangeLocations: Accessing Ada", _cat );

				try
				{
					impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();

					// The instance is created before either lookup. If creating it fails, both
					// attempts are skipped and the error is logged and rethrown by the outer
					// handler.
					AdaExchange exchange = AdaExchange.CreateInstance();
					AdaExchangeLocation[] locations = new AdaExchangeLocation[0];
					try
					{
						// The first attempt uses the static internal lookup. A failure here is
						// only a warning and leaves the empty array in place.
						locations = AdaExchange.GetLocationsInternal();
					}
					catch( Exception e )
					{
						Trace.WriteLine( "Warning: Ada GetExchangeLocations failed using delegation - " + e.Message, _cat );
					}

					// An empty result triggers the second attempt through the instance, whether it
					// came from a failure or from the lookup itself. If that attempt also fails,
					// the method returns an empty array instead of throwing.
					if( locations.Length == 0 )
					{
						Trace.WriteLine( "Using attendant", _cat );
						try
						{
							locations = exchange.GetLocations();
						}
						catch( Exception e )
						{
							Trace.WriteLine( "Error: Ada GetExchangeLocations failed again - " + e.Message, _cat );
						}
					}

					return locations;
				}
				finally
				{
					impersonationContext.Undo();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Error: Ada GetExchangeLocations - " + e.Message, _cat );
				throw;
			}
		}

		/// <summary>
		/// retrieves a principal for an identity
		/// </summary>
		public AdaPrincipal GetCustomPrincipal( AdaIdentity identity )
		{
			try
			{
				// impersonate the current user
				System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
				Trace.WriteLine( "GetCustomPrincipal: Accessing Ada", _cat );
				try
				{
					impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					AdaAuthentication auth = new AdaAuthentication();
					return auth.Authenticate( identity );
				}
				finally
				{
					impersonationContext.Undo();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Error: Ada GetCustomPrincipal - " + e.Message, _cat );
				throw;
			}
		}

		/// <summary>
		/// retrieves all accounts for the current pricipal
		/// </summary>
		public AdaIdentity[] GetAccounts()
		{
			try
			{
				// impersonate the current user
				System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
				Trace.WriteLine( "GetAccounts: Accessing Ada", _cat );
				try
				{
					impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					AdaInformation info = new AdaInformation();
					return info.GetAccounts();
				}
				finally
				{
					impersonationContext.Undo();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Error: Ada GetAccounts - " + e.Message, _cat );
				throw;
			}
		}

		/// <summary>
		/// retrieves all groups for the current pricipal
		/// </summary>
		public AdaGroup[] GetGroups()
		{
			try
			{
				// impersonate the current user
				System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
				Trace.WriteLine( "GetGroups: Accessing Ada", _cat );
				try
				{
					impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					AdaInformation info = new AdaInformation();
					return info.GetGroups();
				}
				finally
				{
					impersonationContext.Undo();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Error: Ada GetGroups - " + e.Message, _cat );
				throw;
			}
		}

		/// <summary>
		/// retrieves a single user
		/// </summary>
		public AdaIdentity GetUserByGuid( string guid )
		{
			try
			{
				// impersonate the current user
				System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
				Trace.WriteLine( "GetUserByGuid: Accessing Ada", _cat );
				try
				{
					impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					AdaInformation info = new AdaInformation();
					return info.GetUserByID( guid );
				}
				finally
				{
					impersonationContext.Undo();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Error: Ada GetUserByID - " + e.Message, _cat );
				throw;
			}
		}

		/// <summary>
		/// retrieves the users with the given guids
		/// </summary>
		public AdaIdentity[] GetUsersByGuids( string[] guids )
		{
			try
			{
				// impersonate the current user
				System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
				Trace.WriteLine( "GetUserByGuids: Accessing Ada", _cat );
				try
				{
					impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					AdaInformation info = new AdaInformation();
					// The guid array is passed through unchanged; this method neither filters nor
					// reorders what comes back.
					return info.GetUsersByIDs( guids );
				}
				finally
				{
					impersonationContext.Undo();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Error: Ada GetUserByIDs - " + e.Message, _cat );
				throw;
			}
		}

		/// <summary>
		/// retrieves current user tokens - includes the users current user and subordinates
		/// </summary>
		public AdaToken[] CurrentUserTokens
		{
			get
			{
				// No impersonation happens here, because subordinates come from the principal
				// already on the thread. CurrentUser must therefore be an AdaPrincipal whose
				// Identity is an AdaIdentity.
				AdaIdentity[] subordinates = CurrentUser.GetSubordinates();
				if( subordinates == null || subordinates.Length == 0 )
				{
					return new AdaToken[] {(CurrentUser.Identity as AdaIdentity).Token};
				}

				// The current user's token goes first, then the subordinates in their returned
				// order. With two subordinates the array has three entries, and indices 1 and 2
				// hold their tokens.
				AdaToken[] result = new AdaToken[subordinates.Length + 1];
				result[0] = (CurrentUser.Identity as AdaIdentity).Token;
				for( int i = 0; i < subordinates.Length; i++ )
				{
					result[i + 1] = subordinates[i].Token;
				}
				return result;
			}
		}

		/// <summary>
		/// returns the email addresses for a user
		/// </summary>
		public string[] GetEmailsByUser( AdaIdentity identity )
		{
			try
			{
				// impersonate the current user
				System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
				Trace.WriteLine( "GetEmailsByUser: Accessing Ada", _cat );
				try
				{
					impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					AdaInformation info = new AdaInformation();
					return info.GetEmailsByUser( identity );
				}
				finally
				{
					impersonationContext.Undo();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Error: Ada GetEmailsByUser - " + e.Message, _cat );
				throw;
			}
		}

		#endregion Backend Interface

		#region Public methods

		/// <summary>
		/// resets the current ada session in order to force a new authentication
		/// </summary>
		public void ResetAdaSession()
		{
			// Only this one session entry is removed. Other session state and the current thread
			// principal are left as they are.
			context.Session.Remove( "adaPrincipal" );
		}

		#endregion

		#region Private methods

		/// <summary>
		/// hashes a user name into an ADA token
		/// </summary>
		internal AdaToken HashCallback( string userName )
		{
			try
			{
				// impersonate the current user
				System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
				Trace.WriteLine( "HashCallback: Accessing Ada", _cat );
				try
				{
					impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
					AdaAuthentication auth = new AdaAuthentication();
					// Returns the token the Ada authentication service computes from the user
					// name, produced under the same impersonation pattern as the public members.
					return auth.HashString( userName );
				}
				finally
				{
					impersonationContext.Undo();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Error: Ada HashCallback - " + e.Message, _cat );
				throw;
			}
		}

		#endregion

		#region Internal properties

		internal static bool IsLocalExchange
		{
			get
			{
				try
				{
					Trace.WriteLine( "IsLocalExchange", _cat );

					Int32		flags;
					Int32		version;
					// Capacity 255 is passed as the buffer size, so the native call may write up
					// to that many characters into keyType.
					StringBuilder keyType = new StringBuilder( 255 );

					int iRet = xs2knfo_ise2korlater( out flags, out version, keyType, keyType.Capacity );
					// A nonzero return means the probe itself failed, which is reported as not
					// local.
					if( iRet != 0 )
					{
						Trace.WriteLine( "Error: IsLocalExchange failed " + iRet, _cat );
						return false;
					}

					// A successful call with zero flags also means not local. Any nonzero flags
					// value counts as local.
					if( flags == 0 )
					{
						Trace.WriteLine( "IsLocalExchange: false", _cat );
						return false;
					}

					Trace.WriteLine( "IsLocalExchange: " + keyType.ToString(), _cat );
					return true;
				}
				catch( Exception e )
				{
					// Any exception, for instance when the native library cannot be found or
					// loaded, is also reported as false. Callers therefore never see an exception
					// from this property.
					Trace.WriteLine( "Error: IsLocalExchange failed " + e.Message, _cat );
					return false;
				}
			}
		}

		#endregion
	}
}
