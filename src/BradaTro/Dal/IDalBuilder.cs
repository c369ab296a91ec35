namespace BradaTro.Dal
{
  /// <summary>
  /// Contract for an initialisable, connection-instanciable object.
  /// </summary>
  public interface IDalBuilder
  {
    /// <summary>
    /// Initializes builder using a configuration directory.
    /// </summary>
    /// <param name="configDir">Configuration directory</param>
    /// <returns>True =success, False = failure</returns>
    bool Init(string configDir);

    /// <summary>
    /// Instanciate a new connection.
    /// </summary>
    /// <returns>Connection created</returns>
    IDalConnection CreateConnection(string configuration, int databaseId);

    /// <summary>
    /// Instanciate a new test connection.
    /// </summary>
    /// <returns>Test tunnel created</returns>
    IDalTest CreateTest(string configuration);
  }
}
