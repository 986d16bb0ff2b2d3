using Cyverex.ServiceManager.JsonScheme.Themes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using EnsureThat;

namespace Cyverex.ServiceManager.JsonScheme.Api.Controllers;

/// <summary>
/// Api endpoint for <see cref="ITheme"/>s and <see cref="IThemeService"/>s
/// </summary>
[Route("themes")]
public class ThemeController : SchemeControllerBase
{
	/// <summary>
	/// The controller carries no Authorize attribute, so themes are reachable without signing in.
	/// </summary>
	private readonly IThemeService themeService;

	/// <param name="themeService"></param>
	/// <exception cref="ArgumentNullException"></exception>
	public ThemeController(IThemeService themeService)
	{
		EnsureArg.IsNotNull(themeService);
		this.themeService = themeService;
	}

	/// <summary>
	/// Gets an existing theme from ThemeService
	/// </summary>
	/// <param name="name"></param>
	/// <returns><see cref="Theme"/></returns>
	[ProducesResponseType(typeof(Theme), 200)]
	[ProducesResponseType(404)]
	[HttpGet("{name}")]
	[AllowAnonymous]
	public IActionResult GetTheme(string name)
	{
		// An unknown name never yields 404: it falls back to a theme built from default brand
		// colors and icons.
		return Json(themeService.GetTheme(name) ?? new Theme(new BrandColors(), new ClientIcons()));
	}

	/// <summary>
	/// Gets registered theme names
	/// </summary>
	/// <returns><see cref="Theme"/></returns>
	[ProducesResponseType(typeof(Theme), 200)]
	[ProducesResponseType(404)]
	[HttpGet]
	[AllowAnonymous]
	public IActionResult GetThemes()
	{
		// Returns the registered names, not Theme objects.
		return Json(themeService.ThemeNames);
	}
}
