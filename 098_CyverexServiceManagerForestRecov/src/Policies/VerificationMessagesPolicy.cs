/*
 * Answers searches for the verification-message navigation on three parent types: forest recovery
 * jobs, domain controllers backup jobs and DC job settings. Instead of the normal lookup, it
 * queries the message collection. PreSearchAsync compares the request's property with navigation
 * properties resolved in the constructor, claims the request and reads the parent entity through
 * the request service. It then builds an OData filter for messages under the last verification run
 * that carry the Verification category set to true. SearchMessagesAsync merges that filter with
 * any caller filter, runs the search and stores the items as the request's result.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using Microsoft.OData.Edm;
using System.Linq;

namespace Cyverex.ServiceManager.ForestRecovery.Policies
{
    internal sealed class VerificationMessagesPolicy : Policy.Contracts.Policy
    {
        #region " Constructors "

        /// <summary>
        /// Resolves the message type and the three navigation properties once, so PreSearchAsync
        /// can compare them by reference; the settings property is looked up on the dCJobSettings
        /// type by the lastVerificationMessages name.
        /// </summary>
        public VerificationMessagesPolicy(ILog logger, ISchema schema, IRequestService requestService)
            : base(logger, PolicyType.Query, BuiltinPolicyId.VerificationMessages)
        {
            var settingsEntityType = schema.GetEntityType("cyverex.graph.dCJobSettings");
            recoveryJobMessagesProperty = schema.GetNavigationProperty(
                schema.GetEntityType("cyverex.graph.forestRecoveryJob"), nameof(forestRecoveryJob.lastVerificationMessages));
            backupJobMessagesProperty = schema.GetNavigationProperty(
                schema.GetEntityType("cyverex.graph.domainControllersBackupJob"), nameof(domainControllersBackupJob.lastVerificationMessages));
            settingsMessagesProperty = schema.GetNavigationProperty(settingsEntityType, nameof(forestRecoveryJob.lastVerificationMessages));
            messageType = schema.GetEntityType("cyverex.graph.executionMessage");
            this.requestService = requestService;
        }

        #endregion

        #region " Policy "

        public override async Task PreSearchAsync(SearchRequest request)
        {
            // Only navigation searches whose target type is the execution message type are
            // handled; any other request is left untouched.
            if (request is SearchNavigationRequest navigationRequest && request.EntityType == messageType)
            {
                if (navigationRequest?.Property == recoveryJobMessagesProperty)
                {
                    // The handler id is set before the parent lookup, so the request is claimed
                    // even when the job has no usable verification record and no result is set.
                    request.SetHandlerId(Id);
                    // Dropping the last segment turns a path such as
                    // jobs/{id}/lastVerificationMessages into the path of the job itself.
                    var parentPath = request.Path.RemoveLastSegment();
                    var job = await requestService.GetAsync<forestRecoveryJob>(parentPath.ToString(true), new[]
                    {
                        nameof(forestRecoveryJob.id),
                        nameof(forestRecoveryJob.lastVerificationRecordId)
                    });
                    // A missing or non-GUID record id skips the search; the parsed Guid is written
                    // in canonical form and needs no escaping, while job.id is escaped.
                    if (!string.IsNullOrEmpty(job.lastVerificationRecordId) && Guid.TryParse(job.lastVerificationRecordId, out var lastVerification))
                    {
                        // Matches messages whose execution path starts with the verification
                        // record id, that target this job, and that have a Verification category
                        // whose value is the lowercase string "true".
                        var filter = $"startswith({nameof(executionMessage.executionPath)}, '{lastVerification}') " +
                                     $"and {nameof(executionMessage.targetId)} eq '{EscapeLiteral(job.id)}' " +
                                     $"and {nameof(executionMessage.categories)}/any(i:i/{nameof(objectCategory.name)} eq '{ServiceManager.Schema.Contracts.Constants.Categories.Verification.Name}' " +
                                     $"and i/{nameof(objectCategory.value)} eq '{bool.TrueString.ToLower()}')";
                        await SearchMessagesAsync(request, filter);
                    }
                }
                else if (navigationRequest?.Property == backupJobMessagesProperty)
                {
                    // Same flow as the recovery-job branch, reading a backup job instead.
                    request.SetHandlerId(Id);
                    var parentPath = request.Path.RemoveLastSegment();
                    var job = await requestService.GetAsync<domainControllersBackupJob>(parentPath.ToString(true), new[]
                    {
                        nameof(domainControllersBackupJob.id),
                        nameof(domainControllersBackupJob.lastVerificationRecordId)
                    });
                    if (!string.IsNullOrEmpty(job.lastVerificationRecordId) && Guid.TryParse(job.lastVerificationRecordId, out var lastVerification))
                    {
                        var filter = $"startswith({nameof(executionMessage.executionPath)}, '{lastVerification}') " +
                                     $"and {nameof(executionMessage.targetId)} eq '{EscapeLiteral(job.id)}' " +
                                     $"and {nameof(executionMessage.categories)}/any(i:i/{nameof(objectCategory.name)} eq '{ServiceManager.Schema.Contracts.Constants.Categories.Verification.Name}' " +
                                     $"and i/{nameof(objectCategory.value)} eq '{bool.TrueString.ToLower()}')";
                        await SearchMessagesAsync(request, filter);
                    }
                }
                else if (navigationRequest?.Property == settingsMessagesProperty)
                {
                    request.SetHandlerId(Id);
                    var parentPath = request.Path.RemoveLastSegment();
                    // Only these four fields are requested; settings.id is used in the filter
                    // below.
                    var settings = await requestService.GetAsync<dCJobSettings>(parentPath.ToString(true), new[]
                    {
                        nameof(dCJobSettings.id),
                        nameof(dCJobSettings.lastVerificationPath),
                        nameof(dCJobSettings.jobId),
                        nameof(dCJobSettings.name)
                    });
                    // The path filter comes from the linked recovery job's last verification
                    // record when there is one; otherwise it falls back to the settings' stored
                    // lastVerificationPath.
                    string pathFilter = null;
                    if (!string.IsNullOrEmpty(settings.jobId))
                    {
                        // The job is addressed under the jobs collection with a type-cast segment,
                        // so lastVerificationRecordId can be selected from the derived type.
                        var job = await requestService.GetAsync<activeDirectoryRecoveryJob>(
                                      GraphPath.Build(new[] { GraphPath.Jobs, settings.jobId, "cyverex.graph.activeDirectoryRecoveryJob" }),
                                      new[] { nameof(activeDirectoryRecoveryJob.lastVerificationRecordId) });
                        if (!string.IsNullOrEmpty(job.lastVerificationRecordId) && Guid.TryParse(job.lastVerificationRecordId, out var lastVerification))
                        {
                            pathFilter = $"startswith({nameof(executionMessage.executionPath)}, '{lastVerification}')";
                        }
                    }
                    if (pathFilter == null && !string.IsNullOrEmpty(settings.lastVerificationPath))
                    {
                        // The stored path is escaped because it is free text placed inside a
                        // quoted literal.
                        pathFilter = $"startswith({nameof(executionMessage.executionPath)}, '{EscapeLiteral(settings.lastVerificationPath)}')";
                    }
                    if (pathFilter != null)
                    {
                        // Here the message target is the settings' id rather than a job id, and
                        // the path condition is wrapped in parentheses.
                        var filter = $"{nameof(executionMessage.targetId)} eq '{EscapeLiteral(settings.id)}' " +
                                               $"and ({pathFilter}) " +
                                               $"and {nameof(executionMessage.categories)}/any(i:i/{nameof(objectCategory.name)} eq '{ServiceManager.Schema.Contracts.Constants.Categories.Verification.Name}' " +
                                               $"and i/{nameof(objectCategory.value)} eq '{bool.TrueString.ToLower()}')";
                        await SearchMessagesAsync(request, filter);
                    }
                }
            }
        }

        #endregion

        #region " Methods "

        private async Task SearchMessagesAsync(SearchRequest request, string filter)
        {
            // A caller's filter is ANDed with the policy's own, each in parentheses, so that
            // neither one's operators can change the other; for example, A combined with B or C
            // becomes (A) and (B or C).
            if (request.QueryOptions.Filter != null)
            {
                filter = $"({filter}) and ({request.QueryOptions.Filter})";
            }
            // All other built options are carried over; the original filter option is dropped and
            // replaced by the combined one, so only one filter is sent.
            var queryOptions = request.QueryOptions.Build().Where(a => !(a is FilterOption)).ToList();
            queryOptions.Add(new FilterOption(filter));
            var messagesResponse = await requestService.SearchAsync(GraphPath.Messages, options: queryOptions);
            // Only the items of the search response become the request's result.
            request.SetResult(messagesResponse.Items);
        }

        private static string EscapeLiteral(string value)
        {
            // Doubling single quotes is how OData escapes string literals; for example, a'b
            // becomes a''b, and null stays null.
            return value?.Replace("'", "''");
        }

        #endregion

        #region " Fields "

        private readonly IEdmEntityType messageType;
        private readonly IEdmNavigationProperty recoveryJobMessagesProperty;
        private readonly IEdmNavigationProperty backupJobMessagesProperty;
        private readonly IEdmNavigationProperty settingsMessagesProperty;
        private readonly IRequestService requestService;

        #endregion
    }
}
