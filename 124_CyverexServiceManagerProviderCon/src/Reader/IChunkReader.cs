/*
 * Declares a reader that fetches GraphObjects for a set of ids under base paths, matched on a
 * named id property and narrowed by an extra filter.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.Reader
{
    public interface IChunkReader
    {
        Task<IEnumerable<GraphObject>> ReadAsync(
            string[] basePath,
            IEnumerable<string> ids,
            string idProperty,
            string extraFilter,
            IEnumerable<string> requestedProps = null,
            ExecutionFlow flow = ExecutionFlow.SystemPolicies);
        /// <summary>
        /// Takes the same inputs, but results go to the receiver action and the task carries no
        /// value.
        /// </summary>
        Task ReadAsync(
            string[] basePath,
            IEnumerable<string> ids,
            string idProperty,
            Action<IEnumerable<GraphObject>> receiver,
            string extraFilter,
            IEnumerable<string> requestedProps = null,
            ExecutionFlow flow = ExecutionFlow.SystemPolicies);
    }
}
