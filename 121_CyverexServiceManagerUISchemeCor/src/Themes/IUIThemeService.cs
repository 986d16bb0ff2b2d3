/*
 * Lists the available theme summaries and fetches a theme scheme by name.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Themes;

public interface IUIThemeService
{
    ThemeInfo[] GetInfo();

    ThemeScheme GetScheme(string name);
}
