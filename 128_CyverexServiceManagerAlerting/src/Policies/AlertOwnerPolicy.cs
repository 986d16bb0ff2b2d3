/*
 * Enforces and tracks ownership of alert entities as requests pass through. External reads of
 * alerts are narrowed to alerts with no owner and alerts owned by the caller's account. External
 * modifies and deletes are refused when another account owns the alert. Before every alert modify
 * or delete, the current owner id is read and stored as policy data under this policy's Id, and
 * the matching post step reads it back for the notification service, so the pre step must run
 * first. Creates take the owner from the new entity.
 */
#region Uses
using System.Diagnostics.CodeAnalysis;
using System.Security.Authentication;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using log4net;
using Microsoft.OData.Edm;

#endregion

namespace Cyverex.ServiceManager.Alerting.Policies;

/// <summary>
///     Represents the alert owner policy.
/// </summary>
/// <seealso cref="Cyverex.ServiceManager.Policy.Contracts.Policy" />
[SuppressMessage("Minor Code Smell", "S1135:Track uses of \"TODO\" tags", Justification = "Reviewed.")]
[SuppressMessage("Technical Debt", "S1133:Deprecated code should be removed", Justification = "Reviewed.")]
[SuppressMessage("Minor Code Smell", "S4017:Method signatures should not contain nested generics", Justification = "Reviewed.")]
[SuppressMessage("Minor Code Smell", "S1192:String literals should not be duplicated", Justification = "Reviewed.")]
[SuppressMessage("Major Code Smell", "S107:Methods should not have too many parameters", Justification = "Reviewed.")]
[SuppressMessage("Minor Code Smell", "S3927:Parameter names used into ArgumentException constructors should match an existing one", Justification = "Reviewed.")]
[SuppressMessage("Minor Code Smell", "S4487:Unread \"private\" fields should be removed", Justification = "WIP")]
[SuppressMessage("Usage", "CA1816:Dispose methods should call SuppressFinalize", Justification = "Reviewed.")]
[SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "Reviewed.")]
internal sealed partial class AlertOwnerPolicy : Policy.Contracts.Policy
{
    /// <summary>
    /// Receives create, update and delete notifications together with the owner id gathered here.
    /// </summary>
    private readonly IAlertNotificationService notificationService;
    /// <summary>
    /// Only used to parse the combined ownership filter against the request's path.
    /// </summary>
    private readonly IQueryFactory queryFactory;
    private readonly IRequestService requestService;
    /// <summary>
    /// Alert entity types this policy acts on; requests for other entity types pass through every
    /// hook untouched.
    /// </summary>
    private readonly HashSet<IEdmEntityType> types = new();

    /// <summary>
    ///     Initializes a new instance of the <see cref="AlertOwnerPolicy" /> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="schema">The schema.</param>
    /// <param name="queryFactory">The query factory.</param>
    /// <param name="requestService">The request service.</param>
    /// <param name="notificationService">The notification service.</param>
    public AlertOwnerPolicy(ILog logger, ISchema schema, IQueryFactory queryFactory,
        IRequestService requestService, IAlertNotificationService notificationService) :
        base(logger, PolicyType.PreExecute, BuiltinPolicyId.AlertOwner)
    {
        // Filled once from what GetTypeHierarchy returns for the alert entity type, so the
        // Contains checks below cover those types too.
        types.UnionWith(schema.GetTypeHierarchy(schema.GetEntityType("cyverex.graph.alert"), true).OfType<IEdmEntityType>());
        this.queryFactory = queryFactory;
        this.requestService = requestService;
        this.notificationService = notificationService;
    }

