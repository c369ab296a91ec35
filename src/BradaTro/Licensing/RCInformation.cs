/*
 * Exposes a product's license state over .NET remoting by wrapping a CheckLicense, built from a
 * license key, and a UserCount, built from the product path. Init must run first: it reads the
 * product path and type from AppSettings, resolves the product ID from registrykey.ini, loads the
 * key from the configuration service and subscribes to its change notifications. A later
 * licensing-key change rebuilds the CheckLicense. Status members forward to that CheckLicense and
 * turn any failure into LicException with LicError.Unknown. The user-count readers open a
 * short-lived UserCount per call, and SoftwareMode folds the flags into one LicensingMode.
 */
using System;
using BradaTro.Exceptions;
using LANDETRO.Licensing;
using BradaTro.Utilities;
using BradaTro.CS;
using IXROREL.Remoting;
using IXROREL.Svc;
using System.Configuration;
using System.Security.Permissions;
using System.Diagnostics;

namespace BradaTro.Licensing
{
	public class RCInformation : MarshalByRefObject, IDisposable, IRemotingComponent
	{
		#region Constructor & destructor
		/// <summary>
		/// Set by the first object built through the public constructor; the private custom
		/// constructor never sets it.
		/// </summary>
		private static RCInformation INSTANCE;

		public RCInformation()
		{
			if (INSTANCE == null)
			{
				INSTANCE = this;
			} // if
		}
		#endregion

		#region CreateInstance
		/// <summary>
		/// Returns the first publicly constructed object if one exists. Otherwise the new object
		/// becomes INSTANCE through the public constructor, so repeated calls share one object.
		/// </summary>
		public static RCInformation CreateInstance()
		{
			if (INSTANCE != null)
				return INSTANCE;
			else
				return new RCInformation();
		}
		#endregion

		#region CreateCustomInstance	
		/// <summary>
		/// Passes this object's product ID, so Init should have run first; before that, iProductID
		/// is still 0. The new object has no configuration or notification subscription, so it
		/// never reloads its key.
		/// </summary>
		public RCInformation CreateCustomInstance(string key)
		{
			Trace.WriteLine("Create from key", _cat);
			return new RCInformation(key, iProductID);
		}
		#endregion

		#region CustomConstructor
		int iProductID = 0;

		string strKey = "";
		/// <summary>
		/// Builds a standalone checker for an explicit key. Any failure is rethrown as LicException
		/// with LicError.Unknown, without the original exception attached.
		/// </summary>
		private RCInformation(string key, int productID)
		{
			try
			{
				Trace.WriteLine("Constructing custom object", _cat);
				strKey = key;
				// Get the path of the 'XX Installation Directory' from the AppSettings. If this setting is not found, then we cant go on
				strPath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
				iProductID = productID;
				cl = new CheckLicense((uint)iProductID, strKey, strPath);
				usrcnt = new UserCount((uint)iProductID, strPath);
			}
			catch
			{
				throw new LicException(LicError.Unknown);
			} // try-catch
		}
		#endregion

		#region Init
		/// <summary>
		/// Trace category used by every trace line in this class.
		/// </summary>
		private const string _cat = "RC Info";
		LANDETRO.Licensing.CheckLicense cl;
		LANDETRO.Licensing.UserCount usrcnt;

		string strPath;

		/// <summary>
		/// Must run before any status member; until it does, cl is null and each wrapper throws
		/// LicException. Returns true on success and never false, since every failure is rethrown
		/// as LicException with LicError.Unknown.
		/// </summary>
		public bool Init(string ConfigDir)
		{
			try
			{
				Trace.WriteLine("Initializing", _cat);

				// Get the path of the '%product% Installation Directory' from the AppSettings. If this setting is not found, then we cant go on
				strPath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];

				// Since we are also going to use the RemoteComm object, get the ProductType and construct
				// the registry key suffix (to be used when reading the configuration parameters)
				LANDETRORegistry iniKey = new LANDETRORegistry(System.IO.Path.Combine(strPath, "registrykey.ini"));
				string strProdType;
				string strParamName;
				strProdType = System.Configuration.ConfigurationSettings.AppSettings["ProductType"];
				// For example, ProductType "2" gives the parameter name "Param2", which is read as
				// an integer from the "Attendant" section of registrykey.ini under ProductPath.
				strParamName = "Param" + strProdType;
				iProductID = iniKey.GetIntVal("Attendant", strParamName);

				// Get the required settings from the configuration database
				configuration = CSCoordinator.CreateInstance();
				strKey = configuration.Licensing.Key;
				Trace.WriteLine("Key loaded", _cat);

				// Create a notification window to monitor for changes in the settings
				notifications = CSCoordinator.CreateNotifications();
				notifications.SettingsChanged += new SettingsChangedEventHandler(notifications_SettingsChanged);

				Trace.WriteLine("Initializing checklic", _cat);
				// CheckLicense depends on the key, while UserCount depends only on product ID and
				// path, which is why only the CheckLicense is rebuilt on settings changes.
				cl = new CheckLicense((uint)iProductID, strKey, strPath);
				Trace.WriteLine("Initializing usercount", _cat);
				usrcnt = new UserCount((uint)iProductID, strPath);
				Trace.WriteLine("Done", _cat);
				return true;
			}
			catch
			{
				throw new LicException(LicError.Unknown);
			} // try-catch
		}
		#endregion

