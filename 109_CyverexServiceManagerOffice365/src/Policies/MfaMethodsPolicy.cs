/*
 * Extends user reads and user creation with multi-factor authentication data. On searches and gets
 * it makes sure "id" is selected. It then reads each user's Graph "authentication/methods":
 * batched per page for searches, one call for a single get. From those it fills in a derived
 * status, a converted copy of the methods and, in searches when asked, a JSON copy of the raw
 * methods. On create, the MFA props are stripped from the item before it is written and the
 * requested methods are kept as policy data. After the user exists, those methods are reconciled
 * against the user's current ones: missing ones are deleted, changed ones patched and new ones
 * created, and the per-method outcomes are rolled up into one success, partial or failed report.
 */
using System.Collections.Concurrent;
using Microsoft.OData.Edm;
using System.Net;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using log4net;
using MoreLinq;
using Newtonsoft.Json;
using Flurl.Http;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Office365.Policies;

internal sealed partial class MfaMethodsPolicy : Policy.Contracts.Policy
{
    /// <summary>
    /// Outcome of one create, update or delete of a method. Each operation starts as Ignored and
    /// clears that just before calling the service, so Succeeded means a call was made and did not
    /// throw.
    /// </summary>
    internal class MethodUpdateResult
    {
        internal bool Ignored { get; set; }
        internal Exception? Failure { get; set; }
        internal bool Succeeded => !Ignored && Failure == null;
    }

    /// <summary>
    /// Capability record for one Graph authentication method type. The records are built once in
    /// AllocateMethodInfo and compared by reference in CreateMethodAsync.
    /// </summary>
    internal class AuthMethodInfo
    {
        internal string NativeType { get; set; } = null!;

        /// <summary>
        /// Native type name plus "Config". ConvertMethods sets it as the object type of returned
        /// methods, and GetMethodInfo accepts either this or the native name.
        /// </summary>
        internal string ConvertedType { get; set; } = null!;

        /// <summary>
        /// Navigation property under the user's "authentication" path; GetInstanceInfo appends it
        /// to build the collection used for create, patch and delete.
        /// </summary>
        internal string UpdateNavProperty { get; set; } = null!;

        internal bool Creatable { get; set; }

        internal bool Deletable { get; set; }

        internal bool Updateable { get; set; }

        /// <summary>
        /// When true, CreateMethodAsync refuses to add a method of this type if the user already
        /// holds another one.
        /// </summary>
        internal bool SingleInstance { get; set; }

        /// <summary>
        /// Label used in warnings and as "methodType"; taken from the annotation lookup of
        /// ConvertedType, else derived from the native name.
        /// </summary>
        internal string DisplayName { get; set; } = null!;
    }

    /// <summary>
    /// A method's type record plus its collection path for one user; IsValid needs both, and Path
    /// stays null for unsupported types.
    /// </summary>
    internal class MethodInstanceInfo
    {
        internal AuthMethodInfo? Method { get; set; }

        internal string? Path { get; set; }

        internal bool IsValid => Method != null && Path != null;
    }

    /// <summary>
    /// Filter handed to the graph comparator when an existing method is diffed against a requested
    /// one, so only writable properties end up in a patch.
    /// </summary>
    internal class ChangeFilter : IComparatorFilter
    {
        private readonly IAnnotationLookup annotationLookup;
        private readonly ILog logger;

        internal ChangeFilter(
            IAnnotationLookup annotationLookup,
            ILog logger)
        {
            this.logger = logger;
            this.annotationLookup = annotationLookup;
        }

        /// <summary>
        /// Type marker properties never count as a change. Any other property passes only when
        /// IsWritableProperty allows it, and rejected ones are logged at debug level.
        /// </summary>
        public ChangeFilterResult CheckChange(IEdmStructuredType objectType, GraphChange change, string path, bool collectionItem)
        {
            if (change.Property.Is("@odata.type") ||
                change.Property.Is("objectType"))
            {
                return ChangeFilterResult.IgnoredSilent;
            }

            if (!IsWritableProperty(objectType, change.Property))
            {
                logger.Debug($"Ignoring change on {objectType.FullTypeName()} {change.Property}");
                return ChangeFilterResult.IgnoredSilent;
            }

            return ChangeFilterResult.Accepted;
        }

        /// <summary>
        /// Nothing is hidden from the comparison up front; all filtering happens in CheckChange.
        /// </summary>
        public bool IsIgnoredProperty(IEdmStructuredType objectType, string propertyName) => false;

        /// <summary>
        /// Writable means not annotated as computed, system or restore-disabled. A null type or
        /// empty property name counts as not writable, so its change is ignored.
        /// </summary>
        private bool IsWritableProperty(IEdmStructuredType objectType, string propertyName)
        {
            if (objectType == null ||
                propertyName.IsEmpty())
            {
                return false;
            }

            return !(annotationLookup.IsComputed(objectType, propertyName) ||
                annotationLookup.IsSystem(objectType, propertyName) ||
                annotationLookup.IsRestoreDisabled(objectType, propertyName));
        }


    }

    private readonly IEdmEntityType userType;
    private readonly IRequestService requestService;
    private readonly IDisplayTypes displayTypes;
    private readonly IReaderFactory readerFactory;
    private readonly IAzureDirectoryClientFactory clientFactory;
    private readonly IAnnotationLookup annotationLookup;
    private readonly IGraphComparator graphComparator;
    private readonly IComparatorFilter changeFilter;
    /// <summary>
    /// The two virtual user props this policy serves, matched case-insensitively.
    /// </summary>
    private readonly HashSet<string> mfaProps;
    /// <summary>
    /// Native method types whose presence makes GetMfaStatus report enforced. Email, password and
    /// temporary access pass methods are not in the set.
    /// </summary>
    private readonly HashSet<string> mfaMethods;
    private readonly AuthMethodInfo[] supportedMethods;

