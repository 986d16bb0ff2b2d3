/*
 * Maps a GraphObject to a GraphObject using a parameter value. Only the synchronous form also
 * takes a key.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IGraphConverter
    {
        GraphObject Convert(GraphObject item, object parameterValue, string key);

        Task<GraphObject> ConvertAsync(GraphObject item, object parameterValue);
    }
}
