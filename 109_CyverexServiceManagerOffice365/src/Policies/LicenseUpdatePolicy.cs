/*
 * Keeps assignedLicenses out of plain creates and updates of users and groups and applies them
 * through the Graph assignLicense action instead. On create, PreCreateAsync moves the licenses
 * into the request's policy data under this policy's Id, and PostCreateAsync puts them back and
 * applies them to the new object's path, so both hooks must see the same request in that order. On
 * update, PreModifyAsync applies them first and strips each property it handled from the item.
 * UpdateLicenseAsync works out which current SKUs to remove and, for users, fills in a missing
 * usage location.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Policy.Contracts.Attributes;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using log4net;

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Policies
{
    internal sealed class LicenseUpdatePolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        /// <summary>
        /// Resolved once here; IsApplied compares them with request.EntityType by reference, so a
        /// match needs the same type object.
        /// </summary>
        private readonly IEdmEntityType userType;
        private readonly IEdmEntityType groupType;

        private readonly IRequestService requestService;
        private readonly ISchema schema;

        public LicenseUpdatePolicy(ILog logger, ISchema schema, IRequestService requestService) : base(logger, PolicyType.Enforce, BuiltinPolicyId.LicenseUpdate)
        {
            userType = schema.GetEntityType("microsoft.graph.user");
            groupType = schema.GetEntityType("microsoft.graph.group");

            this.requestService = requestService;
            this.schema = schema;
        }

        public override Task PreCreateAsync(CreateRequest request)
        {
            // Removing the licenses lets the create go ahead without them; they are reapplied once
            // the object exists.
            if (IsApplied(request) && request.Item.IsValueSet("assignedLicenses"))
            {
                request.SetPolicyData(Id, request.Item.Get("assignedLicenses"));
                request.Item.Remove("assignedLicenses");
                logger.Info($"Preserving licenses for the user {request.Path}");
            }

            return Task.CompletedTask;
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (IsApplied(request))
            {
                // Null when PreCreateAsync stored nothing, for example when the item had no
                // licenses set.
                var licenses = request.GetPolicyData(Id);
                if (licenses != null)
                {
                    request.Item.Set("assignedLicenses", licenses);
                    // The created entity's path is used because request.Path does not point at the
                    // new object yet.
                    await UpdateLicenseAsync(request.CreatedEntity.GetObjectPath(), request.Item, request.EntityType == userType);
                }

                logger.Info($"Preserving licenses for the user {request.Path}");
            }
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (IsApplied(request))
            {
                // Only full entity updates carrying assignedLicenses are handled; other modify
                // requests pass through untouched.
                if (request is UpdateEntityRequest updateRequest && updateRequest.Item.IsValueSet("assignedLicenses"))
                {
                    (await UpdateLicenseAsync(request.Path.ToString(true), updateRequest.Item, request.EntityType == userType)).All(item =>
                    {
                        updateRequest.Item.Remove(item);
                        return true;
                    });
                    // If nothing is left to update, this policy's Id is recorded as the handler
                    // for the request.
                    if (!updateRequest.Item.Properties.Any()) request.SetHandlerId(Id);
                }
            }
        }

        /// <summary>
        /// Licenses are held and applied for users and groups only.
        /// </summary>
        private bool IsApplied(Request request)
        {
            return request.EntityType == userType || request.EntityType == groupType;
        }

        /// <summary>
        /// Returns the names of the properties it applied, which callers strip from the pending
        /// update; the list is empty when the item has no license collection or the path is null.
        /// </summary>
        private async Task<IEnumerable<string>> UpdateLicenseAsync(string entityPath, GraphObject entity, bool isUser)
        {
            var updatedProps = new List<string>();
            var proposedLicenses = entity.GetAsGraphCollection("assignedLicenses");

            if (proposedLicenses == null || entityPath == null) return updatedProps;

            logger.Info("Updating licenses for the " + entityPath);

            // Users also fetch usageLocation so a missing one can be filled in before licenses are
            // assigned.
            var entityState = await requestService.GetAsync(entityPath, isUser ? new string[] { "assignedLicenses", "usageLocation" } : new string[] { "assignedLicenses" }, flow: ExecutionFlow.Default);

            var currentLicenses = entityState.GetAsGraphCollection("assignedLicenses");
            // Current SKUs missing from the proposal are removed: with current {A, B} and proposed
            // {B, C}, removed is [A] and addLicenses sends B and C.
            var removed = new List<Guid>();
            if (currentLicenses != null && currentLicenses.Any())
            {
                foreach (var currentLicense in currentLicenses)
                {
                    var currentSkud = currentLicense.Get<Guid>("skuId", default);
                    if (proposedLicenses == null || !proposedLicenses.Any(item => item.Get<Guid>("skuId", default) == currentSkud))
                    {
                        logger.Info($"Removing SKUD {currentSkud}");
                        removed.Add(currentSkud);
                    }
                }
            }

            // If both the proposed and the current collections are empty, no action is called and
            // assignedLicenses is not reported as applied.
            if (proposedLicenses?.Any() == true || currentLicenses?.Any() == true)
            {
                if (isUser)
                {
                    // Microsoft Graph requires a user to have a usage location before licenses are
                    // assigned, so it is set first, taken from the item only when the stored value
                    // is null.
                    if (!entityState.IsNotNullValue("usageLocation"))
                    {
                        var updatedLocation = entity.Get<string>("usageLocation");
                        if (updatedLocation != null && await TryUpdateLocationAsync(entityPath, updatedLocation))
                        {
                            updatedProps.Add("usageLocation");
                        }
                    }
                }

                // Each copy keeps only skuId and disabledPlans; Select is lazy, so the copies are
                // built when the parameters are enumerated.
                var proposedCopy = proposedLicenses.Select(x =>
                {
                    var copy = new GraphObject();
                    copy.Merge(x, new string[] { "skuId", "disabledPlans" });
                    return copy;
                });

                var parameters = new Dictionary<string, object> { { "addLicenses", proposedCopy }, { "removeLicenses", removed } };

                await requestService.ExecuteActionAsync(GraphPath.Build(entityPath, "microsoft.graph.assignLicense"), parameters);

                updatedProps.Add("assignedLicenses");
            }

            return updatedProps;
        }

        /// <summary>
        /// Writes only usageLocation; any failure is logged and returns false, so license
        /// assignment still goes ahead without it.
        /// </summary>
        private async Task<bool> TryUpdateLocationAsync(string userPath, string updatedLocation)
        {
            try
            {
                logger.Info($"Setting usage location {updatedLocation} for the user {userPath}");
                var value = new GraphObject();
                value.Set("usageLocation", updatedLocation);
                await requestService.UpdateAsync(userPath, value, true);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to set usage location {updatedLocation} for the user {userPath}", ex);
            }

            return false;
        }
    }
}
