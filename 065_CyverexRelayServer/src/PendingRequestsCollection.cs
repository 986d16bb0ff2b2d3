using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Cyverex.RelayServer;

internal class PendingRequestsCollection<T>
{
    private readonly object _lock = new object();
    private readonly ConcurrentDictionary<string, T> _pendingRequests = new(StringComparer.InvariantCultureIgnoreCase);
    private readonly List<string> _newlyAddedRequests = new();
    private volatile int _newlyAddedRequestCount;

    public void Add(string id, T request)
    {
        lock (_lock)
        {
            _pendingRequests.TryAdd(id, request);
            _newlyAddedRequests.Add(id);
            _newlyAddedRequestCount = _newlyAddedRequests.Count;
        }
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            _pendingRequests.TryRemove(id, out var _);
            _newlyAddedRequests.Remove(id);
            _newlyAddedRequestCount = _newlyAddedRequests.Count;
        }
    }

    public bool TryGetRequest(string id, [MaybeNullWhen(false)] out T request) => _pendingRequests.TryGetValue(id, out request);

    public string[] TakeNewIds(int maxCount)
    {
        lock (_lock)
        {
            var requests = _newlyAddedRequests.Take(maxCount).ToArray();
            _newlyAddedRequests.RemoveRange(0, requests.Length);
            _newlyAddedRequestCount = _newlyAddedRequests.Count;
            return requests;
        }
    }

    public bool NewItemsExist => _newlyAddedRequestCount > 0;
}
