using Cyverex.ServiceManager.JsonScheme.Api.Controllers;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.JsonScheme.Themes.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.UIScheme;

public class ThemesTests
{
    private static IThemeService ThemeService()
        => new ServiceCollection().AddLogging().AddThemes().BuildServiceProvider().GetRequiredService<IThemeService>();

    [Fact]
    public void Themes_ListsTheShippedThemeAndLoadsIt()
    {
        var themes = ThemeService();

        Assert.Contains("default", themes.ThemeNames);

        var theme = themes.GetTheme("default");
        Assert.NotNull(theme);
        Assert.Equal(new BrandColors().PrimaryHighlight, theme.BrandColors.PrimaryHighlight);
        Assert.NotEmpty(theme.ColorMap);
        Assert.NotEmpty(theme.IconMap);
    }

    [Fact]
    public void Themes_RefusesANameThatIsNotAListedTheme()
    {
        var themes = ThemeService();

        Assert.Null(themes.GetTheme("../default"));
        Assert.Null(themes.GetTheme("missing"));
    }

    [Fact]
    public void ThemesRoute_ServesTheNamesAndFallsBackToTheDefaultColours()
    {
        var controller = new ThemeController(ThemeService());

        var names = Assert.IsType<string[]>(Assert.IsType<JsonResult>(controller.GetThemes()).Value);
        Assert.Equal(new[] { "default" }, names);

        // An unknown name is not a 404: the route answers with the built-in colours and icons.
        var fallback = Assert.IsType<Theme>(Assert.IsType<JsonResult>(controller.GetTheme("missing")).Value);
        Assert.Equal(new ClientIcons().Refresh, fallback.ClientIcons.Refresh);
    }
}
