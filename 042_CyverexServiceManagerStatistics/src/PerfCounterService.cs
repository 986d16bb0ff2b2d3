using System.Text;
using Cyverex.ServiceManager.Logging.Extensions;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using log4net;

namespace Cyverex.ServiceManager.Statistics;

/// <summary>
/// Provides methods for creating and managing performance counters. The returned specific counters must be disposed after use.
/// The returned counter is always not null and an object that will not collect any data if collection is not enabled.
/// </summary>
public class PerfCounterService : IPerfCounterService
{
    private readonly ILog log;
    private readonly PerfCounterAggregator globalAggregator = new();
    private readonly IRequestService requestService;
    private readonly IExecutionContextService contextService;
    private readonly IPerfCounterSettingsService settingsService;

    /// <summary>
    /// Creates an instance of <see cref="PerfCounterService"/>.
    /// </summary>
    public PerfCounterService(IExecutionContextService contextService,
                              IPerfCounterSettingsService settingsService,
                              IRequestService requestService,
                              ILog log)
    {
        this.log = log;
        this.requestService = requestService;
        this.contextService = contextService;
        this.settingsService = settingsService;
    }

    /// <summary>
    /// Creates a performance counter instance used to store request counters and times.
    /// </summary>
    /// <param name="counterType">Counter type a <see cref="performanceCounterClassification"/> value.</param>
    /// <param name="targetType">The target type of counter - a <see cref="counterTargetSystemType"/> value.</param>
    /// <param name="counterName">The counter name.</param>
    /// <param name="operationType">The operation type of the counter - a <see cref="requestType"/> value.</param>
    /// <returns>A <see cref="IPerfCounter"/>instance.</returns>
    public IPerfCounter Create(performanceCounterClassification counterType, counterTargetSystemType targetType, string counterName, string path,
        requestType operationType, severity severity = severity.informational, int processedItems = 0)
    {
        // Case-sensitive substring match, where a hit on either the name or the path counts. Only
        // called with a non-empty filter.
        bool IsFilterApplied(string? filter) => counterName?.Contains(filter) == true || path?.Contains(filter) == true;

        //if counter is not enabled return a dummy counter to serve as a noop operation
        if (!settingsService.IsLevelEnabled(severity))
        {
            return NullPerfCounter.Instance;
        }

        //if collection filter is configured and not match then return a dummy counter to serve as a noop operation
        var collectionFilter = settingsService.Settings?.collectionFilter;
        // A null or empty collection filter collects everything. Otherwise a counter is collected
        // only if its name or path contains the filter.
        if (!string.IsNullOrEmpty(collectionFilter) && !IsFilterApplied(collectionFilter))
        {
            return NullPerfCounter.Instance;
        }

        //if diagnostics filter is defined log and print the stack
        var loggingFilter = settingsService.Settings?.diagnosticsLoggingFilter;
        // The diagnostics filter only adds stack logging and never decides whether a counter is
        // collected.
        if (!string.IsNullOrEmpty(loggingFilter) && IsFilterApplied(loggingFilter))
        {
            log.LogStack($"Counter {counterName} Type: {operationType} Path: {path}", 1, true, logLevel.debug);
        }
        // A null context is passed on as is. Where the data is recorded is decided in Complete,
        // not here.
        var context = this.contextService.Get();
        return new PerfCounter(counterType, targetType, counterName, path, operationType, this, context, processedItems, log);
    }

    /// <summary>
    /// Creates a policy counter.
    /// </summary>
    /// <param name="policyName">Policy name.</param>
    /// <param name="path">Target path.</param>
    /// <param name="operationType">Request type.</param>
    public IPerfCounter CreatePolicyCounter(string policyName, string path, requestType operationType)
    {
        // Policy counters are created at Debug severity, so they are collected only while that
        // level is enabled.
        return Create(performanceCounterClassification.requestProcessing, counterTargetSystemType.service, policyName, path, operationType, severity.debug);
    }

    /// <summary>
    /// Creates an outbound request processing counter.
    /// </summary>
    /// <param name="componentName">Component name.</param>
    /// <param name="path">Target host.</param>
    /// <param name="operationType">Request type</param>
    /// <param name="processedItems">Processed items.</param>
    /// <param name="severity">Counter severity</param>
    public IPerfCounter CreateRequestProcessingCounter(string componentName, string path, requestType operationType, int processedItems = 0, severity severity = severity.debug)
    {
        return Create(performanceCounterClassification.requestProcessing, counterTargetSystemType.service, componentName, path, operationType, severity, processedItems);
    }

    /// <summary>
    /// Creates an client request counter.
    /// </summary>
    /// <param name="address">Client address.</param>
    /// <param name="path">Service path.</param>
    /// <param name="operationType">Request type</param>
    public IPerfCounter CreateClientCounter(string address, string path, requestType operationType)
    {
        // Client counters use the default Info severity.
        return Create(performanceCounterClassification.inbound, counterTargetSystemType.service, address, path, operationType);
    }

