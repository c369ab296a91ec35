/*
 * Declares the contract for a database access tunnel: threads, messages, bodies, raw sources,
 * queries, statistics, maintenance and user provisioning. Most read operations come in pairs, one
 * taking an array of AdaToken and one taking a single faToken. Paged reads take a page number and
 * a page size, and return the overall count through an out parameter.
 */
using System;
using System.IO;

using BradaTro.Ada.Security;

namespace BradaTro.Dal
{
  /// <summary>
  /// Contract for a database access tunnel.
  /// </summary>
  public interface IDalConnection
  {
    #region Database instance

    int GetDatabaseId();

    #endregion Database instance

    #region Threads

    /// <summary>
    /// Returns one page of threads, with the count across all pages in total.
    /// </summary>
    DalThreadsCollection GetThreads(
      int pageNumber, 
      int pageSize, 
      AdaToken[] tokens, 
      out int total);

    DalThreadsCollection GetThreads(
      int pageNumber, 
      int pageSize, 
      AdaToken faToken, 
      out int total);

    #endregion Threads

    #region Messages

    DalMessagesDataSet GetMessagesDS(
      int threadId, 
      AdaToken[] tokens);

    DalMessagesDataSet GetMessagesDS(
      int threadId, 
      AdaToken faToken);

    DalMessage GetMessage(
      int messageId, 
      AdaToken[] tokens);

    DalMessage GetMessage(
      int messageId, 
      AdaToken faToken);

    /// <summary>
    /// Besides the stream, the body descriptor comes back through the out parameter body.
    /// </summary>
    Stream GetBodyStream(
      int messageId, 
      AdaToken[] tokens,
      out DalBody body);

    Stream GetBodyStream(
      int messageId, 
      AdaToken faToken,
      out DalBody body);

    /// <summary>
    /// Alongside the stream, the compressed flag and a signature string come back as out
    /// parameters.
    /// </summary>
    Stream GetSourceStream(
      int messageId, 
      AdaToken[] tokens,
      out bool compressed,
      out string signature);

    Stream GetSourceStream(
      int messageId, 
      AdaToken faToken,
      out bool compressed,
      out string signature);

    #endregion Messages

    #region Queries


    /// <summary>
    /// Filters by the clauses, sorts on sortColumn (descending when sortDesc is true) and returns
    /// one page, with total counting across all pages.
    /// </summary>
    DalSimpleMessagesCollection PerformQuery(
      DalClause[] clauses,
      string sortColumn, 
      bool sortDesc,
      int pageNumber,
      int pageSize,
      AdaToken[] tokens,
      out int total);

    DalSimpleMessagesCollection PerformQuery(
      DalClause[] clauses,
      string sortColumn, 
      bool sortDesc,
      int pageNumber,
      int pageSize,
      AdaToken faToken,
      out int total);

    /// <summary>
    /// Lists the clause type names the PerformQuery overloads can be given.
    /// </summary>
    string[] GetSupportedClauseTypes();

    #endregion Queries

    #region Statistics

    int GetMessagesCount(string email, AdaToken token);

    DalMessagesCountCollection GetMessagesCount(AdaToken[] tokens);

    DalMessagesCountCollection GetMessageCountTotal(AdaToken faToken);

    #endregion Statistics

    #region Maintenance

    void Maintenance(TimeSpan timeout);

    bool SetupFullTextIndex();

    /// <summary>
    /// The delegate maps a user name to that user's AdaToken.
    /// </summary>
    void UpdateTokens(HashCallbackDelegate hashProvider);

    #endregion Maintenance

    #region Users provisioning

    void CreateArchivingUser(string login, string password);

    void CreateBrowsingUser(string login, string password);

    #endregion Users provisioning
  }
}
