/*
 * Adds one call to the page reader that returns a single list of GraphObjects.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.Reader
{
    public interface IGraphReader : IPageReader
    {
        public Task<IList<GraphObject>> ReadAllAsync();
    }
}
