namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// Manages file replication service.
/// </summary>
public interface IFileReplicationService
{
    /// <summary>
    /// Stops file replication service.
    /// </summary>
    void Stop();

    /// <summary>
    /// Starts file replication service.
    /// </summary>
    void Start();

    /// <summary>
    /// Gets the name of the service.
    /// </summary>
    string GetName();

    /// <summary>
    /// Marks SYSVOL root as authoritative.
    /// </summary>
    /// <returns>
    /// True, if success, otherwise false.
    /// </returns>
    bool MakeAuthoritative();

    /// <summary>
    /// Marks SYSVOL root as non-authoritative.
    /// </summary>
    /// <returns>
    /// True, if success, otherwise false.
    /// </returns>
    bool MakeNonAuthoritative();

    /// <summary>
    /// Gets the local path for SYSVOL.
    /// </summary>
    string GetSysvolRootPath();

    /// <summary>
    /// Updates a replica set subscription.
    /// </summary>
    /// <param name="rootPath">
    /// The root path for the subscription.
    /// </param>
    bool UpdateSubscription(string rootPath);
}
