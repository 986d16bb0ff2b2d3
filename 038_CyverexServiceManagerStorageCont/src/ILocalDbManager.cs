/*
 * Contract for a LocalDB instance. It reports state flags and names for its own and a shared
 * instance, and it starts, stops, creates and deletes the instance.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface ILocalDbManager
{
    bool Configured { get; }
    bool Shared { get;}
    string Instance { get; }
    string SharedInstance { get; }
    bool InstanceExists { get; }
    bool InstanceRunning { get; }

    void StartInstance();
    void StopInstance();
    Task CreateInstanceAsync();
    /// <summary>
    /// Leaves the files in place unless deleteFiles is true.
    /// </summary>
    void DeleteInstance(bool deleteFiles = false);
    InstanceInfo GetInstanceInfo();
    bool IsUpgradeAvailable();
}
