/*
 * Collects Windows event log entries from a remote machine through a PowerShell remote session and
 * hands them to an event consumer. The public ReadLogsAsync takes a local lock, opens the session,
 * checks the remote host name and optionally removes stale WSMan shells, then takes a remote lock.
 * It then calls the private ReadLogsAsync, which pages through the log by running ReadEventLog.ps1
 * plus a Read-EventLog call. Each page is converted by the IWindowsLogProcessor before reaching
 * the consumer, and the LastId it returns positions the next page.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit;

public class WindowsLogReader : IWindowsLogReader
{
    /// <summary>
    /// Passed as -MaxCount to Read-EventLog, so each loop iteration asks the remote side for at
    /// most this many events.
    /// </summary>
    private static readonly int eventsPerPage = 3000;

    private readonly ILog logger;
    private readonly IShellSessionFactory sessionFactory;
    private readonly IDatabaseMetadata databaseMetadata;
    private readonly ConcurrentDictionary<string, ulong> lastIds;
    private readonly INamedLocker namedLocker;
    private readonly IWindowsLogProcessor windowsLogProcessor;
    private readonly IFileSystemService fileSystemService;

    public WindowsLogReader(IFileSystemService fileSystemService, IWindowsLogProcessor windowsLogProcessor,
        IShellSessionFactory sessionFactory, IDatabaseMetadata databaseMetadata, INamedLocker namedLocker,
        ILog logger)
    {
        this.logger = logger;
        this.sessionFactory = sessionFactory;
        this.databaseMetadata = databaseMetadata;
        this.namedLocker = namedLocker;
        this.windowsLogProcessor = windowsLogProcessor;
        this.fileSystemService = fileSystemService;
        lastIds = new ConcurrentDictionary<string, ulong>();
    }

    /// <summary>
    /// Always returns a CollectionResult named after the machine. Skipped is set when either lock
    /// is not obtained, and EventCount holds the number the consumer accepted. Any exception,
    /// including a missing reader script, is stored in Error instead of propagating.
    /// </summary>
    public async Task<CollectionResult> ReadLogsAsync(IEventConsumer consumer, IJobActionContext context, GraphObject machine, NetworkCredential credential, DateTime fromTime, ulong lastId, string logName, IEnumerable<long> eventIds, IEnumerable<string> excluded, bool cleanupStaleSessions)
    {
        var result = new CollectionResult { SourceName = machine.GetName() };
        try
        {
            // only run one instance per controller
            var lockName = "auditLock_" + databaseMetadata.GetInstallationId() + "_" + machine.GetInvocationId();
            // The name combines the installation id, the machine's invocation id, and this host
            // and process id, so it differs for each controller process reading the same machine.
            lockName += $"_{Environment.MachineName}_{Environment.ProcessId}"; // Warning: do not change this! High availability can break if done so.

            using var lockObject = new EventGatheringLock(lockName, logger, namedLocker);
            if (!lockObject.LockLocal())
            {
                logger.Info("Another local process is already reading logs from " + machine.GetName());
                result.Skipped = true;
                await context.Messages.ReportAsync(Messages.Audit_AlreadyCollectingController, result.SourceName);
                return result;
            }

            var sessionPrefix = "GuardianAudit_" + databaseMetadata.GetInstallationId();
            using var timer = TimeWatcher.Create().Start();
            using var session = await sessionFactory.CreateAsync();
            using var remoteInvoke = session.CreateRemoteInvoke(result.SourceName, credential, sessionPrefix);
            // Runs before LockRemote, so stale shells are already removed when the remote lock is
            // tried; failures inside it are only logged.
            await ValidateAndCleanupStaleSessions(remoteInvoke, result.SourceName, sessionPrefix, cleanupStaleSessions, context);

            if (!lockObject.LockRemote(remoteInvoke))
            {
                result.Skipped = true;
                await context.Messages.ReportAsync(Messages.Audit_AlreadyCollectingController, result.SourceName);
                return result;
            }

            logger.Info($"Reading AD logs from '{machine} Last time: {fromTime}");
            await context.Messages.LogEventAsync(default, default, EventLogId.CollectingControllerLogs, default, default, result.SourceName);

            result.EventCount = await ReadLogsAsync(logName, eventIds, excluded, consumer, machine, remoteInvoke, fromTime, lastId, context);
            await context.Messages.LogEventAsync(default, default, EventLogId.CollectedController, MessageParams.Build("Duration", timer.Elapsed.TrimMilliseconds()), default, result.EventCount, result.SourceName, timer.Elapsed.TrimMilliseconds());
            logger.Info($"Retrieved {result.EventCount} AD logs from '{machine}' Time: {timer.Elapsed}");
        }
        catch (Exception ex)
        {
            result.Error = ex;
            logger.Warn($"Failed to read audit logs from '{machine}'", ex);
        }
        return result;
    }

    /// <summary>
    /// Runs one script that prints the remote COMPUTERNAME. When cleanupStaleSessions is set, the
    /// same script also removes prefixed WSMan shells whose ProcessId differs from the current
    /// $PID. The names are compared on the part before the first dot, ignoring case, so 'DC01'
    /// matches 'dc01.corp.local'. A mismatch is logged, and is reported to the job as a warning
    /// only when cleaning up. Exceptions are logged and swallowed.
    /// </summary>
    private async Task ValidateAndCleanupStaleSessions(IRemoteInvoke remoteInvoke, string computerName, string sessionPrefix, bool cleanupStaleSessions, IJobActionContext context)
    {
        try
        {
            var script = new StringBuilder();
            script.AppendLine("$env:COMPUTERNAME");

            // WSMan SessionConfigurations has one listed. Delete all but the current one.
            if (cleanupStaleSessions)
            {
                script.AppendLine("Get-WSManInstance -ResourceURI Shell -Enumerate | `");
                script.AppendLine("    ?{ $_.Name -like '" + sessionPrefix + "*' -and $_.ProcessId -ne $PID } | `");
                script.AppendLine("    %{ Remove-WSManInstance -ResourceURI Shell -SelectorSet @{ ShellId = $_.ShellId } }");
            }

            var remoteName = remoteInvoke.Execute(script.ToString())?.FirstOrDefault()?.ToString();
            if (!string.IsNullOrEmpty(remoteName) && string.Compare(remoteName.Split('.')[0], computerName.Split('.')[0], true) != 0)
            {
                logger.Warn($"Remote computer name '{remoteName}' is different from domain controller name '{computerName}'");
                if (cleanupStaleSessions)
                    await context.Messages.ReportAsync(string.Format(Messages.Audit_DCNameIsDifferent, remoteName, computerName), severity.warning);
            }
        }
        catch (Exception ex)
        {
            logger.Error("Failed preparing remote session at " + computerName, ex);
        }
    }

    /// <summary>
    /// Returns the total the consumer accepted across all pages. Each page sends the whole reader
    /// script followed by one Read-EventLog call. The loop ends when the remote read yields
    /// nothing, when LastId comes back 0, or when MoreData is false.
    /// </summary>
    private async Task<int> ReadLogsAsync(string logName, IEnumerable<long> eventIds, IEnumerable<string> excluded, IEventConsumer consumer, GraphObject machine, IRemoteInvoke remoteInvoke, DateTime fromTime, ulong lastId, IJobActionContext context)
    {
        var readerScript = await fileSystemService.TryReadTextAsync("ReadEventLog.ps1");
        // The file must exist and define Read-EventLog, because every page appends a call to that
        // function to the script text.
        if (string.IsNullOrEmpty(readerScript) || !readerScript.Contains("Read-EventLog"))
            throw new NotFoundException(Errors.Audit_LogReaderNotFound);

        var excludeTextFilter = "$null";
        if (excluded?.Any() == true)
            excludeTextFilter = "@(" + string.Join(',', excluded.Distinct().Select(e => "'" + e?.Replace("'", "''") + "'")) + ")"; // Powershell array

        var eventFilter = windowsLogProcessor.GetCollectionFilter(eventIds);
        // When there is no filter for the given event ids, nothing is read and 0 is returned.
        if (string.IsNullOrEmpty(eventFilter))
            return 0;

        var quotedLogName = "'" + logName?.Replace("'", "''") + "'";
        var count = 0;
        while (true)
        {
            // This XPath query selects events at or after fromTime, written in round-trip format,
            // with an EventRecordID strictly above lastId and matching the processor filter. For
            // example, with lastId 500 the page starts at record 501. lastId advances with each
            // page, while fromTime stays fixed.
            var filter = $"*[System[TimeCreated[@SystemTime >= '{fromTime:O}'] and EventRecordID > {lastId}] and ({eventFilter})]";
            var script = readerScript + "\r\n" + $"Read-EventLog -MaxCount {eventsPerPage} -LogName {quotedLogName} -LastId {lastId} -IgnoredText {excludeTextFilter} -Filter \"{filter}\"";
            var watcher = TimeWatcher.Create();
            using var timer = watcher.Start();

            context.ThrowIfCancellationRequested();

            var pso = ReadRemoteEvents(remoteInvoke, script);
            // A default object means a 404, a failed call or no output, so the loop stops and the
            // count so far is returned.
            if (pso == default)
                break;

            var value = pso.GetValue("Events");
            var events = value as IEnumerable<string>;
            // A page holding one event arrives as a plain string rather than a collection, so it
            // is wrapped in an array.
            if (events == null && value is string)
                events = new[] { value as string };

            // Taken from the page before conversion, so the next request continues after the last
            // record the remote script reported, even when this page had no events.
            lastId = (ulong)pso.GetValue<long>("LastId");
            var moreData = pso.GetValue<bool>("MoreData");
            var readTime = watcher.TotalElapsed;

            // Move events to database
            if (events != null)
            {
                var converted = await windowsLogProcessor.ConvertEventsAsync(events, machine);
                count += await consumer.AcceptAsync(converted);
                logger.Debug($"Got {converted.Count()} logs from {machine.GetName()}. Time: {watcher.TotalElapsed} Read time: {readTime} Total accepted: {count} Last:{lastId} More: {moreData}");
            }
            else
            {
                logger.Debug($"Got no logs from {machine.GetName()}. Time: {watcher.TotalElapsed} Read time: {readTime} Total accepted: {count} Last:{lastId} More: {moreData}");
            }

            // A LastId of 0 also ends the loop, since the next filter would otherwise start again
            // from the first record.
            if (lastId == 0 || !moreData)
                break;
        }
        return count;
    }

    /// <summary>
    /// Returns the first output object, or default when the remote call reports 404 Not Found or
    /// anything else fails. Errors other than 404 are rethrown only to reach the catch below, where
    /// they are logged as warnings, so no error leaves this method.
    /// </summary>
    private IShellObject ReadRemoteEvents(IRemoteInvoke remoteInvoke, string script)
    {
        try
        {
            var result = remoteInvoke.TryExecute(script);
            if (result.Error != default)
            {
                if (result.Error is StatusCodeException statusError && statusError.StatusCode == HttpStatusCode.NotFound)
                    return default;

                throw result.Error;
            }
            return result.Objects.FirstOrDefault();
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to read logs from " + remoteInvoke.Host, ex);
        }
        return default;
    }
}
