using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

/// <summary>
/// The central object handling database connections.
/// </summary>
public interface IDatabaseConnectionService
{
    /// <summary>
    /// Creates a <see cref="SqlConnection" /> to target storage.
    /// </summary>
    /// <param name="storage">The target storage.</param>
    /// <param name="timeout">The timeout.</param>
    /// <returns>The <see cref="SqlConnection" />.</returns>
    SqlConnection Open(string storage = null, int? timeout = null);

    /// <summary>
    /// Creates a <see cref="SqlConnection" /> to target storage asynchronously.
    /// </summary>
    /// <param name="storage">The target storage.</param>
    /// <param name="timeout">The optional timeout.</param>
    /// <returns>An <see cref="SqlConnection" />.</returns>
    Task<SqlConnection> OpenAsync(string storage = null, int? timeout = null);

    /// <summary>
    /// Creates a <see cref="SqlConnection" /> to master database in storage asynchronously.
    /// </summary>
    /// <param name="storage">The target storage.</param>
    /// <param name="timeout">The optional timeout.</param>
    /// <returns>An <see cref="SqlConnection" />.</returns>
    Task<SqlConnection> OpenMasterAsync(string storage = null, int? timeout = null);

    /// <summary>
    /// Open a connection from full connection string.
    /// </summary>
    /// <param name="connectString">The connection string to use.</param>
    /// <returns>A sql connection.</returns>
    Task<SqlConnection> OpenConnectionStringAsync(string connectString);

    /// <summary>
    /// Gets the database settings for the target storage.
    /// </summary>
    /// <param name="storage">The storage to use.</param>
    /// <returns>The DB settings.</returns>
    DataBaseSettings GetSettings(string storage = null);

    /// <summary>
    /// Registers a database into the service.
    /// </summary>
    /// <param name="storage">The storage alias.</param>
    /// <param name="settings">The database settings.</param>
    void RegisterStorage(string storage, DataBaseSettings settings);

    /// <summary>
    /// Sets the app name in the database connection info.
    /// </summary>
    /// <param name="appName">The app name to use.</param>
    void SetAppName(string appName);

    /// <summary>
    /// Creates a connection builder from a storage.
    /// </summary>
    /// <param name="storage">The database storage to use.</param>
    /// <returns>The connection builder.</returns>
    SqlConnectionStringBuilder CreateBuilder(string storage = null);

    /// <summary>
    /// Determines if the database is in LocalDB.
    /// </summary>
    /// <param name="storage">The storage to check.</param>
    /// <returns>
    ///   <c>true</c> is the storage is hosted locally, otherwise returns <c>false</c>.
    /// </returns>
    bool IsLocalDB(string storage = null);

    /// <summary>
    /// Gets the connection information for the current storage.
    /// </summary>
    /// <param name="storage">The storage to use.</param>
    /// <returns>An instance of the database connection information object.</returns>
    DatabaseConnectionInfo GetConnectionInfo(string storage = null);

    /// <summary>
    /// Gets the data source name.
    /// </summary>
    /// <param name="storage">The storage to use.</param>
    /// <returns>The data source name.</returns>
    string GetDataSourceName(string storage = null);

    /// <summary>
    /// Updates the default connection string.
    /// </summary>
    /// <param name="connectionString">The connection string to use.</param>
    void UpdateConnectionString(string connectionString);

    /// <summary>
    /// Persists the settings.
    /// </summary>
    /// <param name="settings">The settings to use.</param>
    void PersistSettings(DataBaseSettings settings);
}
