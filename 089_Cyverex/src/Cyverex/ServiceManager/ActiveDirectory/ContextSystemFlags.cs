using System;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    /// <summary>
    /// Bit flags describing a naming context; several can be set together.
    /// </summary>
    [Flags]
    internal enum ContextSystemFlags
    {
        // is NC root?
        NC = 0x00000001,
        // is NC root for default domain?
        DOMAIN = 0x00000002,
        // is NC replicated by GC?
        NOT_GC_REPLICATED = 0x00000004
    }
}
