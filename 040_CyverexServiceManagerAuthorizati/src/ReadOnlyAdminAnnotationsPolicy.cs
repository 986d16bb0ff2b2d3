/*
 * Decides whether a request from a global reader who is not a global administrator must be treated
 * as read-only, with exceptions for objects the caller owns. The entity types to check are
 * resolved from the schema once, in the constructor. MustBeReadOnlyAsync looks at the entity above
 * the request's last path segment. It asks IsOwnedObjectAsync about alert and report instances, or
 * IsPersonalProfileAsync about profile elements. Both helpers fetch a single property through the
 * request service and treat any failure as not owned, which keeps the request read-only.
 */
namespace Cyverex.ServiceManager.Authorization
{
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using log4net;
    using Microsoft.OData.Edm;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Registered with its base under the ReadOnlyEffectiveAnnotations policy id;
    /// MustBeReadOnlyAsync is the only member it overrides.
    /// </summary>
    internal sealed class ReadOnlyAdminAnnotationsPolicy : ReadOnlyAnnotationsPolicyBase
    {
        /// <summary>
        /// The request service.
        /// </summary>
        private readonly IRequestService _requestService;
        /// <summary>
        /// The owned types.
        /// </summary>
        private readonly HashSet<IEdmEntityType> _ownedTypes = new HashSet<IEdmEntityType>();
        /// <summary>
        /// The profile type.
        /// </summary>
        private readonly IEdmEntityType _profileType;
        /// <summary>
        /// The account type.
        /// </summary>
        private readonly IEdmEntityType _accountType;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyAdminAnnotationsPolicy"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="schema">The schema.</param>
        /// <param name="requestService">The request service.</param>
        public ReadOnlyAdminAnnotationsPolicy(ILog logger, ISchema schema, IRequestService requestService) : base(logger, schema, BuiltinPolicyId.ReadOnlyEffectiveAnnotations)
        {
            this._requestService = requestService;

            void AddType(string type)
            {
                // Adds the named type and the hierarchy that GetTypeHierarchy returns for it,
                // keeping only entity types, so related alert or report types also count;
                // UnionWith ignores duplicates.
                _ownedTypes.UnionWith(this._schema.GetTypeHierarchy(this._schema.GetEntityType(type), true)
                .OfType<IEdmEntityType>());
            }

            // Initialize types
            AddType("cyverex.graph.alert");
            AddType("cyverex.graph.report");
            // The profile and account types are held apart because they are matched by reference
            // and used to pick keys out of the path, not looked up in the owned set.
            _profileType = this._schema.GetEntityType("cyverex.graph.accountProfileElement");
            _accountType = this._schema.GetEntityType("cyverex.graph.account");
        }

        /// <summary>
        /// Musts the be read only asynchronous.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        protected override async Task<bool> MustBeReadOnlyAsync(ActionRequest request)
        {
            // Only global readers without admin rights are ever restricted; every other caller,
            // including a global admin who is also a reader, falls through to false.
            if (request.Context.IsGlobalReader && !request.Context.IsGlobalAdmin)
            {
                // Dropping the last segment judges the request by the entity it sits beneath
                // rather than by the final segment itself.
                IRequestPath entityPath = request.Path.RemoveLastSegment();
                // A path to a collection rather than a single instance never qualifies, and the
                // type must be one of the exact instances collected in the constructor.
                bool bypassControls = entityPath.IsInstance && this._ownedTypes.Contains(entityPath.EntityType);
                if (bypassControls)
                {
                    // The remote owner lookup runs only after the cheap type test has passed.
                    bypassControls = await this.IsOwnedObjectAsync(entityPath, request.Context.AccountId);
                }
                if (!bypassControls)
                {
                    // Reference equality means only the schema's own profile element type matches
                    // here, not a different type instance.
                    bypassControls = ReferenceEquals(entityPath.EntityType, this._profileType);
                    if (bypassControls)
                    {
                        bypassControls = await this.IsPersonalProfileAsync(entityPath, request.Context.AccountId);
                    }
                }
                if (bypassControls)
                {
                    // Ownership was proven, so the request stays writable.
                    return false;
                }

                // A global reader without proven ownership is forced to read-only.
                return true;
            }
            return false;
        }
        /// <summary>
        /// Determines whether [is owned object asynchronous] [the specified path].
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="accountId">The account identifier.</param>
        /// <returns></returns>
        private async Task<bool> IsOwnedObjectAsync(IRequestPath path, string accountId)
        {
            try
            {
                // A caller with no account id can own nothing, so no lookup is made.
                if (string.IsNullOrEmpty(accountId))
                {
                    return false;
                }
                // Only the ownerId property is requested; if TryGetAsync returns null, ownerId
                // stays null and is passed to IsIdEqual as such.
                string ownerId = (await this._requestService.TryGetAsync(path.ToString(true), new[] { "ownerId" }))?.Get<string>("ownerId");
                bool result = accountId.IsIdEqual(ownerId);

                if (result && this._logger.IsInfoEnabled)
                {
                    this._logger.Info($"RO admin UI {accountId}: access is granted to {path}");
                }
                return result;
            }
            catch (Exception e)
            {
                // Any lookup or comparison failure is logged and reported as not owned, so errors
                // leave the request read-only.
                this._logger.Warn($"Failed to check RO admin UI controls. Path: {path}", e);
            }
            return false;
        }

        /// <summary>
        /// Determines whether [is personal profile asynchronous] [the specified path].
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="accountId">The account identifier.</param>
        /// <returns></returns>
        private async Task<bool> IsPersonalProfileAsync(IRequestPath path, string accountId)
        {
            try
            {
                if (string.IsNullOrEmpty(accountId))
                {
                    return false;
                }
                // Keys come from the path itself; for a path through account A1 to profile element
                // P7, this yields A1 and the later call yields P7.
                string accId = path.LastKeyByType(this._accountType);
                if (string.IsNullOrEmpty(accId))
                {
                    return false;
                }

                // The account named in the path must be the caller's own before the stored record
                // is consulted.
                bool result = accId.IsIdEqual(accountId);
                if (result)
                {
                    string profId = path.LastKeyByType(this._profileType);
                    // With no profile key in the path, the account match alone decides the result.
                    if (!string.IsNullOrEmpty(profId))
                    {
                        // Rebuilds the element's path under Accounts with the "profileElements"
                        // relation, the same relation LinkDefintionBuilder declares, so the stored
                        // accountId is read from the element itself.
                        string entityPath = GraphPath.Build(GraphPath.Accounts, accId, "profileElements", profId);
                        string fetchedAccId = (await this._requestService.TryGetAsync(entityPath, new[] { "accountId" }))?.Get<string>("accountId");

                        // The result is true only when both the path's account key and the
                        // element's stored accountId equal the caller's id.
                        result = accountId.IsIdEqual(fetchedAccId);
                    }
                }
                if (result && this._logger.IsInfoEnabled)
                {
                    this._logger.Info($"RO admin UI {accountId}: access is granted to {path}");
                }
                return result;
            }
            catch (Exception e)
            {
                // Failures are logged and reported as not owned, leaving the request read-only.
                this._logger.Warn($"Failed to check RO admin UI controls. Path: {path}", e);
            }
            return false;
        }
    }
}
