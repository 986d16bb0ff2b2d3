using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// GetPathAsync and CreateAsync change stored configuration as well as returning or creating. Call
/// them only when those updates are wanted.
/// </summary>
public interface IDatabaseService
{
    Task CheckConnectionAsync(int timeout, bool accessMaster = true);

    Task<bool> IsPresentAsync(string databaseName);

    /// <summary>
    ///     returns path without file name, renewing IServiceConfiguration.DatabaseServer if it's localhost
    /// </summary>
    Task<string> GetPathAsync(string databaseName);

    /// <summary>
    ///     Creates database and stores db path in Services.Instance.StartupProperties
    /// </summary>
    Task CreateAsync(string databaseName, string dbFileName);

    Task AttachAsync(string databaseName, string dbFileName);

    Task DetachAsync(string databaseName);

    Task DeleteAsync(string databaseName);

    Task SetIsolationAsync(string databaseName);
}
