/*
 * Declares the lookups for Person and Group records: search by query, open by ID, resolve by user
 * name, group name or email, and move between users and their groups.
 */
namespace BradaTro.Ada.DE
{
	public interface IAdaEngine
	{
		BradaTro.Ada.DE.Person[] FindPerson( string sQuery );
		BradaTro.Ada.DE.Person OpenPerson( string sID );
		BradaTro.Ada.DE.Group[] GetGroupsOfUser( BradaTro.Ada.DE.Person person );
		BradaTro.Ada.DE.Group[] FindGroup( string sQuery );
		BradaTro.Ada.DE.Group OpenGroup( string sID );
		BradaTro.Ada.DE.Person[] GetGroupMembers( BradaTro.Ada.DE.Group group );
		/// <summary>
		/// Returns an array, so one email address may resolve to several people.
		/// </summary>
		BradaTro.Ada.DE.Person[] ResolveEmail( string sEmail );
		BradaTro.Ada.DE.Person ResolveUser( string sUserName );
		BradaTro.Ada.DE.Group ResolveGroup( string sGroupName );
		bool IsUserInGroup( string sUserID, string sGroupID );
	}
}
