namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// Manages ntdsutil.exe invocation.
/// </summary>
public interface INtdsUtilService
{
    /// <summary>
    /// Initiates partial authoritative restore.
    /// </summary>
    /// <param name="subtree">
    /// The subtree to restore (DN path).
    /// </param>
    /// <param name="versionIncrement">
    /// The version increment.
    /// </param>
    /// <returns>
    /// Messages if any, otherwise null.
    /// </returns>
    string PartialAuthoritativeRestore(string subtree, long versionIncrement);

    /// <summary>
    /// Invokes ntdsutil.exe
    /// </summary>
    /// <param name="timeout">
    /// The execution timeout.
    /// </param>
    /// <param name="commands">
    /// The commands.
    /// </param>
    /// <returns>
    /// Output if any.
    /// </returns>
    string Invoke(int timeout, params string[] commands);
}
