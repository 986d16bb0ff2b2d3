/*
 * Theme made of a palette and semantic colours.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Themes;
public class ThemeScheme
{
    public Palette Palette { get; set; }
    public SemanticColors SemanticColors { get; set; }
}