		#region UnInit
		public void UnInit()
		{
			Dispose();
		}
		#endregion

		#region notifications_SettingsChanged
		BradaTro.CS.CSCoordinator configuration;
		BradaTro.CS.CSNotifications notifications;

		/// <summary>
		/// Reacts only to changes in the Licensing section. The old CheckLicense is disposed before
		/// its replacement is built with the new key and the unchanged product ID and path.
		/// </summary>
		private void notifications_SettingsChanged(object sender, BradaTro.CS.SettingsEventArgs e)
		{
			try
			{
				if (e.SectionChanged == CSType.Licensing)
				{
					// Assert that we have unmanaged code permission for accessing the configuration service.
					SecurityPermission permission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
					// The assert lets the configuration read succeed even when callers higher on
					// the stack lack unmanaged code permission.
					permission.Assert();

					Trace.WriteLine("Settings changed", _cat);

					strKey = configuration.Licensing.Key;
					Trace.WriteLine("Key loaded", _cat);

					if (cl != null)
					{
						cl.Dispose();
					} // if
					Trace.WriteLine("Initializing checklic", _cat);
					cl = new CheckLicense((uint)iProductID, strKey, strPath);
				} // if
			}
			catch (BradaTro.Exceptions.ConfigurationException exc)
			{
				Trace.WriteLine("Error: SettingsChanged - " + exc.Message, _cat);
			} // try-catch
		}
		#endregion

		#region Dispose
		public void Dispose()
		{
			// Detach from the settings changed event
			if (notifications != null)
			{
				try
				{
					// A newly created delegate still removes the handler, because delegates
					// compare equal by target and method.
					notifications.SettingsChanged -= new SettingsChangedEventHandler(this.notifications_SettingsChanged);
				}
				catch
				{
					Trace.WriteLine("Warning: Event detach failed", _cat);
				}
			} // if

			if (cl != null)
			{
				cl.Dispose();
			} // if
			if (usrcnt != null)
			{
				usrcnt.Dispose();
			} // if
			// Suppresses the finalizer, which would otherwise call Dispose again.
			GC.SuppressFinalize(this);
		}
		#endregion

		#region Destructor
		~RCInformation()
		{
			Dispose();
		}
		#endregion

		#region Remoting & lifetime services

