/*
 * Reads directory audit entries from the tenant's auditLogs/directoryAudits path. It opens one
 * reader per configured source, ordered by activityDateTime, converts each entry through the
 * native log converter and passes the results to the event consumer in batches. In a normal run,
 * when fromTime is null, reading a source stops at the first entry the consumer reports as
 * excluded. The entries after it on that page are still converted. With a fromTime, no exclusion
 * check is made and every page is read until an empty one. Availability is tested with a single
 * first-result search on the same path.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit;

public class AzureLogReader : IAzureLogReader
{
    #region Fields

    private readonly ILog logger;
    private readonly IReaderFactory readerFactory;
    private readonly IRequestService requestService;
    private readonly AuditSettings settings;
    private readonly IAzureNativeLogConverter logConverter;

    #endregion

    #region Constructors

    public AzureLogReader(IReaderFactory readerFactory, IRequestService requestService, IAzureNativeLogConverter logConverter,
        IOptions<AuditSettings> settings, ILog logger)
    {
        this.logger = logger;
        this.logConverter = logConverter;
        this.readerFactory = readerFactory;
        this.requestService = requestService; 
        // Falls back to default settings when the options object or its value is null, so settings
        // is never null afterwards.
        this.settings = settings?.Value ?? new AuditSettings();
    }

    #endregion

    #region Methods

    public async Task<int> GetLogsAsync(GraphObject tenant, IEventConsumer consumer, DateTime? fromTime, IEnumerable<string> sources)
    {
        var options = new QueryOption[]
        {
            new OrderOption("activityDateTime")
        };

        // A single buffer shared by all sources; it is cleared after every flush, so no events
        // carry over from one source to the next.
        var targets = new List<auditLogEvent>();
        var count = 0;

        foreach (var source in sources)
        {
            // Each source gets its own reader, filtered on LoggedByService equal to the source
            // string, with pages sorted by activityDateTime.
            var reader = readerFactory.CreateReader(GraphPath.Build(tenant.GetObjectPath(), "auditLogs", "directoryAudits"),
                "LoggedByService eq '" + source + "'", null, options, flow: ExecutionFlow.Synchronous | ExecutionFlow.AllowChanges);

            var timestamp = fromTime ?? await GetLastEventTimeAsync(tenant);
            IEnumerable<GraphObject> rest = Array.Empty<GraphObject>();
            while (true)
            {
                // A null page counts as empty, and an empty page ends the current source.
                var objects = await reader.ReadNextAsync() ?? new List<GraphObject>();
                var end = false;
                if (objects.Count == 0)
                {
                    break;
                }

                foreach (var graphObject in objects)
                {
                    timestamp = graphObject.Get<DateTime>("activityDateTime");
                    if (fromTime == null)
                    {
                        // Check if end event is reached: the consumer already holds it
                        if (consumer.IsExcluded(tenant.GetId(), (int)AuditLogRecordType.AzureActiveDirectoryNative, graphObject.GetId()))
                        {
                            end = true;
                            // Keeps only the entries after the excluded one on this page. Example:
                            // on a five-entry page whose excluded entry is at index 2, rest holds
                            // indices 3 and 4, and the excluded entry itself is neither converted
                            // nor buffered.
                            rest = objects.Skip(objects.IndexOf(graphObject) + 1);
                            break;
                        }
                    }

                    targets.AddRange(await logConverter.ConvertEventAsync(graphObject, tenant, consumer));
                }

                // Checked once per page, not per entry, and one entry may convert to several
                // events, so a batch can exceed 1000. Example: 900 buffered plus a page yielding
                // 300 gives one AcceptAsync call with 1200 events.
                if (targets.Count >= 1000)
                {
                    count += await consumer.AcceptAsync(targets);
                    targets.Clear();
                }

                if (end) 
                { 
                    break; 
                }
            }

            // Objects of the last page after the stop event are converted and buffered.
            foreach (var graphObject in rest)
            {
                targets.AddRange(await logConverter.ConvertEventAsync(graphObject, tenant, consumer));
            }

            // Flushes whatever is left for this source. The total sums what AcceptAsync returns,
            // not the number of entries read.
            if (targets.Count > 0)
            {
                count += await consumer.AcceptAsync(targets);
                targets.Clear();
            }
        }

        // The returned number is the total accepted across all sources.
        return count;
    }

    /// <summary>
    /// Turns any exception from the availability check into false, logging only its message.
    /// </summary>
    public async Task<bool> IsAccessibleAsync(GraphObject tenant)
    {
        try
        {
            await CheckAvailabilityAsync(tenant);
            return true;
        }
        catch(Exception ex)
        {
            logger.Warn("Unable to access Azure audit log: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Any failure of this search propagates unchanged to the caller.
    /// </summary>
    public Task CheckAvailabilityAsync(GraphObject tenant)
    {
        return requestService.SearchFirstAsync(
            GraphPath.Build(tenant.GetObjectPath(), "auditLogs", "directoryAudits"));
    }

    private async Task<DateTime> GetLastEventTimeAsync(GraphObject tenant)
    {
        // Selects this tenant's stored AzureActiveDirectoryAccountLogon records; the D format
        // writes the enum as its numeric value.
        var filter = $"{AuditLogProps.SourceId} eq '{tenant.GetId()}' " +
            $"and {AuditLogProps.RecordType} eq {AuditLogRecordType.AzureActiveDirectoryAccountLogon:D}";
        QueryOption[] options = { new OrderOption("activityDateTime", false), new FilterOption(filter) };
        var obj = await requestService.SearchFirstAsync(GraphPath.AuditLog,
            new[] { "activityDateTime" }, options);

        // The default is now minus the retention period; for example, a 90-day retention gives a
        // time 90 days back. It stays in use when no record is found or the record lacks
        // activityDateTime.
        var fromTime = DateTimeOffset.UtcNow - settings.AuditRetentionPeriod;
        if (obj != null)
        {
            fromTime = obj.Get("activityDateTime", fromTime);
        }

        // event timestamp must be in utc
        return fromTime.UtcDateTime;
    }

    #endregion
}
