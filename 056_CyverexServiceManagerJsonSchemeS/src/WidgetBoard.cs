using System.Linq;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

namespace Cyverex.ServiceManager.JsonScheme.Schemes;

/// <summary>
/// Base for dashboard schemes; the + operator joins two boards into the left-hand one.
/// </summary>
public class WidgetBoard
    : Scheme
{
    public string Title
    { get; set; }

    protected WidgetBoard(ISchemeRequestContext context)
        : base(context)
    {
        // The scheme type is sent as the lowercase "scheme".
        Type = nameof(Scheme).ToLowerInvariant();
    }

    /// <summary>
    /// Changes and returns a: b's items follow a's, and b's first grid is merged into a's first
    /// grid. Each Layout must be a GridLayout array with at least one element.
    /// </summary>
    public static WidgetBoard operator +(WidgetBoard a, WidgetBoard b)
    {
        a.Items = a.Items.Concat(b.Items).ToArray();
        var aDefault = (a.Layout as GridLayout[])!;
        var bDefault = (b.Layout as GridLayout[])!;
        aDefault[0] += bDefault[0];

        return a;
    }
}
