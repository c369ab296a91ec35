namespace BradaTro.Dal
{
  /// <summary>
  /// Contract for a test interface.
  /// </summary>
  public interface IDalTest
  {
    /// <summary>
    /// Launch any test in the tunnel.
    /// </summary>
    void Test();

    /// <summary>
    /// Tests archiving.
    /// </summary>
    void TestArchiving();

    /// <summary>
    /// Tests browsing.
    /// </summary>
    void TestBrowsing();

    /// <summary>
    /// Retrieves statistics that alow you to determine load level.
    /// </summary>
    /// <returns>Statistics bag</returns>
    DalStats GetStatistics();
  }
}
