namespace BradaTro.Ada.Configuration
{
	/// <summary>
	/// Abstract interface to client specific configuration.
	/// </summary>
	public interface IAdaConfiguration
	{
		/// <summary>
		/// Security Key for encryption
		/// </summary>
		byte[] GetSecurityKey();
		/// <summary>
		/// Guid of Full Access Group, if any. Else null.
		/// </summary>
		string GetFullAccessGroupGuid();
		/// <summary>
		/// Guids of Groups managed by the given user.
		/// </summary>
		string[] GetManagedGroupsGuids( string userGuid );
	}
}