    public MfaMethodsPolicy(
        ILog logger,
        ISchema schema,
        IDisplayTypes displayTypes,
        IAnnotationLookup annotationLookup,
        IAzureDirectoryClientFactory clientFactory,
        IReaderFactory readerFactory,
        IGraphComparator graphComparator,
        IRequestService requestService)
        : base(logger, PolicyType.System, BuiltinPolicyId.MfaMethods)
    {
        // Requests are handled only when this user type equals or derives from the request's
        // entity type.
        userType = schema.GetEntityType("microsoft.graph.user");
        this.requestService = requestService;
        this.readerFactory = readerFactory;
        this.displayTypes = displayTypes;
        this.annotationLookup = annotationLookup;
        this.clientFactory = clientFactory;
        this.graphComparator = graphComparator;
        mfaProps = new HashSet<string>(new[] { "va_strongAuthenticationStatus", "va_authenticationMethods" }, StringComparer.OrdinalIgnoreCase);
        mfaMethods = new HashSet<string>(new[]
        {
            "microsoft.graph.fido2AuthenticationMethod",
            "microsoft.graph.softwareOathAuthenticationMethod",
            "microsoft.graph.microsoftAuthenticatorAuthenticationMethod",
            "microsoft.graph.windowsHelloForBusinessAuthenticationMethod",
            "microsoft.graph.phoneAuthenticationMethod",
        }, StringComparer.OrdinalIgnoreCase);
        supportedMethods = AllocateMethodInfo();
        changeFilter = new ChangeFilter(annotationLookup, logger);
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        if (IsMfaReadRequest(request))
        {
            // Only needed when a selection is given; when all attributes are read, the id is
            // already there. ProcessPageAsync keys the method map by user id.
            if (request.Attributes.IsAnySelected)
            {
                // This is required for Search methods
                // Search page handler needs user ids for further user fetch
                request.Attributes.AddSelected("id");
            }
        }

        return Task.CompletedTask;
    }

    public override Task PostSearchAsync(SearchRequest request)
    {
        if (IsMfaReadRequest(request))
        {
            // The handler runs for each page of users as it is read, so methods are fetched once
            // per page instead of once per user.
            request.SetPageReadHandler(async (page, enumerator) =>
            {
                await ProcessPageAsync(page, request);
            });
        }

        return Task.CompletedTask;
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        if (IsMfaReadRequest(request))
        {
            if (request.Attributes.IsAnySelected)
            {
                // This is required for Get methods
                // Get methods require object id for further operations
                request.Attributes.AddSelected("id");
            }
        }

        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        if (!IsMfaReadRequest(request))
        {
            return;
        }

        // For a single object, methods are read with one unbatched call and the props are set on
        // the response item.
        await GetMfaPropsAsync(request.Path.GetTenantId(), request.GetResponse().Item, request);
    }

    /// <summary>
    /// Keeps the requested methods under this policy's id and removes both MFA props from the
    /// working item, so the create call carries neither. The va_strongAuthenticationStatus value is
    /// dropped without being kept.
    /// </summary>
    public override Task PreCreateAsync(CreateRequest request)
    {
        if (IsMfaUpdateRequest(request))
        {
            var newValue = request.Item.Get("va_authenticationMethods");
            if (newValue != null)
            {
                request.SetPolicyData(Id, newValue);
            }

            mfaProps.ForEach(c => request.Item.Remove(c));
        }

        return Task.CompletedTask;
    }

    public override async Task PostCreateAsync(CreateRequest request)
    {
        if (!IsMfaUpdateRequest(request))
        {
            return;
        }

        // A null policy value fails the pattern match, so a create that submitted no methods ends
        // here.
        if (request.GetPolicyData(Id) is not object methods ||
            !IsMfaUpdateRequest(request))
        {
            return; //Not updating
        }

        // A fresh entity holding only the stashed methods is reconciled against the user that was
        // just created.
        var reqEntity = new GraphObject();
        reqEntity.Set("va_authenticationMethods", methods);
        var tenantId = request.Path.GetTenantId();
        var userId = request.CreatedEntity.GetId();

        await UpdateMfaAsync(tenantId, userId, reqEntity, request);
    }

    /// <summary>
    /// Always false for an expand request whose parent is a search. Otherwise true when all
    /// attributes are requested or any of the given names is selected.
    /// </summary>
    private bool IsAttrRequested(ReadRequest request, params string[] attrNames)
    {
        return request.Type == RequestType.Expand &&
            request.ParentRequest?.Type == RequestType.Search
            ? false
            : request.Attributes.IsAllOrSelectedAnyOf(attrNames);
    }

    private async Task ProcessPageAsync(
        IEnumerable<GraphObject?> incomingPage,
        SearchRequest request)
    {
        // The methods of every user on the page are read once and shared by both passes below.
        var userMethods = await BatchReadMethodsAsync(incomingPage!, request.Path.GetTenantPath());

        if (IsAttrRequested(request, "va_strongAuthenticationStatus", "va_authenticationMethods"))
        {
            foreach (var user in incomingPage!)
            {
                // Delta-removed and soft-deleted users are skipped and get no MFA props.
                if (user.IsDeltaRemoved() ||
                    user.IsNotNullValue("deletedDateTime"))
                {
                    continue;
                }

                var userId = user.GetId()!;
                // Users whose read failed or returned nothing are missing from the map. For them
                // methods stays null, so the status is undefined (stored as null) and the
                // converted list is empty.
                userMethods!.TryGetValue(userId, out var methods);
                var mfaStatus = GetMfaStatus(methods);

                user.Set("va_strongAuthenticationStatus", mfaStatus == strongAuthenticationStatus.undefined ? null : mfaStatus, false);
                user.Set("va_authenticationMethods", ConvertMethods(methods), false);
            }
        }

        // The JSON prop is not in mfaProps, so this pass only runs when the request also matched
        // IsMfaReadRequest through one of those props or an all-attributes read.
        if (IsAttrRequested(request, AttrName.Mfa.JsonStrongAuthenticationMethods))
        {
            foreach (var user in incomingPage!)
            {
                if (user.IsDeltaRemoved() ||
                    user.IsNotNullValue("deletedDateTime"))
                {
                    continue;
                }

                var userId = user.GetId()!;
                userMethods!.TryGetValue(userId, out var methods);
                // Stores the raw native methods, not the converted ones; a user with no entry gets
                // the JSON text "null".
                user.Set(AttrName.Mfa.JsonStrongAuthenticationMethods, JsonConvert.SerializeObject(methods), false);
            }
        }
    }

