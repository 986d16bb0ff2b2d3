using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Extentions;
public static partial class SchemeExtentions
{
    /// <summary>
    /// Walks each top-level item of the scheme, passing the item and the scheme to the callback for
    /// items of type T; Items must not be null.
    /// </summary>
    public static void FindItems<T>(this Scheme scheme, Action<T, Scheme> predicate) where T : UIItem
    {
        foreach (var item in scheme.Items!)
        {
            FindItems(item, scheme, predicate);
        }
    }

    /// <summary>
    /// Passes the item to the callback when it is a T; a nested scheme's items are walked with that
    /// scheme as their owner.
    /// </summary>
    private static void FindItems<T>(UIItem item, Scheme scheme, Action<T, Scheme> predicate) where T : UIItem
    {
        if (item is T found)
        {
            predicate(found, scheme);
        }

        if (item is Scheme nested && nested.Items is not null)
        {
            foreach (var child in nested.Items)
            {
                FindItems(child, nested, predicate);
            }
        }
    }
}
