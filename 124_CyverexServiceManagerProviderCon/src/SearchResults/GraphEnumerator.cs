/*
 * Base for paged enumerators: a subclass supplies ReadPageAsync, and NextPageAsync reads one page
 * and hands it to each registered page handler in registration order.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults;

public abstract class GraphEnumerator : IGraphEnumerator
{
    /// <summary>
    /// Created on the first registration; until then PageHandlers returns null.
    /// </summary>
    private List<PageHandler> handlers;

    /// <inheritdoc/>
    public virtual GraphObject Current { get; protected set; }
    /// <inheritdoc/>
    public virtual bool LastPage { get; protected set; }
    /// <inheritdoc/>
    public IEnumerable<PageHandler> PageHandlers => handlers;

    /// <inheritdoc/>
    public abstract string GetDeltaLink();
    /// <inheritdoc/>
    public abstract string GetNextLink();
    /// <inheritdoc/>
    public abstract Task<bool> MoveNextAsync();
    /// <inheritdoc/>
    public virtual async Task NextPageAsync()
    {
        var page = await ReadPageAsync();
        await OnPageReadAsync(page);
    }

    /// <inheritdoc/>
    public virtual void SetPageReadHandler(PageHandler handler)
    {
        // A handler already in the list is not added a second time.
        if (handlers == null)
        {
            handlers = new List<PageHandler>();
        }
        else if (handlers.Contains(handler))
        {
            return;
        }
        handlers.Add(handler);
    }

    /// <inheritdoc/>
    public virtual void RemovePageReadHandler(PageHandler handler)
    {
        handlers?.Remove(handler);
    }

    /// <inheritdoc/>
    public abstract void Reset();

    protected abstract Task<IEnumerable<GraphObject>> ReadPageAsync();

    protected GraphEnumerator()
    {
    }

    protected virtual async Task OnPageReadAsync(IEnumerable<GraphObject> page)
    {
        if (handlers == null) return;
        // A null page is passed to handlers as an empty sequence, so handlers never receive null.
        page ??= Enumerable.Empty<GraphObject>();

        foreach (var handler in handlers)
        {
            // Exceptions from a handler are discarded, so later handlers still run and
            // NextPageAsync does not fail because of them.
            try
            {
                await handler(page, this);
            }
            catch (Exception)
            {
            }
        }

    }
}
