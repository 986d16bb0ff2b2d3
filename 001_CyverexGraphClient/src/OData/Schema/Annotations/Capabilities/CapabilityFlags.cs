/*
 * Bit flags for OData capabilities, which can be combined with the | operator.
 */
using System;

namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    /// <summary>
    /// The long base type is needed because the last three members lie past bit 31; for example,
    /// 0x1000000000000 is bit 48.
    /// </summary>
    [Flags]
    public enum CapabilityFlags : long
    {
        None = 0,
        ChangeTracking = 0x0001,
        Filterable = 0x0002,
        Sortable = 0x0004,
        Navigateable = 0x0008,
        Expand = 0x0010,
        Insert = 0x0020,
        Update = 0x0040,
        Delete = 0x0080,
        Top = 0x0200,
        Skip = 0x0400,
        Count = 0x0800,
        MsGraphSelectable = 0x1000000000000,
        MsGraphReferenceable = 0x2000000000000,
        CGraphGetOnPostSetSupported = 0x0010000000000000
    }
}
