/*
 * Serves dashboards built from a widget catalogue and a per-user grid layout that is kept in the
 * user profile under the "dashboard" element class. Reading a dashboard first loads that stored
 * layout, or null when none exists, and passes it with the requested name to the dashboard
 * service. A 404 is returned when the service finds no dashboard. The PATCH action converts the
 * posted layout to a JSON object and stores it under the same class and name, so a later read
 * picks it up. Blank names are stored in the profile as "default".
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Logic.Dashboard;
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
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[Authorize(AuthenticationSchemes = "Bearer")]
[ServiceFilter(typeof(AppStateFilter))]
[Route("scheme/dashboard")]
public class DashboardController : SchemeControllerBase
{
	/// <summary>
	/// The reading and saving actions must use this same element class, or a saved layout would
	/// never be found again.
	/// </summary>
	private const string DashboardClassName = "dashboard";
	private readonly IDashboardService dashboardService;
	private readonly IUserProfileService userProfileService;

	/// <exception cref="ArgumentNullException"></exception>
	public DashboardController(IDashboardService dashboardService, IUserProfileService userProfileService)
	{
		EnsureArg.IsNotNull(dashboardService);
		EnsureArg.IsNotNull(userProfileService);
		this.dashboardService = dashboardService;
		this.userProfileService = userProfileService;
	}

	/// <summary>
	/// Gets all available widgets
	/// </summary>
	/// <returns><see cref="JToken"/></returns>
	[ProducesResponseType(typeof(Contracts.Schemes.Scheme), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("widgets")]
	public async Task<IActionResult> GetAllWidgetsAsync()
	{
		return Json(await dashboardService.GetAllWidgetsAsync());
	}

	/// <summary>
	/// Returns a scheme for the requested dashboard
	/// </summary>
	/// <param name="name"></param>
	/// <returns><see cref="JToken"/></returns>
	[ProducesResponseType(typeof(Contracts.Schemes.Scheme), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("{*name}")]
	public async Task<IActionResult> GetDashboardAsync(string name)
	{
		// The null-conditional call leaves layout null when nothing is stored, and the dashboard
		// service then receives null. Only the profile key goes through FixName; the service gets
		// the raw name, so for "" the layout is read from "default" while "" is passed on.
		var layout = (await userProfileService.GetElementAsync(DashboardClassName, FixName(name)))?.ToObject<GridLayout>();
		// The pattern binds element only when the result is non-null; otherwise the response is
		// 404.
		return await dashboardService.GetAsync(name, layout) is not null and var element
			? Json(element)
			: NotFound();
	}

	/// <summary>
	/// Saves the layout of the dashboard
	/// </summary>
	/// <param name="name"></param>
	/// <param name="layout"></param>
	/// <returns></returns>
	[ProducesResponseType(typeof(GridLayout), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpPatch("{*name}")]
	public async Task<IActionResult> SaveDashboardAsync(string name, [FromBody] GridLayout layout)
	{
		// The layout is stored as a JObject; a null result from the profile service becomes 404.
		return await userProfileService.SaveElementAsync(DashboardClassName, FixName(name), JObject.FromObject(layout)) is { } element
			? Json(element)
			: NotFound();
	}

	/// <summary>
	/// Example: null, "" or "   " become "default", while "sales" is kept as is.
	/// </summary>
	private string FixName(string name)
	{
		return string.IsNullOrWhiteSpace(name) ? "default" : name;
	}
}
