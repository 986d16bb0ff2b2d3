using Cyverex.ServiceManager.JsonScheme.Logic.Navigation;
using Cyverex.ServiceManager.JsonScheme.UserControls;
using Cyverex.ServiceManager.JsonScheme.UserControls.Navigation;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using EnsureThat;
using Microsoft.Extensions.Logging;
using NavLink = Cyverex.ServiceManager.JsonScheme.UserControls.Navigation.NavLink;

namespace Cyverex.ServiceManager.JsonScheme.Api.Controllers;

/// <summary>
/// For nav-tree and user-control
/// </summary>
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[Authorize(AuthenticationSchemes = "Bearer")]
[ServiceFilter(typeof(AppStateFilter))]
public class NavTreeController : SchemeControllerBase
{
	/// <summary>
	/// The class has no Route attribute, so its actions are served at the root paths "nav-tree" and
	/// "user-control".
	/// </summary>
	private readonly INavigationTreeService treeService;

	/// <param name="treeService"></param>
	/// <exception cref="ArgumentNullException"></exception>
	public NavTreeController(INavigationTreeService treeService)
	{
		EnsureArg.IsNotNull(treeService);
		this.treeService = treeService;
	}

	/// <summary>
	/// Gets the navigation tree
	/// </summary>
	/// <returns><see cref="NavLink"/>[]</returns>
	[ProducesResponseType(typeof(NavLink[]), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("nav-tree")]
	public async Task<IActionResult> GetNavTreeAsync()
	{
		return Json(await treeService.GetAsync());
	}

	/// <summary>
	/// Gets the user-control, a fake method serving for adding editor component classes into the Typescript library
	/// </summary>
	/// <returns><see cref="UserControl"/></returns>
	[ProducesResponseType(typeof(UserControl), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("user-control")]
	public IActionResult GetUserControl()
	{
		// Returns an empty UserControl so the type appears in the API description used to generate
		// the client library.
		return Json(new UserControl());
	}
}
