using System.Collections;

namespace Cyverex.ServiceManager.Provider.Query.Binder
{
    /// <summary>
    /// Returns the total count of search results, if %24count query option or only count value is specified
    /// </summary>
    internal interface ICountOptionCollection : IEnumerable
    {
        /// <summary>
        /// The total count of search results.
        /// </summary>
        long? TotalCount { get; }
    }
}
