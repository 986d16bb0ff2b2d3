/*
 * Enumerator with no results: MoveNextAsync returns false, LastPage is true, both links are null
 * and Current throws InvalidOperationException.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults;

internal sealed class EmptySearchResultsEnumerator : GraphEnumerator
{
    public EmptySearchResultsEnumerator()
    {
    }
    /// <inheritdoc/>
    public override bool LastPage => true;
    /// <inheritdoc/>
    public override GraphObject Current => throw new InvalidOperationException();
    /// <inheritdoc/>
    public override string GetNextLink() => null;
    /// <inheritdoc/>
    public override string GetDeltaLink() => null;
    /// <inheritdoc/>
    public override Task<bool> MoveNextAsync() => Task.FromResult(false);
    /// <inheritdoc/>
    public override void Reset()
    {
    }

    /// <inheritdoc/>
    protected override Task<IEnumerable<GraphObject>> ReadPageAsync()
    {
        // The inherited NextPageAsync calls this first, so it throws before any page handler runs.
        throw new InvalidOperationException();
    }
    /// <inheritdoc/>
    public override void SetPageReadHandler(PageHandler handler)
    {
        // The handler members only pass through to GraphEnumerator, so registration keeps its
        // rules even though handlers here are never invoked.
        base.SetPageReadHandler(handler);
    }
    /// <inheritdoc/>
    public override void RemovePageReadHandler(PageHandler handler)
    {
        base.RemovePageReadHandler(handler);
    }

    /// <inheritdoc/>
    protected override Task OnPageReadAsync(IEnumerable<GraphObject> page)
    {
        return base.OnPageReadAsync(page);
    }
}
