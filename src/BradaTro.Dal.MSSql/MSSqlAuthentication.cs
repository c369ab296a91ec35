namespace BradaTro.Dal
{
	/// <summary>
	/// SqlServer authentication options
	/// </summary>
	public enum MSSqlAuthentication
	{
        /// <summary>
        /// SQL Server memberships authentication
        /// </summary>
        SqlServer = 0,
        /// <summary>
        /// Active windows user authentication
        /// </summary>
        WindowsProcess = 1,
        /// <summary>
        /// Impersonates active user using browser authentication
        /// </summary>
		WindowsImpersonation = 2,
        /// <summary>
        /// Impersonates user using windows authentication and crecendials provided
        /// </summary>
		WindowsCredentials = 3
	}
}
