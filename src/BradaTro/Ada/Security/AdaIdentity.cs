/*
 * Carries a directory user as an IIdentity built only from strings, a bool and an AdaToken, so the
 * whole object can be serialized. Every constructor ends in the one taking a name string, which
 * stores the values and leaves the authentication type empty and IsAuthenticated false. The
 * constructors taking an IIdentity then copy those two values from it.
 */
using System;
using System.Security.Principal;

namespace BradaTro.Ada.Security
{
	/// <summary>
	/// A directory user: login name (DOMAIN\name), display name, directory ID, token and mail.
	/// Only plain values are kept, so it crosses remoting and lives in the web session.
	/// </summary>
	[Serializable]
	public class AdaIdentity : IIdentity
	{
		private string name;
		private string authenticationType;
		private bool isAuthenticated;
		private string displayName;
		private AdaToken token;
		private string guid;
		private string primaryEmail;

		/// <summary>
		/// Display name, ID and mail stay null, and the token is a default AdaToken.
		/// </summary>
		public AdaIdentity(IIdentity identity) : this(identity, null, new AdaToken(), null, null)
		{
		}

		/// <summary>
		/// A null identity throws at identity.Name, before any field is set.
		/// </summary>
		public AdaIdentity(IIdentity identity, string displayName, AdaToken token, string guid, string mail)
			: this(identity.Name, displayName, token, guid, mail)
		{
			this.authenticationType = identity.AuthenticationType;
			this.isAuthenticated = identity.IsAuthenticated;
		}

		public AdaIdentity(string name, string displayName, AdaToken token, string guid, string mail)
		{
			this.name = name;
			this.authenticationType = string.Empty;
			this.displayName = displayName;
			this.token = token;
			this.guid = guid;
			this.primaryEmail = mail;
		}

		public AdaIdentity(string name, string displayName, string guid, string mail)
			: this(name, displayName, new AdaToken(), guid, mail)
		{
		}

		public string Name
		{
			get { return name; }
		}

		public string AuthenticationType
		{
			get { return authenticationType; }
		}

		public bool IsAuthenticated
		{
			get { return isAuthenticated; }
		}

		public string DisplayName
		{
			get { return displayName; }
		}

		public AdaToken Token
		{
			get { return token; }
		}

		public string Guid
		{
			get { return guid; }
		}

		public string PrimaryEmail
		{
			get { return primaryEmail; }
		}
	}
}