    /// <inheritdoc />
    public override Task PreSearchAsync(SearchRequest request)
    {
        // Only external reads are narrowed; internal reads see alerts of every owner.
        if (request.IsExternal && types.Contains(request.EntityType))
        {
            UpdateFilter(request);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task PreGetAsync(GetObjectRequest request)
    {
        if (request.IsExternal && types.Contains(request.EntityType))
        {
            UpdateFilter(request);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override async Task PreModifyAsync(ModifyRequest request)
    {
        // Both branches read the owner, but only the external branch can throw, so internal
        // callers may change alerts owned by anyone.
        if (types.Contains(request.EntityType))
        {
            string? ownerId;
            if (request.IsExternal)
            {
                ownerId = await CheckOwnerShipAsync(request);
            }
            else
            {
                ownerId = await GetOwnerIdAsync(request);
            }

            // Kept under this policy's Id for PostModifyAsync, which reports it as the owner
            // before the change.
            request.SetPolicyData(Id, ownerId);
        }
    }

    /// <inheritdoc />
    public override async Task PreDeleteAsync(DeleteRequest request)
    {
        // Mirrors PreModifyAsync; the owner has to be read here, while the alert still exists.
        if (types.Contains(request.EntityType))
        {
            string? ownerId;
            if (request.IsExternal)
            {
                ownerId = await CheckOwnerShipAsync(request);
            }
            else
            {
                ownerId = await GetOwnerIdAsync(request);
            }

            // PostDeleteAsync has only the key left, so this stored value is its only source for
            // the owner.
            request.SetPolicyData(Id, ownerId);
        }
    }

    /// <inheritdoc />
    public override async Task PostCreateAsync(CreateRequest request)
    {
        if (types.Contains(request.EntityType))
        {
            var entity = request.CreatedEntity;
            // Taken from the created entity, since no pre step stores policy data for creates.
            string ownerId = entity.Get<string>("ownerId");
            await notificationService.OnCreateAsync(entity, ownerId);
        }
    }

    /// <inheritdoc />
    public override async Task PostModifyAsync(ModifyRequest request)
    {
        // Only updates notify; other modify request kinds get no notification.
        if (request is UpdateEntityRequest update && types.Contains(request.EntityType))
        {
            var entity = (update.GetResponse()).Item;
            if (entity != null)
            {
                // The owner read in PreModifyAsync before the update ran, so a change of ownerId
                // is reported with the previous owner.
                var ownerId = request.GetPolicyData(Id) as string;
                await notificationService.OnUpdateAsync(entity, request.Path.LastKey, ownerId);
            }
        }
    }

    /// <inheritdoc />
    public override async Task PostDeleteAsync(DeleteRequest request)
    {
        if (types.Contains(request.EntityType))
        {
            await notificationService.OnDeleteAsync(request.Path.LastKey, request.GetPolicyData(Id) as string);
        }
    }

    // Limits the read to alerts without an owner and alerts the calling account owns, as
    // CheckOwnerShipAsync allows; a caller without an account id is not limited.
    private void UpdateFilter(ReadRequest request)
    {
        var accountId = request.Context.AccountId;
        // Without an account id there is nothing to compare against, so the filter stays as it is.
        if (string.IsNullOrEmpty(accountId))
        {
            return;
        }

        // Escaping keeps a quote in the account id from ending the literal; account acc1 gives
        // ownerId eq null or ownerId eq 'acc1'.
        var filter = $"ownerId eq null or ownerId eq '{UriHelper.EscapeValue(accountId)}'";
        if (request.QueryOptions.Filter is not null)
        {
            // The parentheses stop an or in the caller's filter from escaping the ownership limit:
            // with severity eq 3 this becomes (ownerId eq null or ownerId eq 'acc1') and (severity
            // eq 3).
            filter = $"({filter}) and ({request.QueryOptions.Filter})";
        }

        // The combined text is parsed for the request's path and the parsed filter replaces the
        // request's own.
        var options = queryFactory.CreateOptions(request.Path.ToString(true), new[] { new FilterOption(filter) });
        request.QueryOptions.Filter = options.Filter;
    }

    // Reads the owner of the alert and throws a forbidden exception if the calling account is not the owner
    private async Task<string?> CheckOwnerShipAsync(Request request)
    {
        var ownerId = await GetOwnerIdAsync(request);
        if (!string.IsNullOrEmpty(ownerId))
        {
            var accountId = request.Context.AccountId;
            // An unowned alert or a caller without an account id passes; owner A1 with account B2
            // is logged and rejected before the operation runs.
            if (!string.IsNullOrEmpty(accountId) && !accountId.IsIdEqual(ownerId))
            {
                logger.Warn("Attempt to access a non-owned alert " + request.Path.LastKey + " Account: " + accountId);
                throw new ForbiddenException();
            }
        }

        return ownerId;
    }

    private async Task<string?> GetOwnerIdAsync(Request request)
    {
        // Reads only ownerId, from the alerts set by the request's last key, and returns null when
        // no alert comes back.
        var entity = await requestService.TryGetAsync<alert>(GraphPath.Build(GraphPath.Alerts, request.Path.LastKey),
            new[]
            {
                "ownerId"
            }, flow: ExecutionFlow.RawDataStorage);
        return entity?.Get<string>("ownerId");
    }
}
