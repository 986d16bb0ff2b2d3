/*
 * Fluent setters that change a UIItem's font and return the same instance with its concrete type,
 * so item.SetFontSize(a).SetFontWeight(b) chains.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Styles;

public static class StylesExtention
{
    public static T SetFontSize<T>(this T item, FontSize fontSize) where T : UIItem
    {
        item.FontSize = fontSize;
        return item;
    }

    public static T SetFontWeight<T>(this T item, FontWeight fontWeight) where T : UIItem
    {
        item.FontWeight = fontWeight;
        return item;
    }
}
