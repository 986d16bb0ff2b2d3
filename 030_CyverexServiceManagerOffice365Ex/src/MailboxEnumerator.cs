/*
 * Enriches each page of Exchange mailboxes read by the base Graph enumerator with CAS mailbox
 * properties, recipient properties and, when selected, mailbox permissions. ReadPageAsync splits
 * the page into chunks, starts the CAS, recipient and permission loads in parallel, then copies
 * matched properties back onto the page objects by id and drops mailboxes that either lookup did
 * not return. CAS and recipient lookups are OData filter searches through the request service
 * keyed by mailbox guid. Permissions come from one Graph batch call per chunk, with each item's
 * mailbox id parsed from its OData context. Recipient searches are retried, then repeated without
 * permissions on failure.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;
using log4net;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GraphObject = Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject;

namespace Cyverex.ServiceManager.Office365.Exchange
{
    internal class MailboxEnumerator : ExchangeGraphEnumerator
    {
        /// <summary>
        /// Mailboxes per permissions batch request; zero turns the permission load off in
        /// ReadPageAsync.
        /// </summary>
        private readonly int exoBatchMaxSize;
        /// <summary>
        /// Mailboxes per CAS or recipient filter query; a page of 75 mailboxes yields chunks of 30,
        /// 30 and 15, each sent as one query.
        /// </summary>
        const int casChunkSize = 30;
        private readonly ILog logger;
        private readonly IRequestService requestService;

        private readonly string tenantId;
        private readonly string serviceAccount;
        private readonly bool deletedItems;
        private readonly IQueryAttributes queryAttributes;
        private readonly GraphEndpoint endpoint;
        private readonly IGraphClient graphClient;

        private readonly IAsyncPolicy _retryPolicy;

        /// <summary>
        /// Property names copied from CAS and recipient results onto each mailbox; rcptProps is
        /// also the attribute list requested from the recipient search and may gain
        /// recipientPermission in the constructor.
        /// </summary>
        private List<string> casProps;
        private List<string> rcptProps;
        /// <summary>
        /// Extra options for recipient searches, empty unless send-as permissions are requested and
        /// readable, in which case it holds an expand of recipientPermission; the fallback search
        /// in LoadRecipientsAsync leaves them out.
        /// </summary>
        private IEnumerable<QueryOption> rcptQueryOpts;

        internal MailboxEnumerator(
            ILog logger,
            Microsoft.Extensions.Options.IOptions<ExchangeOnlineSettings> exoSettings,
            IExchangeSchema exchangeSchema,
            IRequestService requestService,
            IRequestPath path,
            IGraphClient graphClient,
            IServiceEndpoints endpoints,
            IJsonGraphConverter converter,
            IAccessibilityChecker accessibilityChecker,
            IEnumerable<QueryOption> options,
            IQueryAttributes queryAttributes,
            IDictionary<string, StringValues> headers,
            string baseObjectType,
            string url,
            CancellationToken cancellationToken,
            string account) :
                base(graphClient, converter, options, headers, baseObjectType, url, cancellationToken)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.logger = logger;
            this.queryAttributes = queryAttributes;
            this.graphClient = graphClient;

            exoBatchMaxSize = exoSettings.Value.ExoBatchMaxSize;
            serviceAccount = account;
            // May be null when the path carries no tenant guid; it goes into every request path
            // and anchor built below.
            tenantId = path.GetTenantGuid()?.ToString();
            // Recycle bin paths skip all enrichment in ReadPageAsync.
            deletedItems = path.IsOfficeRecycleBinPath();
            endpoint = endpoints.GetServiceEndpoint("EXO");

            casProps = exchangeSchema.MappedCasProps
                .Select(p => p.Name)
                .ToList();
            rcptProps = exchangeSchema.MappedRcptProps
                .Select(p => p.Name)
                .ToList();
            rcptQueryOpts = Enumerable.Empty<QueryOption>();

            if (queryAttributes.IsSelectedOrDefault("sendAsPermissions"))
            {
                var recipientPermissionCheckResult = accessibilityChecker.Check("microsoft.exo.recipientPermission", tenantId);
                // The expand is added in every case except a check that is both read-only and
                // answered Unauthorized; a read-only result with any other status still adds it.
                if (recipientPermissionCheckResult.Readonly == false
                    || recipientPermissionCheckResult.StatusCode != HttpStatusCode.Unauthorized)
                {
                    rcptProps.Add("recipientPermission");
                    rcptQueryOpts = new[] { new ExpandOption("recipientPermission") };
                }
            }

            // Only StatusCodeException instances that RetryPolicyHandler accepts are retried;
            // after the third retry the exception reaches the catch in LoadRecipientsAsync.
            _retryPolicy = Polly.Policy.Handle<StatusCodeException>(RetryPolicyHandler)
                .WaitAndRetryAsync(
                    retryCount: 3,
                    // Exponential backoff as (2,4,8) seconds
                    sleepDurationProvider: attempt =>
                        TimeSpan.FromSeconds(Math.Pow(2, attempt)),
                    onRetry: (e, t) => logger.Warn($"NotFound error occurred retrieving recipients. Retrying request in {t}", e)
                );
        }

        protected override async Task<IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject>> ReadPageAsync()
        {
            try
            {
                var page = await base.ReadPageAsync();
                if (deletedItems || page == null || !page.Any())
                {
                    // OfficeRecycleBin does not have CAS mailbox and recipient information
                    return page;
                }

                // All loads start before any is awaited, so the CAS, recipient and permission
                // queries for every chunk run at once; if any fails, WhenAll throws and the catch
                // below logs and rethrows, failing the whole page.
                var tasks = new List<Task>();
                var casLoadTask = GetResultsInChunksAsync(page, casChunkSize, LoadCasMailboxesAsync, async: true);
                tasks.Add(casLoadTask);

                var recipientLoadTask = GetResultsInChunksAsync(page, casChunkSize, LoadRecipientsAsync, async: true);
                tasks.Add(recipientLoadTask);

                Task<IEnumerable<MailboxPermissionsResponse>> mailboxPermissionsTask = null;
                // Permissions are loaded only when batching is enabled and one of the two
                // permission attributes is selected or defaulted.
                if (exoBatchMaxSize != 0
                    && (queryAttributes.IsSelectedOrDefault("fullAccessPermissions")
                    || queryAttributes.IsSelectedOrDefault("otherMailboxPermissions")))
                {
                    mailboxPermissionsTask = GetResultsInChunksAsync(page, exoBatchMaxSize, LoadMailboxPermissionsAsync, async: true);
                    tasks.Add(mailboxPermissionsTask);
                }

                await Task.WhenAll(tasks);

                // The tasks are complete here, so awaiting again only fetches results.
                // CopyMailboxProperties is lazy: the copying happens when LogMissing joins the
                // ids, and again when the HashSet below re-enumerates them.
                var notFoundCAS = CopyMailboxProperties(page, await casLoadTask, casProps);
                LogMissing("CAS mbx is missing", notFoundCAS);

                var notFoundRecipient = CopyMailboxProperties(page, await recipientLoadTask, rcptProps);
                LogMissing("Recipient is missing", notFoundRecipient);

                if (mailboxPermissionsTask != null)
                {
                    // Runs before the removal below, so mailboxes dropped there may still receive
                    // permissions.
                    ExtendWithMailboxPermissions(page, await mailboxPermissionsTask);
                }

                // A mailbox missing from either lookup is removed; the filtered array replaces the
                // page both in the base enumerator through UpdatePage and in the returned value.
                var missingIds = new HashSet<string>(notFoundCAS.Concat(notFoundRecipient));
                if (missingIds.Any())
                {
                    UpdatePage((GraphObject[])(page = page.Where(mbx => !missingIds.Contains(mbx.GetId())).ToArray()));
                }

                return page;
            }
            catch (Exception e)
            {
                logger.Warn("Failed to enum mailbox page", e);
                throw;
            }
        }

        /// <summary>
        /// Splits the objects into arrays of chunkSize with MoreLinq Batch and runs activity on
        /// each. With async set, all chunks run concurrently and results are flattened in chunk
        /// order; otherwise chunks run one after another. An empty input yields an empty result
        /// without calling activity.
        /// </summary>
        private async Task<IEnumerable<T>> GetResultsInChunksAsync<T>(IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> all, int chunkSize, Func<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject[], Task<IEnumerable<T>>> activity, bool async = false)
        {
            var chunks = all.Batch(chunkSize).Select(a => a.ToArray());

            if (async)
            {

                return (await Task.WhenAll(
                    chunks.Select<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject[], Task<IEnumerable<T>>>(
                        async chunk => await activity(chunk))))
                        .SelectMany(a => a).ToArray();
            }

            var results = new List<T>();
            foreach (var chunk in chunks)
            {
                results.AddRange(await activity(chunk));
            }
            return results;
        }

        private void LogMissing(string message, IEnumerable<string> ids)
        {
            logger.Info($"{message}. Ids: {string.Join(", ", ids)}");
        }

        /// <summary>
        /// Copies each listed property from the extended object with the same id and yields the ids
        /// that have no match. Being an iterator, it does nothing until enumerated and repeats the
        /// work on each enumeration. ToDictionary throws if extended holds two objects with the
        /// same id.
        /// </summary>
        private IEnumerable<string> CopyMailboxProperties(IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> chunk, IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> extended, IEnumerable<string> properties)
        {
            var extendedMap = extended.ToDictionary(x => x.GetId(), x => x);

            foreach (var mbx in chunk)
            {
                var id = mbx.GetId();
                if (extendedMap.TryGetValue(id, out GraphObject extMailbox))
                {
                    foreach (var property in properties)
                    {
                        mbx.Set(property, extMailbox.Get(property), preserveNulls: false);
                    }
                }
                else
                {
                    yield return id;
                }
            }
        }

        private async Task<IEnumerable<GraphObject>> LoadCasMailboxesAsync(
            IEnumerable<GraphObject> chunk)
        {
            // Builds one OR filter per chunk, e.g. guid eq 'a' or guid eq 'b' for two mailboxes; a
            // mailbox without a guid contributes Guid.Empty.
            var filter = string.Join(" or ", chunk.Select(mbx => $"{"guid"} eq '{mbx.Get("guid", Guid.Empty)}'"));
            var opts = new[] { new FilterOption(filter)
            };

            // No attributes are passed and no retry applies, so failures here propagate and fail
            // the page.
            return await requestService.SearchAllAsync(
                path: PathHelper.BuildCasMailboxesPath(tenantId),
                attributes: null,
                options: opts,
                flow: ExecutionFlow.LazyLoading);
        }

        private async Task<IEnumerable<GraphObject>> LoadRecipientsAsync(
            IEnumerable<GraphObject> chunk)
        {
            var filter = string.Join(" or ", chunk.Select(mbx => $"{"guid"} eq '{mbx.Get("guid", Guid.Empty)}'"));
            var opts = new[] {
                new FilterOption(filter)
            };

            try
            {
                // Retried searches keep the expand option and the full property list.
                return await _retryPolicy.ExecuteAsync(async () =>
                {
                    return await requestService.SearchAllAsync(
                        path: PathHelper.BuildRecipientsPath(tenantId),
                        attributes: rcptProps,
                        options: opts.Concat(rcptQueryOpts),
                        flow: ExecutionFlow.LazyLoading);
                });
            }
            catch (Exception e)
            {
                // Cancellation is rethrown instead of triggering the fallback search.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                logger.Error($"Failed to enum EXO recipients. Filter: {filter}", e);
                logger.Info($"Retrying EXO recipients enumeration. Filter: {filter}");

                // The fallback drops recipientPermission from the attributes and omits
                // rcptQueryOpts, so recipients can still load when permissions cannot; a failure
                // of this search is not caught and fails the page.
                var properties = rcptProps.Where(a => a.Equals("recipientPermission") == false).ToArray();
                return await requestService.SearchAllAsync(
                    path: PathHelper.BuildRecipientsPath(tenantId),
                    attributes: properties,
                    options: opts,
                    flow: ExecutionFlow.LazyLoading);
            }
        }

        private async Task<IEnumerable<MailboxPermissionsResponse>> LoadMailboxPermissionsAsync(IEnumerable<GraphObject> mailboxes)
        {
            try
            {

                // One GET per mailbox, each anchored to that mailbox's guid and the tenant. Uri
                // resolution replaces the last segment of ApiUrl unless it ends with a slash.
                var requests = mailboxes.Select(x => new BatchRequestItem
                {
                    Method = "GET",
                    Url = new Uri(new Uri(endpoint.ApiUrl), $"{tenantId}/mailbox/{x.Get<Guid>("guid", Guid.Empty)}/MailboxPermission").ToString(),
                    Headers = new Dictionary<string, string>
                    {
                        { ExoHeaders.Anchor, $"{x.Get<Guid>("guid", Guid.Empty)}@{tenantId}" }
                    }
                }).ToArray();
                var batchRequest = new MsGraphBatchRequest
                {
                    Requests = requests
                };

                // With continue-on-error, failures of individual items come back as non-200
                // responses instead of failing the batch; the batch itself is anchored to the
                // service account.
                var response = await graphClient.BatchRequestAsync(batchRequest,
                    new Dictionary<string, StringValues>
                    {
                        { "Prefer", "odata.continue-on-error" },
                        { ExoHeaders.Anchor, "UPN:" + serviceAccount }
                    }, new CancellationToken());

                // ToArray forces the lazy parsing inside this try, so an unmatched context is also
                // logged here before rethrowing.
                return ParseResponses(response.Responses).ToArray();
            }
            catch (Exception e)
            {
                logger.Warn("Cannot get mailbox permissions", e);
                throw;
            }
        }

        private IEnumerable<MailboxPermissionsResponse> ParseResponses(IEnumerable<BatchResponseItem> responses)
        {
            // Extracts the quoted id from the OData context; a context containing Mailbox('x1')
            // gives x1.
            var regex = new Regex(@"Mailbox\('([^']+)'\)");
            foreach (var r in responses)
            {
                if (r.Status == 200)
                {
                    var deserializedResponse = ((JToken)r.Body).ToObject<MailboxPermissionsResponse>();
                    var match = regex.Match(deserializedResponse.context);
                    if (match.Success)
                    {
                        deserializedResponse.mailboxId = match.Groups[1].Value;
                        yield return deserializedResponse;
                    }
                    else
                    {
                        logger.Warn($"Cannot get mailbox id from OData context {deserializedResponse.context}");
                        // One unrecognized context fails the whole chunk and, through
                        // ReadPageAsync, the page.
                        throw new Exception(Errors.MailboxEnum_MailboxUnknown);
                    }
                }
                else
                {
                    // PermissionList responses are optional.
                    // in case of insufficient rights batch response won't fail, but will have non-200 response items
                    logger.Warn($"Error HTTP code {r.Status} returned while getting mailbox permissions. Content: {r.Body}");
                }
            }
        }

        private void ExtendWithMailboxPermissions(IEnumerable<GraphObject> mailboxes, IEnumerable<MailboxPermissionsResponse> permissionResponses)
        {
            // Keys are Guid.ToString in the default lowercase hyphenated form, so a parsed
            // mailboxId in any other form matches nothing and is skipped. Two mailboxes with the
            // same guid, including two without one, make ToDictionary throw.
            var mailboxMap = mailboxes.ToDictionary(x => x.Get<Guid>("guid", Guid.Empty).ToString(), x => x);

            foreach (var resp in permissionResponses)
            {
                if (resp.mailboxId != null && mailboxMap.TryGetValue(resp.mailboxId, out var mailbox))
                {
                    AddMailboxPermissions(mailbox, resp.value);
                }
            }
        }

        private void AddMailboxPermissions(GraphObject mailbox, MailboxUserPermissions[] permissionsList)
        {
            // Reuses an existing list so entries from several responses accumulate; any other
            // value under mailboxPermission is replaced by a new list.
            if (!(mailbox.Get("mailboxPermission") is List<GraphObject> mailboxPermissions))
            {
                mailboxPermissions = new List<GraphObject>();
                mailbox.Set("mailboxPermission", mailboxPermissions, preserveNulls: false);
            }

            foreach (var permission in permissionsList)
            {
                var mailboxPermission = new GraphObject();
                mailboxPermission.Set("user", permission.User, false);
                mailboxPermission.Set("permissionList", permission.PermissionList, false);
                mailboxPermissions.Add(mailboxPermission);
            }
        }

        private bool RetryPolicyHandler(Exception ex)
        {
            // Only these two Exchange exception types are retried; any other StatusCodeException
            // goes straight to the fallback in LoadRecipientsAsync.
            var retry = ex is ExchangeObjectNotFoundException || ex is ExchangeAccessDeniedException;

            if (retry)
            {
                logger.Warn("Retrying EXO enumeration", ex);
            }

            return retry;
        }
    }

    internal class MailboxPermissionsResponse
    {
        [JsonProperty("@odata.context")]
        public string context { get; set; }
        public MailboxUserPermissions[] value { get; set; }
        public string mailboxId { get; set; }
    }

    /// <summary>
    /// One user's entry in value, copied onto the mailbox as a user and permissionList pair by
    /// AddMailboxPermissions.
    /// </summary>
    internal class MailboxUserPermissions
    {
        public mailboxPermissionEntry[] PermissionList { get; set; }
        public string User { get; set; }
    }
}
