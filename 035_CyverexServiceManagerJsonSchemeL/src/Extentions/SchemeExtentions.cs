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
}
