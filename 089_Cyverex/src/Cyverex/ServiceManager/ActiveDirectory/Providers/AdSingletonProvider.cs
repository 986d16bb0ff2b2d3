using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers;

/// <summary>
/// Singleton provider for ActiveDirectory.
/// </summary>
internal sealed class AdSingletonProvider : BaseSingletonProvider
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AdSingletonProvider"/> class.
    /// </summary>
    public AdSingletonProvider()
        : base("msAd", CreateInstance())
    {
    }

    /// <summary>
    /// The root entry is built once and handed to the base provider, marked builtIn with the
    /// well-known root id and the same "msAd" name as the provider key.
    /// </summary>
    private static singletonEntity CreateInstance()
        => new msAdRoot
        {
            id = WellKnownId.MsAdRoot.ToString(),
            objectName = "msAd",
            builtIn = true
        };
}