    /// <summary>
    /// Fetches methods of given users
    /// </summary>
    /// <returns>User ID to methods map</returns>
    private async Task<IDictionary<string, IEnumerable<GraphObject?>>?> BatchReadMethodsAsync(
        IEnumerable<GraphObject?> page,
        string tenantPath)
    {
        var userMethods = new ConcurrentDictionary<string, IEnumerable<GraphObject?>>();

        // MoreLinq's Batch groups the page 20 users at a time, and each group becomes one batch
        // read. All groups write into one ConcurrentDictionary, so adds from the PartitionAsync
        // callbacks need no extra locking.
        await page.Batch(20).PartitionAsync(2, async chunk =>
        {
            // Paths are built in chunk order, so batch index idxEntity maps straight back to the
            // same user in the chunk.
            var paths = chunk.Select(user => user.GetId()).Select(userId => GraphPath.Build(tenantPath, "users", userId, "authentication/methods")).ToArray();
            var batchReader = await readerFactory.StartBatchReadAsync(paths, filter: null, pageSize: 500, props: null, flow: ExecutionFlow.Sequential, expand: null);
            for (int idxEntity = 0; idxEntity < paths.Count(); ++idxEntity)
            {
                var user = chunk.ElementAt(idxEntity);
                try
                {
                    // A failure for one user is logged and skipped; the other users of the batch
                    // still get read.
                    var methods = await batchReader.ReadAllAsync(idxEntity);

                    // Empty results are not stored, which leaves that user to the null-method path
                    // in ProcessPageAsync. TryAdd keeps the first entry if an id repeats.
                    if (methods != null && methods.Any())
                    {
                        userMethods.TryAdd(user?.GetId()!, methods);
                    }
                    else
                    {
                        logger.Warn($"No auth methods for '{user}'");
                    }
                }
                catch (Exception exc)
                {
                    logger.Warn($"Failed to retrieve auth methods of '{user}'", exc);
                }
            }
        });

        return userMethods;
    }

    private async Task GetMfaPropsAsync(
        string tenantId,
        GraphObject? user,
        ReadRequest request)
    {
        // Methods are read even when only one of the props is wanted, since both are derived from
        // the same list.
        var methods = await GetMfaMethodsAsync(tenantId, user?.GetId()!);

        if (IsAttrRequested(request, "va_strongAuthenticationStatus"))
        {
            var mfaStatus = GetMfaStatus(methods);

            // An undefined status, which means no methods, leaves the prop unset rather than
            // writing a value.
            if (mfaStatus != strongAuthenticationStatus.undefined)
            {
                user!.Set("va_strongAuthenticationStatus", mfaStatus, false);
            }
        }

        if (IsAttrRequested(request, "va_authenticationMethods"))
        {
            user!.Set("va_authenticationMethods", ConvertMethods(methods), false);
        }
    }

    private async Task<IEnumerable<GraphObject?>> GetMfaMethodsAsync(
        string tenantId,
        string userId)
    {
        var path = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users", userId, "authentication/methods");
        return await requestService.SearchAllAsync(path);
    }

