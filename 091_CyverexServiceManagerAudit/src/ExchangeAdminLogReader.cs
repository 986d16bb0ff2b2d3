/*
 * Reads Exchange Online admin audit records by running Search-AdminAuditLog through the command
 * invoker, one page at a time, and hands them to an event consumer. GetLogsAsync picks the start
 * time from the newest stored admin event, or from the retention window when none is stored, then
 * calls CollectEventsAsync. CollectEventsAsync advances through pages with StartIndex and maps
 * each raw record to an ExchangeAdminEvent, dropping excluded ids. It runs the unified log
 * transformer over batches in parallel and passes the output to the consumer in groups, with a
 * semaphore guarding the shared buffer. CheckAvailabilityAsync separately reads the tenant's admin
 * audit configuration flag.
 */
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Exceptions;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;
using MoreLinq;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit
{
    public class ExchangeAdminLogReader : IExchangeAdminLogReader, ICloudLogReader
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly Office365.Exchange.Contracts.IExoCommandInvoker commandInvoker;
        private readonly AuditSettings settings;
        /// <summary>
        /// Used when the caller passes a page size of 0.
        /// </summary>
        private readonly int defaultPageSize = 50000;
        /// <summary>
        /// Used when the caller passes a timeout of 0 seconds.
        /// </summary>
        private readonly TimeSpan defaultTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Resolved once, by the ExchangeAdmin record type name, and shared by every concurrent
        /// batch worker.
        /// </summary>
        private readonly IUnifiedLogTransformer logTransformer;

        public ExchangeAdminLogReader(
            IFactory<IUnifiedLogTransformer> transformers,
            Office365.Exchange.Contracts.IExoCommandInvoker commandInvoker,
            IRequestService requestService,
            IOptions<AuditSettings> settings,
            ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.commandInvoker = commandInvoker;
            // Without options, a default AuditSettings supplies the AuditRetentionPeriod that
            // bounds the first read for a tenant.
            this.settings = settings?.Value ?? new AuditSettings();

            logTransformer = transformers.GetInstance(AuditLogRecordType.ExchangeAdmin.ToString());
        }

        /// <summary>
        /// Get Exchange Online admin audit events using the Search-AdminAuditLog cmdlet.
        /// </summary>
        /// <param name="tenant">Office tenant</param>
        /// <param name="consumer">Callback object</param>
        /// <param name="fromTime">Optional earlier start time</param>
        /// <param name="token"></param>
        /// <returns>Number of collected events</returns>
        public async Task<int> GetLogsAsync(
            GraphObject tenant, IEventConsumer consumer,
            DateTime? fromTime, int degree, int pageSize, int timeoutSeconds, CancellationToken token)
        {
            // Zero means use the default: 0 becomes 50000, while 200 stays 200.
            pageSize = pageSize == 0 ? defaultPageSize : pageSize;
            // For example, 0 gives 10 minutes and 90 gives 90 seconds.
            var timeout = timeoutSeconds == 0 ? defaultTimeout : TimeSpan.FromSeconds(timeoutSeconds);
            int totalCollected = 0;

            try
            {
                // Starts five minutes before the newest stored event, so that window is searched
                // again on each run.
                var lastTime = await GetLastEventTimeAsync(tenant.GetId()) - TimeSpan.FromMinutes(5);
                // fromTime can only move the start earlier. With a newest stored event at 10:00
                // the start is 09:55; fromTime 08:00 replaces it, while fromTime 09:58 is ignored.
                if (fromTime.HasValue && fromTime.Value < lastTime)
                    lastTime = fromTime.Value;
                logger.Info($"Reading EXO admin log logs from '{tenant}' Last time: {lastTime} From time: {fromTime}");
                totalCollected = await CollectEventsAsync(tenant, consumer, lastTime, degree, pageSize, timeout, token);
                logger.Info($"Read {totalCollected} EXO Admin logs from '{tenant}");
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to collect EXO admin logs.", ex);
                // A 403 becomes ExchangeLogForbiddenException wrapping the original, which
                // ExchangeEventCollectorService answers by falling back to the management activity
                // log; other errors are rethrown unchanged.
                if (ex.GetStatusCode() == HttpStatusCode.Forbidden)
                    throw new ExchangeLogForbiddenException(Errors.Audit_ExchangeOnlineLogAccessDenied, ex);
                throw;
            }

            return totalCollected;
        }

        public async Task CheckAvailabilityAsync(GraphObject tenant)
        {
            var results = await commandInvoker.InvokeAsync(tenant.GetId(), "Get-AdminAuditLogConfig", new Dictionary<string, object>());
            // Only the first returned row is read; a null result or a missing AdminAuditLogEnabled
            // property counts as disabled.
            bool enabled = results?.FirstOrDefault().Get<bool>("AdminAuditLogEnabled", false) ?? false;
            if (!enabled)
                throw new UnavailableException(Errors.Audit_ExchangeOnlineAdminLogDisabled);
        }

        /// <summary>
        /// Returns the sum of the counts reported by consumer.AcceptAsync, not the number of raw
        /// records received, which is only logged.
        /// </summary>
        private async Task<int> CollectEventsAsync(GraphObject tenant,
            IEventConsumer consumer, DateTime fromTime, int degree, int pageSize, TimeSpan clientTimeout,
            CancellationToken token)
        {
            using var timer = TimeWatcher.Create().Start();
            int totalReceived = 0;
            int totalCollected = 0;
            // Zero means five concurrent batch workers.
            degree = degree == 0 ? 5 : degree;
            string tenantId = tenant.GetId();
            // The parse result is not checked; tenantGuid is used only to fill OrganizationId on
            // converted events.
            Guid.TryParse(tenantId, out var tenantGuid);
            var orgName = tenant.GetName();
            // EndDate is fixed once before the loop, so every page queries the same window and
            // StartIndex offsets stay aligned while new events keep arriving.
            var now = DateTime.UtcNow;

            while (true)
            {
                token.ThrowIfCancellationRequested();
                // StartIndex counts raw records already received. With pageSize 50000, the first
                // request uses 0 and the second uses 50000.
                var parameters = new Dictionary<string, object>
                {
                    ["StartDate"] = fromTime,
                    ["IsSuccess"] = true,
                    ["ResultSize"] = pageSize,
                    ["StartIndex"] = totalReceived,
                    ["EndDate"] = now
                    
                };
                var nativeEvents = await commandInvoker.InvokeAsync(tenantId, "Search-AdminAuditLog", parameters, timeout: clientTimeout);
                token.ThrowIfCancellationRequested();
                // A null or empty page ends collection.
                if (nativeEvents?.Any() ?? false)
                {
                    // Counted before exclusion filtering, so the next StartIndex skips everything
                    // the server returned, including dropped records.
                    totalReceived += nativeEvents.Count();
                    var adminEvents = nativeEvents
                        .Select(nativeEvent =>
                        {
                            var eventItem = ConvertEvent(nativeEvent, tenantGuid, orgName);
                            // Excluded ids become null, and the Where below removes them together
                            // with any null conversions.
                            if (eventItem != null && consumer.IsExcluded(tenantId, (int)AuditLogRecordType.ExchangeAdmin, eventItem.Id))
                                return default;
                            return eventItem;
                        }).Where(a => a != default).ToArray();
                    // Groups of 100 events are spread over up to degree concurrent workers.
                    var chunks = adminEvents.Batch(100);
                    var events = new List<auditLogEvent>();
                    // Serialises access to the events buffer and totalCollected across the
                    // concurrent workers of this page.
                    var locker = new SemaphoreSlim(1, 1);
                    await chunks.PartitionAsync(degree, async chunk =>
                    {
                        token.ThrowIfCancellationRequested();
                        var collected = new List<auditLogEvent>();
                        foreach (var e in chunk)
                        {
                            collected
                                .AddRange(await logTransformer.ConvertEventsAsync(e));
                        }
                        // Each worker adds its transformed records to the shared buffer, which is
                        // written only once it holds more than 100.
                        if (collected.Any())
                            await Collect(collected, false);
                    });
                    // A forced flush after all workers finish writes whatever stayed below the
                    // threshold, so no records carry over into the next page.
                    await Collect(null, true);
                    // A short page is treated as the last one. With pageSize 100, a page of 100
                    // triggers another request, and a page of 40 stops.
                    if (nativeEvents.Count() < pageSize)
                        break;

                    // Local function that captures this page's buffer and semaphore and adds to
                    // the method's running totalCollected.
                    async Task Collect(IEnumerable<auditLogEvent> chunk, bool force)
                    {
                        await locker.WaitAsync(token);
                        try
                        {
                            if (chunk?.Any() ?? false)
                                events.AddRange(chunk);
                            if (events.Any())
                            {
                                // Flush when forced or when more than 100 records are buffered.
                                // For example, buffers of 80 then 30 reach 110 and are written
                                // together.
                                if (force || events.Count > 100)
                                {
                                    // Adds the count the consumer reports, which can differ from
                                    // events.Count.
                                    var writtenCount = await consumer.AcceptAsync(events);
                                    totalCollected += writtenCount;
                                    events.Clear();
                                }
                            }
                        }
                        finally
                        {
                            // Releasing in finally keeps the other workers from blocking forever
                            // when AcceptAsync throws.
                            locker.Release();
                        }
                    }
                }
                else break;
            }
            logger.Debug($"EXO admin logs accepted: {totalCollected} Received: {totalReceived} Time elapsed: {timer.Elapsed}");

            return totalCollected;
        }

        /// <summary>
        /// Finds the activityDateTime of the newest stored ExchangeAdmin record for this tenant.
        /// </summary>
        private async Task<DateTime> GetLastEventTimeAsync(string tenantId)
        {
            // Single quotes in the tenant id are doubled so the id stays inside the quoted filter
            // literal.
            var auditFilter = Filter.And(
                $"sourceId eq '{tenantId?.Replace("'", "''")}'",
                $"recordType eq {(int)AuditLogRecordType.ExchangeAdmin}");

            var options = new QueryOption[]
            {
                new OrderOption(nameof(auditLogEvent.activityDateTime), ascending: false),
                new FilterOption(auditFilter)
            };
            // Sorted newest first, only activityDateTime is requested, and the cache is skipped so
            // the latest stored time is read.
            var lastEventLog = await requestService.SearchFirstAsync(
                        GraphPath.AuditLog,
                        new string[1] { nameof(auditLogEvent.activityDateTime) },
                        options,
                        flow: ExecutionFlow.SkipCache);

            // Fallback start of now minus the retention period, used when no record exists or the
            // record lacks activityDateTime.
            var defaultTime = DateTimeOffset.UtcNow - settings.AuditRetentionPeriod;
            if (lastEventLog != null)
                return lastEventLog.Get(nameof(auditLogEvent.activityDateTime), defaultTime).UtcDateTime;
            return defaultTime.UtcDateTime;
        }

        private ExchangeAdminEvent ConvertEvent(GraphObject adminEvent, Guid tenantId, string tenantName)
        {
            var userId = adminEvent.Get<string>("Caller", default);
            // Properties missing from the raw record take default values, and RunDate is converted
            // to UTC for CreationTime.
            return new ExchangeAdminEvent
            {
                Id = adminEvent.Get<string>("Identity", default),
                Operation = adminEvent.Get<string>("CmdletName", default),
                UserKey = userId,
                UserId = userId,
                OrganizationId = tenantId,
                OrganizationName = tenantName,
                OriginatingServer = adminEvent.Get<string>("OriginatingServer", default),
                ClientIP = adminEvent.Get<string>("ClientIP", default),
                SessionId = adminEvent.Get<string>("SessionId", default),
                AppId = adminEvent.Get<string>("AppId", default),
                ClientAppId = adminEvent.Get<string>("ClientAppId", default),
                CreationTime = adminEvent.Get<DateTime>("RunDate", default).ToUniversalTime(),
                ObjectId = adminEvent.Get<string>("ObjectModified", default),
                ExternalAccess = adminEvent.Get<bool>("ExternalAccess", default),
                Version = 1,
                RecordType = AuditLogRecordType.ExchangeAdmin,
                UserType = userId == "********" ? UserType.System : UserType.Regular,
                Workload = "Exchange",
            }.With(it =>
            {
                // CmdletParameters become Name/Value pairs; when absent or empty, Parameters is
                // left unset.
                var parameters = adminEvent.GetAsGraphCollection("CmdletParameters");
                if (parameters?.Any() ?? false)
                {
                    it.Parameters = parameters
                            .Select(a => new NameValuePair
                            {
                                Name = a.Get<string>("Name", default),
                                Value = a.Get<string>("Value", default),
                            }).ToArray();
                }
            });
        }
    }
}
