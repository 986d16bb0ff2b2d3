using System;

namespace Cyverex.PolicyManager.DB.ServiceAdoption
{
    /// <summary>A search column's index: none, an index, or an index over the rows where the column is not null.</summary>
    [Flags]
    internal enum SearchColumnFlags : long
    {
        None = 0,
        Indexed = 1,
        IndexedNotNull = 2
    }
}
