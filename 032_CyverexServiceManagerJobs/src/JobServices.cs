/*
 * Creates, looks up and starts jobs through the request service, then watches a started instance
 * until it finishes. CreateOrUpdateSystemJobAsync finds a job by template id through
 * GetJobByTemplateIdAsync, then updates it, returns it unchanged or creates it. CreateJobAsync
 * creates a job under the given name or under a generated unique name, retrying when a name
 * conflict is reported. StartRuleAsync posts a customRun action with a fresh instance id.
 * WaitForCompletionAsync polls the job monitor and the stored execution record until the record is
 * idle, the token is cancelled or an error occurs; on cancellation it sends a stop action and
 * polls until the job is no longer running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using Microsoft.Extensions.Primitives;
using MoreLinq;

namespace Cyverex.ServiceManager.Jobs;

public class JobServices : IJobServices
{
    private readonly ILog _logger;
    private readonly IRequestService _requestService;
    private readonly IJobMonitoring _jobMonitoring;

    /// <summary>
    /// Marks run and stop as Disabled; appended to a system job's categories only when
    /// disableJobActions is true.
    /// </summary>
    private readonly objectCategory[] jobActionCategories = new[]
    {
        new objectCategory
        {
            name = "run",
            value = "Disabled"
        },
        new objectCategory
        {
            name = "stop",
            value = "Disabled"
        }
    };

    /// <summary>
    /// Category that every job prepared by CreateOrUpdateSystemJobAsync receives.
    /// </summary>
    private readonly objectCategory[] systemCategories =
    {
        new()
        {
            name = "JobCategory",
            value = "System"
        }
    };

    public JobServices(ILog logger, IJobMonitoring jobMonitoring, IRequestService requestService)
    {
        _logger = logger;
        _requestService = requestService;
        _jobMonitoring = jobMonitoring;
    }

    public async Task<job> CreateOrUpdateSystemJobAsync(job template, UpdateBehaviour update, bool concurrentRunsAllowed,
        bool disableJobActions, bool assignRules)
    {
        // Mutates the caller's template in place and replaces any categories it already had, so
        // the prepared template itself is what gets sent for update or create.
        void prepare(job target)
        {
            var categories = systemCategories.AsEnumerable();
            if (disableJobActions)
            {
                categories = categories.Concat(jobActionCategories);
            }

            target.configured = true;
            target.builtIn = true;
            target.concurrentRunsAllowed = concurrentRunsAllowed;
            target.categories = categories?.ToArray();
        }

        try
        {
            var instance = await GetJobByTemplateIdAsync<job>(template.templateId);

            // Update only when the job exists and either update is Always, or update is
            // VersionCheck and the stored version is lower. Example: stored 2, template 3 with
            // VersionCheck gives an update; stored 3, template 3 returns the existing job
            // untouched.
            if (instance != null &&
                (update == UpdateBehaviour.VersionCheck && instance.version < template.version ||
                 update == UpdateBehaviour.Always))
            {
                _logger.Info("Updating job: " + template.GetName());
                prepare(template);

                // The update targets the existing job's path, with the prepared template as the
                // body.
                return await _requestService.UpdateAsync<job>(instance.GetObjectPath(), template);
            }

            if (instance != null)
            {
                return instance;
            }

            prepare(template);
            return await CreateAsync(template);
        }
        catch (Exception e)
        {
            _logger.Warn($"Failed to create or update job {template.name}.", e);
            // Rethrows after logging so callers still see the original exception.
            throw;
        }
    }

    public Task<T> GetJobByTemplateIdAsync<T>(string templateId) where T : job, new()
    {
        // Single quotes are doubled to escape them inside the quoted filter literal, e.g. O'Brien
        // becomes 'O''Brien'.
        var queryOption = $"templateId eq '{templateId?.Replace("'", "''")}'";
        return _requestService.SearchFirstAsync<T>(GraphPath.Jobs, options: new[] {new FilterOption(queryOption)});
    }

    public async Task<jobRecord> StartSystemJobAsync(string jobId, string taskName, bool forceSystemMode,
        ruleParameters args, bool waitForStart = true)
    {
        // A job is started as a rule at its own path; the `as` cast yields null if the returned
        // record is not a jobRecord.
        return await StartRuleAsync(GraphPath.Build(GraphPath.Jobs, jobId), taskName, forceSystemMode, args, null,
            waitForStart) as jobRecord;
    }

    public async Task<ruleExecutionRecord> StartRuleAsync(string rulePath, string taskName, bool forceSystemMode,
        ruleParameters args, string executionPath, bool waitForStart = true)
    {
        // Format "n" gives 32 hex digits without hyphens.
        var instanceId = Guid.NewGuid().ToString("n");
        var action = new Dictionary<string, object>
        {
            {"instanceId", instanceId},
            {"instanceName", taskName},
            {"parameters", args},
            {"waitForStart", waitForStart},
            {"systemMode", forceSystemMode},
            {"executionPath", executionPath}
        };

        _logger.Info("Starting rule " + rulePath);

        // The action name is appended to the rule path; the `as` cast yields null for any other
        // record type.
        return await _requestService.ExecuteActionAsync(GraphPath.Build(rulePath, "cyverex.graph.customRun"), action,
            ExecutionFlow.Async) as ruleExecutionRecord;
    }

    public async Task<actionResult> WaitForCompletionAsync(ruleExecutionRecord record, CancellationToken token)
    {
        void assertRecord()
        {
            // Rejects a record whose objectPath is empty.
            if (record?.objectPath.IsEmpty() == true)
            {
                throw new BadRequestException();
            }
        }

        assertRecord();

        var result = new commonActionResult()
        {
            name = record.GetObjectName()
        };

        try
        {
            // Two-stage polling: while the monitor reports the instance as running, check
            // cancellation every 500 ms; then reload the stored record and, if it is not yet idle,
            // wait 3 s and start over.
            while (true)
            {
                while (_jobMonitoring.IsJobInstanceRunning(record.sourceRuleId, record.id))
                {
                    if (await CheckCancellationAsync(record, token, result))
                    {
                        return result;
                    }
                    await Task.Delay(runtimePingDelay);
                }

                // Replaces the local record, so later cancellation and the returned result use the
                // freshly loaded state.
                record = await _requestService.GetAsync<ruleExecutionRecord>(record.objectPath);

                if (await CheckCancellationAsync(record, token, result))
                {
                    return result;
                }

                if (record?.executionState == executionState.idle)
                {
                    // Copies outcome, errors and stats from the record only once it has reached
                    // idle.
                    result.executionResult = record.executionResult;
                    result.errors = record.errors;
                    result.stats = record.GetJobInstanceStats(true);
                    return result;
                }

                await Task.Delay(jobPingDelay);
            }
        }
        catch (OperationCanceledException e)
        {
            _logger.Error($"Job {record} is cancelled", e);
            result.executionResult = executionResult.cancelled;
            result.errors = e.ToExecutionErrors();
        }
        catch (Exception e)
        {
            _logger.Error($"Job {record} execution failed.", e);
            result.executionResult = executionResult.failure;
            result.errors = e.ToExecutionErrors();
        }

        return result;
    }

    public async Task<T> CreateJobAsync<T>(T jobTemplate, bool generateName) where T : job, new()
    {
        try
        {
            var job = default(T);

            // A generated name is used when the template has no name or when generateName is true.
            if (string.IsNullOrEmpty(jobTemplate.name) | generateName)
            {
                job = await CreateWithUniqueNameAsync(jobTemplate);
            }
            else
            {
                job = await CreateAsync(jobTemplate);
            }

            return job;
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to create job {jobTemplate.name} Template: {jobTemplate.templateId}", e);
            throw;
        }
    }

    private async Task<T> CreateAsync<T>(T jobTemplate) where T : job, new()
    {
        _logger.Info("Creating job: " + jobTemplate.name + " Type:" + jobTemplate.objectType);
        var result = await _requestService.CreateAsync<T>(GraphPath.Jobs, jobTemplate);
        _logger.Info($"Created job {jobTemplate.name} Template: {jobTemplate.templateId}");

        return result;
    }

    private async Task<T> CreateWithUniqueNameAsync<T>(T jobTemplate) where T : job, new()
    {
        if (string.IsNullOrEmpty(jobTemplate.name))
        {
            // Base name from which a unique name is generated.
            jobTemplate.name = "Job";
        }

        // Each attempt asks for a unique name derived from the current name, so the name can
        // change between attempts.
        for (var idxAttempt = 0; true; idxAttempt++)
        {
            try
            {
                jobTemplate.name = await _requestService.GenerateUniqueNameAsync(GraphPath.Jobs, jobTemplate.name);
                var job = await CreateAsync(jobTemplate);
                return job;
            }
            catch (ConflictException e)
            {
                _logger.Warn($"Failed to create job {jobTemplate.name}: {e.Message}");

                // First true at idxAttempt 101, i.e. after the 102nd conflict; a GUID suffix is
                // then added and one last create is made without catching further conflicts.
                if (idxAttempt > 100)
                {
                    jobTemplate.name = $"{jobTemplate.name} ({Guid.NewGuid()})";

                    return await CreateAsync(jobTemplate);
                }

                // Random wait of 10 to 299 ms, since the upper bound of Next is exclusive, which
                // spreads out concurrent creators.
                await Task.Delay(new Random().Next(10, 300));
            }
        }
    }

    private async Task<bool> CheckCancellationAsync(ruleExecutionRecord record, CancellationToken token,
        actionResult result)
    {
        // The job is stopped before the result is marked cancelled; the caller then returns that
        // result.
        if (token.IsCancellationRequested)
        {
            await CancelJobAsync(record);
            result.executionResult = executionResult.cancelled;
            return true;
        }

        return false;
    }

    private async Task CancelJobAsync(ruleExecutionRecord jobRecord)
    {
        try
        {
            if (jobRecord == null)
            {
                return;
            }

            await _requestService.ExecuteActionAsync(GraphPath.Build(jobRecord.GetObjectPath(),
                "cyverex.graph.stop"), null, ExecutionFlow.Async);

            // Deadline 180 s from now; the loop checks the job every 3 s until then.
            var stopTimeout = DateTime.UtcNow + jobStopTimeout;
            do
            {
                await Task.Delay(jobPingDelay);
                var result = await _requestService.TryGetAsync<jobRecord>(jobRecord.GetObjectPath());

                // Matches when the fetched record is null or its state is anything other than
                // running, so either ends the wait.
                if (result is not {executionState: executionState.running})
                {
                    return;
                }

            } while (DateTime.UtcNow <= stopTimeout);
        }
        catch (Exception e)
        {
            // Errors are only logged, so CheckCancellationAsync still reports the result as
            // cancelled.
            _logger.Error($@"Job cancellation failed. Instance: {jobRecord}", e);
        }
    }

    /// <summary>
    /// Longest time CancelJobAsync keeps polling after sending stop.
    /// </summary>
    private readonly TimeSpan jobStopTimeout = TimeSpan.FromSeconds(180);
    /// <summary>
    /// Interval between stored-record polls, both while waiting for idle and while waiting for a
    /// stop.
    /// </summary>
    private readonly TimeSpan jobPingDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Interval between in-memory monitor checks while the instance is running.
    /// </summary>
    private readonly TimeSpan runtimePingDelay = TimeSpan.FromMilliseconds(500);
}
