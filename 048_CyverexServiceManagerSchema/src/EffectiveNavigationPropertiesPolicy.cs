/*
 * Handles the "effectiveNavigationProperties" action. PreExecuteAsync claims the action, and
 * PostExecuteAsync asks IEffectiveAnnotationService for navigation annotations of the request path
 * with its last segment removed, telling it whether the caller is the admin portal client.
 * External admin-portal requests with a non-empty result are also passed to the license annotation
 * service before the result is set, sorted by navigationOrder.
 */
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Enumerable = System.Linq.Enumerable;

namespace Cyverex.ServiceManager.Schema
{
	internal sealed class EffectiveNavigationPropertiesPolicy : Policy.Contracts.Policy
	{
		private readonly ISchema schema;
		private readonly IEffectiveAnnotationService annotationService;
		private readonly ILicenseAnnotationService licenseAnnotationService;

		public EffectiveNavigationPropertiesPolicy(
			ILog logger,
			ISchema schema,
			ILicenseAnnotationService licenseAnnotationService,
			IEffectiveAnnotationService annotationService)
			: base(logger, PolicyType.PreProcessor, BuiltinPolicyId.EffectiveNavigation)
		{
			this.schema = schema;
			this.annotationService = annotationService;
			this.licenseAnnotationService = licenseAnnotationService;
		}

		public override Task PreExecuteAsync(ActionRequest request)
		{
			// Setting the handler id here is what routes the action's result to PostExecuteAsync.
			if (request.Action == "effectiveNavigationProperties")
			{
				request.SetHandlerId(this.Id);
			}

			return Task.CompletedTask;
		}

		public override async Task PostExecuteAsync(ActionRequest request)
		{
			if (request.Action.Is("effectiveNavigationProperties"))
			{
				await this.GetNavigationAnnotationsAsync(request);
			}
		}

		private async Task GetNavigationAnnotationsAsync(ActionRequest request)
		{
			// local variables
			var isAdmin = request.IsAdminPortalClient();
			var targetPath = request.Path.RemoveLastSegment();
			var result = await this.annotationService.GetNavigationAnnotationsAsync(targetPath, isAdmin);

			// The license service is called only for external requests from the admin portal
			// client that have a non-empty result.
			if (request.IsExternal && result?.Any() == true && request.IsAdminPortalClient())
			{
				await this.licenseAnnotationService.UpdateNavigationAnnotationsAsync(request.Path, result);
			}

			// LINQ OrderBy is stable, so items with equal navigationOrder keep the order in which
			// the service returned them.
			request.SetResult(result.OrderBy(item => item.navigationOrder).ToArray());
		}
	}
}
