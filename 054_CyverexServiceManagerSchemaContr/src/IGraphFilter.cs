/*
 * Tests a GraphObject against a parameter value. Only the synchronous form also takes a key.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IGraphFilter
    {
        bool Predicate(GraphObject item, object parameterValue, string key);

        Task<bool> PredicateAsync(GraphObject item, object parameterValue);
    }
}
