/*
 * Theme name and its image.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Themes;
public class ThemeInfo
{
    public string Name { get; set; }
    public string Image { get; set; }
}
