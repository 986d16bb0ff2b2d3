/*
 * Decides whether a global-reader request is allowed by building the request path once and running
 * an ordered list of predicates over it, granting on the first that returns true. The predicates
 * allow any GET, operations marked read-only (functions by default), saved-query runs and the
 * caller's own saved queries, single alert or report instances the caller owns, and the caller's
 * own profile elements. Data-dependent checks read the stored object through the request service.
 * The ownership and profile checks log failures and treat them as a denial.
 */
namespace Cyverex.ServiceManager.Authorization;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Extensions;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

/// <summary>
/// User is granted to read all objects regardless of the scopes, e.g. administration read-only.
/// </summary>
public class ReadOnlyAuthorizationRule : IAuthorizationRule
{
    private readonly ILog _logger;
    private readonly ISchema _schema;
    private readonly IAnnotationService _annotationService;
    private readonly IRequestFactory _requestFactory;
    private readonly IRequestService _requestService;
    /// <summary>
    /// These three are resolved once from the schema, and the checks compare them by reference, so
    /// only these exact type instances match.
    /// </summary>
    private readonly IEdmEntityType _queryType;
    private readonly IEdmEntityType _profileType;
    private readonly IEdmEntityType _accountType;
    /// <summary>
    /// The checks run in array order and stop at the first true, so the cheap synchronous checks
    /// come before the ones that fetch stored data.
    /// </summary>
    private readonly Func<HttpRequestData, RequestContext, IRequestPath, Task<bool>>[] _accessRules;
    /// <summary>
    /// Holds the alert and report hierarchies, filled by AddType in the constructor;
    /// IsOwnedObjectAsync only checks ownership for single instances whose entity type is in this
    /// set.
    /// </summary>
    private readonly HashSet<IEdmEntityType> _ownedTypes = new HashSet<IEdmEntityType>();

    /// <summary>Initializes a new instance of the <see cref="ReadOnlyAuthorizationRule"/> class.</summary>
    /// <param name="annotationService">The annotation service.</param>
    /// <param name="schema">The schema.</param>
    /// <param name="requestFactory">The request factory.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="requestService">The request service.</param>
    public ReadOnlyAuthorizationRule(IAnnotationService annotationService, ISchema schema, IRequestFactory requestFactory, ILog logger, IRequestService requestService)
    {
        void AddType(string type)
        {
            // This reads this._schema, so AddType must only be called after the schema field is
            // assigned below.
            this._ownedTypes.UnionWith(this._schema.GetTypeHierarchy(this._schema.GetEntityType(type), true).OfType<IEdmEntityType>());
        }

        this._annotationService = annotationService;
        this._schema = schema;
        this._logger = logger;
        this._requestService = requestService;
        this._requestFactory = requestFactory;
        this._queryType = this._schema.GetEntityType("cyverex.graph.savedQuery");
        this._profileType = this._schema.GetEntityType("cyverex.graph.accountProfileElement");
        this._accountType = this._schema.GetEntityType("cyverex.graph.account");
        // Must stay after the schema assignment, or AddType would dereference a null schema.
        AddType("cyverex.graph.alert");
        AddType("cyverex.graph.report");

        this._accessRules = new Func<HttpRequestData, RequestContext, IRequestPath, Task<bool>>[]
        {
            this.IsGetRequestAsync,
            this.IsAllowedOperationAsync,
            this.IsSavedQueryAllowedOperationAsync,
            this.IsOwnedObjectAsync,
            this.IsPersonalProfileAsync,
        };
    }

