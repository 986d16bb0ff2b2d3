/*
 * Records which account created or last modified a saved query, or an entity whose direct base
 * type is a saved query, when the request comes from outside. After the create or update, it looks
 * up the caller's account by id and links it under the entity's createdBy or modifiedBy reference.
 * Internal requests, requests without an account id and unknown accounts leave the entity
 * unchanged.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Queries.Policies
{
    internal sealed class ObjectModifierPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Holds the entity types that get creator and modifier links; the saved query type is
        /// added in the constructor.
        /// </summary>
        private readonly HashSet<IEdmEntityType> supportedTypes;
        private readonly IRequestService requestService;

        public ObjectModifierPolicy(ILog logger, ISchema schema, IRequestService requestService)
            : base(logger: logger, type: PolicyType.Sync, policyId: BuiltinPolicyId.ObjectModifier)
        {
            this.requestService = requestService;
            this.supportedTypes = new HashSet<IEdmEntityType>
            {
                schema.GetEntityType("cyverex.graph.savedQuery")
            };
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            // Only external requests are tagged, and the account id comes from the request
            // context; a missing context or an empty id skips linking.
            if (request.IsExternal && IsSupported(request.EntityType))
            {
                string? accountId = request.Context?.AccountId;
                if (!string.IsNullOrEmpty(accountId))
                {
                    string entityPath = request.CreatedEntity.GetObjectPath();
                    // Only objectPath is fetched, because it is the only account value the link
                    // needs; TryGetAsync returning null skips linking.
                    var account = await requestService.TryGetAsync(GraphPath.Build(GraphPath.Accounts, accountId), new string[] { "objectPath" });
                    if (account != null)
                    {
                        await requestService.LinkAsync(GraphPath.Build(entityPath, "createdBy"), account.GetObjectPath());
                    }
                }
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            // Only whole-entity updates are tagged; other modify request kinds are left alone.
            if (request.IsExternal && request is UpdateEntityRequest updateReq && IsSupported(request.EntityType))
            {
                string? accountId = request.Context?.AccountId;
                if (!string.IsNullOrEmpty(accountId))
                {
                    var account = await requestService.TryGetAsync(GraphPath.Build(GraphPath.Accounts, accountId), new string[] { "objectPath" });
                    if (account != null)
                    {
                        // The link is built from the request path, because an update request
                        // exposes the target path rather than a created entity.
                        await requestService.LinkAsync(GraphPath.Build(request.Path.ToString(true), "modifiedBy"), account.GetObjectPath());
                    }
                }
            }
        }

        private bool IsSupported(IEdmEntityType entityType)
        {
            // Matches the type itself or its immediate base type only, so a type two levels below
            // a saved query is not matched.
            return supportedTypes.Contains(entityType) || supportedTypes.Contains(entityType?.BaseEntityType());
        }
    }
}
