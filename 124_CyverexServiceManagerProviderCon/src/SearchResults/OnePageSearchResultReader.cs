/*
 * Drains an IGraphEnumerator into a list once and then serves later calls from that buffer.
 * ToListAsync resets the enumerator, reads until MoveNextAsync returns false and marks the buffer
 * loaded. FirstOrDefaultAsync uses the buffer when it is loaded; otherwise it resets and reads
 * just one item without buffering it. The links come from the inner enumerator.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults;

public sealed class OnePageSearchResultReader : IOnePageSearchResultReader
{
    private readonly List<GraphObject> buffer;
    private readonly IGraphEnumerator innerEnumerator;
    private bool loaded;

    public OnePageSearchResultReader(IGraphEnumerator innerEnumerator)
    {
        EnsureThat.EnsureArg.IsNotNull(innerEnumerator);
        this.innerEnumerator = innerEnumerator;
        buffer = new List<GraphObject>();
    }

    /// <inheritdoc/>
    public string GetNextLink()
    {
        return innerEnumerator.GetNextLink();
    }

    /// <inheritdoc/>
    public string GetDeltaLink()
    {
        return innerEnumerator.GetDeltaLink();
    }

    /// <inheritdoc/>
    public async Task<GraphObject> FirstOrDefaultAsync()
    {
        if (loaded)
        {
            return buffer.FirstOrDefault();
        }

        innerEnumerator.Reset();

        if (await innerEnumerator.MoveNextAsync())
        {
            return innerEnumerator.Current;
        }

        return null;
    }
    /// <inheritdoc/>
    public async Task<List<GraphObject>> ToListAsync()
    {
        // The same list instance is returned each time, so changes a caller makes show in later
        // calls.
        if (loaded) return buffer;

        innerEnumerator.Reset();
        while (await innerEnumerator.MoveNextAsync())
        {
            buffer.Add(innerEnumerator.Current);
        }

        loaded = true;
        return buffer;
    }
}