		/// <summary>
		/// Returning null gives an unlimited remoting lease, so once Init has set configuration the
		/// object is not reclaimed by lease expiry; otherwise the default lease applies. Remoting
		/// asks for this when the object is first marshaled.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			if (configuration != null)
				return null;
			else
				return base.InitializeLifetimeService();
		}

		#endregion

		#region Helper Properties

		#region IsLicKeyValid
		public bool IsLicKeyValid
		{
			get
			{
				try
				{
					// Each status property forwards to cl and converts any exception, including a
					// null cl before Init, into LicException with LicError.Unknown.
					return cl.IsLicKeyValid;
				}
				catch
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region IsEvaluation
		public bool IsEvaluation
		{
			get
			{
				try
				{
					return cl.IsEvaluation;
				}
				catch
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region EvaluationPeriod
		public int EvaluationPeriod
		{
			get
			{
				try
				{
					return cl.EvaluationPeriod;
				}
				catch
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region IsEvalExpired
		public bool IsEvalExpired
		{
			get
			{
				try
				{
					return cl.IsEvalExpired;
				}
				catch
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region IsFreeVersionExpired
		public bool IsFreeVersionExpired
		{
			get
			{
				try
				{
					return cl.IsFreeVersionExpired;
				}
				catch
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region IsGracePeriodExpired
		public bool IsGracePeriodExpired
		{
			get
			{
				try
				{
					return cl.IsGracePeriodExpired;
				}
				catch
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region IsAboveUserLimit
		public bool IsAboveUserLimit
		{
			get
			{
				try
				{
					// The user limit comes from the CheckLicense, not from the UserCount field.
					return cl.IsAboveUserLimit;
				}
				catch
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region LicensedUsers
		public int LicensedUsers
		{
			get
			{
				try
				{
					return cl.LicensedUsers;
				}
				catch
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region IsUnlimited
		public bool IsUnlimited
		{
			get
			{
				try
				{
					return cl.IsUnlimited;
				}
				catch
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region SetParams
		public void SetParams(int dwParam1, ref int dwParam2)
		{
			try
			{
				string strConfigPath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
				Trace.WriteLine("SetParams. Config path: " + strConfigPath, _cat);
				// A fresh UserCount is built from the current ProductPath setting and disposed by
				// the using block. The local shadows the usrcnt field, which stays untouched.
				using (LANDETRO.Licensing.UserCount usrcnt = new UserCount((uint)iProductID, strConfigPath))
				{
					uint dwParam = (uint)0;
					uint dwParamNew = (uint)0;
					usrcnt.SetParams(dwParam, ref dwParamNew);
				}
			}
			catch (Exception)
			{
				throw new LicException(LicError.Unknown);
			}
		}
		#endregion

		#region LastCountedTime
		public int LastCountedTime
		{
			get
			{
				try
				{
					string strConfigPath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
					Trace.WriteLine("LastCountedTime. Config path: " + strConfigPath, _cat);
					using (LANDETRO.Licensing.UserCount usrcnt = new UserCount((uint)iProductID, strConfigPath))
					{
						// The value is read before the using block disposes the temporary
						// UserCount.
						return usrcnt.LastCountedTime;
					}
				}
				catch (Exception)
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region LastCountedUsers
		public int LastCountedUsers
		{
			get
			{
				try
				{
					string strConfigPath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
					Trace.WriteLine("LastCountedUsers. Config path: " + strConfigPath, _cat);
					UserCount usrcnt = new UserCount((uint)iProductID, strConfigPath);
					// Follows the same per-call UserCount pattern as LastCountedTime, with Dispose
					// called explicitly after the value is read.
					int nRes = usrcnt.LastCountedUsers;
					usrcnt.Dispose();
					return nRes;
				}
				catch (Exception)
				{
					throw new LicException(LicError.Unknown);
				}
			}
		}
		#endregion

		#region SoftwareMode
		public LicensingMode SoftwareMode
		{
			get
			{
				// An invalid key yields Expired before any other flag is read. For example, a
				// valid key, not evaluation, above the user limit with the grace period still
				// running gives Evaluation; below the limit gives Full. Exceptions from the flag
				// properties pass through unchanged.
				if (!IsLicKeyValid)
				{
					return LicensingMode.Expired;
				} // if

				if (IsEvaluation)
				{
					if (!IsEvalExpired)
						return LicensingMode.Evaluation;
					else
						return LicensingMode.Expired;
				}
				else
				{
					if (IsAboveUserLimit)
					{
						if (!IsGracePeriodExpired)
							return LicensingMode.Evaluation;
						else
							return LicensingMode.Expired;
					}
					else
					{
						return LicensingMode.Full;
					} // if
				} // if
			}
		}
		#endregion

		#region GracePeriodDays
		public int GracePeriodDays
		{
			get
			{
				try
				{
					return cl.GracePeriodDays;
				}
				catch
				{
					// The parameterless constructor produces the same localized ID and event ID
					// 9001 as LicError.Unknown.
					throw new LicException();
				}
			}
		}
		#endregion

		#region EvalExpiredNotification
		public bool EvalExpiredNotification(out int daysLeft)
		{
			try
			{
				// daysLeft is filled only by the CheckLicense call; when that call throws, the
				// caller gets LicException instead.
				return cl.EvalExpiredNotification(out daysLeft);
			}
			catch
			{
				throw new LicException(LicError.Unknown);
			}
		}
		#endregion

		#region EvalGPExpiredNotification
		public bool EvalGPExpiredNotification(out int daysLeft)
		{
			try
			{
				return cl.EvalGPExpiredNotification(out daysLeft);
			}
			catch
			{
				throw new LicException(LicError.Unknown);
			}
		}
		#endregion

		#region AboveUserLimitGPNotification
		public bool AboveUserLimitGPNotification(out int daysLeft)
		{
			try
			{
				return cl.AboveUserLimitGPNotification(out daysLeft);
			}
			catch
			{
				throw new LicException(LicError.Unknown);
			}
		}
		#endregion

		#endregion

		
	}
}