    /// <summary>
    /// Retries only a Forbidden error for a user that does exist, waiting one second between tries.
    /// The count check lets at most 16 attempts run: idx 0 to 14 retry, and the failure at idx 15
    /// is rethrown. Any other error, or a user that no longer exists, is rethrown at once.
    /// </summary>
    private async Task<IEnumerable<GraphObject?>> GetMfaMethodsRetriableAsync(
        string tenantId,
        string userId)
    {
        int idx = 0;
        while (true)
        {
            try
            {
                return await GetMfaMethodsAsync(tenantId, userId);
            }
            catch (Exception exc)
            {
                logger.Warn($"Failed to get MFA methods. User Id: {userId}", exc);

                // If we are trying to replicate default MFA methods then it is an expected problem
                if (idx >= 15 ||
                    exc.GetStatusCode() != HttpStatusCode.Forbidden ||
                    !await requestService.ExistsAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users", userId)))
                {
                    throw;
                }

                await Task.Delay(1000);
            }

            ++idx;
        }
    }

    /// <summary>
    /// Reads objectId, strongAuthenticationDetail and userPrincipalName for many users through the
    /// directory client, 15 ids per OR filter. Returns a map keyed by objectId, or null for empty
    /// input or any failure. A duplicate objectId makes ToDictionary throw, which is caught and
    /// also gives null.
    /// </summary>
    private async Task<Dictionary<string, GraphObject>?> GetAzureUsersAsync(
        string tenantId,
        IEnumerable<string?>? ids)
    {
        if (ids == null ||
            !ids.Any())
        {
            return null;
        }

        try
        {
            var azureClient = await clientFactory.GetClientAsync(tenantId);

            var values = (await ids.Batch(15).PartitionAsync(10, async chunk =>
            {
                // Single quotes are doubled so each id fits inside an OData string literal, e.g.
                // O'Neil becomes 'O''Neil'.
                var filter = Filter.Or(chunk.Select(item => "objectId eq '" + item?.Replace("'", "''") + "'"));
                var entities = await azureClient.GetEntitiesAsync<GraphObject>(
                    "users",
                    new QueryOption[] { new FilterOption(filter), new SelectOption(new[] { "objectId", "strongAuthenticationDetail", "userPrincipalName" }) })!;
                return entities?.Values ?? Enumerable.Empty<GraphObject>();
            })).SelectMany(c => c!).Where(c => c != null).ToDictionary(c => c!.Get<string>("objectId")!, c => c!);

            return values;
        }
        catch (Exception exc)
        {
            logger.Warn($"Failed to get Azure MFA props", exc);
        }

        return null;
    }

    /// <summary>
    /// Same lookup through the getObjectsByObjectIds action, up to 999 ids per call, restricted to
    /// the "user" type. Empty input or any failure gives an empty sequence, and the failure is only
    /// logged.
    /// </summary>
    private async Task<IEnumerable<GraphObject?>> GetAzureUsersByIdsAsync(
        string tenantId,
        IEnumerable<string>? ids)
    {
        if (ids == null ||
            !ids.Any())
        {
            return Enumerable.Empty<GraphObject>();
        }

        try
        {
            var azureClient = await clientFactory.GetClientAsync(tenantId);
            var values = (await ids.Batch(999).PartitionAsync(3, async chunk =>
            {
                var body = new Dictionary<string, object>
                {
                    { "objectIds", chunk.ToArray() },
                    { "types", new[] { "user" }}
                };
                var response = await azureClient.CallActionAsync<GraphSearchResponse<GraphObject>>("getObjectsByObjectIds", body);
                return response?.Values ?? Enumerable.Empty<GraphObject>();
            }))
                .SelectMany(c => c!)
                .Where(c => c != null)
                .ToArray();

            return values;
        }
        catch (Exception exc)
        {
            logger.Warn($"Failed to get Azure MFA props", exc);
        }

        return Enumerable.Empty<GraphObject>();
    }

    /// <summary>
    /// Single-user form of the directory read; an empty id or any failure returns null, so callers
    /// must handle a missing user.
    /// </summary>
    private async Task<GraphObject?> GetAzureUserAsync(
        string tenantId,
        string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        try
        {
            var azureClient = await clientFactory.GetClientAsync(tenantId);

            return await azureClient.GetEntityAsync<GraphObject?>("users/" + id,
                new QueryOption[] { new SelectOption(new[] { "objectId", "strongAuthenticationDetail", "userPrincipalName" }) });
        }
        catch (Exception exc)
        {
            logger.Warn($"Failed to get Azure MFA props. User: {id}", exc);
        }

        return null;
    }

    /// <summary>
    /// Only va_authenticationMethods is acted on here, and an empty tenant or user id skips the
    /// update silently. A failure is logged and rethrown, so the caller's request fails too.
    /// </summary>
    private async Task UpdateMfaAsync(
        string tenantId,
        string userId,
        GraphObject reqEntity,
        Request request)
    {
        if (tenantId.IsEmpty() ||
            userId.IsEmpty())
        {
            return;
        }

        try
        {
            if (reqEntity.IsValueSet("va_authenticationMethods"))
            {
                // A prop that is set but null is treated as an empty list. Reconciling then
                // deletes every existing method that allows deletion.
                var methods = reqEntity.GetAsGraphCollection("va_authenticationMethods") ?? Array.Empty<GraphObject>();
                // Removed before reconciling so the entity no longer carries the prop once it has
                // been applied.
                reqEntity.Remove("va_authenticationMethods");
                await UpdateMfaMethodsAsync(tenantId, userId, methods, request);
            }
        }
        catch (Exception exc)
        {// Failed to update auth props
            logger.Warn($"Failed to update Azure MFA props. User: {userId}", exc);
            throw;
        }
    }

    /// <summary>
    /// Reconciles the requested method list with the user's current methods. Current methods are
    /// converted first, so both sides use the same converted type names and property shapes.
    /// </summary>
    private async Task UpdateMfaMethodsAsync(
        string tenantId,
        string userId,
        IEnumerable<GraphObject> reqMethods,
        Request request)
    {
        var currentMethods = ConvertMethods(await GetMfaMethodsRetriableAsync(tenantId, userId)) ?? Array.Empty<GraphObject>();
        List<MethodUpdateResult> results = new();

        // Loops over a snapshot because currentMethods is replaced inside the loop.
        foreach (var existingMethod in currentMethods.ToArray())
        {
            var id = existingMethod.GetId();
            // Methods are matched by id, so any existing method whose id is absent from the
            // request is deleted.
            if (reqMethods.FindById(id) == null)
            {// method deleted
                // delete it
                var result = await DeleteMethodAsync(existingMethod, tenantId, userId, request);
                // Only a successful delete drops the method from currentMethods. Failed or ignored
                // ones stay and still count in CreateMethodAsync's single-instance check.
                if (result.Succeeded)
                {
                    // remove from collection
                    currentMethods = currentMethods.Where(c => c != existingMethod).ToArray();
                }

                results.Add(result);
            }
        }

        // Now update / create out list
        reqMethods = reqMethods.OrderBy(c => GetPriority(c)).ToArray();
        // GetPriority returns 0 for mobile phone methods and int.MaxValue for all others. The
        // stable OrderBy therefore creates or updates mobile phones first and keeps request order
        // for the rest.
        foreach (var reqMethod in reqMethods)
        {
            var id = reqMethod.GetId();
            var existingMethod = currentMethods.FindById(id);
            if (existingMethod != null)
            {
                // The diff goes through changeFilter, so type markers and non-writable properties
                // never reach the patch.
                var changes = graphComparator.CompareObjects(existingMethod, reqMethod, false, null, changeFilter, true);
                if (changes.CollectedChanges.Any())
                {
                    var changeProps = new GraphObject();
                    foreach (var change in changes.CollectedChanges)
                    {
                        // Values come from the requested method, so the patch holds the desired
                        // new values for just the changed properties.
                        changeProps.Set(change.Property, reqMethod.Get(change.Property), true);
                    }

                    results.Add(await UpdateMethodAsync(existingMethod, changeProps, tenantId, userId, request));
                }
            }
            else
            {
                // A requested method whose id matches nothing current, such as one without an id,
                // is created.
                results.Add(await CreateMethodAsync(reqMethod, currentMethods, tenantId, userId, request));
            }
        }

        // Rollup: failures with no success means failed, and failures with at least one success
        // means partial. With no failures, any ignored result still means partial, and otherwise
        // it counts as succeeded, even when nothing had to change. Example: one successful delete
        // plus one ignored create of a non-creatable type gives partial.
        if (results.Any(c => c.Failure != null))
        {
            if (!results.Any(c => c.Succeeded))
            {
                request.ReportFailedProps("va_authenticationMethods");
            }
            else
            {
                request.ReportPartialProps("va_authenticationMethods");
            }
        }
        else
        if (results.Any(c => c.Ignored || c.Failure != null))
        {
            request.ReportPartialProps("va_authenticationMethods");
        }
        else
        {
            request.ReportSuccededProps("va_authenticationMethods");
        }
    }

    /// <summary>
    /// Checks run in order: known type with a path, then Creatable, then the single-instance rule.
    /// Each refusal returns Ignored, and the two capability refusals also post a non-persisted
    /// warning.
    /// </summary>
    private async Task<MethodUpdateResult> CreateMethodAsync(
        GraphObject method,
        IEnumerable<GraphObject?> currentMethods,
        string tenantId,
        string userId,
        Request request)
    {
        MethodUpdateResult result = new() { Ignored = true };

        var info = GetInstanceInfo(method, tenantId, userId);
        if (info?.IsValid != true)
        {
            return result;
        }

        if (!info!.Method!.Creatable)
        {
            await request.ReportMessageAsync(
                persist: false,
                Messages.Office_AuthMethodCannotBeCreated.SafeFormat(info.Method.DisplayName),
                severity.warning,
                property: "va_authenticationMethods");
            return result;
        }

        // The method itself is excluded by reference. Example: requesting an email method when the
        // user already has one is refused, because the email entry is single-instance.
        if (info!.Method.SingleInstance &&
            currentMethods.Any(c => c != method &&
                GetMethodInfo(c) == info.Method))
        {
            await request.ReportMessageAsync(
                persist: false,
                Messages.Office_AuthMethodAlreadyExists.SafeFormat(info.Method.DisplayName),
                severity.warning,
                property: "va_authenticationMethods");
            return result;
        }

        try
        {
            // Type markers are removed from the body; the type is given by the collection path
            // that the POST targets.
            method.Remove("@odata.type");
            method.Remove("objectType");

            logger.Info($"Creating auth method {info.Path}");

            // Cleared before the calls, so any exception below is recorded as a Failure rather
            // than an ignore.
            result.Ignored = false;
            await PreMethodCreateAsync(info, method);
            var createdMethod = await requestService.CreateAsync(info.Path!, method);
            await PostMethodCreateAsync(info, createdMethod, request);
        }
        catch (Exception exc)
        {
            logger.Info("Failed to create auth method " + info.Path, exc);
            await request.ReportMessageAsync(
                persist: false,
                Errors.Office_AuthMethodCreationFailed.SafeFormat(info.Method.DisplayName, exc.Message),
                severity.critical,
                property: "va_authenticationMethods",
                exc);
            result.Failure = exc;
        }

        return result;
    }

    /// <summary>
    /// An empty patch, an unsupported type or a non-updatable type returns Ignored. Only the
    /// non-updatable case posts a warning.
    /// </summary>
    private async Task<MethodUpdateResult> UpdateMethodAsync(
        GraphObject existingMethod,
        GraphObject patch,
        string tenantId,
        string userId,
        Request request)
    {
        MethodUpdateResult result = new() { Ignored = true };

        if (patch.IsEmpty())
        {
            return result;
        }

        var info = GetInstanceInfo(existingMethod, tenantId, userId);
        if (info?.IsValid != true)
        {
            return result;
        }

        if (!info!.Method!.Updateable)
        {
            await request.ReportMessageAsync(
                persist: false,
                Messages.Office_AuthMethodCannotBeUpdated.SafeFormat(info.Method.DisplayName),
                severity.warning,
                property: "va_authenticationMethods");
            return result;
        }

        try
        {
            result.Ignored = false;

            logger.Info($"Updating auth method {info.Path}");

            // PreUpdateAsync may move smsSignInState out of patch into a separate object, so patch
            // can end up empty and only the follow-up action runs.
            var postPatch = await PreUpdateAsync(info, patch);

            if (!patch.IsEmpty())
            {
                await requestService.UpdateAsync(
                    GraphPath.Build(
                    info.Path!,
                    existingMethod.GetId()!),
                    patch);
            }
            if (postPatch != null &&
                !postPatch.IsEmpty())
            {
                // If the SMS state change is refused and nothing else was patched, the result goes
                // back to Ignored, which turns the rollup into partial instead of success.
                if (!await PostUpdateAsync(info, existingMethod, postPatch, request) &&
                    patch.IsEmpty())
                {
                    result.Ignored = true;
                }
            }
        }
        catch (Exception exc)
        {
            await request.ReportMessageAsync(
                persist: false,
                Errors.Office_AuthMethodUpdateFailed.SafeFormat(info.Method.DisplayName, exc.Message),
                severity.critical,
                property: "va_authenticationMethods",
                exc);
            result.Failure = exc;
        }

        return result;
    }

    /// <summary>
    /// Every type in the table allows deletion, so only unsupported types reach the Ignored return.
    /// </summary>
    private async Task<MethodUpdateResult> DeleteMethodAsync(
        GraphObject method,
        string tenantId,
        string userId,
        Request request)
    {
        MethodUpdateResult result = new() { Ignored = true };

        var info = GetInstanceInfo(method, tenantId, userId);
        if (info?.IsValid != true)
        {
            return result;
        }

        if (!info!.Method!.Deletable)
        {
            await request.ReportMessageAsync(
                persist: false,
                Messages.Office_AuthMethodCannotBeDeleted.SafeFormat(info.Method.DisplayName),
                severity.warning,
                property: "va_authenticationMethods");
            return result;
        }

        try
        {
            result.Ignored = false;

            logger.Info($"Deleting auth method {info.Path}");

            await requestService.DeleteAsync(GraphPath.Build(info.Path!, method.GetId()!));
        }
        catch (Exception exc)
        {
            await request.ReportMessageAsync(
                persist: false,
                Errors.Office_AuthMethodDeletionFailed.SafeFormat(info.Method.DisplayName, exc.Message),
                severity.critical,
                property: "va_authenticationMethods",
                exc);
            result.Failure = exc;
        }

        return result;
    }

    /// <summary>
    /// For phone methods, smsSignInState is cut from the shared patch object and returned
    /// separately. The remaining patch goes through the generic update, and the returned object is
    /// handled by PostUpdateAsync.
    /// </summary>
    private Task<GraphObject?> PreUpdateAsync(
        MethodInstanceInfo info,
        GraphObject patch)
    {
        if (info.Method!.NativeType.Is("microsoft.graph.phoneAuthenticationMethod"))
        {
            var value = patch.Get("smsSignInState");
            if (value != null)
            {// Property cannot be updated using generic patch request
                GraphObject signInState = new();
                signInState.Set("smsSignInState", value);
                patch.Remove("smsSignInState");
                return Task.FromResult<GraphObject?>(signInState);
            }
        }

        return Task.FromResult<GraphObject?>(null);
    }

    /// <summary>
    /// Returns false only when the requested SMS sign-in transition can't be applied. Non-phone
    /// methods and a missing target state return true without doing anything.
    /// </summary>
    private async Task<bool> PostUpdateAsync(
        MethodInstanceInfo info,
        GraphObject existingMethod,
        GraphObject patch,
        Request request)
    {
        if (!info.Method!.NativeType.Is("microsoft.graph.phoneAuthenticationMethod"))
        {
            return true;
        }

        var newState = patch.Get<string>("smsSignInState");
        if (newState == null)
        {
            return true;
        }

        var id = existingMethod.GetId()!;
        // The id is compared with a fixed identifier; a mismatch only logs a warning and the
        // change still goes ahead.
        if (!id.Is("3179e48a-750b-4051-897c-87b9720928f7"))
        {
            logger.Warn($"Updating SMS signin for wrong method {info.Path} {id}");
        }

        var currentState = existingMethod.Get<string>("smsSignInState");
        // A target of "Ready" calls the enable action whatever the current state, and "Ready" to
        // "notConfigured" calls the disable action. Any other pair is reported as a warning
        // showing both states and returns false.
        if (newState.Is("Ready"))
        {
            logger.Warn($"Enabling SMS signin for {info.Path} {id}");

            await requestService.ExecuteActionAsync(GraphPath.Build(info.Path!, existingMethod.GetId()!, "microsoft.graph.enableSmsSignIn"), (IDictionary<string, object?>?) null, ExecutionFlow.Sequential);
        }
        else
        if (currentState.Is("Ready") &&
            newState.Is("notConfigured"))
        {
            logger.Warn($"Disabling SMS signin for {info.Path} {id}");

            await requestService.ExecuteActionAsync(GraphPath.Build(info.Path!, existingMethod.GetId()!, "microsoft.graph.disableSmsSignIn"), (IDictionary<string, object?>?)null, ExecutionFlow.Sequential);
        }
        else
        {
            newState = DisplayNameHelper.Beautify(newState)!;
            currentState = DisplayNameHelper.Beautify(currentState)!;

            var message = Messages.Office_AuthMethodPropertyCannotBeUpdated.SafeFormat(displayTypes.GetPropertyDisplayName(info.Method.ConvertedType!, "smsSignInState"), info.Method.DisplayName, currentState, newState);
            await request.ReportMessageAsync(
                persist: false,
                message,
                severity.warning,
                property: "va_authenticationMethods",
                null);

            return false;
        }

        return true;
    }

    /// <summary>
    /// For temporary access passes, a start time before now, or a missing one read as
    /// DateTime.MinValue, is removed from the create body.
    /// </summary>
    private Task PreMethodCreateAsync(
        MethodInstanceInfo info,
        GraphObject method)
    {
        if (info.Method!.NativeType.Is("microsoft.graph.temporaryAccessPassAuthenticationMethod"))
        {
            if (method.Get("startDateTime", DateTime.MinValue) < DateTime.UtcNow)
            {
                method.Remove("startDateTime");
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// After a temporary access pass is created, the pass code returned by the service is reported
    /// as an informational, non-persisted message.
    /// </summary>
    private async Task PostMethodCreateAsync(
        MethodInstanceInfo info,
        GraphObject createdMethod,
        Request request)
    {
        if (info.Method!.NativeType.Is("microsoft.graph.temporaryAccessPassAuthenticationMethod"))
        {
            var pass = createdMethod.Get<string>("temporaryAccessPass");
            if (!pass.IsEmpty())
            {
                await request.ReportMessageAsync(
                persist: false,
                Messages.Office_AuthMethodTempPassCode.SafeFormat(pass),
                severity.informational);
            }
        }
    }

    /// <summary>
    /// Builds the supported-method table; the positional flags are creatable, deletable, updatable
    /// and singleton. Without an annotated name, "microsoft.graph.fido2AuthenticationMethod" gives
    /// "fido2AuthenticationMethod", then "fido2" after CutTail, and that is passed to Beautify.
    /// </summary>
    private AuthMethodInfo[] AllocateMethodInfo()
    {
        AuthMethodInfo Allocate(
            string nativeType,
            string navProp,
            bool creatable,
            bool deletable,
            bool updatable,
            bool singleton)
        {
            AuthMethodInfo obj = new()
            {
                NativeType = nativeType,
                ConvertedType = nativeType + "Config",
                Creatable = creatable,
                Deletable = deletable,
                Updateable = updatable,
                SingleInstance = singleton,
                UpdateNavProperty = navProp
            };

            obj.DisplayName = annotationLookup.GetDisplayName(obj.ConvertedType);
            if (string.IsNullOrEmpty(obj.DisplayName))
            {
                obj.DisplayName = CutTail(nativeType.Split(".").LastOrDefault()!, "AuthenticationMethod");
                obj.DisplayName = DisplayNameHelper.Beautify(obj.DisplayName)!;
            }

            return obj;
        }

        return new[]
        {
            Allocate("microsoft.graph.phoneAuthenticationMethod", "phoneMethods", creatable: true, true, true, false),
            Allocate("microsoft.graph.emailAuthenticationMethod", "emailMethods", true, true, true, true),
            Allocate("microsoft.graph.fido2AuthenticationMethod", "fido2Methods", false, true, false, true),
            Allocate("microsoft.graph.microsoftAuthenticatorAuthenticationMethod", "microsoftAuthenticatorMethods", false, true, false, true),
            Allocate("microsoft.graph.windowsHelloForBusinessAuthenticationMethod", "windowsHelloForBusinessMethods", false, true, false, false),
            Allocate("microsoft.graph.softwareOathAuthenticationMethod", "softwareOathMethods", false, true, false, false),
            Allocate("microsoft.graph.temporaryAccessPassAuthenticationMethod", "temporaryAccessPassMethods", false, true, false, true)
        };
    }

    private AuthMethodInfo? GetMethodInfo(GraphObject method)
    {
        var typeName = method.GetObjectType() ?? method.Get<string>("@odata.type")?.Replace("#", "");
        return supportedMethods.FirstOrDefault(c => c.ConvertedType.Is(typeName) || c.NativeType.Is(typeName));
    }

    /// <summary>
    /// Never returns null, but Path stays null for unsupported methods, so callers check IsValid.
    /// For a phone method the path segments are tenants root, tenant id, "users", user id,
    /// "authentication", "phoneMethods".
    /// </summary>
    private MethodInstanceInfo? GetInstanceInfo(
        GraphObject method,
        string tenantId,
        string userId)
    {
        MethodInstanceInfo info = new() { Method = GetMethodInfo(method) };
        if (info.Method?.UpdateNavProperty == null)
        {
            return info;
        }

        var user = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users", userId, "authentication");
        info.Path = GraphPath.Build(user, info.Method.UpdateNavProperty);

        return info;
    }

    /// <summary>
    /// Compares the status read through the directory user and methods with the requested one, and
    /// patches only when they differ. An undefined request is logged, but the prop is still removed
    /// and reported as succeeded. Any failure is reported against the prop, logged and rethrown.
    /// </summary>
    private async Task UpdateMfaStatusAsync(
        GraphObject reqEntity,
        string tenantId,
        string userId,
        Request request)
    {
        try
        {
            var reqStatus = reqEntity.Get<strongAuthenticationStatus>("va_strongAuthenticationStatus");
            if (reqStatus == strongAuthenticationStatus.undefined)
            {
                logger.Warn($"MFA status update is ignored {reqStatus} User ID: {userId}");
            }
            else
            {
                var azureUser = await GetAzureUserAsync(tenantId, userId!);

                // Using 2 methods for searching MFA methods
                var methods = await GetMfaMethodsRetriableAsync(tenantId, userId!);
                if (GetMfaStatusInternalApi(methods, azureUser) != reqStatus)
                {// Crude but need it.
                    await UpdateMfaStatusAsync(reqStatus, tenantId, userId!, azureUser, request);
                }
            }

            reqEntity.Remove("va_strongAuthenticationStatus");
            request.ReportSuccededProps("va_strongAuthenticationStatus");
        }
        catch (Exception exc)
        {// Failed to update auth props
            request.ReportFailedProps(exc, "va_strongAuthenticationStatus");
            logger.Warn($"Failed to update Azure MFA status. User: {userId}", exc);
            throw;
        }
    }

    /// <summary>
    /// Edits the user's strongAuthenticationDetail requirements: enabled sets state "0" and
    /// enforced sets "1" on the "*" relying-party requirement. Disabled replaces the list with an
    /// empty one. Nothing is sent when the user or its detail is missing.
    /// </summary>
    private async Task UpdateMfaStatusAsync(
        strongAuthenticationStatus reqStatus,
        string tenantId,
        string userId,
        GraphObject? currentAzureUser,
        Request request)
    {
        if (reqStatus == strongAuthenticationStatus.undefined)
        {
            logger.Warn($"MFA status update is ignored {reqStatus} User ID: {userId}");
            return;
        }

        var azureAuthDetails = currentAzureUser?.Get<GraphObject>("strongAuthenticationDetail");
        if (azureAuthDetails == null)
        {
            logger.Warn($"MFA status update is ignored {reqStatus} User ID: {userId} - auth details empty");
            return;
        }

        // Uses the "*" requirement, else the first one. When there are none, it creates a "*"
        // requirement and attaches it, so the state set by the caller is included in the patch.
        GraphObject? ResolveAuthReqParty()
        {
            var reqs = azureAuthDetails.GetAsGraphCollection("requirements");
            if (reqs == null || !reqs.Any())
            {
                GraphObject initReq = new();
                initReq.Set("relyingParty", "*");
                azureAuthDetails.Set("requirements", new[] { initReq });
                return initReq;
            }

            return reqs!.FirstOrDefault(c => c.Get<string>("relyingParty") == "*") ?? reqs.FirstOrDefault();
        }

        if (reqStatus == strongAuthenticationStatus.enabled)
        {
            ResolveAuthReqParty()!.Set("state", "0");
        }
        else
        if (reqStatus == strongAuthenticationStatus.enforced)
        {
            ResolveAuthReqParty()!.Set("state", "1");
        }
        else
        if (reqStatus == strongAuthenticationStatus.disabled)
        {
            azureAuthDetails.Set("requirements", Array.Empty<GraphObject>(), true);
        }

        // Crude but no means to replace the property using generic patch. Generic patch can only replace assocations
        RemoveNulls(azureAuthDetails);

        // The patch carries the whole edited detail object, not only the changed requirement.
        GraphObject patch = new();
        patch.Set("strongAuthenticationDetail", azureAuthDetails, false);

        var azureClient = await clientFactory.GetClientAsync(tenantId);
        await azureClient.PatchAsync<GraphObject>("users/" + userId, patch);
        logger.Info($"Updated MFA status. User: {userId}");
    }

    /// <summary>
    /// Returns clones, so the input methods are not modified. Each clone gets the converted type, a
    /// "methodDetails" summary and "methodType" set to the display name. Methods with no object
    /// type or an unsupported type are dropped, and null or empty input gives an empty array.
    /// </summary>
    private GraphObject[]? ConvertMethods(IEnumerable<GraphObject?>? nativeMethods)
    {
        if (nativeMethods == null ||
            !nativeMethods.Any())
        {
            return Array.Empty<GraphObject>();
        }

        List<GraphObject> result = new();

        foreach (var method in nativeMethods)
        {
            var nativeType = method!.GetObjectType();
            if (string.IsNullOrEmpty(nativeType))
            {
                continue;
            }

            var info = GetMethodInfo(method);
            if (info != null)
            {// Ignoring unsupported methods
                var converted = method.Clone();
                converted.SetObjectType(info.ConvertedType);
                converted.Set("methodDetails", GetMethodDetails(converted, nativeType));

                if (info?.DisplayName != null)
                {
                    converted.Set("methodType", info?.DisplayName);
                }

                result.Add(converted);
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Builds a short per-type summary. Password and software OATH methods give null. For a
    /// temporary access pass with a start time and a 60-minute lifetime, the end shown is 60
    /// minutes after the start; a missing start or zero lifetime gives null.
    /// </summary>
    private string? GetMethodDetails(
        GraphObject method,
        string nativeType)
    {
        if (nativeType.Is("microsoft.graph.passwordAuthenticationMethod"))
        {
        }
        else
        if (nativeType.Is("microsoft.graph.phoneAuthenticationMethod"))
        {
            return method.Get<string>("phoneNumber");
        }
        else
        if (nativeType.Is("microsoft.graph.emailAuthenticationMethod"))
        {
            return method.Get<string>("emailAddress");
        }
        else
        if (nativeType.IsAnyOf(new[] { "microsoft.graph.fido2AuthenticationMethod", "microsoft.graph.microsoftAuthenticatorAuthenticationMethod", "microsoft.graph.passwordlessMicrosoftAuthenticatorAuthenticationMethod", "microsoft.graph.windowsHelloForBusinessAuthenticationMethod" }))
        {
            return method.Get<string>("displayName");
        }
        else
        if (nativeType.Is("microsoft.graph.softwareOathAuthenticationMethod"))
        {
        }
        else
        if (nativeType.Is("microsoft.graph.temporaryAccessPassAuthenticationMethod"))
        {
            var start = method.Get<DateTime>("startDateTime", DateTime.MinValue);
            var ttl = method.Get<int>("lifetimeInMinutes", 0);
            if (start != DateTime.MinValue &&
                ttl != 0)
            {
                return $"Valid from {start.FormatWithTimeZone(includeDate: false)} until {(start + TimeSpan.FromMinutes(ttl)).FormatWithTimeZone(includeDate: false)}";
            }
        }

        return null;
    }

    /// <summary>
    /// Never returns enabled. Example: only an email method gives disabled, an email plus a phone
    /// method gives enforced, and no methods at all gives undefined.
    /// </summary>
    private strongAuthenticationStatus GetMfaStatus(
        IEnumerable<GraphObject?>? methods)
    {
        if (methods == null ||
            !methods.Any())
        {
            return strongAuthenticationStatus.undefined;
        }

        if (methods?.Any(c => mfaMethods.Contains(c!.GetObjectType()!)) == true)
        {
            return strongAuthenticationStatus.enforced;
        }

        return strongAuthenticationStatus.disabled;
    }

    /// <summary>
    /// A null user gives undefined. When the user has strongAuthenticationDetail, the status comes
    /// only from the "state" of the "*" requirement (or the first one), parsed case-insensitively.
    /// If there are no requirements or the parse fails, it is disabled. Without the detail, the
    /// methods decide: enforced if any is an MFA type, else disabled.
    /// </summary>
    private strongAuthenticationStatus GetMfaStatusInternalApi(
        IEnumerable<GraphObject?>? methods,
        GraphObject? azureUser)
    {
        if (azureUser == null)
        {
            return strongAuthenticationStatus.undefined;
        }

        strongAuthenticationStatus status = strongAuthenticationStatus.disabled;

        var azureAuthDetails = azureUser?.Get<GraphObject>("strongAuthenticationDetail");
        if (azureAuthDetails != null)
        {
            var reqs = azureAuthDetails.GetAsGraphCollection("requirements");
            if (reqs != null &&
                reqs.Any())
            {
                var defParty = reqs!.FirstOrDefault(c => c.Get<string>("relyingParty") == "*") ?? reqs.FirstOrDefault();
                if (Enum.TryParse(defParty?.Get<string>("state"), ignoreCase: true, out strongAuthenticationStatus s))
                {
                    status = s;
                }
            }

            logger.Debug($"Azure user {azureUser.GetId()} { azureUser.Get("userPrincipalName")} MFA status: {status}");
            return status;
        }

        if (methods?.Any(c => mfaMethods.Contains(c!.GetObjectType()!)) == true)
        {
            status = strongAuthenticationStatus.enforced;
        }

        logger.Debug($"Azure user {azureUser?.GetId()} { azureUser?.Get("userPrincipalName")} Method based MFA status: {status}");

        return status;

    }

    /// <summary>
    /// Removes a case-sensitive suffix once, e.g. "phoneAuthenticationMethod" with
    /// "AuthenticationMethod" gives "phone"; other text is returned unchanged.
    /// </summary>
    private static string CutTail(string text, string ending)
    {
        if (!text.IsEmpty() &&
            text.EndsWith(ending))
        {
            text = text.Substring(0, text.Length - ending.Length);
        }

        return text;
    }

    private string GetUserPropName(string propName)
    {
        return displayTypes.GetPropertyDisplayName("microsoft.graph.user", propName);
    }

    private int GetPriority(GraphObject method)
    {
        var info = GetMethodInfo(method);
        if (info != null &&
            info.NativeType.Is("microsoft.graph.phoneAuthenticationMethod") &&
            method.Get<string>("phoneType").Is("mobile"))
        {// Cannot setup MFA on phone
            return 0;
        }

        return int.MaxValue;
    }

    /// <summary>
    /// Walks nested objects and object collections recursively. The only properties it removes are
    /// those whose value is an empty string collection.
    /// </summary>
    internal static void RemoveNulls(GraphObject? value)
    {
        if (value == null)
        {
            return;
        }

        foreach (var prop in value.GetPropertyNames())
        {
            var propValue = value.Get(prop);
            var dicValue = propValue as GraphObject;
            if (dicValue != null)
            {
                RemoveNulls(dicValue);
            }
            else
            {
                var colValue = propValue as IEnumerable<GraphObject>;
                if (colValue != null)
                {
                    colValue.ForEach(c => RemoveNulls(c));
                }
                else
                {
                    var strColValue = propValue as IEnumerable<string>;
                    if (strColValue != null &&
                        !strColValue.Any())
                    {
                        value.Remove(prop);
                    }
                }

            }
        }
    }

    private bool IsMfaReadRequest(ReadRequest request)
    {
        // A read of users (or of a set that holds them) that asks for an MFA prop.
        return userType.IsEqualOrDerivedFrom(request.EntityType) &&
            IsAttrRequested(request, mfaProps.ToArray());
    }

    private bool IsMfaUpdateRequest(Request request)
    {
        // The submitted item is read, so the check gives the same answer in PreCreateAsync and
        // PostCreateAsync, after the props were removed from the working item.
        var item = request switch
        {
            CreateRequest create => create.OriginalItem,
            UpdateEntityRequest update => update.OriginalItem,
            _ => null,
        };

        return item != null &&
            userType.IsEqualOrDerivedFrom(request.EntityType) &&
            item.IsAnySet(mfaProps.ToArray());
    }

    /// <summary>
    /// Holds the name of the search-only prop that carries the serialized raw method list.
    /// </summary>
    private static class AttrName
    {
        internal static class Mfa
        {
            internal const string JsonStrongAuthenticationMethods = "jsonStrongAuthenticationMethods";
        }
    }
}
