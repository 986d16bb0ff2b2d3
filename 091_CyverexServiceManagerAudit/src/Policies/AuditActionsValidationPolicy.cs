/*
 * Rejects invalid audit job actions before they are stored, by hooking creation and modification
 * requests and checking each action's settings against fixed bounds. PreCreateAsync and
 * PreModifyAsync pick out the "actions" collection and hand it to ValidateActionsAsync, which
 * branches on each action's object type. For Active Directory collection actions it also asks the
 * request service for the domain's controllers and checks the excluded names against them.
 * Failures from every action are gathered into one list, and the first message is thrown as a
 * BadRequestException.
 */
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Audit.Policies
{
    internal sealed class AuditActionsValidationPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        private readonly IEdmEntityType jobEntityType;
        private readonly IRequestService requestService;

        public AuditActionsValidationPolicy(
            ILog logger,
            IRequestService requestService,
            ISchema schema)
            : base(logger, PolicyType.PostResolveAction, BuiltinPolicyId.AuditValidation)
        {
            // The job entity type is looked up once, when the policy is built, and later compared
            // by reference against each request's entity type.
            this.jobEntityType = schema.GetEntityType("cyverex.graph.job");
            this.requestService = requestService;
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            // Matches the job type itself or a type whose immediate base type is the job type.
            if (request.EntityType == this.jobEntityType || request.EntityType.BaseType == this.jobEntityType)
            {
                var obj = request.Item;
#pragma warning disable CA1865
                // Among matching jobs, only event collection jobs have their actions checked. This
                // comparison ignores case, but the action type checks in ValidateActionsAsync are
                // case-sensitive.
                if (string.Equals(obj.GetObjectType(), "cyverex.graph.eventCollectionJob", StringComparison.OrdinalIgnoreCase))
                {
                    // No null check is needed here, because ValidateActionsAsync returns at once
                    // on a null collection.
                    var actions = obj.GetAsGraphCollection("actions");
                    await this.ValidateActionsAsync(actions);
                }
            }
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            // Any UpdateEntityRequest whose item carries actions is validated here, with no entity
            // type filter.
            if (request is UpdateEntityRequest ruleRequest)
            {
                var actions = ruleRequest.Item.GetAsGraphCollection("actions");
                if (actions != null)
                {
                    await this.ValidateActionsAsync(actions);
                }
            }
        }

        private async Task ValidateActionsAsync(IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> actions)
        {
            if (actions == null)
            {
                return;
            }

            // Collects failures from every action so that all of them are checked before anything
            // is thrown.
            var results = new List<ValidationResult>();

            foreach (var action in actions)
            {
                if (action.GetObjectType() == "cyverex.graph.office365UnifiedLogCollectionAction")
                {
                    var actionImpl = action.ToDerivedType<office365UnifiedLogCollectionAction>();

                    // The reconciliation period and window are checked only when reconciliation is
                    // switched on. Parallelism is checked either way.
                    if (actionImpl.performReconciliation)
                    {
                        if (actionImpl.reconciliationPeriod < 0)
                        {
                            results.Add(new ValidationResult(
                                Errors.Audit_IncorrectReconciliationPeriod,
                                new[] { nameof(actionImpl.reconciliationPeriod) }));
                        }

                        // Both bounds are inclusive: a window of 168 passes, while 169 or -1
                        // fails. The same bounds are passed into the message text.
                        if (actionImpl.reconciliationWindow < 0 || actionImpl.reconciliationWindow > 168)
                        {
                            results.Add(new ValidationResult(
                                string.Format(Errors.Audit_IncorrectUnifiedReconciliationWindow, 0, 168),
                                new[] { nameof(actionImpl.reconciliationPeriod) }));
                        }
                    }

                    // Parallelism must lie between 1 and 32 inclusive, so 0 and 33 are both
                    // rejected.
                    if (actionImpl.parallelismDegree < 1 || actionImpl.parallelismDegree > 32)
                    {
                        results.Add(new ValidationResult(
                            string.Format(Errors.Audit_IncorrectParallelismDegree, 1, 32),
                            new[] { nameof(actionImpl.parallelismDegree) }));
                    }
                }
                else if (action.GetObjectType() == "cyverex.graph.exchangeOnlineLogCollectionAction")
                {
                    // Uses the same reconciliation and parallelism bounds as the unified log
                    // collection action above.
                    var actionImpl = action.ToDerivedType<exchangeOnlineLogCollectionAction>();

                    if (actionImpl.performReconciliation)
                    {
                        if (actionImpl.reconciliationPeriod < 0)
                        {
                            results.Add(new ValidationResult(
                                Errors.Audit_IncorrectReconciliationPeriod,
                                new[] { nameof(actionImpl.reconciliationPeriod) }));
                        }

                        if (actionImpl.reconciliationWindow < 0 || actionImpl.reconciliationWindow > 168)
                        {
                            results.Add(new ValidationResult(
                                string.Format(Errors.Audit_IncorrectUnifiedReconciliationWindow, 0, 168),
                                new[] { nameof(actionImpl.reconciliationPeriod) }));
                        }
                    }

                    if (actionImpl.parallelismDegree < 1 || actionImpl.parallelismDegree > 32)
                    {
                        results.Add(new ValidationResult(
                            string.Format(Errors.Audit_IncorrectParallelismDegree, 1, 32),
                            new[] { nameof(actionImpl.parallelismDegree) }));
                    }
                }
                else if (action.GetObjectType() == "cyverex.graph.azureAuditLogCollectionAction")
                {
                    // The window allows a wider range here, 0 to 2232 inclusive, and this action
                    // type has no parallelism check.
                    var actionImpl = action.ToDerivedType<azureAuditLogCollectionAction>();

                    if (actionImpl.performReconciliation)
                    {
                        if (actionImpl.reconciliationPeriod < 0)
                        {
                            results.Add(new ValidationResult(
                                Errors.Audit_IncorrectReconciliationPeriod,
                                new[] { nameof(actionImpl.reconciliationPeriod) }));
                        }

                        if (actionImpl.reconciliationWindow < 0 || actionImpl.reconciliationWindow > 2232)
                        {
                            results.Add(new ValidationResult(
                                string.Format(Errors.Audit_IncorrectAzureReconciliationWindow, 0, 2232),
                                new[] { nameof(actionImpl.reconciliationPeriod) }));
                        }
                    }
                }
                else if (action.GetObjectType() == "cyverex.graph.initiatorDiscoveryAction")
                {
                    // The expiration period must be non-negative, so zero is accepted.
                    var actionImpl = action.ToDerivedType<initiatorDiscoveryAction>();

                    if (actionImpl.expirationPeriod < 0)
                    {
                        results.Add(new ValidationResult(
                            Errors.Audit_IncorrectExpirationPeriod,
                            new[] { nameof(actionImpl.expirationPeriod) }));
                    }
                }
                else if (action.GetObjectType() == "cyverex.graph.activeDirectoryLogCollectionAction")
                {
                    // The null-conditional access means that if the conversion yields null, both
                    // the controller checks and the parallelism check are skipped.
                    var actionImpl = action.ToDerivedType<activeDirectoryLogCollectionAction>();
                    if (actionImpl?.excludedControllers != null && actionImpl.excludedControllers.Any())
                    {
                        // Distinct uses the default string comparer, so entries that differ only
                        // in case, such as "DC01" and "dc01", are both kept. The query is deferred
                        // and is enumerated again by each check below.
                        var excluded = actionImpl.excludedControllers.Distinct();
                        // Fetches every controller under the action's managed system in the
                        // domains path. This is one search per Active Directory action that has
                        // exclusions.
                        List<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> dcs =
                            await this.requestService.SearchAllAsync(
                                GraphPath.Build(
                                    GraphPath.Domains,
                                    actionImpl.managedSystemId,
                                    "controllers"));

                        // An exclusion is in error when it matches no controller. A match is
                        // either the full name compared without case, or a dotless short name
                        // followed by a dot: "dc01" matches a controller named DC01.<suffix>. Null
                        // entries never match, so they are always reported.
                        var errorExcluded = excluded.Where(ex => !dcs.Any(dc =>
                        {
                            string name = dc.GetName();
                            return ex != null && (name.Equals(ex, StringComparison.OrdinalIgnoreCase) ||
                                (!ex.Contains('.') && name.StartsWith(ex + ".", StringComparison.OrdinalIgnoreCase)));
                        })).ToList();
                        if (errorExcluded.Any())
                        {
                            // The unmatched entries are listed in the message, joined with commas.
                            results.Add(new ValidationResult(
                                string.Format(
                                    Errors.Audit_WrongControllers,
                                    string.Join(", ", errorExcluded)),
                                new[] { nameof(activeDirectoryLogCollectionAction.excludedControllers) }));
                        }

                        // Uses the same matching rule in reverse. An error is added when no
                        // controller is left unmatched by some exclusion, which also happens when
                        // the search returns no controllers at all.
                        if (!dcs.Where(dc => !excluded.Any(ex =>
                        {
                            string name = dc.GetName();
                            return ex != null && (name.Equals(ex, StringComparison.OrdinalIgnoreCase) ||
                                (!ex.Contains('.') && name.StartsWith(ex + ".", StringComparison.OrdinalIgnoreCase)));
                        })).Any())
                        {
                            results.Add(new ValidationResult(
                                Errors.Audit_AllControllersExcluded,
                                new[] { nameof(activeDirectoryLogCollectionAction.excludedControllers) }));
                        }

                    }

                    // This repeats the null guard, because the parallelism check sits outside the
                    // exclusion block.
                    if (actionImpl != null && (actionImpl.parallelismDegree < 1 || actionImpl.parallelismDegree > 32))
                    {
                        results.Add(new ValidationResult(
                            string.Format(Errors.Audit_IncorrectParallelismDegree, 1, 32),
                            new[] { nameof(actionImpl.parallelismDegree) }));
                    }
                }
            }

            if (results.Any())
            {
                // Only the first collected message reaches the caller, and the remaining failures
                // are dropped.
                throw new BadRequestException(results.First().ErrorMessage);
            }
        }
    }
}
