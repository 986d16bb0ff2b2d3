/*
 * Wraps another graph enumerator and lets subclasses turn each inner item into zero or more items
 * through TransformAsync. The default passes each item through unchanged. Links, paging and page
 * handlers are forwarded to the inner enumerator. MoveNextAsync first serves items left over from
 * the last transform, then pulls inner items until one transforms into a non-empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Contracts.SearchResults;

public abstract class FilterEnumerator(IGraphEnumerator inner) : IGraphEnumerator {
    private List<GraphObject> _currentTransformed = [];
    private GraphObject _currentItem;
    private int _currentTransformedIndex;

    public GraphObject Current => _currentItem;

    public bool LastPage => inner.LastPage;

    public IEnumerable<PageHandler> PageHandlers => inner?.PageHandlers;

    public string GetDeltaLink() {
        return inner.GetDeltaLink();
    }

    public string GetNextLink() {
        return inner.GetNextLink();
    }

    public Task NextPageAsync() {
        return inner.NextPageAsync();
    }

    public void Reset() {
        inner.Reset();
        // Clearing the buffer keeps items transformed before the inner reset from being served
        // again.
        _currentTransformed = [];
        _currentTransformedIndex = 0;
    }

    public async Task<bool> MoveNextAsync() {
        List<GraphObject> result;

        do {
            // Example with 3 buffered items: index 0 is served when the list is stored, then 1 and
            // 2 come from here. At index 2 the test 2 < 2 fails, so the next inner item is pulled.
            // With the initial empty list the bound is -1, so the first call always goes to the
            // inner enumerator.
            if (_currentTransformedIndex < _currentTransformed.Count - 1) {
                _currentTransformedIndex++;
                _currentItem = _currentTransformed[_currentTransformedIndex];
                return true;
            }

            if (!await inner.MoveNextAsync())
                return false;

            // A null or empty result skips that inner item, and the loop keeps pulling until one
            // yields items or the inner enumerator ends.
            result = await TransformAsync(inner.Current);
        } while (result == null || !result.Any());
        
        _currentTransformed = result;
        _currentTransformedIndex = 0;
        _currentItem = _currentTransformed[_currentTransformedIndex];
        return true;
    }

    protected virtual Task<List<GraphObject>> TransformAsync(GraphObject item) {
        return Task.FromResult(new List<GraphObject> {item});
    }

    public void SetPageReadHandler(PageHandler handler) {
        inner.SetPageReadHandler(handler);
    }

    public void RemovePageReadHandler(PageHandler handler) {
        inner.RemovePageReadHandler(handler);
    }
}
