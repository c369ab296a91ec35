/*
 * Reads settings from the CS coordinator while impersonating the request's Windows user, so the
 * coordinator is both created and queried under that account. Other logs failures under the
 * WebConfig trace category and rethrows them, while GetDecryptionKey lets failures propagate
 * without logging.
 */
#region Using directives

using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Web;

using BradaTro.CS;

#endregion

namespace BradaTro.Web.Code
{

	/// <summary>
	/// utility class for configuration services
	/// </summary>
	public class ConfigurationHelper
	{
		#region Logging constants

		private const string _cat = "WebConfig";

		#endregion Logging constants

		#region Data

		private HttpContext			context;

		#endregion Data

		#region Constructor

		public ConfigurationHelper( HttpContext context )
		{
			this.context = context;
		}

		#endregion Constructor

		#region Properties

		/// <summary>
		/// retrieves the configured other options
		/// </summary>
		public CSOther Other
		{
			get
			{
				try
				{
					// impersonate the current user
					System.Security.Principal.WindowsImpersonationContext impersonationContext = null;
					try
					{
						impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
						// A new coordinator is created on every read, and nothing is kept between
						// calls.
						BradaTro.CS.CSCoordinator coordinator = BradaTro.CS.CSCoordinator.CreateInstance();
                       
						return coordinator.Other;
					}
					finally
					{
						impersonationContext.Undo();
					}
				}
				catch( Exception e )
				{
					Trace.WriteLine( "Error: ConfigHelper Other - " + e.Message, _cat );
					throw;
				}
			}
		}

		#endregion Properties

		#region Methods

		public byte[] GetDecryptionKey()
		{
			System.Security.Principal.WindowsImpersonationContext		impersonationContext = null;

			try
			{
				impersonationContext = ((System.Security.Principal.WindowsIdentity)context.User.Identity).Impersonate();
				CSCoordinator			coordinator = CSCoordinator.CreateInstance();
				
				// The key comes from the coordinator's security settings. Impersonation ends in
				// the finally block before the caller receives it.
				return coordinator.Security.SecurityKey;
			}
			finally
			{
				impersonationContext.Undo();
			}
		}

		#endregion Methods
	}
}
