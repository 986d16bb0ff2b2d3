/*
 * Property trait bits; the three extension kinds start at bit 20 (0x100000), well apart from
 * Navigation and ContainsTarget.
 */
using System;

namespace Cyverex.Graph.Client.OData.Schema
{
    [Flags]
    public enum ODataPropertyFlags
    {
        None = 0,
        Navigation = 0x0001,
        ContainsTarget = 0x0002,
        Extension = 0x100000,
        ExtensionProperty = 0x200000,
        AADExtensionProperty = 0x400000
    }
}
