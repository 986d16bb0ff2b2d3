/*
 * Builds the display and form metadata for one action from its annotations. It fetches the
 * effective annotations for the action's directory through the external request service and picks
 * the annotation that names the action. It then resolves that annotation's operation in the schema
 * and reads title, confirmation, button, redirect, icon and parameter terms keyed by the
 * operation's signature. It returns null when no annotation names the action.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Annotations.Extentions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Actions
{
    /// <summary>
    /// An <see cref="IActionAnnotationsService"/> implementation.
    /// </summary>
    internal class ActionAnnotationsService : IActionAnnotationsService
    {
        private readonly IExternalRequestService _requestService;
        private readonly ISchema _scheme;
        private readonly IQueryFactory _queryFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionAnnotationsService"/> class.
        /// </summary>
        /// <param name="requestService">An instance of <see cref="IExternalRequestService"/> to use.</param>
        /// <param name="scheme">An instance of <see cref="ISchema"/> to use.</param>
        /// <param name="queryFactory">An instance of <see cref="IQueryFactory"/> to use.</param>
        public ActionAnnotationsService(IExternalRequestService requestService, ISchema scheme, IQueryFactory queryFactory)
        {
            _requestService = requestService;
            _scheme = scheme;
            _queryFactory = queryFactory;
        }

        /// <inheritdoc />
        public async Task<ActionParametersInfo?> GetAsync(string actionPath)
        {
            // The action name is the last path segment with any argument list dropped; for
            // example, "a/b/Approve(x=1)" gives "Approve".
            var actionName = Path.GetFileName(actionPath).Split("(").First();

            // This takes the directory part with backslashes turned into forward slashes, so
            // "a/b/Approve(x=1)" gives "a/b"; the null-forgiving operator assumes the path has a
            // directory part.
            var dir = Path.GetDirectoryName(actionPath)!.Replace("\\", "/");

            var instanceType = _queryFactory.CreatePath(actionPath).EntityType;

            // Annotations are requested for the whole directory rather than the single action, and
            // the "as" cast turns a response of any other type into null.
            var effectiveAnnotations = await _requestService.ExecuteActionAsync(AnnotationExtentions.GetEffectiveActionAnnotationsPath(dir), null, null) as IEnumerable<effectiveAnnotation>;

            // The first annotation whose target names exactly this action wins, compared without
            // regard to case; any "(...)" argument list of the target is ignored.
            var annotation = effectiveAnnotations.FirstOrDefault(a => a.target.Split("(").First().Equals(actionName, StringComparison.OrdinalIgnoreCase));

            if (annotation == null)
                return null;

            // The operation is looked up by the full target, including its argument list, unlike
            // the name match above.
            var operation = _scheme.GetOperation(annotation.target!);

            // All form and display terms come from the same annotation set, keyed by the
            // operation's signature rather than the matched target string.
            var title = effectiveAnnotations!.GetTermValue<string>(operation.Signature, ShortTerms.ActionTitle);
            var confirmation = effectiveAnnotations!.GetTermValue<string>(operation.Signature, ShortTerms.ConfirmationText);
            var okTitle = effectiveAnnotations!.GetTermValue<string>(operation.Signature, ShortTerms.OkButtonTitle);
            var cancelTitle = effectiveAnnotations!.GetTermValue<string>(operation.Signature, ShortTerms.CancelButtonTitle);
            var displayName = effectiveAnnotations.GetTermValue<string>(operation.Signature, ShortTerms.DisplayName);
            // Only the IconId field of the Icon object is kept, and the value is null when the
            // Icon term is null.
            var icon = effectiveAnnotations.GetTermValue<GraphObject>(operation.Signature, ShortTerms.Icon)?.Get<string>(ShortTerms.IconId, null);
            var redirect = effectiveAnnotations?.GetTermValue<string>(operation.Signature, ShortTerms.OkButtonRedirect);
            // Each parameter graph object is wrapped in an OperationParamAnnotation, and a missing
            // parameter list becomes an empty array, so the form never receives null here.
            var parameters = effectiveAnnotations.GetTermValue<IEnumerable<GraphObject>>(operation.Signature, ShortTerms.ActionParameters)?.Select(v => new OperationParamAnnotation(v))
                ?.ToArray() ?? Array.Empty<OperationParamAnnotation>();

            // Button, confirmation and parameter data go into the form, while the display name,
            // icon and operation sit on the outer result.
            var form = new ActionFormInfo(title, confirmation, okTitle, cancelTitle, redirect, parameters);

            return new ActionParametersInfo(displayName, icon, operation, form);
        }
    }
}
