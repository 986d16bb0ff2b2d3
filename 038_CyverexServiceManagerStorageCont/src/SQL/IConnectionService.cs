/*
 * Opens SQL Server connections and exposes settings for named storages, in synchronous and
 * asynchronous forms with an optional timeout; OpenConnectionStringAsync takes a connection string
 * directly.
 */
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public interface IConnectionService
{
  SqlConnection Open(string storage = null, int? timeout = null);

  Task<SqlConnection> OpenAsync(string storage = null, int? timeout = null);

  Task<SqlConnection> OpenMasterAsync(string storage = null, int? timeout = null);

  Task<SqlConnection> OpenConnectionStringAsync(string connectString);

  DataBaseSettings GetSettings(string storage = null);

  /// <summary>
  /// Associates settings with a storage name, the value the other members accept as their storage
  /// argument.
  /// </summary>
  void RegisterStorage(string storage, DataBaseSettings settings);

  void SetAppName(string appName);

  SqlConnectionStringBuilder CreateBuilder(string storage = null);

  bool IsLocalDB(string storage = null);

  string GetDataSourceName(string storage = null);
}
