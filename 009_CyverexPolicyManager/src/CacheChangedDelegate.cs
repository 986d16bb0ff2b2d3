using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    /// <summary>Raised by the DB manager when a cached part of the configuration changed.</summary>
    public delegate void CacheChangedDelegate(ResetCacheEnum type);
}
