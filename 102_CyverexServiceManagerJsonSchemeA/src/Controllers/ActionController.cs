using Cyverex.ServiceManager.JsonScheme.Logic.Content.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Logic.Exceptions;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using EnsureThat;
using Microsoft.Extensions.Logging;

namespace Cyverex.ServiceManager.JsonScheme.Api.Controllers;

/// <summary>
/// For interaction with <see cref="IAction"/>s.
/// </summary>
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[Authorize(AuthenticationSchemes = "Bearer")]
[ServiceFilter(typeof(AppStateFilter))]
[Route("scheme/action")]
public class ActionController : SchemeControllerBase
{
	private readonly ILogger<FormController> log;
	private readonly IActionService actionService;

	/// <param name="actionService"></param>
	/// <param name="log"></param>
	/// <exception cref="ArgumentNullException"></exception>
	public ActionController(IActionService actionService, ILogger<FormController> log)
	{
		EnsureArg.IsNotNull(actionService);
		EnsureArg.IsNotNull(log);
		this.actionService = actionService;
		this.log = log;
	}

	/// <summary>
	/// Gets the form scheme for the action, you actually will not need this endpoint, call the ActionButton's `getForm()` method instead
	/// </summary>
	/// <param name="id">Action path</param>
	/// <returns><see cref="JsonForm"/></returns>
	[ProducesResponseType(typeof(JsonForm), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("{*id}")]
	public async Task<IActionResult> GetAsync(string id)
	{
		try
		{
			// The id is the catch-all remainder of the route, so it may contain slashes.
			var formScheme = await actionService.GetAsync(id);
			return Json(formScheme);
		}
		catch(SchemeNotFoundException e)
		{
			// An unknown or invalid path is expected input, so it is logged at debug level and
			// answered with 404 instead of 500.
			log.LogDebug(e, "Scheme path is invalid or not found");
			return NotFound();
		}
		catch(Exception e)
		{
			// Any other failure returns 500 with the exception message as the body.
			log.LogError(e, string.Format(Strings.Strings.Error_SchemeFailed, id));
			return StatusCode(500, e.Message);
		}
	}
}
