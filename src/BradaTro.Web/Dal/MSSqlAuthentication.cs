/*
 * Lists four MSSql authentication modes with explicit values zero through three.
 */
namespace BradaTro.Dal
{
	public enum MSSqlAuthentication
	{
		SqlServer = 0,
		WindowsProcess = 1,
		WindowsImpersonation = 2,
		WindowsCredentials = 3
	}
}
