/*
 * Extends risk alert reads and actions with extra steps that run before and after the standard
 * request handling. On get and search, when threatDescription is requested, the pre-hooks expand
 * the alert's originatingAlertingRule, and the post-hooks copy that rule's threatDescription onto
 * each alert. PreExecuteAsync handles the remediate, resolveThreat, resolveThreats and
 * dismissThreat actions through IRiskService and records this policy's Id as the handler.
 * PostExecuteAsync rewrites an effectiveActionAnnotations result from the alert's current state:
 * it hides toolbar entries, prunes remediate parameters and builds confirmation text. Each
 * annotation override fetches the alert state separately, so one annotations request can call
 * CheckAlertStateAsync up to three times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.OData.Edm;
using ShortTerms = Cyverex.ServiceManager.Schema.Contracts.Constants.ShortTerms;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.RiskAssessment
{
    /// <summary>
    /// Registered as both a PreProcess and a PostProcess policy, so the same instance sees each
    /// request before and after it is handled; all of its schema lookups happen once, in the
    /// constructor.
    /// </summary>
    internal sealed class RiskAlertPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Every hook compares the request's EntityType against this with ==, so requests for any
        /// other entity type pass through unchanged.
        /// </summary>
        private readonly IEdmEntityType riskAlertType;
        /// <summary>
        /// The threatAlerts navigation of riskAssessmentAlertRule; OverrideGenericDimissAnnotations
        /// leaves the annotations alone when the request path ends in it.
        /// </summary>
        private readonly IEdmNavigationProperty threatsProperty;
        private readonly IRiskService riskService;
        private readonly IPortalUriFormatter uriFormatter;

        public RiskAlertPolicy(
            ILog logger,
            IPortalUriFormatter uriFormatter,
            IRiskService riskService,
            ISchema schema) :
            base(logger,
                PolicyType.PreProcess | PolicyType.PostProcess,
                BuiltinPolicyId.RiskAlert)
        {

            threatsProperty = schema.GetNavigationProperty(schema.GetEntityType("cyverex.graph.riskAssessmentAlertRule"), "threatAlerts");
            riskAlertType = schema.GetEntityType("cyverex.graph.riskAlert");
            this.riskService = riskService;
            this.uriFormatter = uriFormatter;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            if (request.EntityType == riskAlertType)
            {
                // The rule expansion added here is what lets PostSearchAsync find threatDescription
                // on each returned alert.
                PrepareReadRequest(request.Attributes);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Same expansion as PreSearchAsync, for a single-object read.
        /// </summary>
        public override Task PreGetAsync(GetObjectRequest request)
        {
            if (request.EntityType == riskAlertType)
            {
                PrepareReadRequest(request.Attributes);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Any alert whose rule was not expanded, or whose rule has no description, gets
        /// threatDescription set to null, because the ?. chain yields null and Set is still called.
        /// </summary>
        public override Task PostGetAsync(GetObjectRequest request)
        {
            if (request.EntityType == riskAlertType && request.Attributes.IsAllOrSelectedAnyOf("threatDescription"))
            {
                // A missing response or item leaves nothing to change.
                var obj = request.GetResponse()?.Item;

                if (obj != null)
                {
                    var description = obj.Get<GraphObject>("originatingAlertingRule")?.Get<string>("threatDescription");
                    obj.Set("threatDescription", description);
                }
            }

            return Task.CompletedTask;
        }

        public override Task PostSearchAsync(SearchRequest request)
        {
            if (request.EntityType == riskAlertType && request.Attributes.IsAllOrSelectedAnyOf("threatDescription"))
            {
                // Search results arrive in pages, so the description is copied on each page as it
                // is read, as PostGetAsync does for a single alert.
                request.SetPageReadHandler((page, _) =>
                {
                    foreach (var obj in page)
                    {
                        obj.Set("threatDescription", obj.Get<GraphObject>("originatingAlertingRule")?.Get<string>("threatDescription"));
                    }

                    return Task.CompletedTask;
                });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The four action names are tried in order, and an action matching none of them passes
        /// through without a handler being set. In each matched branch, SetHandlerId runs only
        /// after the service calls finish, so an exception from the risk service propagates and the
        /// request is never claimed.
        /// </summary>
        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (request.IsMatch("remediate", riskAlertType))
            {
                // The alert key is the last path key of the riskAlert type; without one the
                // request is rejected as a bad request.
                var alertId = request.Path.LastKeyByType(riskAlertType);

                if (string.IsNullOrEmpty(alertId))
                {
                    throw new BadRequestException();
                }

                var resolve = request.GetParameter("resolve", false);
                var exclude = request.GetParameter("exclude", false);
                var action = request.GetParameter<string>("action", null);
                // An action equal to the null-action message text counts as no action; it is the
                // placeholder that OverrideRemediateAnnotationsAsync puts first among the action's
                // possible values.
                var validAction = action != null && !action.Is(Messages.Alerting_RemediationNullActionName);

                // The alert state is fetched only when at least one operation is requested. For
                // example, resolve=true, exclude=false and action=null gives one
                // CheckAlertStateAsync call and one ResolveAlertAsync call; with none requested,
                // the request is still claimed.
                if (resolve || exclude || validAction)
                {
                    var result = await riskService.CheckAlertStateAsync(alertId);

                    // Resolve, exclude and action run in that order, and all of them receive the
                    // same state snapshot taken before any of them ran.
                    if (resolve)
                    {
                        await riskService.ResolveAlertAsync(alertId, result);
                    }

                    if (exclude)
                    {
                        await riskService.ExcludeTargetAsync(alertId, result);
                    }

                    if (validAction)
                    {
                        await riskService.ExecuteActionAsync(alertId, action, result);
                    }
                }

                request.SetHandlerId(Id);
            }
            else if (request.IsMatch("resolveThreat", riskAlertType))
            {
                var id = request.Path.LastKeyByType(riskAlertType);

                if (string.IsNullOrEmpty(id))
                {
                    throw new BadRequestException();
                }

                var checkResult = await riskService.CheckAlertStateAsync(id);
                // A missing operation falls back to the enum's default value. Any value other than
                // the two cases below changes nothing, but the state is still checked and the
                // request is still claimed.
                var operation = request.GetParameter<threatResolveOperation>("operation", default(threatResolveOperation));

                switch (operation)
                {
                    case threatResolveOperation.thisAlert:
                        await riskService.ResolveAlertAsync(id, checkResult);
                        break;

                    case threatResolveOperation.allAlerts:
                        // allAlerts resolves by the rule id of this alert, not by alert ids.
                        await riskService.ResolveAlertsAsync(checkResult.RuleId);
                        break;
                }

                request.SetHandlerId(Id);
            }
            else if (request.IsMatch("resolveThreats", riskAlertType))
            {
                // Only a missing ids collection is rejected; an empty one is passed on to the
                // service. This branch neither reads the path key nor checks the alert state.
                var ids = request.GetCollectionParameter("ids", (IEnumerable<string>)null);

                if (ids is null)
                {
                    throw new BadRequestException();
                }

                await riskService.ResolveAlertsAsync(ids);

                request.SetHandlerId(Id);
            }
            else if (request.IsMatch("dismissThreat", riskAlertType))
            {
                var id = request.Path.LastKeyByType(riskAlertType);

                if (string.IsNullOrEmpty(id))
                {
                    throw new BadRequestException();
                }

                var checkResult = await riskService.CheckAlertStateAsync(id);
                var operation = request.GetParameter<threatDismissOperation>("operation", default(threatDismissOperation));

                switch (operation)
                {
                    case threatDismissOperation.addExclusion:

                        // addExclusion skips each step that the snapshot shows is already done, so
                        // repeating the action only performs what is still missing.
                        if (!checkResult.Dismissed)
                        {
                            await riskService.DimissAlertAsync(id, checkResult);
                        }

                        if (!checkResult.TargetExcluded)
                        {
                            await riskService.ExcludeTargetAsync(id, checkResult);
                        }

                        break;

                    case threatDismissOperation.disableThreatDefinition:

                        // Every alert of the rule is dismissed first, then the rule itself is
                        // disabled.
                        await riskService.DismissAlertsAsync(checkResult.RuleId);
                        await riskService.DisableRuleAsync(checkResult.RuleId);
                        break;
                }

                request.SetHandlerId(Id);
            }
        }

        /// <summary>
        /// Only an effectiveActionAnnotations result that is an
        /// IEnumerable&lt;effectiveAnnotation&gt; is rewritten; any other result is left as it is.
        /// The four overrides edit the same annotation set, in a fixed order.
        /// </summary>
        public override async Task PostExecuteAsync(ActionRequest request)
        {
            if (request.IsMatch("effectiveActionAnnotations", riskAlertType))
            {
                var annotations = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;

                if (annotations is null)
                {
                    return;
                }

                await OverrideRemediateAnnotationsAsync(request, annotations);
                await OverrideResolveThreatAnnotationsAsync(request, annotations);
                await OverrideDimissThreatAnnotationsAsync(request, annotations);

                OverrideGenericDimissAnnotations(request, annotations);
            }
        }

        /// <summary>
        /// Trims the remediate parameters to the options the alert can still use. actionParams is a
        /// lazy chain of Where filters over the original sequence, and the parameter array is
        /// written back only when its count changes. For example, with parameters exclude, resolve
        /// and action, an excluded target, an unresolved alert and no remediation script actions,
        /// both exclude and action are removed, so the count drops from 3 to 1 and the annotation
        /// is set to [resolve].
        /// </summary>
        private async Task OverrideRemediateAnnotationsAsync(ActionRequest request, IEnumerable<effectiveAnnotation> annotations)
        {
            const string ExcludeName = "exclude";
            const string ResolveName = "resolve";
            const string ActionName = "action";

            var actionAnnotation = annotations.GetOperationAnnotation("cyverex.graph.remediate");

            if (actionAnnotation is null)
            {
                return;
            }

            // Without an alert key the annotation keeps its defaults, including no confirmation
            // text.
            var alertId = request.Path.LastKeyByType(riskAlertType);

            if (string.IsNullOrEmpty(alertId))
            {
                return;
            }

            var result = await riskService.CheckAlertStateAsync(alertId);

            // Nothing left to remediate if the target is excluded and the alert is resolved.
            if (result.TargetExcluded && result.Resolved)
            {
                // Hides the action from the toolbar; no confirmation text is set.
                actionAnnotation.Remove(ShortTerms.ActionToolbarPosition);
                return;
            }

            //Filter out unaccessible remediation options
            var actionParams = actionAnnotation?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);

            if (actionParams != null && actionParams.Any())
            {
                var originalParams = actionParams;

                if (result.TargetExcluded)
                {
                    var excludedParam = actionParams.FirstOrDefault(p => p.GetName().Is(ExcludeName));

                    if (excludedParam != null)
                    {
                        actionParams = actionParams.Where(p => p != excludedParam);
                    }
                }

                if (result.Resolved)
                {
                    var resolveParam = actionParams.FirstOrDefault(p => p.GetName().Is(ResolveName));

                    if (resolveParam != null)
                    {
                        actionParams = actionParams.Where(p => p != resolveParam);
                    }
                }

                var actionParam = actionParams.FirstOrDefault(p => p.GetName().Is(ActionName));

                // Only script actions with the remediation purpose flag become choices for the
                // action parameter.
                var scriptActions = result?.RiskRule?.scriptActions?.Where(
                        (scriptActionDescriptor sa) => sa.purpose.HasFlag(Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.scriptActionPurpose.remediation)
                    );

                if (scriptActions != null && scriptActions.Any())
                {
                    if (actionParam != null)
                    {
                        // Each choice shows displayName, or description when displayName is null,
                        // and submits the script action's name; the null-action placeholder is
                        // inserted first so that the choice for doing nothing is always offered.
                        var values = scriptActions.Select(sa => MakePossibleValue(sa.displayName ?? sa.description, sa.name)).ToList();

                        values.Insert(0, MakePossibleValue(Messages.Alerting_RemediationNullActionName, Messages.Alerting_RemediationNullActionName));

                        actionParam.Set("PossibleValues", values.ToArray());
                    }
                }
                else if (actionParam != null)
                {
                    // With no remediation script action there is nothing to choose, so the action
                    // parameter is dropped.
                    actionParams = actionParams.Where(p => p != actionParam);
                }

                // Avoid redundant update.
                if (originalParams.Count() != actionParams.Count())
                {
                    actionAnnotation?.Set(ShortTerms.ActionParameters, actionParams?.ToArray());
                }
            }

            // Reached even when the annotation has no parameters; remediate passes no target, so
            // the confirmation never contains a target link.
            SetRemediateConfirmation(request, actionAnnotation, result.Subject, result.RemediationDescription, null);
        }

        /// <summary>
        /// Hides resolveThreat for multi-target requests and for alerts that are not open;
        /// otherwise it sets a confirmation with the subject, the remediation description and a
        /// link to the alert's target.
        /// </summary>
        private async Task OverrideResolveThreatAnnotationsAsync(ActionRequest request, IEnumerable<effectiveAnnotation> annotations)
        {
            var actionAnnotation = annotations.GetOperationAnnotation("cyverex.graph.resolveThreat");

            if (actionAnnotation is null)
            {
                return;
            }

            if (request.IsMultiTarget)
            {
                // Don't allow multi-target remediations.
                actionAnnotation.Remove(ShortTerms.ActionToolbarPosition);
                return;
            }

            var alertId = request.Path.LastKeyByType(riskAlertType);

            if (string.IsNullOrEmpty(alertId))
            {
                return;
            }

            var result = await riskService.CheckAlertStateAsync(alertId);

            if (!result.Open)
            {
                actionAnnotation.Remove(ShortTerms.ActionToolbarPosition);
                return;
            }

            SetRemediateConfirmation(request, actionAnnotation, result.Subject, result.RemediationDescription, result.TargetObject);
        }

        /// <summary>
        /// Follows the same rules as the resolveThreat override, but passes no description, so the
        /// confirmation holds only the subject and the target link.
        /// </summary>
        private async Task OverrideDimissThreatAnnotationsAsync(ActionRequest request, IEnumerable<effectiveAnnotation> annotations)
        {
            var actionAnnotation = annotations.GetOperationAnnotation("cyverex.graph.dismissThreat");

            if (actionAnnotation is null)
            {
                return;
            }

            if (request.IsMultiTarget)
            {
                // Don't allow multi-target dismissals.
                actionAnnotation.Remove(ShortTerms.ActionToolbarPosition);
                return;
            }

            var alertId = request.Path.LastKeyByType(riskAlertType);

            if (string.IsNullOrEmpty(alertId))
            {
                return;
            }

            var result = await riskService.CheckAlertStateAsync(alertId);

            if (!result.Open)
            {
                actionAnnotation.Remove(ShortTerms.ActionToolbarPosition);
                return;
            }

            SetRemediateConfirmation(request, actionAnnotation, result.Subject, null, result.TargetObject);
        }

        /// <summary>
        /// Outside the rule's threatAlerts navigation, dismissAll is always hidden from the
        /// toolbar, and dismiss is hidden for multi-target requests; either annotation may be
        /// absent.
        /// </summary>
        private void OverrideGenericDimissAnnotations(ActionRequest request, IEnumerable<effectiveAnnotation> annotations)
        {
            if (request.Path.LastNavigationProperty() == threatsProperty)
            {
                return;
            }

            var dismissAnnotation = annotations.GetOperationAnnotation("cyverex.graph.dismiss");
            var dismissAllAnnotation = annotations.GetOperationAnnotation("cyverex.graph.dismissAll");

            dismissAllAnnotation?.Remove(ShortTerms.ActionToolbarPosition);

            if (request.IsMultiTarget)
            {
                // Don't allow multi-target dismissals.
                dismissAnnotation?.Remove(ShortTerms.ActionToolbarPosition);
            }
        }

        /// <summary>
        /// Builds the text from up to three message parts joined by "&lt;br&gt;&lt;br&gt;": the
        /// subject always, the target link only when target has an objectPath, and the description
        /// only when it is not empty. For example, a subject, no target and a description give two
        /// parts with one separator.
        /// </summary>
        private void SetRemediateConfirmation(ActionRequest request, effectiveAnnotation actionAnnotation, string subject, string description, softLink target)
        {
            var message = Messages.Alerting_RiskRemediateSubject.SafeFormat(subject);

            if (target?.objectPath != null)
            {
                // The target is rendered as a typed portal reference built from its path, link
                // type, name and the request context.
                message += "<br><br>" + Messages.Alerting_RiskRemediateTarget.SafeFormat(
                    uriFormatter.BuildTypedReference(
                            target.objectPath, target.linkType,
                            target.objectName, request.Context));
            }

            if (!description.IsEmpty())
            {
                message += "<br><br>" + Messages.Alerting_RiskRemediateDecription.SafeFormat(description);
            }

            actionAnnotation.Set(ShortTerms.ConfirmationText, message);
        }

        private void PrepareReadRequest(IQueryAttributes attrs)
        {
            // These are only needed if the specific attribute is demanded so that read requests are lighter.
            if (attrs.IsAllOrSelectedAnyOf("threatDescription"))
            {
                // Only threatDescription is expanded from the rule, which is all that the
                // post-hooks read from it.
                attrs.AddExpanded("originatingAlertingRule", new[] { "threatDescription" });
            }
        }

        /// <summary>
        /// Builds one entry of a parameter's PossibleValues list as an object with Name and Value
        /// attributes.
        /// </summary>
        private static GraphObject MakePossibleValue(string name, string value)
        {
            var gobj = new GraphObject();

            gobj.Set("Name", name);
            gobj.Set("Value", value);

            return gobj;
        }
    }
}
