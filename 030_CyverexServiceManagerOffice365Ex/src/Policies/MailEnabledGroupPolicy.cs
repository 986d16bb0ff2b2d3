/*
 * Intercepts create, update, delete and member-link requests for mail-enabled groups on Office
 * paths, and sends the Exchange-side work to the distribution group service. A group's kind is
 * found by reading its id, groupTypes and mailEnabled through the request service. If that read
 * returns NotFound, it falls back to a direct distribution group lookup. Distribution lists are
 * created, updated, deleted and have members changed through that service, and the request is then
 * marked with this policy's id. For Unified groups, creation strips proxyAddresses and mail, and
 * the post-create step writes the original values back through the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;
using log4net;
using MoreLinq;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Exchange.Policies
{
    public sealed class MailEnabledGroupPolicy: Policy.Contracts.Policy
    {
        #region Fields

        /// <summary>
        /// Compared against request.EntityType to select group create, update and delete requests.
        /// </summary>
        private readonly IEdmEntityType groupType;

        /// <summary>
        /// Member link requests are recognised by this entity type together with the "members"
        /// property name, not by the group type.
        /// </summary>
        private readonly IEdmEntityType dirObjType;

        private readonly IRequestService requestService;

        private readonly IDistributionGroupService distributionGroups;

        #endregion

        #region Constructors

        /// <summary>
        /// Both entity types are resolved once here, so the schema must already contain them when
        /// the policy is built.
        /// </summary>
        public MailEnabledGroupPolicy(ILog logger, ISchema schema, IRequestService requestService, IDistributionGroupService distributionGroups)
            : base(logger, PolicyType.Object, BuiltinPolicyId.ExchangeGroup)
        {
            EnsureArg.IsNotNull(requestService);
            EnsureArg.IsNotNull(schema, nameof(schema));

            this.requestService = requestService;
            this.distributionGroups = distributionGroups;

            this.groupType = schema.GetEntityType("microsoft.graph.group");
            this.dirObjType = schema.GetEntityType("microsoft.graph.directoryObject");
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Two independent cases are checked in one pass: member link changes on a DL, and property
        /// updates on a DL or Unified group. Any other request returns without being marked,
        /// leaving it to other handlers.
        /// </summary>
        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (!request.Path.IsOfficePath())
            {
                return;
            }

            if (request.EntityType == this.dirObjType && request is LinkRequest linkRequest)
            {
                // check the case when user is added or removed from the group
                if (linkRequest.PropertyName.Equals("members", StringComparison.OrdinalIgnoreCase))
                {
                    // The link path with its last segment removed is treated as the group path
                    // whose kind decides whether Exchange handles the change.
                    bool exchange = await this.IsExchangeGroupAsync(request.Path.RemoveLastSegment());

                    if (exchange)
                    {
                        // Only DL membership goes through Exchange; membership changes on Unified
                        // or non-mail groups pass through untouched.
                        await this.UpdateMembersAsync(linkRequest);
                    }
                }
            }

            if (request.EntityType == this.groupType && request is UpdateEntityRequest updateRequest)
            {
                // Unknown covers groups that are not mail-enabled, groups found nowhere and failed
                // lookups; all of these leave the update to other handlers.
                var groupType = await this.GetGroupTypeAsync(request.Path);

                if (groupType == TargetGroupType.DL)
                {
                    await this.UpdateDistributionGroupAsync(updateRequest);
                }
                else if (groupType == TargetGroupType.Unified)
                {
                    await this.UpdateUnifiedGroupAsync(updateRequest);
                }
            }
        }

        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            var isGroup = request.EntityType == this.groupType && request.Path.IsOfficePath();

            if (isGroup)
            {
                // Only DLs are deleted through the Exchange service; Unified and non-mail groups
                // keep the normal delete path.
                isGroup = await this.IsExchangeGroupAsync(request.Path);
            }

            if (isGroup)
            {
                // The handler id is set after the delete call, so a delete that throws leaves the
                // request unmarked.
                await this.distributionGroups.DeleteAsync(request.Path.GetTenantId(), request.Path.LastKey);
                request.SetHandlerId(this.Id);
            }
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            if (request.EntityType != this.groupType || !request.Path.IsOfficePath())
            {
                return;
            }

            var group = request.Item;

            // Groups that are not mail-enabled pass through to the normal create unchanged.
            if (!group.Get("mailEnabled", false))
            {
                return;
            }

            // IsUnifiedGroup also checks mailEnabled, which is already true here, so the branch
            // depends only on groupTypes containing "Unified".
            if (IsUnifiedGroup(request.Item))
            {
                // EXO modifies these properties when it creates the group
                group.Remove("proxyAddresses");
                // PostCreateAsync reads both values back from request.OriginalItem and patches
                // them onto the created group.
                group.Remove("mail");
            }
            else
            {
                // Every other mail-enabled group is created as a DL in Exchange, and this policy
                // supplies the create result itself.
                var dl = await this.distributionGroups.CreateAsync(request.Path.GetTenantId(), group);
                this.logger.Info($"DL has been created. Name: {dl.name} External Id: {dl.externalDirectoryObjectId}");

                // When the service returns no externalDirectoryObjectId, the unchanged request
                // item becomes the result.
                if (!string.IsNullOrEmpty(dl.externalDirectoryObjectId))
                {
                    try
                    {
                        // retrieve synced group
                        group = await this.requestService.GetAsync(
                            GraphPath.Build(request.Path.ToString(true), dl.externalDirectoryObjectId));
                        this.logger.Info($"Synced group has been retrieved: {group}");
                    }
                    catch (Exception e)
                    {
                        this.logger.Warn("Group has not been synced yet : " + e.Message);

                        // Fallback when the synced group cannot be read yet. The request item is
                        // given the group type, the DL's external id and an object path of the
                        // form "<request path>/<external id>", so the caller still gets an
                        // addressable group.
                        group = request.Item.Clone();
                        group.SetObjectType("microsoft.graph.group");
                        group.SetId(dl.externalDirectoryObjectId);
                        group.SetObjectPath(string.Join("/", request.Path.ToString(true), group.GetId()));
                    }
                }

                request.SetResult(group);

                request.SetHandlerId(this.Id);
            }
        }

        /// <summary>
        /// Runs only for Unified groups and restores the proxyAddresses and mail values that
        /// PreCreateAsync removed before creation.
        /// </summary>
        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (request.EntityType != this.groupType || !request.Path.IsOfficePath())
            {
                return;
            }

            // Patch proxyAddresses and mail since they are written during creation in EXO
            if (IsUnifiedGroup(request.Item))
            {
                object proxyAddresses = request.OriginalItem.Get("proxyAddresses");
                object mail = request.OriginalItem.Get("mail");

                // Nothing is patched when the original request supplied neither value.
                if (proxyAddresses != null || mail != null)
                {
                    var created = request.CreatedEntity;
                    try
                    {
                        var patch = new GraphObject();

                        if (proxyAddresses != null)
                        {
                            patch.Set("proxyAddresses", proxyAddresses, false);
                        }

                        if (mail != null)
                        {
                            patch.Set("mail", mail, false);
                        }

                        // Errors are logged and not rethrown, so the group stays created without
                        // the requested addresses.
                        await this.distributionGroups.UpdateUnifiedGroupAsync(request.Path.GetTenantId(), created.GetId(), patch);
                    }
                    catch (Exception e)
                    {
                        this.logger.Warn($"Failed to update proxy addresses. Group: {created}", e);
                    }
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Add links call AddMemberAsync and delete links call RemoveMemberAsync. Any other
        /// LinkRequest makes no call but is still marked handled. Failures are logged and rethrown,
        /// so the modify fails.
        /// </summary>
        private async Task UpdateMembersAsync(LinkRequest linkRequest)
        {
            try
            {
                if (linkRequest is ModifyLinkRequest modifyLinkRequest)
                {
                    await this.distributionGroups.AddMemberAsync(linkRequest.Path.GetTenantId(), linkRequest.LeftId, modifyLinkRequest.RightId);
                }
                else if (linkRequest is DeleteLinkRequest deleteLinkRequest)
                {
                    await this.distributionGroups.RemoveMemberAsync(linkRequest.Path.GetTenantId(), linkRequest.LeftId, deleteLinkRequest.RightId);
                }

                linkRequest.SetHandlerId(this.Id);
            }
            catch (Exception e)
            {
                this.logger.Warn("Unable to change DL " + linkRequest.LeftId + " membership.", e);
                throw;
            }
        }

        /// <summary>
        /// The service returns the names of the properties it applied, and these are removed from
        /// the item. For example, an item {displayName, foo} with returned [displayName] leaves
        /// foo, which is logged as unhandled. The request is marked handled even when such
        /// leftovers remain.
        /// </summary>
        private async Task UpdateDistributionGroupAsync(UpdateEntityRequest updateRequest)
        {
            try
            {
                var successfullyUpdated = await this.distributionGroups.UpdateDistributionGroupAsync(updateRequest.Path.GetTenantId(), updateRequest.EntityId, updateRequest.Item);

                successfullyUpdated.ForEach(a => updateRequest.Item.Remove(a));

                if (!updateRequest.Item.IsEmpty())
                {
                    this.logger.Warn("Unhandled DL props. Id: " + updateRequest.EntityId + " Names: " + string.Join(", ", updateRequest.Item.GetPropertyNames()));
                }

                updateRequest.SetHandlerId(this.Id);
            }
            catch (Exception e)
            {
                this.logger.Warn("Unable to change DL " + updateRequest.EntityId, e);
                throw;
            }
        }

        /// <summary>
        /// Unlike the DL path, the request is marked handled only when every property was consumed;
        /// leftovers go on to the normal handler. Exceptions are swallowed before any removal
        /// happens, so the full item continues to the normal update.
        /// </summary>
        private async Task UpdateUnifiedGroupAsync(UpdateEntityRequest updateRequest)
        {
            try
            {
                var successfullyUpdated = await this.distributionGroups.UpdateUnifiedGroupAsync(
                    updateRequest.Path.GetTenantId(), updateRequest.EntityId, updateRequest.Item);

                successfullyUpdated.ForEach(a => updateRequest.Item.Remove(a));

                if (updateRequest.Item.IsEmpty())
                {
                    // modification of EXO attributes has been handled
                    updateRequest.SetHandlerId(this.Id);
                }
            }
            catch (Exception e)
            {
                this.logger.Warn("Unable to change Unified group EXO props " + updateRequest.EntityId, e);
            }
        }

        /// <summary>
        /// Returns true only for DLs; Unified and Unknown both yield false.
        /// </summary>
        private async Task<bool> IsExchangeGroupAsync(IRequestPath groupPath)
        {
            var type = await this.GetGroupTypeAsync(groupPath);

            return type == TargetGroupType.DL;
        }

        /// <summary>
        /// Reads the group through the request service first. Only a NotFound result falls through
        /// to the direct DL lookup by the path's last key; any other error yields Unknown.
        /// </summary>
        private async Task<TargetGroupType> GetGroupTypeAsync(IRequestPath groupPath)
        {
            // try graph group 
            try
            {
                var group = await this.requestService.GetAsync(
                    groupPath.ToString(true),
                    new[] { "id", "groupTypes", "mailEnabled" });

                // A group that exists but is not mail-enabled is Unknown, so no Exchange handling
                // applies.
                if (!group.Get("mailEnabled", false))
                {
                    return TargetGroupType.Unknown;
                }

                if (IsUnifiedGroup(group))
                {
                    return TargetGroupType.Unified;
                }

                return TargetGroupType.DL;
            }
            catch (StatusCodeException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                this.logger.Info($"Group is not found. Path: {groupPath} Error: {e.Message}");
            }
            catch (Exception e)
            {
                this.logger.Warn($"Unable to retrieve group {groupPath}: {e.Message}");
                return TargetGroupType.Unknown;
            }
            
            try
            {
                // Any successful lookup counts as a DL; a failure of any kind yields Unknown.
                var entity = await this.distributionGroups.GetAsync(groupPath.GetTenantId(), groupPath.LastKey);
                this.logger.Warn($"Retrieved DL {entity}");
                return TargetGroupType.DL;
            }
            catch (Exception e)
            {
                this.logger.Warn($"Unable to retrieve DL {groupPath}: {e.Message}");
                return TargetGroupType.Unknown;
            }
        }

        /// <summary>
        /// A missing mailEnabled counts as false, and a missing groupTypes gives false. The match
        /// against "Unified" is an exact, case-sensitive comparison.
        /// </summary>
        private static bool IsUnifiedGroup(GraphObject entity)
        {
            if (!entity.Get("mailEnabled", false))
            {
                return false;
            }

            var types = entity.Get<IEnumerable<string>>("groupTypes");

            return types != null && types.Any(item => item.Equals("Unified"));
        }

        #endregion

        #region Enums

        /// <summary>
        /// Unknown means no Exchange handling: the group is not mail-enabled, was found nowhere, or
        /// could not be read.
        /// </summary>
        private enum TargetGroupType
        {
            Unknown,
            DL,
            Unified
        }

        #endregion
    }
}
