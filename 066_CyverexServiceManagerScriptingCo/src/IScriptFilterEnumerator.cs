using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;

namespace Cyverex.ServiceManager.Scripting.Contracts
{
    /// <summary>
    /// Represents a cursor that fetches repository objects in range and applies scripts filtering for them.
    /// </summary>
    public interface IScriptFilterEnumerator : IGraphEnumerator
    {
        /// <summary>
        /// Initialize script filter with a range of filter scripts to execute on each item.
        /// </summary>
        Task Init(IEnumerable<script> scripts);

        /// <summary>
        /// Gets the original object before it was transformed by the filter scripts.
        /// </summary>
        /// <param name="transformed">The object that the filter scripts operated upon.</param>
        /// <returns>The full object from the repository.</returns>
        GraphObject GetOriginalObject(GraphObject transformed);
    }
}
