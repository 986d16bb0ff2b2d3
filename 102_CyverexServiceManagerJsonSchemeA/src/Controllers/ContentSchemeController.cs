/*
 * Serves GET requests under scheme/content, where the catch-all path is unescaped, handed to the
 * content scheme service and, if found, serialized with the shared scheme JSON settings. A null
 * result becomes a 404 whose body is the formatted not-found message, which is also logged at
 * debug level. Any exception thrown while fetching the scheme is logged as an error and answered
 * with status 500.
 */
using Cyverex.ServiceManager.JsonScheme.Logic.Content;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using EnsureThat;
using Microsoft.Extensions.Logging;

namespace Cyverex.ServiceManager.JsonScheme.Api.Controllers;

/// <summary>
/// For interaction with <see cref="IContentScheme"/>s.
/// </summary>
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[Authorize(AuthenticationSchemes = "Bearer")]
[ServiceFilter(typeof(AppStateFilter))]
[Route("scheme/content")]
public class ContentSchemeController : SchemeControllerBase
{
	private readonly ILogger<ContentSchemeController> log;
	private readonly IContentSchemeService contentSchemeService;

	/// <param name="contentSchemeService"></param>
	/// <param name="log"></param>
	/// <exception cref="ArgumentNullException"></exception>
	public ContentSchemeController(IContentSchemeService contentSchemeService, ILogger<ContentSchemeController> log)
	{
		// Both dependencies are checked here, so the action never runs with a missing service or
		// logger.
		EnsureArg.IsNotNull(contentSchemeService);
		EnsureArg.IsNotNull(log);
		this.contentSchemeService = contentSchemeService;
		this.log = log;
	}

	/// <summary>
	/// Gets a content scheme.
	/// </summary>
	/// <param name="id">Content path</param>
	/// <returns><see cref="Contracts.Schemes.ContentScheme"/></returns>
	[ProducesResponseType(typeof(Contracts.Schemes.ContentScheme), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("{*id}")]
	public async Task<IActionResult> GetSchemeAsync(string id)
	{
		// This runs outside the try block, so an exception here is not turned into the 500
		// response below. Example: a path arriving as "a%2Fb" is looked up as "a/b".
		id = Uri.UnescapeDataString(id);
		try
		{
			var contentScheme = await contentSchemeService.GetAsync(id);

			// A null result means no scheme exists for the path; it is not treated as an error.
			if (contentScheme is not null)
			{
				return Json(contentScheme);
			}

			// The same formatted text is both logged and sent as the 404 body.
			var errorMessage = string.Format(Strings.Strings.Error_SchemeNotFound, id);
			log.LogDebug(errorMessage);
			return NotFound(errorMessage);
		}
		catch(Exception e)
		{
			log.LogError(e, string.Format(Strings.Strings.Error_SchemeFailed, id));
			return StatusCode(500, e.Message);
		}
	}
}
