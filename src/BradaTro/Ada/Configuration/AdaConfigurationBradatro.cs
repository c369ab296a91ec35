using System;
using System.Collections.Specialized;
using BradaTro.CS;
using BradaTro.Exceptions;

namespace BradaTro.Ada.Configuration
{
	/// <summary>
	/// Configuration implementation using BradaTro.Configuration.Services
	/// </summary>
	public class AdaConfigurationBradatro : IAdaConfiguration
	{
		// instance of configuration coordinator
		private CSCoordinator configuration;
		// receive notification upon configuration changed
		private CSNotifications notifications;
		// BradaTro.Configuration.Security
		private CSSecurity csSecurity;

		private string _cat = "AdaConfiguration";

		public AdaConfigurationBradatro()
		{
			try
			{
				configuration = CSCoordinator.CreateInstance();
				csSecurity = configuration.Security;

				// notifications happen whenever initialization or loading from persistent storage happenned.
				notifications = CSCoordinator.CreateNotifications();
				// The handler is attached after csSecurity is first read, so a change raised
				// during construction cannot find csSecurity unset.
				notifications.SettingsChanged += new SettingsChangedEventHandler(configuration_SettingsChanged);
			}
				// Coordinator has invalid parameters, should never happen
			catch (ConfigurationException ce)
			{
				System.Diagnostics.Trace.WriteLine("Error: AdaConfigurationBradatro() - " + ce.Message, _cat);
				throw new AdaException(AdaError.ConfigurationFailure, ce);
			}
		}

		#region IAdaConfiguration Members

		/// <summary>
		/// Gets AES security key which is used for encryption.
		/// If no key is set, the configuration gives the default key of the EncryptionSecurity class.
		/// </summary>
		public byte[] GetSecurityKey( )
		{
			try
			{
				return csSecurity.SecurityKey;
			}
			catch (ConfigurationException ce)
			{
				System.Diagnostics.Trace.WriteLine("Error: SecurityKey - " + ce.Message, _cat);
				throw new AdaException(AdaError.ConfigurationFailure, ce);
			}
		}

		/// <summary>
		/// Gets the GUID of Full-Access-Group, if any.
		/// Full access group grants permissions in all areas of the system.
		/// </summary>
		/// <returns>String representing GUID of group</returns>
		public string GetFullAccessGroupGuid( )
		{
			try
			{
				return csSecurity.FullAccessGroup;
			}
			catch (ConfigurationException ce)
			{
				System.Diagnostics.Trace.WriteLine("Error: FullAccessGroup - " + ce.Message, _cat);
				throw new AdaException(AdaError.ConfigurationFailure, ce);
			}
		}

		/// <summary>
		/// Gets GUIDs of groups managed by given user.
		/// A user may manage none, one or more groups. These managed groups are assigned via BradaTro.Configuration.Security file in config. 
		/// </summary>
		/// <param name="userGuid">Guid string of the user</param>
		/// <returns>Array of GUIDs of Groups managed by user (empty if the user manages none). If no managed groups are configured, it returns null</returns>
		public string[] GetManagedGroupsGuids( string userGuid )
		{
			ManagedGroup[] managedGroups = null;
			try
			{
				managedGroups = csSecurity.AccessGroups;
			}
			catch (ConfigurationException ce)
			{
				System.Diagnostics.Trace.WriteLine("Error: AccessGroups - " + ce.Message, _cat);
				throw new AdaException(AdaError.ConfigurationFailure, ce);
			}

			// A null array from the service (no managed groups configured at all) is passed
			// through as null, while a configuration whose entries name other managers yields an
			// empty array; callers can tell the two apart.
			if (managedGroups == null)
				return null;

			// Matches are collected first because the result size is unknown until every entry is
			// checked.
			StringCollection sc = new StringCollection();
			foreach (ManagedGroup mg in managedGroups)
			{
				// Plain string equality: the match is case-sensitive and exact, so GUIDs differing
				// only in letter case or braces do not match. A null userGuid matches only entries
				// whose Manager is also null.
				if (mg.Manager == userGuid)
					sc.Add(mg.Group);
			}

			string[] managedGuids = new string[sc.Count];
			sc.CopyTo(managedGuids, 0);
			return managedGuids;
		}
		#endregion

		private void configuration_SettingsChanged( object sender, SettingsEventArgs e )
		{
			try
			{
				if (e.SectionChanged == CSType.Security)
				{
					// Only the Security section triggers a refresh; other section changes keep the
					// current csSecurity.
					csSecurity = configuration.Security;
				}
			}
			catch (ConfigurationException ce)
			{
				// A failed reload is logged but not rethrown, so the previous csSecurity stays in
				// use and the event source is not disturbed.
				System.Diagnostics.Trace.WriteLine("Error: SettingsChanged - " + ce.Message, _cat);
			}
		}
	}
}
