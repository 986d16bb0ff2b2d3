using System.Net.Mime;
using Cyverex.ServiceManager.JsonScheme.Logic.Profile;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using EnsureThat;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.JsonScheme.Api.Controllers;

/// <summary>
/// For interaction with <see cref="Logic.Profile.IUserProfile"/>s
/// </summary>
[Route("profile")]
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[Authorize(AuthenticationSchemes = "Bearer")]
[ServiceFilter(typeof(AppStateFilter))]
public class UserProfileController : SchemeControllerBase
{
	private readonly IUserProfileService userProfileService;

	/// <exception cref="ArgumentNullException"></exception>
	public UserProfileController(IUserProfileService userProfileService)
	{
		EnsureArg.IsNotNull(userProfileService);
		this.userProfileService = userProfileService;
	}

	/// <summary>
	/// Gets an array of element names
	/// </summary>
	/// <param name="elementClass"></param>
	/// <returns><see cref="string"/>[]</returns>
	[ProducesResponseType(typeof(string[]), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("{elementClass}")]
	public async Task<IActionResult> GetElementsAsync(string elementClass)
	{
		return Json(await userProfileService.GetElementsAsync(elementClass));
	}

	/// <summary>
	/// Gets an element
	/// </summary>
	/// <param name="elementClass"></param>
	/// <param name="name"></param>
	/// <returns><see cref="JToken"/></returns>
	[ProducesResponseType(typeof(Contracts.Schemes.Scheme), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("{elementClass}/{name}")]
	public async Task<IActionResult> GetElementAsync(string elementClass, string name)
	{
		if(await userProfileService.GetElementAsync(elementClass, name) is { } token)
		{
			// The stored token is written out as raw JSON text, bypassing the scheme serializer
			// settings. A missing element gives 404.
			return Content(token.ToString(), MediaTypeNames.Application.Json);
		}

		return NotFound();
	}

	/// <summary>
	/// Saves an element
	/// </summary>
	/// <param name="elementClass"></param>
	/// <param name="name"></param>
	/// <param name="scheme"></param>
	/// <returns><see cref="JToken"/></returns>
	[ProducesResponseType(typeof(Contracts.Schemes.Scheme), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpPatch("{elementClass}/{name}")]
	public async Task<IActionResult> SaveElementAsync(string elementClass, string name, [FromBody] JObject scheme)
	{
		// The body is saved as posted, under the class and name taken from the route.
		return Json(await userProfileService.SaveElementAsync(elementClass, name, scheme));
	}

	/// <summary>
	/// Deletes an element
	/// </summary>
	/// <param name="elementClass"></param>
	/// <param name="name"></param>
	/// <returns></returns>
	[ProducesResponseType(typeof(void), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpDelete("{elementClass}/{name}")]
	public async Task<IActionResult> DeleteElementAsync(string elementClass, string name)
	{
		// Always answers 200 once the service call returns, whether or not an element was removed.
		await userProfileService.DeleteElementAsync(elementClass, name);
		return Ok();
	}
}
