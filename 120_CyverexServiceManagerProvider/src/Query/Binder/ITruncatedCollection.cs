/*
 * Exposes an enumerable's page size and whether its results were truncated.
 */
using System.Collections;

namespace Cyverex.ServiceManager.Provider.Query.Binder
{
    public interface ITruncatedCollection : IEnumerable
    {
        int PageSize { get; }
        bool IsTruncated { get; }
    }
}
