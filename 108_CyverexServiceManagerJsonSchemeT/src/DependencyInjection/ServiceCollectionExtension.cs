/*
 * Registers ThemeService as the single IThemeService and adds one ClientIcons built with its
 * defaults. ThemeService's constructor also needs an ILogger to be resolvable.
 */
namespace Cyverex.ServiceManager.JsonScheme.Themes.DependencyInjection;

using Microsoft.Extensions.DependencyInjection;

public static class ServiceCollectionExtension
{
  public static IServiceCollection AddThemes(this IServiceCollection services)
  {
    ClientIcons icons = new ClientIcons();
    return services
      .AddSingleton<IThemeService, ThemeService>()
      .AddSingleton(icons);
  }
}
