using System;
using System.Security.Principal;

namespace BradaTro.Ada.Security
{
	/// <summary>
	/// A signed-in user: identity, roles and the users they may browse (subordinates, may be null).
	/// </summary>
	[Serializable]
	public class AdaPrincipal : IPrincipal
	{
		private AdaIdentity identity;
		private string[] roles;
		private AdaIdentity[] subordinates;

		public AdaPrincipal(AdaIdentity identity, string[] roles, AdaIdentity[] subordinates)
		{
			this.identity = identity;
			this.roles = roles;
			this.subordinates = subordinates;
		}

		public IIdentity Identity
		{
			get { return identity; }
		}

		public bool IsInRole(string role)
		{
			return Array.IndexOf(roles, role) >= 0;
		}

		public AdaIdentity[] GetSubordinates()
		{
			return subordinates;
		}
	}
}
