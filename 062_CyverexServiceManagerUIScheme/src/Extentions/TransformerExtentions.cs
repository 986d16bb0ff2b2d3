/*
 * Returns the first transformer whose runtime type implements an interface with T among its
 * generic arguments, cast to IUIComponentTransformer<T>, or null if none matches.
 */
using System.Linq;

using Cyverex.ServiceManager.UIScheme.Core;

namespace Cyverex.ServiceManager.UIScheme.Extentions
{
    public static class TransformerExtentions
    {
        public static IUIComponentTransformer<T> GetTransformer<T>(this IUIComponentTransformer[] transformers)
            where T : UIComponent
        {
            return transformers
                .FirstOrDefault(t => t.GetType().GetInterfaces()
                .FirstOrDefault(i => i.GenericTypeArguments.Contains(typeof(T))) != null) as IUIComponentTransformer<T>;
        }
    }
}
