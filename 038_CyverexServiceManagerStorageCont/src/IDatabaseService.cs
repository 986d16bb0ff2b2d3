namespace Cyverex.ServiceManager.Storage.Contracts
{
    #region Usings Directives

    using System.Threading.Tasks;

    #endregion
    
    /// <summary>
    /// Service for accessing a database
    /// </summary>
    public interface IDatabaseService
    {
        /// <summary>
        /// Check if the <see cref="DataBaseSettings">current connection</see> is up and running.
        /// </summary>
        /// <param name="timeout">The timeout for the connection request</param>
        /// <param name="accessMaster">
        /// If we should use the master db or the specified one to access the sql server
        /// non existing database connection will be checked only accessing the master DB.
        /// </param>
        Task CheckConnectionAsync(int timeout, bool accessMaster = true);

        /// <summary>
        /// Check if a database with the specified name exists.
        /// </summary>
        /// <param name="databaseName">The database name to check.</param>
        /// <returns>Returns true if is present, otherwise false.</returns>
        Task<bool> IsPresentAsync(string databaseName);

        /// <summary>
        /// Gets the full filesystem path of a particular database on the connection's server.
        /// </summary>
        /// <param name="databaseName">The database to check against.</param>
        /// <returns>Returns the full path of the database.</returns>
        Task<string> GetPathAsync(string databaseName);

        /// <summary>
        /// Create a database asynchronous.
        /// </summary>
        /// <param name="databaseName">The database name to create.</param>
        /// <param name="dbFileName">The filesystem location for the database.</param>
        Task CreateAsync(string databaseName, string dbFileName);

        /// <summary>
        /// Attach a database asynchronous.
        /// </summary>
        /// <param name="databaseName">The database name to attach.</param>
        /// <param name="dbFileName">The filesystem location for the database.</param>
        Task AttachAsync(string databaseName, string dbFileName);

        /// <summary>
        /// Detach a database asynchronous.
        /// </summary>
        /// <param name="databaseName">The database name to detach.</param>
        Task DetachAsync(string databaseName);

        /// <summary>
        /// Drop/delete database asynchronous.
        /// </summary>
        /// <param name="databaseName">The database name to drop/delete.</param>
        Task DeleteAsync(string databaseName);

        /// <summary>
        /// Set the specified databse in single user mode asynchronous.
        /// </summary>
        /// <param name="databaseName">The database name to set in single user mode.</param>
        Task SetIsolationAsync(string databaseName);
    }
}
