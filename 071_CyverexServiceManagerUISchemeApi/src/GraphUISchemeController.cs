/*
 * Serves the graph view of UI schemes and actions, plus the graph page entry point. It follows the
 * admin controller's flow but calls IUISchemeService and passes true as the third context
 * argument. It also enables form annotations only for ids that begin with "schema/", and records
 * whether the request came over plain HTTP. A null scheme map becomes a 404. Index and IndexHtml
 * redirect to "~/graph" or serve the page with a CSP header.
 */
using EnsureThat;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Api.Serialization;
using Cyverex.ServiceManager.UIScheme.Scheme;
using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.UIScheme.Api
{
	[Route("graph")]
	[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
	[ServiceFilter(typeof(AppStateFilter))]
	public class GraphUISchemeController : ControllerBase
	{
		private readonly ILogger<GraphUISchemeController> log;
		private readonly IUISchemeService schemaService;

		public GraphUISchemeController(IUISchemeService schemaService,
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
		public async Task<IActionResult> GetAsync(string id, [FromQuery] Dto.SchemeContextDto context)
		{
			string schemeId = Uri.UnescapeDataString(id);
			string objectId = schemeId.GetObjectId();

			// The check runs on the unescaped id, so "schema%2Fuser" becomes "schema/user" and
			// sets the flag to true. The "== true" turns a null result into false.
			var isSchemaCall = schemeId?.StartsWith("schema/") == true;

			// IsHttp is set after construction through the initializer. It is true only when the
			// request scheme is "http", so an "https" request leaves it false.
			UISchemeMap schemeMap = await this.schemaService.GetAsync(new UISchemeContext(schemeId,
				User,
				true,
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
				useFormAnnotations: isSchemaCall,
				returnParameters: context.ReturnParameters)
			{
				IsHttp = Request?.Scheme == "http"
			});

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

			// Action lookups always disable form annotations, whatever the id prefix. The result
			// is serialized without a null check.
			return new JsonResult(
				await this.schemaService.GetAction(new UISchemeContext(id, User, true, context.ParentContextId, context.ParentComponentId, context.ComplexComponentId, context.ComplexPropertyName, null, null, null, false, string.IsNullOrWhiteSpace(objectId), 0, false, useFormAnnotations: false)),
				JsonSettings.UIScheme);
		}

		[Route("")]
		[HttpGet]
		[ApiExplorerSettings(IgnoreApi = true)]
		public ActionResult Index()
		{
			// "/graph/" redirects to "~/graph". A path without a trailing slash gets the page file
			// with the CSP header.
			if (Request.Path.ToString().EndsWith("/"))
				return Redirect(RootPaths.GraphRoot);

			ResponseExtentions.AddCspHeaders(Response);
			return File(RootPaths.IndexHtml, "text/html");
		}

		[Route(RootPaths.IndexHtml)]
		[HttpGet]
		[ApiExplorerSettings(IgnoreApi = true)]
		public ActionResult IndexHtml()
		{
			// Unlike the admin controller, index.html under this route returns to the graph root
			// "~/graph".
			ResponseExtentions.AddCspHeaders(Response);
			return Redirect(RootPaths.GraphRoot);
		}
	}
}
