/*
 * Style model for UI components. Lengths such as Width or Padding are free CSS strings, offsets
 * and ZIndex are ints, and layout keywords are enums. All of these are nullable, so an unset value
 * differs from zero. CssUtils.SizeToInt turns a pixel string back into a number.
 */
using System;

namespace Cyverex.ServiceManager.UIScheme.Core.Styles;
public class CssStyle
{
    public string Width { get; set; }
    public string Height { get; set; }
    public string MinHeight { get; set; }
    public string LineHeight { get; set; }
    public string BoxShadow { get; set; }
    public string MaxWidth { get; set; }
    public string MaxHeight { get; set; }
    public string MinWidth { get; set; }
    public string Padding { get; set; }
    public string Margin { get; set; }
    public string Border { get; set; }
    public string BorderRadius { get; set; }
    public string Color { get; set; }
    public string Background { get; set; }
    public string BackgroundSize { get; set; }
    public string Flex { get; set; }
    public string FlexFlow { get; set; }
    public FlexWrap? FlexWrap { get; set; }
    public int? Top { get; set; }
    public int? Left { get; set; }
    public int? Right { get; set; }
    public int? Bottom { get; set; }
    public Position? Position { get; set; }
    public Display? Display { get; set; }
    public AlignItems? AlignItems { get; set; }
    public JustifyContent? JustifyContent { get; set; }

    #region Text
    public string FontFamily { get; set; }
    public string FontSize { get; set; }
    public string FontWeight { get; set; }
    #endregion

    #region Scroll
    public Overflow? OverflowX { get; set; }
    public Overflow? OverflowY { get; set; }
    #endregion

    public string BorderLeft { get; set; }

    public string BorderTop { get; set; }

    public string BorderRight { get; set; }

    public string BorderBottom { get; set; }

    public int? ZIndex { get; set; }
}

public static class CssUtils
{
    /// <summary>
    /// Accepts a plain integer, or one ending in 'px' in any case: '12px' and '12PX' give 12, and
    /// '-4px' gives -4. Anything else, such as '1.5em' or an empty string, throws
    /// NotSupportedException.
    /// </summary>
    public static int SizeToInt(this string size)
    {
        if (size.EndsWith("px", StringComparison.OrdinalIgnoreCase))
        {
            size = size.Substring(0, size.Length - "px".Length);
        }
        if (!int.TryParse(size, out var value))
        {
            throw new NotSupportedException();
        }
        return value;
    }
}
