/*
 * Presents an in-memory sequence as a single page. The first MoveNextAsync calls NextPageAsync,
 * whose ReadPageAsync creates the inner enumerator and returns the whole sequence to the page
 * handlers; later calls only advance that enumerator. The next and delta links are fixed at
 * construction and returned as given.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults;

public class CollectionSearchResultsEnumerator : GraphEnumerator
{
    private readonly IEnumerable<GraphObject> innerResults;
    private readonly string nextLink;
    private readonly string deltaLink;
    /// <summary>
    /// Null until the page is read; IsInitialized uses it as the read flag.
    /// </summary>
    private IEnumerator<GraphObject> innerEnumerator;

    public CollectionSearchResultsEnumerator(IEnumerable<GraphObject> innerResults)
    {
        EnsureThat.EnsureArg.IsNotNull(innerResults);
        this.innerResults = innerResults;
        innerEnumerator = null;
    }

    public CollectionSearchResultsEnumerator(IEnumerable<GraphObject> innerResults, string nextLink) : this(innerResults)
    {
        this.nextLink = nextLink;
    }

    public CollectionSearchResultsEnumerator(IEnumerable<GraphObject> innerResults, string nextLink, string deltaLink) : this(innerResults, nextLink)
    {
        this.deltaLink = deltaLink;
    }

    /// <inheritdoc/>
    public override bool LastPage => true;
    /// <inheritdoc/>
    public override GraphObject Current => innerEnumerator?.Current;

    /// <inheritdoc/>
    public override string GetNextLink()
    {
        return nextLink;
    }

    /// <inheritdoc/>
    public override string GetDeltaLink()
    {
        return deltaLink;
    }

    /// <inheritdoc/>
    public override async Task<bool> MoveNextAsync()
    {
        if (!IsInitialized())
        {
            await NextPageAsync();
        }

        return innerEnumerator.MoveNext();
    }

    /// <inheritdoc/>
    protected override Task<IEnumerable<GraphObject>> ReadPageAsync()
    {
        if (IsInitialized())
        {
            // There is only one page, so NextPageAsync succeeds once and throws on any later call.
            throw new NotSupportedException();
        }
        innerEnumerator = innerResults.GetEnumerator();
        return Task.FromResult(innerResults);
    }

    /// <inheritdoc/>
    public override void Reset()
    {
        // Does nothing before the first read; afterwards it delegates to the inner enumerator's
        // Reset, and page handlers are not notified again.
        innerEnumerator?.Reset();
    }

    private bool IsInitialized()
    {
        return innerEnumerator != null;
    }
}
