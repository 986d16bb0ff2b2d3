/*
 * Adds two computed user properties, strongAuthenticationStatus and authenticationMethods, to user
 * reads, and applies changes to them on writes. On reads, the Pre hooks make sure "id" is
 * selected. The Post hooks then fetch each user's authentication methods from the Graph
 * authentication/methods path and the directory user's strongAuthenticationDetail, and set the
 * props. On writes, PreCreate and PreModify strip both props from the working item. UpdateMfaAsync
 * patches strongAuthenticationDetail for the status, and syncs methods by deleting, updating and
 * creating them. The supportedMethods table, built once in the constructor, drives how native
 * method types are converted and which operations each type allows.
 */
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Policy.Contracts.Attributes;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Msg = Cyverex.ServiceManager.Resources.Messages;
using Err = Cyverex.ServiceManager.Resources.Errors;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Office365.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Policies
{
    internal sealed partial class MfaPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        /// <summary>
        /// The schema's user type. A request qualifies only when this type equals or derives from
        /// the request's entity type, so reads of a base type that covers users also qualify.
        /// </summary>
        private readonly IEdmEntityType userType;
        private readonly IRequestService requestService;
        private readonly IDisplayTypes displayTypes;
        private readonly IReaderFactory readerFactory;
        private readonly IAzureDirectoryClientFactory clientFactory;
        private readonly IAnnotationLookup annotationLookup;
        /// <summary>
        /// Diffs an existing method against the requested one in UpdateMfaMethodsAsync, with
        /// changeFilter limiting which changes count.
        /// </summary>
        private readonly IGraphComparator graphComparator;
        /// <summary>
        /// A ChangeFilter, so method patches carry only properties the annotations mark as
        /// writable.
        /// </summary>
        private readonly IComparatorFilter changeFilter;

        /// <summary>
        /// The two computed prop names, compared case-insensitively. They are used both to detect
        /// MFA requests and to strip the props from items before the underlying create or update.
        /// </summary>
        private readonly HashSet<string> mfaProps;
        /// <summary>
        /// Native method types that make GetMfaStatus report enabled when the directory user has no
        /// strongAuthenticationDetail. Password, email and temporary access pass methods are not in
        /// this set, so they never count.
        /// </summary>
        private readonly HashSet<string> mfaMethods;
        /// <summary>
        /// Capability table from AllocateMethodInfo. A method whose type matches no entry is
        /// dropped by ConvertMethods and ignored by create, update and delete.
        /// </summary>
        private readonly AuthMethodInfo[] supportedMethods;

        /// <summary>
        /// Registers as a step policy under the MfaMethods built-in id, and builds the lookup sets
        /// and method table once for the policy's lifetime.
        /// </summary>
        public MfaPolicy(log4net.ILog logger, ISchema schema, IDisplayTypes displayTypes, IAnnotationLookup annotationLookup,
            IAzureDirectoryClientFactory clientFactory, IReaderFactory readerFactory, IGraphComparator graphComparator, IRequestService requestService)
            : base(logger, PolicyType.Step, Cyverex.ServiceManager.Policy.Contracts.BuiltinPolicyId.MfaMethods)
        {
            this.userType = schema.GetEntityType("microsoft.graph.user");
            this.requestService = requestService;
            this.readerFactory = readerFactory;
            this.displayTypes = displayTypes;
            this.annotationLookup = annotationLookup;
            this.clientFactory = clientFactory;
            this.graphComparator = graphComparator;
            this.mfaProps = new HashSet<string>(new[] {
                "strongAuthenticationStatus",
                "authenticationMethods",
            }, StringComparer.OrdinalIgnoreCase);
            this.mfaMethods = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "microsoft.graph.fido2AuthenticationMethod",
                "microsoft.graph.softwareOathAuthenticationMethod",
                "microsoft.graph.microsoftAuthenticatorAuthenticationMethod",
                "microsoft.graph.windowsHelloForBusinessAuthenticationMethod",
                "microsoft.graph.phoneAuthenticationMethod",
            };
            // Must run after annotationLookup is assigned above, because AllocateMethodInfo reads
            // display names through it.
            this.supportedMethods = AllocateMethodInfo();
            // Also depends on annotationLookup, so it stays after that assignment.
            this.changeFilter = new ChangeFilter(annotationLookup, logger);
        }

        /// <summary>
        /// When the caller selected specific attributes, "id" is added. ProcessPageAsync builds
        /// each user's methods path and keys its lookups by that id. With no explicit selection
        /// nothing is added.
        /// </summary>
        public override Task PreSearchAsync(SearchRequest request)
        {
            if (IsMfaReadRequest(request) && request.Attributes.IsAnySelected)
            {
                request.Attributes.AddSelected("id");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Registers a page handler, so each page of search results is enriched after it is read.
        /// The lambda captures the request so the handler can check which props were asked for and
        /// report messages.
        /// </summary>
        public override Task PostSearchAsync(SearchRequest request)
        {
            if (IsMfaReadRequest(request))
            {
                request.SetPageReadHandler((page, _) => ProcessPageAsync(page, request));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Same as PreSearchAsync for single-object reads: GetMfaPropsAsync needs the user id to
        /// build its paths.
        /// </summary>
        public override Task PreGetAsync(GetObjectRequest request)
        {
            if (IsMfaReadRequest(request) && request.Attributes.IsAnySelected)
            {
                request.Attributes.AddSelected("id");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Skipped when the get returned no item, since there is no user to enrich.
        /// </summary>
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (IsMfaReadRequest(request) && request.GetResponse().Item != null)
            {
                await GetMfaPropsAsync(request.Path.GetTenantId(), request.GetResponse().Item, request);
            }
        }

        /// <summary>
        /// Removes both computed props from the item, so the underlying create does not send them
        /// as ordinary properties. IsMfaUpdateRequest reads OriginalItem, so the request is still
        /// recognised after this removal.
        /// </summary>
        public override Task PreCreateAsync(CreateRequest request)
        {
            if (IsMfaUpdateRequest(request))
            {
                this.mfaProps.ForEach(c => request.Item.Remove(c));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// IsMfaUpdateRequest returns true for a ModifyRequest only when it is an
        /// UpdateEntityRequest, so the cast below cannot fail inside this branch.
        /// </summary>
        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (IsMfaUpdateRequest(request))
            {
                var update = (UpdateEntityRequest)request;
                this.mfaProps.ForEach(c => update.Item.Remove(c));
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// A plain Read whose parent is a Batch request never counts as asking for MFA props, so
        /// items read inside a batch are not enriched one by one. Otherwise the result comes from
        /// IsAllOrSelectedAnyOf on the request's attributes.
        /// </summary>
        private bool IsAttrRequested(ReadRequest request, params string[] attrNames)
        {
            if (request.Type == RequestType.Read)
            {
                var pReq = request.ParentRequest;
                if (pReq?.Type == RequestType.Batch)
                {
                    return false;
                }
            }
            return request.Attributes.IsAllOrSelectedAnyOf(attrNames);
        }

        /// <summary>
        /// Enriches one search page. Users that are delta-removed or have deletedDateTime set are
        /// skipped. The directory users are read in one grouped lookup only when the status is
        /// requested. Methods are read for every remaining user, because the status falls back to
        /// them. A failure for one user is reported as an error message, and the loop moves on to
        /// the next user.
        /// </summary>
        private async Task ProcessPageAsync(IEnumerable<GraphObject> incomingPage, SearchRequest request)
        {
            // A user is skipped when its delta marks it removed or deletedDateTime holds a value.
            static bool isNotRemoved(GraphObject user) => !user.IsDeltaRemoved() && !user.IsNotNullValue("deletedDateTime");
            var tenantId = request.Path.GetTenantId();
            var tenantPath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId);
            // Maps user id to that user's native methods. The value is null when the batch read
            // for that user failed, and TryAdd keeps the first entry if an id repeats.
            var userMethods = new Dictionary<string, IEnumerable<GraphObject>>();
            string getPath(string userId) => GraphPath.Build(tenantPath, "users", userId, "authentication/methods");

            // Reads the methods of one chunk through a single batch reader. Index i of paths
            // matches element i of chunk, so ReadAllAsync(i) returns the methods of the i-th user
            // in the chunk.
            async Task fillMethodsAsync(IEnumerable<GraphObject> chunk)
            {
                var paths = chunk.Select(user => getPath(user.GetId())).ToArray();
                var batchReader = readerFactory.CreateBatchReader(paths, null, 500, null, ExecutionFlow.InteractiveWithoutCache, null);
                // InitAsync has to complete before any ReadAllAsync call on the reader.
                await batchReader.InitAsync();
                var idxEntity = 0;
                while (idxEntity < paths.Count())
                {
                    var user = chunk.ElementAt(idxEntity);
                    IEnumerable<GraphObject> methods = null;
                    try
                    {
                        // A failed read leaves methods null for that user only. ConvertMethods
                        // later turns null into an empty list, and GetMfaStatus treats it as
                        // having no MFA methods.
                        methods = await batchReader.ReadAllAsync(idxEntity);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to retrieve auth methods of '{user}'", ex);
                    }
                    userMethods.TryAdd(user.GetId(), methods);
                    methods = null;
                    ++idxEntity;
                }
            }

            var incomingPageArray = incomingPage.Where(isNotRemoved).ToArray();
            var statusRequested = IsAttrRequested(request, "strongAuthenticationStatus");
            var methodsRequested = IsAttrRequested(request, "authenticationMethods");
            // Nothing to do when every user on the page was removed, or when neither prop was
            // asked for.
            if (!incomingPageArray.Any() || (!statusRequested && !methodsRequested))
            {
                return;
            }

            // Null when the status is not requested, or when the grouped lookup failed. Either way
            // GetMfaStatus then gets a null directory user and returns undefined.
            var azureUsers = statusRequested
                ? await GetAzureUsersAsync(tenantId, incomingPageArray.Select(c => c.GetId()))
                : null;

            // Chunks are read one after another. For example, 45 users give batch reads of 20, 20
            // and 5 paths.
            foreach (var chunk in incomingPageArray.Batch(20))
            {
                await fillMethodsAsync(chunk);
            }

            foreach (var user in incomingPageArray)
            {
                var userId = user.GetId();
                try
                {
                    // Leaves methods null when no entry exists for this id.
                    userMethods.TryGetValue(userId, out var methods);
                    if (statusRequested)
                    {
                        GraphObject azureUser = null;
                        // When azureUsers is null, azureUser stays null and the status comes out
                        // as undefined.
                        azureUsers?.TryGetValue(userId, out azureUser);
                        var mfaStatus = GetMfaStatus(methods, azureUser);
                        // An undefined status is not written, so the prop keeps whatever value the
                        // page already had.
                        if (mfaStatus != strongAuthenticationStatus.undefined)
                        {
                            user.Set("strongAuthenticationStatus", mfaStatus, false);
                        }
                    }
                    if (methodsRequested)
                    {
                        // Written as converted "Config" objects, not the native method objects.
                        user.Set("authenticationMethods", ConvertMethods(methods), false);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to get MFA props. User: " + userId, ex);
                    // The error message is tied to the authenticationMethods prop even when the
                    // status step failed.
                    await request.ReportMessageAsync(true, StringExtension.SafeFormat(Err.Office_GettingAuthMethodsFailed, userId, ex.Message), severity.error, "authenticationMethods", ex);
                }
            }
        }

        /// <summary>
        /// Looks up the display name of a user property through displayTypes.
        /// </summary>
        private string GetUserPropName(string propName)
        {
            return displayTypes.GetPropertyDisplayName("microsoft.graph.user", propName);
        }

        /// <summary>
        /// Single-user counterpart of ProcessPageAsync. For the status, the directory user is read
        /// first. Native methods are fetched only when that user has no strongAuthenticationDetail,
        /// and a failure there is only logged. For the methods prop, any methods already read are
        /// reused. Otherwise they are fetched again, and errors from that second fetch propagate to
        /// the caller.
        /// </summary>
        private async Task GetMfaPropsAsync(string tenantId, GraphObject user, ReadRequest request)
        {
            var userId = user?.GetId();
            IEnumerable<GraphObject> nativeMethods = null;

            if (IsAttrRequested(request, "strongAuthenticationStatus"))
            {
                var azureUser = await GetAzureUserAsync(tenantId, userId);
                if (azureUser == null)
                {
                    logger.Warn("MFA: unable to read Azure user " + userId);
                }
                else if (azureUser.Get<GraphObject>("strongAuthenticationDetail") == null)
                {
                    try
                    {
                        nativeMethods = await GetMfaMethodsAsync(tenantId, userId);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to retrieve auth methods of '{userId}'", ex);
                    }
                }
                // Methods are read only when the Azure user has no auth details; the status is
                // Undefined when the Azure user read failed.
                var mfaStatus = GetMfaStatus(nativeMethods, azureUser);
                if (mfaStatus != strongAuthenticationStatus.undefined)
                {
                    user.Set("strongAuthenticationStatus", mfaStatus, false);
                }
            }

            // nativeMethods is still null here when the status was not requested, the directory
            // read failed, the user had auth details, or the earlier fetch failed, so a fresh read
            // is made in each of those cases.
            if (IsAttrRequested(request, "authenticationMethods"))
            {
                if (nativeMethods == null)
                {
                    nativeMethods = await GetMfaMethodsAsync(tenantId, userId);
                }
                user.Set("authenticationMethods", ConvertMethods(nativeMethods), false);
            }
        }

        /// <summary>
        /// Pages through all methods of one user at
        /// tenants/{tenant}/users/{id}/authentication/methods, bypassing the cache.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> GetMfaMethodsAsync(string tenantId, string userId)
        {
            var path = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users", userId, "authentication/methods");
            return await requestService.SearchAllAsync(path, flow: ExecutionFlow.InteractiveWithoutCache);
        }

        /// <summary>
        /// Retries only on HTTP 403 and only while the user still exists. Any other error, or a
        /// missing user, is rethrown at once. The attempt counter starts at 0 and the catch throws
        /// once it exceeds 14, which allows 16 attempts with a one-second delay after each of the
        /// first 15.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> GetMfaMethodsRetriableAsync(string tenantId, string userId)
        {
            var idx = 0;
            while (true)
            {
                try
                {
                    return await GetMfaMethodsAsync(tenantId, userId);
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to get MFA methods. User Id: {userId}", ex);
                    if (idx > 14 || ex.GetStatusCode() != System.Net.HttpStatusCode.Forbidden)
                    {
                        throw;
                    }
                    if (!await requestService.ExistsAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users", userId)))
                    {
                        throw;
                    }
                    await Task.Delay(1000);
                }
                ++idx;
            }
        }

        /// <summary>
        /// Returns a map from objectId to directory user with the objectId,
        /// strongAuthenticationDetail and userPrincipalName fields. Ids are grouped 15 per OR
        /// filter, so 45 ids become 3 filtered queries, run through PartitionAsync with a limit of
        /// 10. Returns null for no ids or on any exception. A repeated or null objectId makes
        /// ToDictionary throw, which also ends in null for the whole page.
        /// </summary>
        private async Task<Dictionary<string, GraphObject>> GetAzureUsersAsync(string tenantId, IEnumerable<string> ids)
        {
            if (ids?.Any() != true)
            {
                return null;
            }
            try
            {
                var azureClient = await clientFactory.GetClientAsync(tenantId);
                var result = (await ids.Batch(15)
                    .PartitionAsync(10, async chunk =>
                    {
                        // Each id is written directly into the filter text as objectId eq '<id>'.
                        var filter = Filter.Or(chunk.Select(item => $"objectId eq '{item}'"));
                        return (await azureClient.GetEntitiesAsync<GraphObject>("users", new QueryOption[] { new FilterOption(filter), new SelectOption(new[] { "objectId", "strongAuthenticationDetail", "userPrincipalName" }) }))?.Values ?? Enumerable.Empty<GraphObject>();
                    }))
                    .SelectMany(c => c)
                    .Where(c => c != null)
                    .ToDictionary(c => c.Get<string>("objectId"), c => c);
                return result;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get Azure MFA props", ex);
            }
            return null;
        }

        /// <summary>
        /// Resolves directory users through the getObjectsByObjectIds action, with up to 999 ids
        /// per call and a PartitionAsync limit of 3. It returns an empty sequence for no ids or on
        /// any exception, never null.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> GetAzureUsersByIdsAsync(string tenantId, IEnumerable<string> ids)
        {
            if (ids?.Any() != true)
            {
                return Enumerable.Empty<GraphObject>();
            }
            try
            {
                var azureClient = await clientFactory.GetClientAsync(tenantId);
                return (await ids.Batch(999)
                    .PartitionAsync(3, async chunk =>
                    {
                        var req = new Dictionary<string, object>
                        {
                            { "objectIds", chunk.ToArray() },
                            { "types", new[] { "user" }}
                        };
                        return (await azureClient.CallActionAsync<GraphSearchResponse<GraphObject>>("getObjectsByObjectIds", req))?.Values ?? Enumerable.Empty<GraphObject>();
                    }))
                    .SelectMany(c => c)
                    .Where(c => c != null)
                    .ToArray();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get Azure MFA props", ex);
            }
            return Enumerable.Empty<GraphObject>();
        }

        /// <summary>
        /// Reads one directory user with the same three fields as the grouped lookup. Returns null
        /// for an empty id or on any exception, and callers treat null as an unknown status.
        /// </summary>
        private async Task<GraphObject> GetAzureUserAsync(string tenantId, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            try
            {
                var azureClient = await clientFactory.GetClientAsync(tenantId);
                return await azureClient.GetEntityAsync<GraphObject>("users/" + id, new QueryOption[] { new SelectOption(new[] { "objectId", "strongAuthenticationDetail", "userPrincipalName" }) });
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get Azure MFA props. User: " + id, ex);
            }
            return null;
        }

        /// <summary>
        /// Comparator filter for method diffs. Type-marker properties are always ignored. Other
        /// properties are accepted only when the annotations mark them neither computed, system nor
        /// restore-disabled, so the patch built in UpdateMfaMethodsAsync holds only writable
        /// fields.
        /// </summary>
        internal class ChangeFilter : IComparatorFilter
        {
            private readonly IAnnotationLookup annotationLookup;
            private readonly log4net.ILog logger;

            internal ChangeFilter(IAnnotationLookup annotationLookup, log4net.ILog logger)
            {
                this.logger = logger;
                this.annotationLookup = annotationLookup;
            }

            public ChangeFilterResult CheckChange(IEdmStructuredType objectType, GraphChange change, string path, bool collectionItem)
            {
                // Type markers are never part of a patch, whatever their values on either side.
                if (change.Property.Is("@odata.type") || change.Property.Is("objectType"))
                {
                    return ChangeFilterResult.Ignored;
                }

                if (!IsWritableProperty(objectType, change.Property))
                {
                    this.logger.Debug("Ignoring change on " + objectType.FullTypeName() + " " + change.Property);
                    return ChangeFilterResult.Ignored;
                }
                return ChangeFilterResult.Accepted;
            }

            /// <summary>
            /// No property is excluded up front; filtering happens per change in CheckChange.
            /// </summary>
            public bool IsIgnoredProperty(IEdmStructuredType objectType, string propertyName)
            {
                return false;
            }

            /// <summary>
            /// A null type or an empty name counts as not writable, so such a change is ignored.
            /// </summary>
            private bool IsWritableProperty(IEdmStructuredType objectType, string propertyName)
            {
                if (objectType == null || propertyName.IsEmpty())
                {
                    return false;
                }

                return !(annotationLookup.IsComputed(objectType, propertyName)
                    || annotationLookup.IsSystem(objectType, propertyName)
                    || annotationLookup.IsRestoreDisabled(objectType, propertyName));
            }
        }

#nullable enable
        /// <summary>
        /// Write entry point for one user: status first, then methods. Each helper removes its prop
        /// from reqEntity and reports its own outcome. Empty tenant or user ids make this a no-op,
        /// and any exception is logged and rethrown.
        /// </summary>
        private async Task UpdateMfaAsync(string tenantId, string userId, GraphObject reqEntity, Request request)
        {
            if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId))
            {
                return;
            }
            try
            {
                if (reqEntity.IsValueSet("strongAuthenticationStatus"))
                {
                    await UpdateMfaStatusAsync(reqEntity, tenantId, userId, request);
                }

                if (reqEntity.IsValueSet("authenticationMethods"))
                {
                    await UpdateMfaMethodsAsync(reqEntity, tenantId, userId, request);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to update Azure MFA props. User: " + userId, ex);
                throw;
            }
        }

        /// <summary>
        /// Makes the user's methods match the requested list. Current methods are read with retries
        /// and converted, so their types and ids match the request's form. Methods absent from the
        /// request are deleted. Requested methods are then updated when they exist, or created when
        /// they do not. One aggregated outcome for authenticationMethods is reported at the end.
        /// </summary>
        private async Task UpdateMfaMethodsAsync(GraphObject reqEntity, string tenantId, string userId, Request request)
        {
            var currentMethodsArray = await GetMfaMethodsRetriableAsync(tenantId, userId);
            // A request without the collection means an empty target list, so every deletable
            // current method is removed.
            var reqMethods = reqEntity.GetAsGraphCollection("authenticationMethods") ?? Array.Empty<GraphObject>();
            var currentMethods = ConvertMethods(currentMethodsArray) ?? Array.Empty<GraphObject>();
            var results = new List<MethodUpdateResult>();

            //1. if not exists in request => delete
            foreach (var existingMethod in currentMethods.ToArray())
            {
                var id = existingMethod.GetId();
                if (reqMethods.FindById(id) == null)
                {
                    var result = await DeleteMethodAsync(existingMethod, tenantId, userId, request);
                    if (result.Succeeded)
                    {
                        // Successful deletions are dropped from currentMethods by reference, so
                        // the SingleInstance check in CreateMethodAsync no longer sees them.
                        currentMethods = currentMethods.Where(c => c != existingMethod).ToArray();
                    }
                    results.Add(result);
                }
            }

            //2. if not exists on system => create, if exists => update
            reqMethods = reqMethods.OrderBy(GetUpdateOrder).ToArray();
            // Mobile phone methods are ordered first by GetUpdateOrder, which gives them 0 and
            // everything else int.MaxValue. OrderBy is stable, so the other methods keep their
            // request order.
            foreach (var reqMethod in reqMethods)
            {
                var id = reqMethod.GetId();
                var existingMethod = currentMethods.FindById(id);
                if (existingMethod != null)
                {
                    var diff = graphComparator.CompareObjects(existingMethod, reqMethod, false, null, changeFilter, true);
                    if (diff.CollectedChanges.Any())
                    {
                        var patch = new GraphObject();
                        foreach (GraphChange change in diff.CollectedChanges)
                        {
                            // Each changed property takes its value from the requested method, so
                            // the patch holds only the differing, writable fields.
                            patch.Set(change.Property, reqMethod.Get(change.Property), true);
                        }
                        results.Add(await UpdateMethodAsync(existingMethod, patch, tenantId, userId, request));
                    }
                }
                else
                {
                    results.Add(await CreateMethodAsync(reqMethod, currentMethods, tenantId, userId, request));
                }
            }

            // Outcomes: failures with no success give Failed. Any ignored or failed item otherwise
            // gives Partial. For example, one successful delete plus one failed create is Partial,
            // while one failure plus one ignored item is Failed. An empty result list, meaning
            // nothing needed changing, gives Succeeded.
            if (results.Any(c => c.Failure != null) && !results.Any(c => c.Succeeded))
            {
                request.ReportFailedProps(new[] { "authenticationMethods" });
            }
            else if (results.Any(c => c.Ignored || c.Failure != null))
            {
                request.ReportPartialProps(new[] { "authenticationMethods" });
            }
            else
            {
                request.ReportSuccededProps(new[] { "authenticationMethods" });
            }
            // Removed so the prop is not passed on with the rest of the entity.
            reqEntity.Remove("authenticationMethods");
        }

        /// <summary>
        /// The result starts as ignored and becomes a real attempt only once the API call is about
        /// to be made. An unknown type is skipped silently. A non-creatable type, or a second
        /// instance of a SingleInstance type, is skipped with a warning. Otherwise the method is
        /// POSTed to the type's collection path, with type-specific hooks before and after.
        /// </summary>
        private async Task<MethodUpdateResult> CreateMethodAsync(GraphObject method, IEnumerable<GraphObject> currentMethods,
            string tenantId, string userId, Request request)
        {
            var result = new MethodUpdateResult
            {
                Ignored = true
            };
            var info = GetInstanceInfo(method, tenantId, userId);
            if (info?.IsValid != true)
            {
                return result;
            }
            if (!info.Method.Creatable)
            {
                await request.ReportMessageAsync(true, StringExtension.SafeFormat(Msg.Office_AuthMethodCannotBeCreated, info.Method.DisplayName), severity.warning, "authenticationMethods", null);
                return result;
            }
            // GetMethodInfo returns the shared table entry, so reference equality means "same
            // method type". c != method excludes the requested object itself by reference.
            if (info.Method.SingleInstance && currentMethods.Any(c => c != method && GetMethodInfo(c) == info.Method))
            {
                await request.ReportMessageAsync(true, StringExtension.SafeFormat(Msg.Office_AuthMethodAlreadyExists, info.Method.DisplayName), severity.warning, "authenticationMethods", null);
                return result;
            }

            try
            {
                // The requested object itself is modified. Its type markers are dropped because
                // the target collection path already selects the type.
                method.Remove("@odata.type");
                method.Remove("objectType");
                logger.Info("Creating auth method " + info.Path);
                result.Ignored = false;

                await PreMethodCreateAsync(info, method);
                var createdMethod = await requestService.CreateAsync(info.Path, method, ExecutionFlow.InteractiveWithoutCache);
                await PostMethodCreateAsync(info, createdMethod, request);
            }
            catch (Exception ex)
            {
                logger.Info("Failed to create auth method " + info.Path, ex);
                await request.ReportMessageAsync(true, StringExtension.SafeFormat(Err.Office_AuthMethodCreationFailed, info.Method.DisplayName, ex.Message), severity.error, "authenticationMethods", null);
                result.Failure = ex;
            }
            return result;
        }

        /// <summary>
        /// Empty patches and unknown types are skipped as ignored, and non-updateable types get a
        /// warning. PreUpdateAsync may move smsSignInState out of the patch into a post-patch. For
        /// example, {phoneNumber, smsSignInState: "Ready"} becomes a PATCH of phoneNumber followed
        /// by the enableSmsSignIn action.
        /// </summary>
        private async Task<MethodUpdateResult> UpdateMethodAsync(GraphObject existingMethod, GraphObject patch, string tenantId, string userId, Request request)
        {
            var result = new MethodUpdateResult
            {
                Ignored = true
            };
            if (patch.IsEmpty())
            {
                return result;
            }
            var info = GetInstanceInfo(existingMethod, tenantId, userId);
            if (info?.IsValid != true)
            {
                return result;
            }
            if (!info.Method.Updateable)
            {
                await request.ReportMessageAsync(true, StringExtension.SafeFormat(Msg.Office_AuthMethodCannotBeUpdated, info.Method.DisplayName), severity.warning, "authenticationMethods", null);
                return result;
            }
            try
            {
                result.Ignored = false;
                logger.Info("Updating auth method " + info.Path);
                var postPatch = await PreUpdateAsync(info, existingMethod, patch);
                // Checked again because PreUpdateAsync can empty the patch. When only
                // smsSignInState changed, no PATCH is sent.
                if (!patch.IsEmpty())
                {
                    await requestService.UpdateAsync(GraphPath.Build(info.Path, existingMethod.GetId()), patch, true, ExecutionFlow.InteractiveWithoutCache);
                }
                if (postPatch != null && !postPatch.IsEmpty())
                {
                    await PostUpdateAsync(info, existingMethod, postPatch);
                }
            }
            catch (Exception ex)
            {
                await request.ReportMessageAsync(true, StringExtension.SafeFormat(StringExtension.SafeFormat(Err.Office_AuthMethodUpdateFailed, info.Method.DisplayName, ex.Message), info.Method.DisplayName), severity.error, "authenticationMethods", ex);
                result.Failure = ex;
            }
            return result;
        }

        /// <summary>
        /// Same gating as create and update. Types the table marks non-deletable, such as password,
        /// produce a warning and are left in place. Otherwise a DELETE goes to the collection path
        /// plus the method id.
        /// </summary>
        private async Task<MethodUpdateResult> DeleteMethodAsync(GraphObject method, string tenantId, string userId, Request request)
        {
            var result = new MethodUpdateResult
            {
                Ignored = true
            };
            var info = GetInstanceInfo(method, tenantId, userId);
            if (info?.IsValid != true)
            {
                return result;
            }
            if (!info.Method.Deletable)
            {
                await request.ReportMessageAsync(true, StringExtension.SafeFormat(Msg.Office_AuthMethodCannotBeDeleted, info.Method.DisplayName), severity.warning, "authenticationMethods", null);
                return result;
            }
            try
            {
                result.Ignored = false;
                logger.Info("Deleting auth method " + info.Path);
                await requestService.DeleteAsync(GraphPath.Build(info.Path, method.GetId()), ExecutionFlow.InteractiveWithoutCache);
            }
            catch (Exception ex)
            {
                await request.ReportMessageAsync(true, StringExtension.SafeFormat(Err.Office_AuthMethodDeletionFailed, info.Method.DisplayName, ex.Message), severity.error, "authenticationMethods", null);
                result.Failure = ex;
            }
            return result;
        }

        /// <summary>
        /// Three states: ignored (no call was attempted), failed (Failure holds the exception) and
        /// succeeded (neither).
        /// </summary>
        internal class MethodUpdateResult
        {
            internal bool Ignored { get; set; }
            internal Exception? Failure { get; set; }
            internal bool Succeeded { get => !Ignored && Failure == null; }
        }

        /// <summary>
        /// For phone methods only, smsSignInState is split off into a separate post-patch and
        /// removed from the patch, because it is applied through actions rather than a PATCH.
        /// Returns null when there is nothing to split off.
        /// </summary>
        private Task<GraphObject?> PreUpdateAsync(MethodInstanceInfo info, GraphObject existingMethod, GraphObject patch)
        {
            if (info.Method.NativeType.Is("microsoft.graph.phoneAuthenticationMethod"))
            {
                var sms = patch.Get("smsSignInState");
                if (sms != null)
                {
                    var postPatch = new GraphObject();
                    postPatch.Set("smsSignInState", sms, false);
                    patch.Remove("smsSignInState");
                    return Task.FromResult<GraphObject?>(postPatch);
                }
            }
            return Task.FromResult<GraphObject?>(null);
        }

        /// <summary>
        /// Applies a split-off smsSignInState. "Ready" calls enableSmsSignIn. Any other value calls
        /// disableSmsSignIn only when the existing method is currently "Ready", so nothing is sent
        /// when both states are not "Ready".
        /// </summary>
        private async Task PostUpdateAsync(MethodInstanceInfo info, GraphObject existingMethod, GraphObject patch)
        {
            if (!info.Method.NativeType.Is("microsoft.graph.phoneAuthenticationMethod"))
            {
                return;
            }
            var smsState = patch.Get<string>("smsSignInState");
            if (smsState == null)
            {
                return;
            }
            var objId = existingMethod.GetId();
            // An id other than this fixed value only produces a warning; the action is still sent.
            if (!objId.Is("3179e48a-750b-4051-897c-87b9720928f7"))
            {
                logger.Warn("Updating SMS signin for wrong method " + info.Path + " " + objId);
            }

            if (smsState.Is("Ready"))
            {
                logger.Warn("Enabling SMS signin for " + info.Path + " " + objId);
                await requestService.ExecuteActionAsync(GraphPath.Build(info.Path, existingMethod.GetId(), "microsoft.graph.enableSmsSignIn"), null, ExecutionFlow.InteractiveWithoutCache);
            }
            else
            {
                // existingMethod holds the state from before this update, which decides whether
                // disabling is needed.
                if (existingMethod.Get<string>("smsSignInState").Is("Ready"))
                {
                    logger.Warn("Disabling SMS signin for " + info.Path + " " + objId);
                    await requestService.ExecuteActionAsync(GraphPath.Build(info.Path, existingMethod.GetId(), "microsoft.graph.disableSmsSignIn"), null, ExecutionFlow.InteractiveWithoutCache);
                }
            }
        }

        /// <summary>
        /// For temporary access passes, a start time earlier than now is removed before the create
        /// is sent. A missing start reads as DateTime.MinValue, and removing an absent property
        /// changes nothing.
        /// </summary>
        private Task PreMethodCreateAsync(MethodInstanceInfo info, GraphObject method)
        {
            if (info.Method.NativeType.Is("microsoft.graph.temporaryAccessPassAuthenticationMethod"))
            {
                var startTime = method.Get("startDateTime", DateTime.MinValue);
                if (startTime < DateTime.UtcNow)
                {
                    method.Remove("startDateTime");
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports the pass code returned in the create response as an informational message.
        /// Nothing is reported when the response carries no code.
        /// </summary>
        private async Task PostMethodCreateAsync(MethodInstanceInfo info, GraphObject createdMethod, Request request)
        {
            if (info.Method.NativeType.Is("microsoft.graph.temporaryAccessPassAuthenticationMethod"))
            {
                var code = createdMethod.Get<string>("temporaryAccessPass");
                if (!code.IsEmpty())
                {
                    await request.ReportMessageAsync(true, StringExtension.SafeFormat(Msg.Office_AuthMethodTempPassCode, code), severity.informational, null, null);
                }
            }
        }

        /// <summary>
        /// A requested undefined status is only logged. Otherwise the current status is computed
        /// and the update made only when it differs. In both cases the prop is removed and reported
        /// succeeded. Without a directory user the current status is undefined, so the overload is
        /// called and then returns because there are no auth details. Failures mark the prop failed
        /// and are rethrown.
        /// </summary>
        private async Task UpdateMfaStatusAsync(GraphObject reqEntity, string tenantId, string userId, Request request)
        {
            try
            {
                var reqStatus = reqEntity.Get<strongAuthenticationStatus>("strongAuthenticationStatus", strongAuthenticationStatus.undefined);
                if (reqStatus == strongAuthenticationStatus.undefined)
                {
                    logger.Warn(string.Format("MFA status update is ignored {0} User ID: {1}", reqStatus, userId));
                }
                else
                {
                    var azureUser = await GetAzureUserAsync(tenantId, userId);
                    var currentMethodsArray = azureUser == null ? await GetMfaMethodsRetriableAsync(tenantId, userId) : Array.Empty<GraphObject>();
                    if (GetMfaStatus(currentMethodsArray, azureUser) != reqStatus)
                    {
                        await UpdateMfaStatusAsync(reqStatus, tenantId, userId, azureUser, request);
                    }
                }
                reqEntity.Remove("strongAuthenticationStatus");
                request.ReportSuccededProps(new[] { "strongAuthenticationStatus" });
            }
            catch (Exception ex)
            {
                request.ReportFailedProps(ex, new[] { "strongAuthenticationStatus" });
                logger.Warn("Failed to update Azure MFA status. User: " + userId, ex);
                throw;
            }
        }

        /// <summary>
        /// Edits the fetched strongAuthenticationDetail in place and PATCHes the whole object back
        /// to users/{id}. Disabled writes state "0" and enabled writes state "1" on the
        /// relying-party entry. Without auth details on the directory user, nothing is changed.
        /// </summary>
        private async Task UpdateMfaStatusAsync(strongAuthenticationStatus reqStatus, string tenantId, string userId, GraphObject? currentAzureUser, Request request)
        {
            if (reqStatus == strongAuthenticationStatus.undefined)
            {
                logger.Warn(string.Format("MFA status update is ignored {0} User ID: {1}", reqStatus, userId));
                return;
            }

            GraphObject? azureAuthDetails = currentAzureUser?.Get<GraphObject>("strongAuthenticationDetail");
            if (azureAuthDetails == null)
            {
                logger.Warn(string.Format("MFA status update is ignored {0} User ID: {1} - auth details empty", reqStatus, userId));
                return;
            }

            // Returns the "*" requirement, or the first one if there is no "*" entry. Only when
            // the list is missing or empty is a new "*" requirement created and attached.
            GraphObject ensureRelyingParty()
            {
                var relParty = azureAuthDetails.GetAsGraphCollection("requirements");
                if (relParty == null || !relParty.Any())
                {
                    var _relParty = new GraphObject();
                    _relParty.Set("relyingParty", "*", false);
                    azureAuthDetails.Set("requirements", new[] { _relParty }, false);
                    return _relParty;
                }
                else
                {
                    return relParty.FirstOrDefault(c => c.Get<string>("relyingParty") == "*") ?? relParty.FirstOrDefault();
                }
            }
            if (reqStatus == strongAuthenticationStatus.disabled)
            {
                var relParty = ensureRelyingParty();
                relParty.Set("state", "0", false);
            }
            else if (reqStatus == strongAuthenticationStatus.enabled)
            {
                var relParty = ensureRelyingParty();
                relParty.Set("state", "1", false);
            }
            else if (reqStatus == strongAuthenticationStatus.undefined)
            {
                azureAuthDetails.Set("requirements", Array.Empty<GraphObject>(), true);
            }

            // Walks nested objects and lists of objects, removing every property whose value is an
            // empty string collection, before the detail object is sent back.
            static void removeEmptyCollections(GraphObject? value)
            {
                if (value == null)
                {
                    return;
                }

                foreach (var prop in value.GetPropertyNames())
                {
                    var val = value!.Get(prop);
                    if (val is GraphObject sgl)
                    {
                        removeEmptyCollections(sgl);
                    }
                    else if (val is IEnumerable<GraphObject> mlt)
                    {
                        mlt.ForEach(c => removeEmptyCollections(c));
                    }
                    else if (val is IEnumerable<string> col && !col.Any())
                    {
                        value.Remove(prop);
                    }
                }
            }

            removeEmptyCollections(azureAuthDetails);
            var patch = new GraphObject();
            // The patch carries the whole detail object, including any requirements left
            // untouched.
            patch.Set("strongAuthenticationDetail", azureAuthDetails, false);
            var azureClient = await clientFactory.GetClientAsync(tenantId);
            await azureClient.PatchAsync<GraphObject>("users/" + userId, patch);
            logger.Info("Updated MFA status. User: " + userId);
        }
#nullable disable
        /// <summary>
        /// Turns native methods into their "Config" form. Methods without a type, or with a type
        /// missing from the table, are skipped. Each kept method is cloned, so the input objects
        /// stay unchanged. For example, a phoneAuthenticationMethod becomes
        /// phoneAuthenticationMethodConfig with its phone number in methodDetails. Null or empty
        /// input gives an empty array.
        /// </summary>
        private GraphObject[] ConvertMethods(IEnumerable<GraphObject> nativeMethods)
        {
            if (nativeMethods == null || !nativeMethods.Any())
            {
                return Array.Empty<GraphObject>();
            }

            var convertedMethods = new List<GraphObject>();
            foreach (var method in nativeMethods)
            {
                var nativeType = method.GetObjectType();
                if (nativeType.IsEmpty())
                {
                    continue;
                }
                var methodInfo = GetMethodInfo(method);
                if (methodInfo == null)
                {
                    continue;
                }

                var convMethod = method.Clone();
                convMethod.SetObjectType(methodInfo.ConvertedType);
                convMethod.Set("methodDetails", GetMethodDetails(convMethod, nativeType), false);
                if (methodInfo?.DisplayName != null)
                {
                    convMethod.Set("methodType", methodInfo?.DisplayName, false);
                }
                convertedMethods.Add(convMethod);
            }
            return convertedMethods.ToArray();
        }

        /// <summary>
        /// One-line summary per type: the phone number, the email address, the display name, or the
        /// validity window of a temporary access pass. Password and software OATH methods return
        /// null.
        /// </summary>
        private string GetMethodDetails(GraphObject method, string nativeType)
        {
            if (nativeType.Is("microsoft.graph.passwordAuthenticationMethod"))
            {
            }
            else if (nativeType.Is("microsoft.graph.phoneAuthenticationMethod"))
            {
                return method.Get<string>("phoneNumber");
            }
            else if (nativeType.Is("microsoft.graph.emailAuthenticationMethod"))
            {
                return method.Get<string>("emailAddress");
            }
            else if (nativeType.IsAnyOf("microsoft.graph.fido2AuthenticationMethod", "microsoft.graph.microsoftAuthenticatorAuthenticationMethod",
                "microsoft.graph.passwordlessMicrosoftAuthenticatorAuthenticationMethod", "microsoft.graph.windowsHelloForBusinessAuthenticationMethod"))
            {
                return method.Get<string>("displayName");
            }
            else if (nativeType.Is("microsoft.graph.softwareOathAuthenticationMethod"))
            {
            }
            else if (nativeType.Is("microsoft.graph.temporaryAccessPassAuthenticationMethod"))
            {
                // A window is shown only when both values are set. For example, a start of 10:00
                // with 60 minutes reads "Valid from 10:00 until 11:00" in the formatter's time
                // zone.
                var startTime = method.Get("startDateTime", DateTime.MinValue);
                var lifetime = method.Get<int>("lifetimeInMinutes", 0);
                if (startTime != DateTime.MinValue && lifetime != 0)
                {
                    return $"Valid from {startTime.FormatWithTimeZone()} until {(startTime + TimeSpan.FromMinutes(lifetime)).FormatWithTimeZone()}";
                }
            }
            return null;
        }

        /// <summary>
        /// Without a directory user the result is undefined. When strongAuthenticationDetail
        /// exists, it alone decides: the state of the "*" requirement, or of the first requirement,
        /// is parsed case-insensitively. Enum.TryParse accepts numeric strings as well as names, so
        /// the "0" and "1" written by the status update also parse. No requirements gives undefined
        /// even if methods exist. Without auth details, any MFA method type gives enabled, and
        /// otherwise the result is undefined, never disabled.
        /// </summary>
        private strongAuthenticationStatus GetMfaStatus(IEnumerable<GraphObject> methods, GraphObject azureUser)
        {
            if (azureUser == null)
            {
                return strongAuthenticationStatus.undefined;
            }

            var status = strongAuthenticationStatus.undefined;
            var authDetails = azureUser?.Get<GraphObject>("strongAuthenticationDetail");
            if (authDetails != null)
            {
                var reqs = authDetails?.GetAsGraphCollection("requirements");
                if (reqs?.Any() == true)
                {
                    var req = reqs.FirstOrDefault(c => c.Get<string>("relyingParty") == "*")
                        ?? reqs.FirstOrDefault();
                    var reqState = req?.Get<string>("state");
                    if (reqState != null
                        && Enum.TryParse<strongAuthenticationStatus>(reqState, true, out var parsedStatus))
                    {
                        status = parsedStatus;
                    }
                }
                logger.Debug($"Azure user {azureUser.GetId()} {azureUser.Get("userPrincipalName")} MFA status: {status}");
                return status;
            }

            if (methods?.Any(c => mfaMethods.Contains(c.GetObjectType())) == true)
            {
                status = strongAuthenticationStatus.enabled;
            }
            logger.Debug($"Azure user {azureUser?.GetId()} {azureUser?.Get("userPrincipalName")} Method based MFA status: {status}");
            return status;
        }

        /// <summary>
        /// The same membership test GetMfaStatus applies to each method.
        /// </summary>
        private bool IsMfaMethod(GraphObject method)
        {
            return mfaMethods.Contains(method.GetObjectType());
        }

        /// <summary>
        /// A phone method with phoneType "mobile" gets 0, and every other method gets int.MaxValue.
        /// </summary>
        private int GetUpdateOrder(GraphObject method)
        {
            var methodInfo = GetMethodInfo(method);
            if (methodInfo != null
                && methodInfo.NativeType.Is("microsoft.graph.phoneAuthenticationMethod")
                && method.Get<string>("phoneType").Is("mobile"))
            {
                return 0;
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Per-type capabilities. ConvertedType is the native type name plus "Config", and
        /// UpdateNavProperty is the collection segment under the user's authentication path.
        /// </summary>
        internal class AuthMethodInfo
        {
            internal string NativeType { get; set; }
            internal string ConvertedType { get; set; }
            internal string UpdateNavProperty { get; set; }
            internal bool Creatable { get; set; }
            internal bool Deletable { get; set; }
            internal bool Updateable { get; set; }
            internal bool SingleInstance { get; set; }
            internal string DisplayName { get; set; }
        }

        /// <summary>
        /// IsValid requires both a matched table entry and a built path. Path stays null when the
        /// type has no entry.
        /// </summary>
        internal class MethodInstanceInfo
        {
            internal AuthMethodInfo Method { get; set; }
            internal string Path { get; set; }
            internal bool IsValid { get => Method != null && Path != null; }
        }

        /// <summary>
        /// Builds the eight table entries. A display name comes from the annotation on the Config
        /// type. Otherwise it is derived from the native type: the last dotted segment minus
        /// "AuthenticationMethod", beautified. For example,
        /// "microsoft.graph.emailAuthenticationMethod" gives "email" before Beautify.
        /// </summary>
        private AuthMethodInfo[] AllocateMethodInfo()
        {
            AuthMethodInfo Allocate(string nativeType, string navProp, bool creatable, bool deletable, bool updatable, bool singleton)
            {
                var def = new AuthMethodInfo
                {
                    NativeType = nativeType,
                    ConvertedType = nativeType + "Config",
                    Creatable = creatable,
                    Deletable = deletable,
                    Updateable = updatable,
                    SingleInstance = singleton,
                    UpdateNavProperty = navProp,
                };
                def.DisplayName = annotationLookup.GetDisplayName(def.ConvertedType);
                if (string.IsNullOrEmpty(def.DisplayName))
                {
                    def.DisplayName = CutTail(nativeType.Split(".").LastOrDefault(), "AuthenticationMethod");
                    def.DisplayName = DisplayNameHelper.Beautify(def.DisplayName, true);
                }
                return def;
            }
            return new[]
            {
                Allocate("microsoft.graph.passwordAuthenticationMethod", "passwordMethods", false, false, false, true),
                Allocate("microsoft.graph.phoneAuthenticationMethod", "phoneMethods", true, true, true, false),
                Allocate("microsoft.graph.emailAuthenticationMethod", "emailMethods", true, true, true, true),
                Allocate("microsoft.graph.fido2AuthenticationMethod", "fido2Methods", false, true, false, true),
                Allocate("microsoft.graph.microsoftAuthenticatorAuthenticationMethod", "microsoftAuthenticatorMethods", false, true, false, true),
                Allocate("microsoft.graph.windowsHelloForBusinessAuthenticationMethod", "windowsHelloForBusinessMethods", false, true, false, false),
                Allocate("microsoft.graph.softwareOathAuthenticationMethod", "softwareOathMethods", false, true, false, false),
                Allocate("microsoft.graph.temporaryAccessPassAuthenticationMethod", "temporaryAccessPassMethods", true, true, false, true),
            };
        }

        private AuthMethodInfo GetMethodInfo(GraphObject method)
        {
            var typeName = method.GetObjectType() ?? method.Get<string>("@odata.type")?.Replace("#", "");
            return supportedMethods.FirstOrDefault(c => c.ConvertedType.Is(typeName) || c.NativeType.Is(typeName));
        }

        /// <summary>
        /// Path is tenants/{tenant}/users/{user}/authentication/{navProp}. Method stays null for
        /// unknown types.
        /// </summary>
        private MethodInstanceInfo GetInstanceInfo(GraphObject method, string tenantId, string userId)
        {
            var info = new MethodInstanceInfo
            {
                Method = GetMethodInfo(method)
            };
            if (info.Method?.UpdateNavProperty != null)
            {
                var authPath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users", userId, "authentication");
                info.Path = GraphPath.Build(authPath, info.Method.UpdateNavProperty);
            }
            return info;
        }

        /// <summary>
        /// Removes the ending once when the text ends with it. "fido2AuthenticationMethod" becomes
        /// "fido2", and empty or null text is returned unchanged.
        /// </summary>
        private static string CutTail(string text, string ending)
        {
            if (!text.IsEmpty())
            {
                if (text.EndsWith(ending))
                {
                    text = text[..^ending.Length];
                }
            }
            return text;
        }

        /// <summary>
        /// Uses IsAttrRequested, so reads inside a batch never qualify.
        /// </summary>
        private bool IsMfaReadRequest(ReadRequest request)
        {
            // A read of users (or of a set that holds them) that asks for an MFA prop.
            return userType.IsEqualOrDerivedFrom(request.EntityType) && IsAttrRequested(request, mfaProps.ToArray());
        }

        /// <summary>
        /// Only create and entity-update requests can qualify. Any other request type yields a null
        /// item and false.
        /// </summary>
        private bool IsMfaUpdateRequest(Request request)
        {
            // The submitted item is read, so the check holds before and after the props are
            // removed from the working item.
            var item = request switch
            {
                CreateRequest create => create.OriginalItem,
                UpdateEntityRequest update => update.OriginalItem,
                _ => null,
            };
            return item != null && userType.IsEqualOrDerivedFrom(request.EntityType) && item.IsAnySet(mfaProps.ToArray());
        }
    }
}
