using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.Agent.ForestRecovery;

/// <summary>
/// The storage paths' helpers of the service's PathUtils (which take both '/' and '\' and URLs) in
/// the extension form the agent's storage code calls them in.
/// </summary>
public static class PathExtensions
{
    public static string PathGetDirectoryName(this string path) => PathUtils.PathGetDirectoryName(path);

    public static string PathCombine(this string first, string second) => PathUtils.PathCombine(first, second);
}
