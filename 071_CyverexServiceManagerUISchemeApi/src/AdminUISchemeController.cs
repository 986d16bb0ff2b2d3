/*
 * Serves the admin view of UI schemes and actions, plus the admin page entry point. GetAsync and
 * GetActionAsync unescape the route id and use its object id to set a flag. They build a
 * UISchemeContext, passing false where the graph controller passes true, and send it to
 * IAdminUISchemeService. Results are written with the shared JsonSettings.UIScheme settings. Index
 * and IndexHtml either serve the static index page or redirect, adding the CSP header where they
 * do. Every response is marked uncacheable and runs through AppStateFilter.
 */
using EnsureThat;
using Cyverex.ServiceManager.UIScheme.Api.Serialization;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Cyverex.ServiceManager.UIScheme.Scheme;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.UIScheme.Api
{
	[Route("admin")]
	[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
	[ServiceFilter(typeof(AppStateFilter))]
	public class AdminUISchemeController : ControllerBase
	{
		private readonly ILogger<GraphUISchemeController> log;
		private readonly IAdminUISchemeService schemaService;

		public AdminUISchemeController(IAdminUISchemeService schemaService,
			ILogger<GraphUISchemeController> log)
		{
			EnsureArg.IsNotNull(schemaService, nameof(schemaService));
			EnsureArg.IsNotNull(log, nameof(log));
			this.schemaService = schemaService;
			this.log = log;
		}

		[ProducesResponseType(typeof(UISchemeMap), 200)]
		[ProducesResponseType(401)]
		[ProducesResponseType(404)]
		[HttpGet("ui-scheme/{id}")]
		[Authorize(AuthenticationSchemes = "Bearer")]
		public async Task<IActionResult> GetAsync(string id, [FromQuery] Dto.SchemeContextDto context, [FromHeader] string newscheme)
		{
			// The route id arrives URL-escaped, so "a%2Fb" becomes "a/b" here. Whether GetObjectId
			// yields a blank value then sets the empty-object flag on the context.
			string schemeId = Uri.UnescapeDataString(id);
			string objectId = schemeId.GetObjectId();

			// A ComplexComponentId of exactly "workflow" acts as a marker rather than a component.
			// It is cleared before the context is built and instead turns on isWorkFlow.
			bool isSwagger = context.ComplexComponentId == "workflow";
			if (isSwagger) context.ComplexComponentId = null;

			var schemeContext = new UISchemeContext(schemeId,
				User,
				false,
				context.ParentContextId,
				context.ParentComponentId,
				context.ComplexComponentId,
				context.ComplexPropertyName,
				null,
				null,
				null,
				false,
				string.IsNullOrWhiteSpace(objectId),
				0,
				false,
				useFormAnnotations: true,
				returnParameters: context.ReturnParameters,
				isWorkFlow: isSwagger);

			// The header must be exactly "true" under ordinal comparison. Values such as "True" or
			// "1" leave IsNewScheme unset.
			if (newscheme == "true")
				schemeContext.IsNewScheme = true;

			UISchemeMap schemeMap = await this.schemaService.GetAsync(schemeContext);

			// A null map from the service is the only path that returns 404.
			if (schemeMap is null)
			{
				this.log.LogDebug("Schema id " + id + " not found.");
				return NotFound();
			}

			return new JsonResult(schemeMap, JsonSettings.UIScheme) { StatusCode = 200 };
		}

		[ProducesResponseType(typeof(UIAction), 200)]
		[ProducesResponseType(404)]
		[Route("ui-scheme/action/{id}")]
		[HttpGet]
		[Authorize(AuthenticationSchemes = "Bearer")]
		public async Task<IActionResult> GetActionAsync(string id, [FromQuery] Dto.SchemeContextDto context)
		{
			id = Uri.UnescapeDataString(id);
			string objectId = id.GetObjectId();

			// Unlike GetAsync, this method has no null check, no status override and no
			// returnParameters. The service result is serialized as it is.
			return new JsonResult(
				await this.schemaService.GetAction(new UISchemeContext(id, User, false, context.ParentContextId, context.ParentComponentId, context.ComplexComponentId, context.ComplexPropertyName, null, null, null, false, string.IsNullOrWhiteSpace(objectId), 0, false, useFormAnnotations: true)),
				JsonSettings.UIScheme);
		}

		[Route("")]
		[HttpGet]
		[ApiExplorerSettings(IgnoreApi = true)]
		public ActionResult Index()
		{
			// A path ending in "/", such as "/admin/", redirects to "~/admin" without the slash.
			// Any other path gets the page file and a CSP header.
			if (Request.Path.ToString().EndsWith("/"))
				return Redirect(RootPaths.AdminRoot);

			ResponseExtentions.AddCspHeaders(Response);
			return File(RootPaths.IndexHtml, "text/html");
		}

		[Route(RootPaths.IndexHtml)]
		[HttpGet]
		[ApiExplorerSettings(IgnoreApi = true)]
		public ActionResult IndexHtml()
		{
			// index.html under the admin route redirects to the site root "~/", not to the admin
			// root.
			ResponseExtentions.AddCspHeaders(Response);
			return Redirect(RootPaths.SiteRoot);
		}
	}
}
