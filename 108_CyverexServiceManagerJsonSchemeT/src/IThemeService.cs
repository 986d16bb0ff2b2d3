/*
 * Looks up themes by name and lists the available theme names.
 */
namespace Cyverex.ServiceManager.JsonScheme.Themes;

public interface IThemeService
{
  Theme? GetTheme(string name);

  public string[] ThemeNames { get; }
}
