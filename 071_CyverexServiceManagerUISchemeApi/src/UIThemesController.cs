/*
 * Exposes theme data to anonymous callers without caching. GetInfo returns the theme list from
 * IUIThemeService, and Get returns one theme scheme by name. Both results are serialized with the
 * shared UIScheme settings.
 */
using Cyverex.ServiceManager.UIScheme.Api.Serialization;
using Cyverex.ServiceManager.UIScheme.Core.Themes;
using EnsureThat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.UIScheme.Api
{
	[Route("ui-themes")]
	[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
	[AllowAnonymous]
	[ServiceFilter(typeof(AppStateFilter))]
	public class UIThemesController : ControllerBase
	{
		private readonly IUIThemeService themeService;
		private readonly ILogger<UIThemesController> log;

		public UIThemesController(
			IUIThemeService themeService,
			ILogger<UIThemesController> log
		)
		{
			EnsureArg.IsNotNull(themeService, nameof(themeService));
			EnsureArg.IsNotNull(log, nameof(log));

			this.themeService = themeService;
			this.log = log;
		}

		[ProducesResponseType(typeof(ThemeInfo[]), 200)]
		[HttpGet("info")]
		public IActionResult GetInfo()
		{
			// Whatever the service returns is sent with status 200, as there is no not-found
			// branch here.
			return new JsonResult(themeService.GetInfo(), JsonSettings.UIScheme) { StatusCode = 200 };
		}

		[ProducesResponseType(typeof(ThemeScheme), 200)]
		[ProducesResponseType(404)]
		[HttpGet("{name}")]
		public IActionResult Get(string name)
		{
			// The name is passed to the service unchanged, so any matching or case rules belong to
			// the service.
			ThemeScheme theme = this.themeService.GetScheme(name);

			// A null theme is logged at debug level and answered with 404.
			if (theme is null)
			{
				this.log.LogDebug("Theme " + name + " not found.");
				return NotFound();
			}

			return new JsonResult(theme, JsonSettings.UIScheme) { StatusCode = 200 };
		}
	}
}
