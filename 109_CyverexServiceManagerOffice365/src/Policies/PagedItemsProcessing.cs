/*
 * Batches items from many parents into fixed-size pages for a processing callback. Each parent is
 * handed back with its items through an output callback once all of its items are processed.
 * AddAsync queues a parent's items and processes every full page, while FlushAllAsync processes
 * what remains as one short page and must be called last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;

namespace Cyverex.ServiceManager.Office365.Policies;

internal class PagedItemsProcessing<ParentType, ItemType>
{
    private readonly int _pageSize;

    private readonly List<ParentItemData> _parentItems = new();
    private readonly List<WrappedItem> _items = new();
    private readonly Func<IEnumerable<ItemType>, Task> _processAction;
    private readonly Func<ParentType, IEnumerable<ItemType>, Task> _outputAction;

    public PagedItemsProcessing(
        int pageSize,
        Func<IEnumerable<ItemType>, Task> process,
        Func<ParentType, IEnumerable<ItemType>, Task> output
    )
    {
        _pageSize = pageSize;
        _processAction = process;
        _outputAction = output;
    }

    public async Task AddAsync(ParentType parent, IEnumerable<ItemType> items)
    {
        var wrapped = items.Select(x => new WrappedItem { Item = x }).ToList();
        _parentItems.Add(new ParentItemData { Parent = parent, Items = wrapped });
        _items.AddRange(wrapped);

        await FlushPagesAsync(_pageSize);
    }

    /// <summary>
    /// Example with page size 3: parent A with two items waits. Adding B with two items processes
    /// A1, A2 and B1, outputs A, and leaves B2 for FlushAllAsync. A parent with no items is output
    /// at the next flush, and a page size of 0 processes nothing here.
    /// </summary>
    private async Task FlushPagesAsync(int pageSize)
    {
        if (pageSize != 0)
        {
            while (_items.Count >= pageSize)
            {
                // The page is a lazy view of the front of the list, so it is passed on and marked
                // before RemoveRange trims those items. The callback should enumerate it before
                // returning.
                var page = _items.Take(pageSize);
                await _processAction(page.Select(x => x.Item));

                page.ForEach(x => x.Processed = true);
                _items.RemoveRange(0, pageSize);
            }
        }

        // send results were whole page was processed
        var complete = _parentItems.Where(x => x.Items.All(c => c.Processed)).ToArray();
        foreach (var item in complete)
        {
            await _outputAction(item.Parent, item.Items.Select(x => x.Item));
            _parentItems.Remove(item);
        }
    }

    public async Task FlushAllAsync()
    {
        await FlushPagesAsync(_pageSize);
        if (_items.Count > 0)
        {
            await FlushPagesAsync(_items.Count);
        }
    }

    private class WrappedItem
    {
        public ItemType Item = default!;

        public bool Processed;
    }

    private class ParentItemData
    {
        public ParentType Parent = default!;

        public List<WrappedItem> Items = default!;
    }
}
