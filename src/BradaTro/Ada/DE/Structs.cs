/*
 * Defines the value types that the engine interface returns for people and groups.
 */
using System.Collections;

namespace BradaTro.Ada.DE
{
	public struct Person
	{
		public string ID;
		public string UserName;
		public string DisplayName;
		public string Mail;
		/// <summary>
		/// This is an untyped ArrayList, so callers must cast its elements.
		/// </summary>
		public ArrayList ProxyEmails;
	}

	public struct Group
	{
		public string ID;
		public int PrimaryGroupToken;
		public string GroupName;
		public string DisplayName;
	}

}
