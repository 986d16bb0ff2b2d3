using System;

namespace Cyverex.PolicyManager
{
    /// <summary>Which usage records a service adoption search takes: service usage, Office ProPlus usage, or both.</summary>
    [Flags]
    public enum UsageType
    {
        None = 0,
        Service = 1,
        ProPlus = 2,
        All = Service | ProPlus
    }
}
