using BradaTro.Ada.Security;

namespace BradaTro.Dal
{
  /// <summary>
  /// Used to retrieve the token of a user.
  /// </summary>
  /// <param name="userName">User name</param>
  public delegate AdaToken HashCallbackDelegate(string userName);
}
