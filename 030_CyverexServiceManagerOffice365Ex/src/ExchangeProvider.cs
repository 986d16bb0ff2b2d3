/*
 * Routes graph requests on Exchange Online office paths to a client built per request path,
 * translating graph paths, objects and query options into their native Exchange form and
 * converting native JSON back into graph objects. Each public handler resolves a client with
 * GetClientAsync, builds native headers with BuildHeadersAsync and translates the path. Only then
 * does it call the client. Reads run their query options through BuildOptions first. Mailbox
 * searches that need merged data get a MailboxEnumerator, other searches a plain
 * ExchangeGraphEnumerator. The Exchange root object is built locally rather than fetched. The
 * anchor header is chosen by GetAnchorAsync from the request options, the mailbox key in the path,
 * the cmdlet identity or the tenant credential.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Serialization;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;
using Ensure.That;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Newtonsoft.Json.Linq;
using Polly;


namespace Cyverex.ServiceManager.Office365.Exchange
{
    internal sealed class ExchangeProvider : IGraphProvider
    {
        #region Private Members

        readonly ILog logger;
        readonly IExchangeClientFactory clientFactory;
        readonly ISchema schema;
        readonly IEdmEntityType rootType;
        readonly IEdmEntityType mailboxType;
        readonly IEdmEntityType casMailboxType;
        readonly IEdmStructuredType genericHashTableType;
        readonly IExchangeSchema exchangeSchema;
        readonly IExchangeGraphConverter converter;
        readonly IMailboxService mailboxService;
        readonly IExchangePathTranslator pathTranslator;
        readonly IExchangeKeyConverter keyConverter;
        readonly IRequestService requestService;
        readonly IServiceEndpoints endpoints;
        readonly IShellSerializer shellSerializer;
        readonly ICredentialService credentialService;
        /// <summary>
        /// Property names that, when set on an updated item, make GetAnchorAsync anchor the call on
        /// the mailbox key taken from the path. The set is built without a comparer, so lookups are
        /// ordinal and case-sensitive.
        /// </summary>
        readonly HashSet<string> identityAnchorProps;
        readonly IOptions<ExchangeOnlineSettings> exoSettings;
        readonly IAccessibilityChecker accessibilityChecker;

        #endregion

        #region Constructors

        public ExchangeProvider(ILog logger, IExchangeGraphConverter converter, IExchangeClientFactory clientFactory, IServiceEndpoints endpoints,
            ISchema schema, IExchangeSchema exchangeSchema, IShellSerializer shellSerializer, IExchangePathTranslator pathTranslator,
            IMailboxService mailboxService, IExchangeKeyConverter keyConverter, IRequestService requestService, ICredentialService credentialService,
            IAccessibilityChecker accessibilityChecker, IOptions<ExchangeOnlineSettings> exoSettings)
        {
            this.logger = logger;
            this.clientFactory = clientFactory;
            this.endpoints = endpoints;
            this.schema = schema;
            this.converter = converter;
            this.mailboxService = mailboxService;
            this.pathTranslator = pathTranslator;
            this.keyConverter = keyConverter;
            this.exchangeSchema = exchangeSchema;
            this.requestService = requestService;
            this.credentialService = credentialService;
            this.accessibilityChecker = accessibilityChecker;
            this.shellSerializer = shellSerializer;
            this.exoSettings = exoSettings;

            // These types are resolved once here and later compared by reference with request
            // entity types, so they must be the same instances the schema hands out for requests.
            rootType = schema.GetEntityType("microsoft.exo.exchangeRoot");
            mailboxType = schema.GetEntityType("microsoft.exo.mailbox");
            casMailboxType = schema.GetEntityType("microsoft.exo.casMailbox");
            genericHashTableType = schema.GetStructuredType("microsoft.exo.genericHashTable");

            identityAnchorProps = new string[] { "retentionPolicy", "retentionUrl", "retentionComment", "sharingPolicy" }.ToHashSet();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Accepts only entity and singleton targets. The item is converted to native JSON and sent
        /// to the client, and the reply is converted back. For that conversion, the request's
        /// entity type name is used, falling back to the item's own object type.
        /// </summary>
        public async Task CreateAsync(CreateRequest request)
        {
            if (request.TargetType != TargetType.Entity && request.TargetType != TargetType.Singleton)
            {
                throw new NotImplementedException();
            }

            var client = await GetClientAsync(request);

            var path = pathTranslator.ToString(request.Path);
            var headers = await BuildHeadersAsync(request);
            var native = converter.FromGraphObject(request.Item);

            var json = await client.CreateAsync<JObject>(path.ToString(), native, request.Path.IsMultiTarget, headers, request.CancellationToken);

            // A null reply means the service returned no body, and in that case the request gets
            // no result.
            if (json != null)
            {
                request.SetResult(converter.ToGraphObject(json, request.EntityType?.FullTypeName() ?? request.Item?.GetObjectType()));
            }
        }


        /// <summary>
        /// The root cannot be deleted, and only mailbox and CAS mailbox entities are supported.
        /// Deletion goes through the mailbox service by tenant and last path key, and becomes
        /// permanent when the path points into the office recycle bin.
        /// </summary>
        public async Task DeleteAsync(DeleteRequest request)
        {
            if (request.EntityType == rootType)
            {
                throw new NotAllowedException();
            }
            if (request.EntityType != mailboxType && request.EntityType != casMailboxType)
            {
                throw new NotImplementedException();
            }

            var permanent = request.Path.IsOfficeRecycleBinPath();
            await mailboxService.DeleteMailboxAsync(request.Path.GetTenantId(), request.Path.LastKey, permanent);
        }


        public async Task SearchAsync(SearchRequest request)
        {
            // Runs before any client is created, so a read-only account on deleted mailboxes fails
            // fast without remote calls.
            CheckDeletedMailboxAccess(request.Path);

            var client = await GetClientAsync(request);

            var queryOptions = BuildOptions(request);
            var headers = await BuildHeadersAsync(request);

            var baseObjectType = request.EntityType.FullTypeName();
            var nativePath = pathTranslator.ToString(request.Path);

            var tenantCredentials = await credentialService.GetTenantCredentialAsync(request.Path.GetTenantId(), serviceType.exchangeOnline);
            // The tenant must have an Exchange Online credential. Its account name is passed to
            // the merged mailbox enumerator.
            if (tenantCredentials == null)
            {
                throw new NotFoundException();
            }

            ExchangeGraphEnumerator enumerator = null;
            // Merged enumeration applies only to mailbox searches that need CAS, recipient or
            // permission data. See IsMergedMbxRequest.
            if (IsMergedMbxRequest(request))
            {
                enumerator = new MailboxEnumerator(logger, exoSettings, exchangeSchema, requestService, request.Path, client, endpoints, converter, accessibilityChecker,
                    queryOptions, request.Attributes, headers, baseObjectType, nativePath, request.CancellationToken, tenantCredentials.Credential?.name);
            }
            else
            {
                enumerator = new ExchangeGraphEnumerator(client, converter, queryOptions, headers, baseObjectType, nativePath, request.CancellationToken);
            }

            request.SetResult(enumerator);
        }


        /// <summary>
        /// The root entity is synthesized locally and never fetched. For every other entity, the
        /// deleted-mailbox access check comes first, then the native entity is read with the
        /// translated options.
        /// </summary>
        public async Task GetAsync(GetObjectRequest request)
        {
            if (request.EntityType == rootType)
            {
                await GetRootAsync(request);
                return;
            }

            CheckDeletedMailboxAccess(request.Path);

            var client = await GetClientAsync(request);

            var path = pathTranslator.ToString(request.Path);
            var queryOptions = BuildOptions(request);
            var headers = await BuildHeadersAsync(request);
            // The conversion type comes from the query options' entity type, not from
            // request.EntityType.
            var type = request.QueryOptions.EntityType.FullTypeName();

            var native = await client.GetEntityAsync<JObject>(path, queryOptions, headers, request.CancellationToken);
            var entity = converter.ToGraphObject(native, type);
            request.SetResult(entity);
        }


        /// <summary>
        /// Updating the root is refused. A singleton update is sent as a full PUT, any other entity
        /// update as a PATCH. Link requests bind the translated link path to the translated target.
        /// Unlink requests use a delete-ref URI built from both paths.
        /// </summary>
        public async Task ModifyAsync(ModifyRequest request)
        {
            if (request.EntityType == rootType)
            {
                throw new NotAllowedException();
            }

            var client = await GetClientAsync(request);

            var headers = await BuildHeadersAsync(request);

            if (request is UpdateEntityRequest updateEntityRequest)
            {
                JObject result = null;
                var path = pathTranslator.ToString(request.Path);
                if (request.TargetType == TargetType.Singleton)
                {
                    result = await client.PutAsync<JObject>(path, converter.FromGraphObject(updateEntityRequest.Item), headers, request.CancellationToken);
                }
                else
                {
                    result = await client.PatchAsync<JObject>(path, converter.FromGraphObject(updateEntityRequest.Item), headers, request.CancellationToken);
                }

                if (result != null)
                {
                    updateEntityRequest.SetResult(converter.ToGraphObject(result, request.EntityType.FullTypeName()));
                }
            }
            else if (request is ModifyLinkRequest linkRequest)
            {
                var path = pathTranslator.ToString(request.Path);
                var linkPath = pathTranslator.ToString(linkRequest.LinkPath);

                await client.LinkAsync(path, linkPath, request.IsMultiTarget, headers, request.CancellationToken);
            }
            else if (request is DeleteLinkRequest deleteLinkRequest)
            {
                var uri = pathTranslator.BuildDeleteRefPath(request.Path, deleteLinkRequest.LinkPath);
                // Unlike the other calls here, this one passes null instead of the built headers,
                // so no anchor or paging header goes with an unlink.
                await client.UnLinkAsync(uri, null, request.CancellationToken);
            }
            else
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// Nested requests run one after another, each awaited before the next starts. A failure of
        /// one is recorded as that request's status instead of stopping the batch.
        /// </summary>
        public async Task BatchAsync(BatchRequest request)
        {
            foreach (var nested in request.NestedRequests)
            {
                Task task = null;
                switch (nested.Type)
                {
                    case RequestType.Get:
                        task = GetAsync(nested as GetObjectRequest);
                        break;
                    case RequestType.Search:
                        task = SearchAsync(nested as SearchRequest);
                        break;
                    case RequestType.Update:
                        task = ModifyAsync(nested as ModifyRequest);
                        break;
                    case RequestType.Create:
                        task = CreateAsync(nested as CreateRequest);
                        break;
                    case RequestType.Delete:
                        task = DeleteAsync(nested as DeleteRequest);
                        break;
                    // This throw happens outside the try below, so an unknown nested type ends the
                    // whole batch instead of being recorded per request.
                    default:
                        throw new NotImplementedException();
                }

                try
                {
                    // Each handler is an async method, so its exceptions, including a null cast
                    // from "as", surface here at the await and are caught.
                    await task;
                    request.GetResponse().SetNestedStatus(nested.Id, null);
                }
                catch (Exception e)
                {
                    request.GetResponse().SetNestedStatus(nested.Id, e);
                }
            }
        }


        /// <summary>
        /// Picks one of three call styles for a bound operation. Functions go through
        /// CallFunctionAsync. Actions that return a collection of the generic hash table type are
        /// streamed as CLIXML through CommandResultEnumerator. All other actions go through
        /// CallActionAsync. Results are converted using the operation's element type.
        /// </summary>
        public async Task ExecuteAsync(ActionRequest request)
        {
            var operation = FindOperation(request);
            if (operation == null)
            {
                throw new ActionNotFoundException();
            }

            var client = await GetClientAsync(request);

            var headers = await BuildHeadersAsync(request);
            // With no return type, elementType is null and the converters receive a null type
            // name.
            var elementType = operation.ReturnType?.Definition.AsElementType();

            var path = pathTranslator.ToString(request.Path);

            if (operation.IsFunction())
            {
                var result = await client.CallFunctionAsync(path, operation.ReturnType, native => converter.ToGraphObject(native, elementType?.FullTypeName()), Array.Empty<QueryOption>(), headers,
                    request.CancellationToken);
                request.SetResult(result);
            }
            else if (genericHashTableType == elementType && operation.ReturnType.IsCollection())
            {
                // These headers are added after BuildHeadersAsync, so they sit next to any paging
                // and anchor headers already present. They ask for CLIXML output at partial
                // serialization depth, which the shell serializer decodes.
                headers[ExoHeaders.ResponseFormat] = "clixml";
                headers[ExoHeaders.SerializationLevel] = "Partial";

                var enumerator = new CommandResultEnumerator(client, shellSerializer, converter, request.Parameters, headers, path.ToString(), request.CancellationToken);
                request.SetResult(enumerator);
            }
            else
            {
                var result = await client.CallActionAsync(path.ToString(), request.Parameters, operation.ReturnType,
                    native => converter.ToGraphObject(native, elementType?.FullTypeName()), headers, request.CancellationToken);
                request.SetResult(result);
            }
        }


        public Task CountAsync(CountRequest request)
        {
            throw new NotImplementedException();
        }


        public Task GetStreamAsync(GetEntityStreamRequest request)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Adapts OData query options to what the native endpoint accepts. The select list is
        /// filtered down to properties that exist both in the graph schema and in the native type,
        /// with the native key and id removed. Expand entries are kept only when their navigation
        /// name, the text before '(', is a native property. For example, "members($select=name)" is
        /// kept only if "members" is native. If no selection is left, PropertySet=All is requested
        /// where supported. The $top option is removed, and recycle bin reads get their
        /// soft-deleted flag.
        /// </summary>
        IEnumerable<QueryOption> BuildOptions(ReadRequest request)
        {
            var queryOptions = request.QueryOptions?.Build().ToList();

            var selection = queryOptions?.FirstOrDefault(o => o is SelectOption) as SelectOption;
            var expand = queryOptions?.FirstOrDefault(o => o is ExpandOption) as ExpandOption;

            if (selection != null || expand != null)
            {
                var nativeKey = keyConverter.GetKey(request.EntityType.FullName());
                var nativeProps = Enumerable.Empty<string>();

                var native = exchangeSchema.GetNativeType(request.EntityType);
                if (native != null)
                {
                    // When the entity type has no native counterpart, this set stays empty, so
                    // every select and expand value is filtered out below.
                    nativeProps = native.Properties().Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                }

                if (selection != null)
                {
                    selection.Values = selection.Values.Where(p => !p.Is(nativeKey) && !p.Is(nameof(entity.id)) && schema.GetProperty(request.EntityType, p) != null
                        && nativeProps.Any(n => n.Is(p))).ToArray();
                }

                if (expand != null)
                {
                    expand.Values = expand.Values.Where(v => nativeProps.Any(n => n.Is(v.Split('(').FirstOrDefault()))).ToArray();

                    // An empty expand option is removed entirely, not sent with no values.
                    if (!expand.Values.Any())
                    {
                        queryOptions = queryOptions.Where(o => o != expand).ToList();
                    }
                }
            }

            // This also covers a select list emptied by the filter above, so a request whose
            // selected properties are all graph-only still gets the full property set.
            if (selection == null || !selection.Values.Any())
            {
                queryOptions = queryOptions.Where(o => o != selection).ToList();

                if (!queryOptions.Any(o => o.Name == "PropertySet") && exchangeSchema.IsPropertySetSupported(request.EntityType))
                {
                    queryOptions.Add(new QueryOption("PropertySet", "All"));
                }
            }

            // Paging is not sent as $top. BuildHeadersAsync turns the request's top value into a
            // Prefer odata.maxpagesize header.
            var top = queryOptions.FirstOrDefault(item => item is TopOption);
            if (top != null)
            {
                queryOptions = queryOptions.Where(o => o != top).ToList();
            }

            if (request.Path.IsOfficeRecycleBinPath())
            {
                // The soft-deleted query option is looked up first for the request's entity type.
                // If that yields nothing, it falls back to the entity set type of the recycle bin
                // path.
                var opProp = exchangeSchema.GetSoftDeletedQuery(request.EntityType);
                if (opProp == null)
                {
                    var entityType = request.Path.GetOfficeBinEntitySetType();
                    if (entityType != null)
                    {
                        opProp = exchangeSchema.GetSoftDeletedQuery(entityType);
                    }
                }

                if (opProp != null)
                {
                    // bool.TrueString is "True", so the option is sent as, for example,
                    // SomeFlag=True with the name supplied by the schema.
                    queryOptions.Add(new QueryOption(opProp, bool.TrueString));
                }
            }

            return queryOptions;
        }


        /// <summary>
        /// True only for mailbox requests that need merged data. With nothing selected and no
        /// parent request, the full mailbox is merged. Otherwise merging happens only when all
        /// attributes are selected, or when any CAS-mapped, recipient-mapped, sendAsPermissions or
        /// mailboxPermission attribute is selected. For example, a child request selecting only
        /// displayName returns false.
        /// </summary>
        bool IsMergedMbxRequest(ReadRequest request)
        {
            if (request.EntityType == mailboxType)
            {
                if (!request.Attributes.IsNothingSelected || request.ParentRequest != null)
                {
                    if (!request.Attributes.IsAllSelected && !exchangeSchema.MappedCasProps.Any(p => request.Attributes.IsSelected(p.Name))
                        && !exchangeSchema.MappedRcptProps.Any(p => request.Attributes.IsSelected(p.Name)) && !request.Attributes.IsSelected("sendAsPermissions")
                        && !request.Attributes.IsSelected("mailboxPermission"))
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }


        async Task<IDictionary<string, StringValues>> BuildHeadersAsync(Request request)
        {
            var headers = new Dictionary<string, StringValues>();

            // A top of 50 yields the header value "odata.maxpagesize=50;". A top of zero adds no
            // Prefer header.
            if (request is ReadRequest readRequest && readRequest.QueryOptions.Top != 0)
            {
                headers.Add("Prefer", $"odata.maxpagesize={readRequest.QueryOptions.Top};");
            }

            var anchor = await GetAnchorAsync(request);

            // The anchor header is added only when GetAnchorAsync produced a non-empty value, for
            // example when a tenant has no credential.
            if (!anchor.IsEmpty())
            {
                headers.Add(ExoHeaders.Anchor, anchor);
            }

            return headers;
        }


        /// <summary>
        /// Operations come grouped by name for the entity type and target multiplicity. An action
        /// name without a dot takes the first operation in its name group. A qualified name is
        /// compared case-insensitively against each operation's full name across all groups, and
        /// the first match wins. A null result makes ExecuteAsync throw ActionNotFoundException.
        /// </summary>
        IEdmOperation FindOperation(ActionRequest request)
        {
            var operations = schema.GetBoundOperations(request.EntityType.FullTypeName(), request.Path.IsMultiTarget);

            if (request.Action.IndexOf('.') < 0)
            {
                return operations[request.Action].FirstOrDefault();
            }

            return operations
                .Select(a => a.FirstOrDefault(operation => string.Equals(operation.FullName(), request.Action, StringComparison.OrdinalIgnoreCase)))
                .Where(a => a != null).FirstOrDefault();
        }


        async Task<IGraphClient> GetClientAsync(Request request)
        {
            // The factory chooses the client from the request path. A request-level timeout, when
            // present, replaces the client's overall timeout, and otherwise the client keeps its
            // own.
            var client = await clientFactory.GetClientAsync(request.Path);

            var timeout = request.GetRequestTimeout();
            if (timeout != null)
            {
                client.OverallTimeout = timeout.Value;
            }

            return client;
        }


        /// <summary>
        /// Claims a request only when it is an office path with at least four segments and the
        /// targeted entity set type lies in the "microsoft.exo" namespace. Recycle bin paths are
        /// judged by their bin entity set type instead of the regular entity set type.
        /// </summary>
        public bool IsResponsible(Request request)
        {
            if (!request.Path.IsOfficePath() || request.Path.SegmentCount < 4)
            {
                return false;
            }

            if (request.Path.IsOfficeRecycleBinPath())
            {
                var type = request.Path.GetOfficeBinEntitySetType();
                return type != null && type.Namespace == "microsoft.exo";
            }
            else
            {
                var type = request.Path.GetOfficeEntitySetType();
                return type != null && type.Namespace == "microsoft.exo";
            }
        }


        Task GetRootAsync(GetObjectRequest request)
        {
            var tenantId = request.Path.GetTenantId();

            // The id joins two GUIDs in "N" format, 32 hex digits each without dashes, into a
            // 64-character string. Guid.Parse throws if the tenant id is not a GUID.
            var result = new exchangeRoot
            {
                name = "Exchange",
                objectName = "Exchange",
                builtIn = true,
                managedSystemId = tenantId,
                id = Guid.Parse(tenantId).ToString("N") + WellKnownId.ExchangeRoot.ToString("N"),
                objectType = "microsoft.exo.exchangeRoot",
            };

            request.SetResult(result);
            return Task.CompletedTask;
        }


        /// <summary>
        /// Applies only to mailboxes read through the recycle bin. When the accessibility checker
        /// reports read-only access, the read is rejected with a message naming the checked
        /// account.
        /// </summary>
        void CheckDeletedMailboxAccess(IRequestPath path)
        {
            if (path.IsOfficeRecycleBinPath() && path.EntityType == mailboxType)
            {
                var result = accessibilityChecker.Check("microsoft.exo.mailbox", path.GetTenantId());
                if (result?.Readonly == true)
                {
                    throw new UnavailableException(Errors.Exchange_DeletedMailboxReadonlyAccess?.SafeFormat(result.Account), ExceptionSource.Internal);
                }
            }
        }


        /// <summary>
        /// Chooses the anchor in priority order. An explicit anchor option wins. Next, a
        /// mailboxPermission navigation outside the recycle bin, or an update that sets any
        /// identity anchor property, anchors on the path's mailbox key. Next comes the Identity
        /// parameter of a cmdlet action whose name contains "Mailbox". Anything else falls back to
        /// the tenant credential.
        /// </summary>
        Task<string> GetAnchorAsync(Request request)
        {
            var anchor = request.GetOptionValue(ExoHeaders.Anchor);
            if (!anchor.IsEmpty())
            {
                return Task.FromResult(anchor);
            }

            // Captured by the local functions below and used in the "guid@tenant" anchor form.
            var tenantId = request.Path.GetTenantGuid()?.ToString();
            var ntp = request.Path.LastOfType<NavigationPropertySegment>()?.NavigationProperty?.Name;
            if ("mailboxPermission".Is(ntp) && !request.Path.IsOfficeRecycleBinPath())
            {
                return PathMailboxAnchor();
            }

            if (request is UpdateEntityRequest updateRequest && identityAnchorProps.Any(a => updateRequest.Item.IsValueSet(a)))
            {
                return PathMailboxAnchor();
            }

            // Walks a nested parameter shape: CmdletInput is a dictionary holding a CmdletName
            // string and a Parameters dictionary, and that dictionary holds an Identity string.
            // Any missing level or wrong type skips this branch. The "Mailbox" match is ordinal
            // and case-sensitive.
            if (request is ActionRequest actionRequest && actionRequest.Parameters.TryGetValue("CmdletInput", out var actionInput)
                && actionInput is IDictionary<string, object> cmdletInput && cmdletInput.TryGetValue("CmdletName", out actionInput)
                && actionInput is string cmdletName && cmdletName.Contains("Mailbox") && cmdletInput.TryGetValue("Parameters", out actionInput)
                && actionInput is IDictionary<string, object> paramsInput && paramsInput.TryGetValue("Identity", out actionInput)
                && actionInput is string mbxIdentity)
            {
                return MailboxAnchor(mbxIdentity);
            }

            return FallbackAnchor();

            // Anchors on the tenant's Exchange Online account, giving "UPN:" followed by the
            // credential name. It returns null when the tenant has no such credential.
            async Task<string> FallbackAnchor()
            {
                var credential = await credentialService.GetTenantCredentialAsync(tenantId, serviceType.exchangeOnline);
                if (credential != null)
                {
                    return $"UPN:{credential.Credential?.name}";
                }

                return null;
            }


            // Only a GUID identity becomes an anchor, formatted as "<mailbox guid>@<tenant guid>"
            // with dashed GUIDs. Any other identity, such as an alias or address, falls back to
            // the credential anchor.
            Task<string> MailboxAnchor(string mbxIdentity)
            {
                if (!mbxIdentity.IsEmpty() && Guid.TryParse(mbxIdentity, out var mbxGuid))
                {
                    return Task.FromResult($"{mbxGuid}@{tenantId}");
                }

                return FallbackAnchor();
            }


            Task<string> PathMailboxAnchor()
            {
                // Takes the key of the last mailbox-typed key segment in the path and uses its
                // first non-null value. A key that is not a GUID ends in the fallback anchor
                // through MailboxAnchor.
                var mbxKey = request.Path?.LastKeySegmentByType(mailboxType)?.Keys
                    .Select(k => k.Value?.ToString())
                    .FirstOrDefault(k => k != null);

                return MailboxAnchor(mbxKey);
            }
        }

        #endregion
    }
}
