/*
 * Reads Exchange Online unified audit records one record type at a time, converts them and hands
 * them to an event consumer, returning how many the consumer accepted. The multi-type GetLogsAsync
 * fills in the default page size and timeout, runs a per-type read for each type through
 * PartitionAsync with the given degree, and sums the counts. Each per-type read starts from a
 * stored activityDateTime for the tenant and type, minus five minutes. It then pages
 * Search-UnifiedAuditLog under one session id until a short page arrives. CheckAvailabilityAsync
 * separately checks that unified audit ingestion is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Exceptions;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Audit;

public class ExchangeUnifiedLogReader : IExchangeUnifiedLogReader
{
    /// <summary>
    /// Used only when the caller passes 0 for the page size; the timeout below likewise replaces 0
    /// seconds.
    /// </summary>
    private readonly int defaultPageSize = 5000;
    private readonly TimeSpan defaultTimeout = TimeSpan.FromMinutes(10);
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IExoCommandInvoker commandInvoker;
    private readonly AuditSettings settings;
    private readonly IDefaultUnifiedTransformer unifiedLogTransformer;
    private readonly IJsonSerializer serializer;

    public ExchangeUnifiedLogReader(IDefaultUnifiedTransformer unifiedLogTransformer, IExoCommandInvoker commandInvoker,
        IRequestService requestService, IJsonSerializer serializer, IOptions<AuditSettings> settings, ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.commandInvoker = commandInvoker;
        this.serializer = serializer;
        this.unifiedLogTransformer = unifiedLogTransformer;
        // A null options object falls back to a fresh AuditSettings, so AuditRetentionPeriod takes
        // its default.
        this.settings = settings?.Value ?? new AuditSettings();
    }

    public async Task<int> GetLogsAsync(GraphObject tenant, IEnumerable<AuditLogRecordType> types, IEventConsumer consumer,
        DateTime? fromTime, int degree, int pageSize, int timeoutSeconds, CancellationToken token)
    {
        // Only zero is replaced; a negative value passes through unchanged.
        pageSize = pageSize == 0 ? defaultPageSize : pageSize;
        var timeout = timeoutSeconds == 0 ? defaultTimeout : TimeSpan.FromSeconds(timeoutSeconds);

        // Each element is one type's accepted count, so the sum is the total accepted across all
        // types.
        var total = (await types.PartitionAsync(degree,
            type => GetLogsAsync(tenant, type, consumer, fromTime, pageSize, timeout, token))).Sum();

        return total;
    }

    public async Task<int> GetLogsAsync(GraphObject tenant, AuditLogRecordType type, IEventConsumer consumer,
        DateTime? fromTime, int pageSize, TimeSpan timeout, CancellationToken token)
    {
        var totalCollected = 0;

        try
        {
            var lastTime = await GetLastEventTimeAsync(tenant.GetId(), type);
            // Remove 5 minutes from the last item time as the search might not include all items with the same time
            var timeLimit = lastTime - TimeSpan.FromMinutes(5);

            // fromTime can only move the start earlier. With a stored time of 10:00 the limit is
            // 9:55; a fromTime of 9:00 gives 9:00, while 9:58 keeps 9:55.
            if (fromTime.HasValue && fromTime.Value < timeLimit)
                timeLimit = fromTime.Value;

            logger.Info($"Reading EXO Unified logs from '{tenant}' Last time: {timeLimit} From time: {fromTime} Type: {type}");
            // The zero check is repeated because this overload is public and may be called
            // directly. A zero timeout is passed through unchanged here.
            var collected = await CollectEventsAsync(tenant, consumer, timeLimit, type, pageSize == 0 ? defaultPageSize : pageSize, timeout, token);

            logger.Info($"Read {collected} EXO Unified logs from '{tenant}' Type: {type}");
            totalCollected += collected;
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to collect EXO unified logs {type}", ex);

            // A Forbidden status becomes an access-denied exception that wraps the original. Any
            // other error is rethrown with `throw;`, which keeps its stack trace.
            if (ex.GetStatusCode() == HttpStatusCode.Forbidden)
                throw new ExchangeLogForbiddenException(Errors.Audit_ExchangeOnlineLogAccessDenied, ex);

            throw;
        }

        return totalCollected;
    }

    public async Task CheckAvailabilityAsync(GraphObject tenant)
    {
        // A null result or a missing property yields false, so the tenant is treated as disabled.
        var enabled = (await commandInvoker.InvokeAsync(tenant.GetId(), "Get-AdminAuditLogConfig",
            new Dictionary<string, object>(), timeout: null))?.FirstOrDefault()
            .Get("UnifiedAuditLogIngestionEnabled", false) ?? false;

        if (!enabled)
            throw new UnavailableException(Errors.Audit_ExchangeOnlineUnifiedLogDisabled);
    }

    private async Task<int> CollectEventsAsync(GraphObject tenant, IEventConsumer consumer, DateTime fromTime,
        AuditLogRecordType type, int pageSize, TimeSpan clientTimeout, CancellationToken token)
    {
        int totalCollected = 0, totalReceived = 0;
        // The same SessionId with ReturnLargeSet lets each repeated call return the next page of
        // one search. `now` is captured once, so EndDate stays fixed across pages.
        var sessionId = $"CG{Guid.NewGuid()}";
        var now = DateTime.UtcNow;
        var tenantId = tenant.GetId();
        using var timer = TimeWatcher.Create().Start();

        while (true)
        {
            token.ThrowIfCancellationRequested();

            // Set parameters
            var parameters = new Dictionary<string, object>
            {
                { "StartDate", fromTime },
                { "EndDate", now },
                { "ResultSize", pageSize },
                { "SessionCommand", "ReturnLargeSet" },
                { "SessionId", sessionId },
                { "RecordType", type.ToString() }
            };

            // Execute command
            var nativeEvents = await commandInvoker.InvokeAsync(tenantId, "Search-UnifiedAuditLog",
                parameters, timeout: clientTimeout);

            token.ThrowIfCancellationRequested();

            // An empty or null page ends paging.
            if (nativeEvents == null || !nativeEvents.Any())
                break;

            // Count received
            totalReceived += nativeEvents.Count();

            // Convert native events to equals and save them
            var events = new List<auditLogEvent>();

            // The local function captures `events` and `totalCollected`. The total counts what
            // AcceptAsync reports as accepted, which can be fewer than the records received.
            async Task Flush()
            {
                if (events.Any())
                {
                    var count = await consumer.AcceptAsync(events);
                    totalCollected += count;
                    events.Clear();
                }
            }

            foreach (var nativeEvent in nativeEvents)
            {
                var evnt = ConvertEvent(nativeEvent);

                // Records whose AuditData is missing or fails to parse come back as null. They are
                // skipped the same way as records the consumer excludes by id.
                if (evnt == null || consumer.IsExcluded(tenantId, 1, evnt.Id))
                {
                    if (logger.IsDebugEnabled)
                        logger.Debug($"Event is alread saved: {evnt}");

                    continue;
                }

                // One raw record can expand into several audit events.
                events.AddRange(await unifiedLogTransformer.ConvertEventsAsync(evnt));
                token.ThrowIfCancellationRequested();

                // Batches are sent once they pass 1000 items. A single transform can push a batch
                // past that size.
                if (events.Count > 1000)
                    await Flush();

            }

            // Remaining events are sent before the page-size test. With pageSize 5000, a page of
            // 5000 requests another page, while 4999 stops paging.
            await Flush();

            // Continue requesting more events if the received count equals the page size
            if (nativeEvents.Count() < pageSize)
                break;
        }

        // The timer is used only for this elapsed-time log line.
        logger.Debug($"EXO unified logs accepted: {totalCollected} Received: {totalReceived} Time elapsed: {timer.Elapsed}");

        return totalCollected;
    }

    private async Task<DateTime> GetLastEventTimeAsync(string tenantId, AuditLogRecordType type)
    {
        // Single quotes in the tenant id are doubled to escape the string literal. The record type
        // is compared by its integer enum value.
        var filter = Filter.And($@"sourceId eq '{tenantId?.Replace("'", "''")}'", $"recordType eq {(int)type}");

        // Only activityDateTime is requested, taken from the first match under this ordering.
        var lastEvent = await requestService.SearchFirstAsync(GraphPath.AuditLog, new[]
        {
            nameof(auditLogEvent.activityDateTime)
        }, new QueryOption[] { new OrderOption(nameof(auditLogEvent.activityDateTime), false), new FilterOption(filter) });

        // With no stored event, or one without the field, reading starts one retention period
        // before now. For example, a 30-day retention starts 30 days back.
        var lastTime = DateTimeOffset.UtcNow - settings.AuditRetentionPeriod;

        if (lastEvent != null)
            lastTime = lastEvent.Get(nameof(auditLogEvent.activityDateTime), lastTime);

        return lastTime.UtcDateTime;
    }

    private UnifiedLogEvent ConvertEvent(GraphObject nativeEvent)
    {
        // The record's payload is the JSON string in AuditData. If it is empty or missing, the
        // method returns null.
        var auditData = nativeEvent.Get<string>("AuditData", null);

        if (!auditData.IsEmpty())
        {
            try
            {
                return serializer.Deserialize<UnifiedLogEvent>(auditData, false);
            }
            catch (Exception ex)
            {
                // A parse failure is logged only at debug level and returns null, so the caller
                // skips the record.
                logger.Debug($"Failed to deserialize EXO unified event: {auditData}", ex);
            }
        }

        return null;
    }
}
