using System;
using IXROREL.Remoting;

namespace BradaTro.Ada.Services
{
	public enum ExLocationType
	{
		MAILBOX,
		PUBLIC_FOLDER,
		OTHER
	}

	public enum UrlType
	{
		File,
		Http
	}

	/// <summary>
	/// An Exchange mailbox or public folder store found in the directory.
	/// </summary>
	[Serializable]
	public class AdaExchangeLocation
	{
		public string ADSPath;
		public string Email;
		public string Server;
		public string StoreName;
		public bool IsLocal;
		public ExLocationType Type;
	}

	/// <summary>
	/// Exchange store discovery. Exchange stores are listed in Active Directory only; the
	/// directory here (the DirectoryEngine setting) holds none, so no location is found and
	/// no store URL can be given.
	/// </summary>
	public class AdaExchange : MarshalByRefObject, IRemotingComponent
	{
		public static AdaExchange CreateInstance()
		{
			return new AdaExchange();
		}

		public bool Init(string configDir)
		{
			return true;
		}

		public void UnInit()
		{
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public static AdaExchangeLocation[] GetLocationsInternal()
		{
			return new AdaExchangeLocation[0];
		}

		public AdaExchangeLocation[] GetLocations()
		{
			return GetLocationsInternal();
		}

		public string GetStoreUrl(string mailbox, UrlType type)
		{
			throw new NotSupportedException("No Exchange store is known for " + mailbox);
		}
	}
}
