using System.ComponentModel.DataAnnotations;
using System.Net.Sockets;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

/// <summary>
/// In this type every items are in just one line.
/// </summary>
public class GridLayout : LayoutItem
{
    /// <summary>
    /// This field determines the size of items on UI.
    /// It has ScreenWidth option that is small, medium and large.
    /// so you can choose one of it.
    /// </summary>
    [Required]
    public Dictionary<ScreenWidth, GridItemSizes[]>? Sizes { get; set; }
    /// <summary>
    /// Type from the Schema contracts, not merged by the + operator.
    /// </summary>
    public objectCategory[]? Categories { get; set; }

    /// <summary>
    /// Merges b into a. It mutates and returns a itself, not a copy.
    /// </summary>
    public static GridLayout? operator +(GridLayout? a, GridLayout? b)
    {
        // If either side is null the other is returned unchanged, so null + null gives null.
        if (a is null) return b;
        if (b is null) return a;

        // Items keep order: a's ids, then b's. Duplicates are not removed.
        a.Items = a.Items is null ? b.Items : b.Items is null ? a.Items : a.Items.Concat(b.Items).ToArray();

        // Only Items and Sizes are merged. All other members of a are kept as they were.
        if (a.Sizes is null)
            a.Sizes = b.Sizes;
        else if (b.Sizes is not null)
        {
            // Only widths already in a are extended. {Small:[s1]} + {Small:[s2], Large:[l1]} gives
            // {Small:[s1,s2]}, and Large from b is dropped.
            foreach (var kv in a.Sizes)
            {
                // A width in a that b lacks keeps a's array unchanged.
                if (!b.Sizes.TryGetValue(kv.Key, out var otherArray)) continue;
                a.Sizes[kv.Key] = kv.Value.Concat(otherArray).ToArray();
            }
        }
        // Because a is returned, x = x + y grows x, and any other reference to x sees the change.
        return a;
    }
}
