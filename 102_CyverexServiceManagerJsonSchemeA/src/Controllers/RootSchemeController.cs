/*
 * Builds the two root-level schemes. The login scheme is open to anonymous callers. It is
 * assembled from the request context, with a background URL formed by appending the logo path to
 * the app's root endpoint, and its SSO part is removed when the request is not HTTPS. Any failure
 * while building it is logged and answered with a 500. The home scheme first awaits the promote
 * button and then builds the home view from the context, the annotation service, the client icons
 * and that button.
 */
using Cyverex.ServiceManager.Common.Assembly;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Logic.License;
using Cyverex.ServiceManager.JsonScheme.Schemes;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.JsonScheme.UserControls;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using EnsureThat;
using Microsoft.Extensions.Logging;
using ISchemeRequestContext = Cyverex.ServiceManager.JsonScheme.Contracts.Schemes.ISchemeRequestContext;

namespace Cyverex.ServiceManager.JsonScheme.Api.Controllers;

/// <summary>
/// Root level scheme endpoint for login & home
/// </summary>
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[Authorize(AuthenticationSchemes = "Bearer")]
[ServiceFilter(typeof(AppStateFilter))]
[Route("scheme")]
public class RootSchemeController : SchemeControllerBase
{
	private readonly ILogger<RootSchemeController> log;
	private readonly ClientIcons clientIcons;
	private readonly ISchemeRequestContext context;
	private readonly INavigationAnnotationsService annotationService;
	private readonly IPromoteButtonService promoteButtonService;
	/// <summary>
	/// Path of the logo
	/// </summary>
	private const string LogoPath = "themes/backgrounds/logo.png";

	/// <param name="context"></param>
	/// <param name="annotationService"></param>
	/// <param name="promoteButtonService"></param>
	/// <param name="clientIcons"></param>
	/// <param name="log"></param>
	/// <exception cref="ArgumentNullException"></exception>
	public RootSchemeController(
		ISchemeRequestContext context,
		INavigationAnnotationsService annotationService,
		IPromoteButtonService promoteButtonService,
		ClientIcons clientIcons,
		ILogger<RootSchemeController> log)
	{
		EnsureArg.IsNotNull(context);
		EnsureArg.IsNotNull(annotationService);
		EnsureArg.IsNotNull(promoteButtonService);
		EnsureArg.IsNotNull(log);
		this.context = context;
		this.clientIcons = clientIcons;
		this.promoteButtonService = promoteButtonService;
		this.annotationService = annotationService;
		this.log = log;
	}

	/// <summary>
	/// Gets the login scheme
	/// </summary>
	/// <returns><see cref="LoginScheme"/></returns>
	[ProducesResponseType(typeof(LoginScheme), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("login")]
	[AllowAnonymous]
	public IActionResult GetLoginScheme()
	{
		try
		{
			// The paths are joined without adding a separator, so the root endpoint must end with
			// "/". Example: "/app/" gives "/app/themes/backgrounds/logo.png".
			var scheme = new LoginScheme(context)
			{
				Background = context.AppInfo.RootEndpoint + LogoPath,
				Title = Strings.Strings.SignInWithYourAccount,
				CopyrightText = AssemblyExtentions.Copyright,
			};

			// Over plain HTTP the scheme is still returned, but without its SSO part.
			if(!Request.IsHttps)
			{
				scheme.SSO = null;
			}

			return Json(scheme);
		}
		catch(Exception e)
		{
			log.LogError(e, "Failed to get login scheme");
			return StatusCode(500, e.Message);
		}
	}

	/// <summary>
	/// Gets the home scheme.
	/// </summary>
	/// <returns><see cref="Contracts.Schemes.Scheme"/></returns>
	[ProducesResponseType(typeof(Contracts.Schemes.Scheme), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("home")]
	public async Task<IActionResult> GetHome()
	{
		// The button is awaited before the home scheme is built because it is passed to the
		// constructor. This action has no try block, so any failure here goes to the framework
		// rather than being turned into a 500 in this method.
		var promoteButton = await promoteButtonService.Get();
		var scheme = new Home(context, annotationService, clientIcons, promoteButton);
		return Json(scheme);
	}
}
