/*
 * Numbers generic DAL errors: Empty is zero and every other member lies in the contiguous range
 * 7301 to 7314.
 */
namespace BradaTro.Exceptions
{
  /// <summary>
  /// Generic DAL error enumeration.
  /// </summary>
  public enum DalError
  {
    Empty = 0,
		
    Unknown =  7301,

    FactoryFailed =  7302,

    BuilderNotFound = 7303,

    BuilderFailed = 7304,

    ConnectionFailed = 7305,

    QueryFailed = 7306,

    Timeout = 7307,

    AccessDenied = 7308,

    IncompatibleVersion = 7309,

    /// <summary>
    /// This is the only member named in upper case.
    /// </summary>
    CONFIGURATION_INVALID = 7310,

    XmlConfigurationError = 7311,

    TestFailed = 7312,

    GetStatsFailed = 7313,

    ReEncryptionDataFoundOnDatabase = 7314
  }
}
