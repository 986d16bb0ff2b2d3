/*
 * Intercepts deletes and updates of Teams team entities under Office paths. Deleting a whole team
 * is refused with an error. An update is split: isArchived becomes an archive or unarchive action
 * on the team path, and description or displayName move into an update of the group with the same
 * key under the tenant's groups path. Each handled property is removed from the item, and if none
 * are left the request is given this policy's id as its handler.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using log4net;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Office365.Teams.Policies
{
    /// <summary>
    /// Policy to handle team updates and deletions.
    /// </summary>
    internal sealed class TeamsUpdatePolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        /// <summary>
        /// Team entity type, compared against each request's entity type in both hooks.
        /// </summary>
        private readonly IEdmEntityType teamType;
        private readonly IEdmEntityType channelType;
        /// <summary>
        /// Sends the archive action and the group update as requests separate from the team update.
        /// </summary>
        private readonly IRequestService requestService;

        /// <summary>
        /// Intiailizes a new instance of <see cref="TeamsUpdatePolicy"/>.
        /// </summary>
        /// <param name="logger">A logger instance.</param>
        /// <param name="schema">A schema</param>
        /// <param name="requestService">A request service</param>
        public TeamsUpdatePolicy
        (
            ILog logger,
            ISchema schema,
            IRequestService requestService
        )
            : base(logger, PolicyType.Request, BuiltinPolicyId.TeamsSearch)
        {
            this.teamType = schema.GetEntityType("microsoft.graph.team");
            this.channelType = schema.GetEntityType("microsoft.graph.channel");
            this.requestService = requestService;
        }

        /// <inheritdoc/> 
        public override Task PreDeleteAsync(DeleteRequest request)
        {
            // Only deleting a single team entity is refused; other target types and non-Office
            // paths pass through.
            if (request.EntityType == this.teamType && request.TargetType == TargetType.Entity && request.Path.IsOfficePath())
            {
                // Cannot delete the entire team. You can if you use the Microsoft graph, but this targets the groups
                // and actions which is misleading.
                throw new NotImplementedStatusException(Errors.Office_TeamDeletionFailure);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc/> 
        public override Task PreModifyAsync(ModifyRequest request)
        {
            // Only whole-entity updates of a team take this path; every other modify request
            // passes through unchanged.
            if (request.EntityType == this.teamType && request is UpdateEntityRequest && request.Path.IsOfficePath())
            {
                return this.HandleTeamPreModifyAsync(request as UpdateEntityRequest);
            }
            return Task.CompletedTask;
        }

        private async Task HandleTeamPreModifyAsync(UpdateEntityRequest request)
        {
            // If 'isArchived' property is set, run the archive or unarchive actions.
            if (request.Item.IsValueSet("isArchived"))
            {
                bool isArchived = request.Item.Get<bool>("isArchived", false);
                // A value of true leads to microsoft.graph.archive, and false leads to
                // microsoft.graph.unarchive.
                string archiveAction = isArchived ? "microsoft.graph.archive" : "microsoft.graph.unarchive";

                this.logger.Warn($"Performing action '{archiveAction}' on the team. Path: {request.Path}");

                // The action completes before the rest of the update is handled, and its result is
                // discarded.
                _ = await requestService.ExecuteActionAsync(GraphPath.Build(request.Path.ToString(true), archiveAction));

                // Removing isArchived keeps it out of the team update that follows.
                request.Item.Remove("isArchived");
            }

            // Check for 'description' or 'displayName' changes and update the group accordingly
            if (request.Item.IsValueSet("description") || request.Item.IsValueSet("displayName"))
            {
                // Only the changed fields are collected, so the group update touches nothing else.
                var group = new GraphObject();
                if (request.Item.IsValueSet("description"))
                {
                    string description = request.Item.Get<string>("description", null);
                    group.Set("description", description);
                    request.Item.Remove("description");
                }
                if (request.Item.IsValueSet("displayName"))
                {
                    string displayName = request.Item.Get<string>("displayName", null);
                    group.Set("displayName", displayName);
                    request.Item.Remove("displayName");
                }

                if (this.logger.IsInfoEnabled)
                {
                    this.logger.Info("Updating team group: " + group.Dump());
                }

                // The segments are the tenant path, "groups" and the team's last key, so a team
                // with key "abc" updates group "abc".
                string[] path = new[] { request.Path.GetTenantPath().ToString(), "groups", request.Path.LastKey };

                await this.requestService.UpdateAsync(path, group);
            }

            // When every property has been moved elsewhere, nothing remains for the team itself,
            // so the request is marked with this policy's id as its handler.
            if (!request.Item.Properties.Any())
            {
                request.SetHandlerId(this.Id);
            }
        }
    }
}
