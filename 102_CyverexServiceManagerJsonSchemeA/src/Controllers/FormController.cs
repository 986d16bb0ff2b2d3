using Cyverex.ServiceManager.JsonScheme.Logic.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using EnsureThat;
using Microsoft.Extensions.Logging;

namespace Cyverex.ServiceManager.JsonScheme.Api.Controllers;

/// <summary>
/// For <see cref="Logic.Content.Action"/> form schemes
/// </summary>
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[Authorize(AuthenticationSchemes = "Bearer")]
[ServiceFilter(typeof(AppStateFilter))]
[Route("scheme/form")]
public class FormController : SchemeControllerBase
{
	private readonly ILogger<FormController> log;
	private readonly IFormSchemeService formSchemeService;

	/// <param name="formSchemeService"></param>
	/// <param name="log"></param>
	/// <exception cref="ArgumentNullException"></exception>
	public FormController(IFormSchemeService formSchemeService, ILogger<FormController> log)
	{
		EnsureArg.IsNotNull(formSchemeService);
		EnsureArg.IsNotNull(log);
		this.formSchemeService = formSchemeService;
		this.log = log;
	}

	/// <summary>
	/// Gets the form of a given <see cref="Logic.Content.Action"/>
	/// </summary>
	/// <param name="id">Action path</param>
	/// <param name="propertySet"></param>
	/// <returns><see cref="JsonForm"/></returns>
	[ProducesResponseType(typeof(JsonForm), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("edit/{*id}")]
	public async Task<IActionResult> GetPropertySetFormAsync(string id, [FromQuery] string propertySet)
	{
		// propertySet comes from the query string and is null when it is absent. There is no
		// try/catch, so exceptions from the service are left to the pipeline.
		return Json(await formSchemeService.GetPropertySetFormAsync(id, propertySet));
	}

	/// <summary>
	/// Gets the properties form of :edit(...) scheme, used when you save an object with :edit(...) scheme. Example : /scheme/form/props/file=Ou3a5wkLNkuS1wHYZgs0.jpg
	/// </summary>
	/// <param name="id">Action path</param>
	/// <returns><see cref="JsonForm"/></returns>
	[ProducesResponseType(typeof(Contracts.Schemes.Scheme), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("props/{*id}")]
	public async Task<IActionResult> GetEditFormSchemeAsync(string id)
	{
		// The id is taken whole from the catch-all segment, for example
		// "file=Ou3a5wkLNkuS1wHYZgs0.jpg", and passed on unchanged.
		return Json(await formSchemeService.GetEditFormSchemeAsync(id));
	}

	/// <summary>
	/// Gets the new form of a given <see cref="Logic.Content.Action"/>
	/// </summary>
	/// <param name="id">Action path</param>
	/// <returns><see cref="JsonForm"/></returns>
	[ProducesResponseType(typeof(JsonForm), 200)]
	[ProducesResponseType(401)]
	[ProducesResponseType(404)]
	[HttpGet("new/{*id}")]
	public async Task<IActionResult> GetNewFormAsync(string id)
	{
		// The result is serialized even when it is null, so this endpoint never returns 404
		// itself.
		return Json(await formSchemeService.GetNewFormAsync(id));
	}
}