    /// <inheritdoc/>
    public async Task<bool> IsAccessAllowedAsync(HttpRequestData request, RequestContext requestContext)
    {
        // Callers who are not global readers are always denied here, and no path is built for
        // them.
        if (requestContext.IsGlobalReader)
        {
            // The path is built once and passed to every check, so each check sees the same parsed
            // request.
            var path = this._requestFactory.CreatePath(request.Path, requestContext);
            foreach (var rule in this._accessRules)
            {
                // Checks are awaited one at a time; once one succeeds, the later checks, including
                // their lookups, never run.
                if (await rule(request, requestContext, path))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Any GET passes, whatever the target path.
    /// </summary>
    private Task<bool> IsGetRequestAsync(HttpRequestData request, RequestContext o, IRequestPath __) => Task.FromResult(HttpMethods.IsGet(request.Method));

    private Task<bool> IsAllowedOperationAsync(HttpRequestData request, RequestContext o, IRequestPath path)
    {
        // The last segment must be an operation, and every operation it resolves to must be
        // allowed; one disallowed overload denies the whole request.
        return Task.FromResult(path.LastSegment is OperationSegment op && op.Operations.All(this.IsOperationAllowed));
    }

    private async Task<bool> IsSavedQueryAllowedOperationAsync(HttpRequestData request, RequestContext context, IRequestPath path)
    {
        if (ReferenceEquals(path.EntityType, this._queryType))
        {
            // A POST against the saved-query collection is allowed whatever its owner.
            if (path.IsMultiTarget && HttpMethods.IsPost(request.Method))
            {
                // Allow to POST query/runQuery for scheduled queries
                return true;
            }

            if (path.IsInstance)
            {
                // Fetches the stored query with createdBy expanded; if it cannot be read, query is
                // null and the request is denied.
                var query = await this._requestService.TryGetAsync<savedQuery>(
                        path.ToString(true),
                        new[] { "createdBy" });
                var creatorId = query?.createdBy?.id;
                // Both ids must be non-empty, so an empty account id can never match an empty
                // creator.
                return !string.IsNullOrEmpty(creatorId) && !string.IsNullOrEmpty(context.AccountId) && context.AccountId.IsIdEqual(creatorId);
            }
        }

        return false;
    }

    private bool IsOperationAllowed(IEdmOperation operation)
    {
        var o = operation.Convert();
        var boundTypeName = o.BindingElementType.ToString();
        var signature = o.Signature;
        // An operation without a bound type name or a signature is denied.
        if (!string.IsNullOrEmpty(boundTypeName) && !string.IsNullOrEmpty(signature))
        {
            var type = this._schema.GetStructuredType(boundTypeName);
            if (type != null)
            {
                // Finds the annotation whose target equals the operation signature; the first
                // match wins.
                var annotation = this._annotationService
                    .GetOperationAnnotations(type)
                    .FirstOrDefault(o => o.target == signature);
                if (annotation == null)
                {
                    // Without an annotation, functions are allowed and actions denied; for example
                    // an unannotated bound action returns false.
                    return o.IsFunction;
                }

                // An annotation's read-only term overrides that default, falling back to the
                // function flag when the term is absent.
                return annotation.Get(Schema.Contracts.Constants.ShortTerms.ReadOnlyOperation, o.IsFunction);
            }
            else
            {
                // A bound type missing from the schema is logged and the operation is denied.
                this._logger.Warn($"Cannot find type {boundTypeName} in schema");
            }
        }

        return false;
    }

    /// <summary>
    /// Allow owner to read only owned object, e.g. report, alert.
    /// </summary>
    /// <param name="request">The request data.</param>
    /// <param name="requestContext">The request context.</param>
    /// <param name="path">The path.</param>
    /// <returns>True if ownership check succeeded.</returns>
    private async Task<bool> IsOwnedObjectAsync(HttpRequestData request, RequestContext requestContext, IRequestPath path)
    {
        try
        {
            if (path.LastSegment is OperationSegment)
            {
                // Dropping a trailing operation segment makes an operation bound to an instance be
                // judged by that instance's ownership.
                path = path.RemoveLastSegment();
            }

            // Only single instances of the alert or report types are checked; collections fall
            // through to false.
            if (path.IsInstance && this._ownedTypes.Contains(path.EntityType))
            {
                var accountId = requestContext.AccountId;
                if (string.IsNullOrEmpty(accountId))
                {
                    return false;
                }

                // Reads only the ownerId property of the stored object; a missing object gives a
                // null owner id.
                var ownerId = (await this._requestService.TryGetAsync(path.ToString(true), new[] { "ownerId" }))?.Get<string>("ownerId", null);
                var result = accountId.IsIdEqual(ownerId);
                if (this._logger.IsInfoEnabled)
                {
                    this._logger.Info($"RO admin {accountId}: access is {(result ? string.Empty : "NOT ")}granted to {request.Path}");
                }

                return result;
            }
        }
        catch (Exception e)
        {
            // Any failure during the lookup is logged and the check denies rather than throwing.
            this._logger.Warn("Failed to check RO admin owned object permissions. Path: " + request.Path, e);
        }

        return false;
    }

    /// <summary>
    /// Grants administrator access only to his own profile.
    /// </summary>
    /// <param name="request">The request data.</param>
    /// <param name="requestContext">The request context.</param>
    /// <param name="path">The path data.</param>
    /// <returns>True if access granted.</returns>
    private async Task<bool> IsPersonalProfileAsync(HttpRequestData request, RequestContext requestContext, IRequestPath path)
    {
        try
        {
            if (path.LastSegment is OperationSegment)
            {
                // As in IsOwnedObjectAsync, a trailing operation is judged by the element it is
                // bound to.
                path = path.RemoveLastSegment();
            }

            if (!ReferenceEquals(path.EntityType, this._profileType))
            {
                return false;
            }

            var accountId = requestContext.AccountId;
            if (string.IsNullOrEmpty(accountId))
            {
                return false;
            }

            // The account key in the path must name the caller's own account.
            var accountKey = path.LastKeyByType(this._accountType);
            if (string.IsNullOrEmpty(accountKey))
            {
                return false;
            }

            bool result = accountKey.IsIdEqual(accountId);
            if (result)
            {
                // When a specific element is addressed, the stored element's accountId must also
                // match the caller, so an element key reached under the caller's account but
                // stored for another account is denied. With no element key the account match
                // alone decides.
                var elementKey = path.LastKeyByType(this._profileType);
                if (!string.IsNullOrEmpty(elementKey))
                {
                    // The element is re-read through a canonical
                    // accounts/{key}/profileElements/{element} path rather than the request path.
                    var elementPath = GraphPath.Build(GraphPath.Accounts, accountKey, "profileElements", elementKey);
                    var elementAccountId = (await this._requestService.TryGetAsync(elementPath, new[] { "accountId" }))?.Get<string>("accountId", null);
                    result = accountId.IsIdEqual(elementAccountId);
                }
            }

            if (this._logger.IsInfoEnabled)
            {
                this._logger.Info($"RO admin {accountId}: access is {(result ? string.Empty : "NOT ")}granted to {request.Path}");
            }

            return result;
        }
        catch (Exception e)
        {
            // Lookup failures are logged and turn into a denial.
            this._logger.Warn("Failed to check RO admin profile permissions. Path: " + request.Path, e);
        }

        return false;
    }
}
