using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Office365.Contracts;

/// <summary>
/// Short forms of the Graph client calls: query options listed one by one (or none), and a patch whose answer is
/// not read.
/// </summary>
public static class GraphClientExtension
{
    public static Task<T> GetEntityAsync<T>(this IGraphClient client, string relativePath, params QueryOption[] options)
    {
        return client.GetEntityAsync<T>(relativePath, (IEnumerable<QueryOption>)options);
    }

    public static Task<GraphSearchResponse<T>> GetEntitiesAsync<T>(this IGraphClient client, string relativePath,
        params QueryOption[] options)
    {
        return client.GetEntitiesAsync<T>(relativePath, (IEnumerable<QueryOption>)options);
    }

    public static Task PatchAsync(this IGraphClient client, string path, object data)
    {
        return client.PatchAsync<object>(path, data);
    }
}