    /// <summary>
    /// Creates a cache database request performance counter.
    /// </summary>
    /// <param name="targetName">Target name, ie: database table name.</param>
    /// <param name="operationType">The <see cref="requestType"/> processing type.</param>
    public IPerfCounter CreateStorageCounter(string targetName, requestType operationType)
    {
        // Storage counters have an empty path, so the collection and diagnostics filters can match
        // only the table name.
        return Create(performanceCounterClassification.outbound, counterTargetSystemType.database, targetName, string.Empty, operationType);
    }
 
    /// <summary>
    /// Returns a list of all the performance counters.
    /// </summary>
    /// <param name="excluded">The <see cref="performanceCounterType"/> values to exclude.</param>
    public IEnumerable<performanceCounterData> GetTotalCounters(params performanceCounterType[] excluded)
    {
        return globalAggregator.Get(excluded);
    }

    /// <summary>
    /// Gets the current context <see cref="performanceCounterType"/> counters.
    /// </summary>
    public IEnumerable<performanceCounterData> GetContextCounters(params performanceCounterType[] excluded)
    {
        var context = contextService.Get();
        // Reads never allocate, so a context that has completed no counters returns an empty
        // sequence. A missing context does the same.
        return context == null ? Array.Empty<performanceCounterData>() : GetContextAggregator(context, false)?.Get(excluded) ?? Array.Empty<performanceCounterData>();
    }

    /// <summary>
    /// Gets a specific context <see cref="performanceCounterType"/> counters.
    /// </summary>
    /// <param name="contextId">Context identifier.</param>
    public IEnumerable<performanceCounterData> GetContextCounters(string contextId, params performanceCounterType[] excluded)
    {
        var context = contextService.GetById(contextId);
        return context == null ? Array.Empty<performanceCounterData>() : GetContextAggregator(context, false)?.Get(excluded) ?? Array.Empty<performanceCounterData>();
    }

    /// <summary>
    /// Records only real PerfCounter instances, and the no-op counter is ignored. Data goes to the
    /// context that is current at completion, which gets an aggregator on first use. It then always
    /// goes to the global aggregator. With no context or no variables, only the global totals
    /// change.
    /// </summary>
    internal void Complete(IPerfCounter counter)
    {
        if (counter is not PerfCounter counterImpl)
        {
            return;
        }

        var context = this.contextService.Get();
        var contextAggregator = GetContextAggregator(context, true);
        contextAggregator?.Add(counterImpl.Data);
        globalAggregator.Add(counterImpl.Data);
    }

    /// <summary>
    /// Resets all the performance counters from both the current context and all other contexts.
    /// </summary>
    public void Reset()
    {
        // Contexts without an aggregator are skipped, and none is created by a reset.
        globalAggregator.Reset();
        foreach (var ctx in contextService.GetAll())
        {
            var aggregator = GetContextAggregator(ctx, false);
            aggregator?.Reset();
        }
    }

    /// <summary>
    /// Dumps all the performance counters from both the current context and all other contexts.
    /// </summary>
    /// <param name="excluded">The <see cref="performanceCounterType"/> values to exclude.</param>
    /// <returns>The dump string.</returns>
    public string DumpTotalCounters(params performanceCounterType[] excluded)
    {
        return DumpCounters(GetTotalCounters(excluded));
    }

    /// <summary>
    /// Dumps the performance counters from the current context.
    /// </summary>
    /// <param name="excluded">The <see cref="performanceCounterType"/> values to exclude.</param>
    /// <returns>The dump string.</returns>
    public string DumpContextCounters(params performanceCounterType[] excluded)
    {
        return DumpCounters(GetContextCounters(excluded));
    }

    /// <summary>
    /// Output has one header per counter type, with that type's entries in descending total time.
    /// For example "       Name: Orders Time: 120 Count: 3" gets " Items: 5" only when items exceed
    /// zero, and a Bytes part only when bytes exceed zero.
    /// </summary>
    private string DumpCounters(IEnumerable<performanceCounterData> counters)
    {
        var sb = new StringBuilder();
        foreach (var g in counters.GroupBy(c => c.counterType))
        {
            sb.AppendLine($"   {g.Key}");
            foreach (var i in g.OrderByDescending(c => c.totalProcessingTime))
            {
                var message = $"       Name: {i.name} Time: {i.totalProcessingTime} Count: {i.totalRequestCount}";
                if (i.totalItemsProcessed > 0)
                {
                    message += $" Items: {i.totalItemsProcessed}";
                }
                if (i.totalBytesProcessed > 0)
                {
                    message += $"  Bytes: {i.totalBytesProcessed.FormatSize()}";
                }

                sb.AppendLine(message);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The aggregator lives in the context variables under the key "PerfCounterAggregator". With
    /// allocate set, a missing one is created and stored. Otherwise null is returned.
    /// </summary>
    private PerfCounterAggregator? GetContextAggregator(IExecutionContext? ctx, bool allocate)
    {
        // A null context, or one without variables, yields null, and callers treat that as no
        // data.
        if (ctx?.Variables is null)
        {
            return null;
        }

        var aggregator = ctx?.Variables.Get<PerfCounterAggregator>(nameof(PerfCounterAggregator));
        if (aggregator == null && allocate)
        {
            aggregator = new PerfCounterAggregator();
            ctx?.Variables.Set(nameof(PerfCounterAggregator), aggregator);
        }
        return aggregator;
    }
}
