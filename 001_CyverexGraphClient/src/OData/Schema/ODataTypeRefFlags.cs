/*
 * Type reference trait bits; UnicodeString and EnumFlags are aliases that share the values 4 and 8
 * with Unicode and Flags.
 */
using System;

namespace Cyverex.Graph.Client.OData.Schema
{
    [Flags]
    public enum ODataTypeRefFlags
    {
        None = 0,
        Nullable = 1,
        Collection = 2,
        Unicode = 4,
        Flags = 8,
        Navigation = 16,
        UnicodeString = Unicode,
        EnumFlags = Flags
    }
}
