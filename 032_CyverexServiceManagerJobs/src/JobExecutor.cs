/*
 * Runs one job of the service manager inside a Hangfire background job, from start to final
 * status. ExecuteAsync registers the Hangfire job id against the job id, loads stored run
 * arguments if needed and hands off to ExecuteJobAsync. ExecuteJobAsync reads the rule, settles
 * the run mode, checks servant mode and the license, then loops: build a JobContext (reusing or
 * creating an execution record), run the action workflow, complete the instance and start servant
 * jobs. The loop repeats only for continuous jobs that need a retry, and it requeues the work as a
 * new background job once a run has taken more than half the maximum job run time. The job
 * monitoring and job data services are keyed by the Hangfire job id and shared with
 * JobCancellationToken and JobContext; any failure goes through UpdateFailedJobAsync.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Hangfire.Server;
using log4net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs
{
    public class JobExecutor
    {
        private readonly ILog logger;
        private readonly IJobManagerFactory jobManagerFactory;
        /// <summary>
        /// Copied from the options once in the constructor; it holds the continuous-job retry
        /// period and retry delay (both in minutes) read by HandleContinuousFailureAsync.
        /// </summary>
        private readonly JobManagerSettings jobSettings;
        private readonly ILoggerContext loggerContext;
        private readonly IFactory<IActionsWorkflow> workflowFactory;
        private readonly IFactory<IVariables> variablesFactory;
        private readonly IJobDataService dataService;
        private readonly IJobMonitoring jobMonitoring;
        private readonly IBackgroundJobs backgroundJobs;
        private readonly IHostApplicationLifetime applicationLifetime;
        /// <summary>
        /// Cleared at the start of every ExecuteJobAsync call so that no context from an earlier
        /// job run on the same worker carries over.
        /// </summary>
        private readonly Service.Contracts.IExecutionContextService executionContextService;
        private readonly IJobNotificationService notificationService;
        private readonly IRequestService requestService;
        private readonly IActionArguments actionArguments;
        private readonly IJobArguments jobArguments;
        private readonly ILicenseCheck licenseCheck;

        public JobExecutor(
            ILog logger,
            IJobManagerFactory jobManagerFactory,
            IJobMonitoring jobMonitoring,
            IBackgroundJobs backgroundJobs,
            IRequestService requestService,
            IJobDataService dataService, 
            IHostApplicationLifetime applicationLifetime, 
            ILoggerContext loggerContext, 
            IFactory<IActionsWorkflow> workflowFactory, 
            IFactory<IVariables> variablesFactory, 
            Service.Contracts.IExecutionContextService executionContextService,
            IJobNotificationService notificationService,
            ILicenseCheck licenseCheck,
            IJobArguments jobArguments,
            IOptions<JobManagerSettings> options,
            IActionArguments actionArguments)
        {
            this.logger = logger;
            this.dataService = dataService;
            this.jobManagerFactory = jobManagerFactory;
            this.jobMonitoring = jobMonitoring;
            this.backgroundJobs = backgroundJobs;
            this.jobSettings = options.Value;
            this.loggerContext = loggerContext;
            this.applicationLifetime = applicationLifetime;
            this.executionContextService = executionContextService;
            this.workflowFactory = workflowFactory;
            this.variablesFactory = variablesFactory;
            this.notificationService = notificationService;
            this.requestService = requestService;            
            this.actionArguments = actionArguments;
            this.jobArguments = jobArguments;
            this.licenseCheck = licenseCheck;

        }

        /// <summary>
        /// Entry point for the background job. It never lets an exception escape: every failure is
        /// logged, and the running-job registration is undone in the finally block whatever
        /// happens.
        /// </summary>
        public async Task ExecuteAsync(
            string jobId,
            string traitsName,
            JobRunParams jobRunParams, 
            string jobParamsId,
            PerformContext performContext,
            CancellationToken cancellationToken)
        {
            try
            {
                // Registered before any other work and removed in the finally block, so the
                // pairing of job id and Hangfire id is dropped even when loading arguments or
                // executing throws.
                this.jobMonitoring.SetRunningJobId(jobId, performContext.BackgroundJob.Id);
                // Run parameters arrive either inline or as a stored record id; an inline value
                // wins and the stored record is then not read.
                if (jobRunParams == null && !string.IsNullOrEmpty(jobParamsId))
                {
                    jobRunParams = await this.jobArguments.GetAsync(jobParamsId, true);

                    // A missing stored record is not fatal: the job goes on with null parameters,
                    // which the later steps treat as a run without arguments.
                    if(jobRunParams == null)
                    {
                        this.logger.Warn($"Unable to retrieve job params {jobParamsId} Job id: {jobId}");
                    }
                }

                await this.ExecuteJobAsync(jobId, traitsName, jobRunParams, performContext, cancellationToken);
            }
            catch (Exception ex)
            {
                this.logger.Error("Job executor failed", ex);
            }
            finally
            {
                this.jobMonitoring.RemoveRunningJobId(jobId, performContext.BackgroundJob.Id);
            }
        }

        private async Task ExecuteJobAsync(
            string jobId,
            string traitsName, 
            JobRunParams jobRunParams, 
            PerformContext performContext, 
            CancellationToken cancellationToken)
        {
            //remove previous execution job context
            this.executionContextService.Remove();
            //set logger context
            this.loggerContext.SetName("JM_" + jobId);

            // This lookup sits outside the try block below, so an exception here is only logged by
            // ExecuteAsync and no failed status is written for the job.
            var jobManager = this.jobManagerFactory.Get(traitsName);
            JobContext jobContext = null;

            // jobStartedTime marks when this background job began and drives the half-run-time
            // requeue check; firstRunStartedTime is replaced on a restart so that a chain of
            // requeues keeps the start time of the very first run.
            var jobStartedTime = DateTime.UtcNow;
            var firstRunStartedTime = DateTime.UtcNow;

            try
            {
                //continue restarted job
                if (jobRunParams?.Args is Restartargs restartArgs)
                {
                    this.logger.Warn($"Restarted job {jobId}. Last start time: {restartArgs.LastStartTime} First start time: {restartArgs.FirstStartTime} NativeId: {restartArgs.LastNativeJobId}");
                    // A restarted run first waits until the Hangfire job it replaced is no longer
                    // listed for this job, so the two never run actions at the same time.
                    await this.WaitForJobCompletionAsync(jobManager, jobId, restartArgs.LastNativeJobId, cancellationToken);
                    firstRunStartedTime = restartArgs.FirstStartTime;
                }

                var currentRule = await jobManager.Traits.GetRuleAsync(jobId);

                //synchronize run mode
                var runMode = this.GetJobRunMode(currentRule, performContext, jobRunParams);

                // verify the job is not started manually
                if (!currentRule.Get<string>("masterJobId").IsEmpty() && runMode != ruleRunMode.system)
                {
                    this.logger.Warn($"JM: servant job started not in system mode: {runMode}");
                    return;
                }

                // license check
                if (!await IsLicensedAsync(currentRule, runMode))
                {
                    return;
                }

                // Counts completed passes of the loop below; it is still zero while the first pass
                // runs and is increased only at the end of each pass.
                int executionCount = 0;

                while (true)
                {
                    this.logger.Info($"Starting job {jobId}. Name: {currentRule.GetObjectName()} Run: {executionCount} Native Id: {performContext.BackgroundJob.Id}");

                    // Checked on every pass because the rule is read again after each run; the
                    // exception goes to the catch block, where UpdateFailedJobAsync records the
                    // job as cancelled instead of failed.
                    if (currentRule.disabled)
                    {
                        throw new JobsDisabledException(currentRule.name);
                    }

                    // if rule execution tooks half max run time retry execution in new thread
                    if (executionCount > 0 && (DateTime.UtcNow - jobStartedTime > (Timeouts.MaxJobRunTime / 2d)))
                    {
                        this.logger.Warn($"Requeuing job {jobId}. Name: {currentRule.GetObjectName()} Run: {executionCount} Native Id: {performContext.BackgroundJob.Id} Started: {jobStartedTime}");
                        // The loop ends right after requeueing, so none of the completion or
                        // delete steps below run for this background job.
                        await this.RequeueJobAsync(jobManager, jobId, jobStartedTime, firstRunStartedTime, performContext, runMode);
                        break;
                    }
                    
                    if (!currentRule.concurrentRunsAllowed)
                    {
                        // Runs on each pass, so a rival that appears between retries of a
                        // continuous job also stops this run.
                        this.CheckRivals(currentRule, performContext);
                    }

                    // The previous context is passed on, though the reuse decision itself is made
                    // by GetReusableInstanceAsync from the stored run history.
                    jobContext = await this.CreateJobContextAsync(
                        jobManager,
                        currentRule,
                        runMode,
                        jobRunParams,
                        cancellationToken,
                        performContext,
                        jobContext);

                    // On the first pass this sets the started time and a result of none; see
                    // UpdateRunningJobAsync for the later passes.
                    await this.UpdateRunningJobAsync(jobManager, jobContext, executionCount);

                    //log start of the job
                    await jobManager.Traits.Messages.LogJobStartAsync(jobContext);

                    await this.ExecuteActionsAsync(jobContext);
                    
                    await this.CompleteInstanceAsync(jobContext);

                    await this.RunServantJobsAsync(jobManager, jobContext);

                    // get the job rule that might has been changed during the execution
                    currentRule = await jobManager.Traits.GetRuleAsync(jobId);
                    // check if the job needs retry
                    RetryReason retryReason = await this.CheckRetryConditionsAsync(jobContext, currentRule);
                    // Cancellation wins over any retry reason, so a cancelled background job
                    // completes normally instead of looping.
                    bool continueExecution = retryReason != RetryReason.None && !cancellationToken.IsCancellationRequested;

                    //log termination of the job
                    await jobManager.Traits.Messages.LogJobStopAsync(jobContext, jobContext, null);

                    if (continueExecution)
                    {
                        // The configured delay is in seconds; a positive value takes priority over
                        // the growing idle delay used for reusable runs.
                        var executionDelay = currentRule.GetExecutionDelay();

                        if (executionDelay > 0)
                        {
                            await this.ConfiguredRunDelayAsync(jobContext, executionDelay);
                        }
                        else if(jobContext.IsReusable)
                        {
                            await this.IdleRunDelayAsync(jobContext, executionCount);
                        }

                        // Passing the result also writes the stopped time of the instance just
                        // completed, while the job stays in the running state for the next pass.
                        await this.UpdateRunningJobAsync(jobManager, jobContext, executionCount, jobContext.ExecutionResult);
                        this.logger.Info($"Restarting job {jobContext.JobId} ({jobContext.Name})");
                    }
                    else
                    {
                        //check delete on completion
                        if (currentRule.deleteOnCompletion)
                        {
                            await jobManager.Traits.DeleteAsync(jobContext.JobId);
                        }
                        else
                        {
                            // The stopped time set by CompleteInstanceAsync becomes the job's
                            // completion time; if it is null, UpdateCompletedJobAsync uses the
                            // current time.
                            await this.UpdateCompletedJobAsync(jobManager, jobContext.JobId, jobContext.JobInstance.stoppedDateTime, jobContext.ExecutionResult);
                        }
                        this.logger.Info($"Completing job {jobId}. Name: {currentRule.GetObjectName()} Run: {executionCount} Native Id: {performContext.BackgroundJob.Id}");
                        break;
                    }

                    executionCount++;
                }
            }
            catch (Exception ex)
            {
                // jobContext is null when the failure happened before the first context was built,
                // for example a disabled rule or a rival found on the first pass.
                await jobManager.Traits.Messages.LogJobStopAsync(jobContext, jobContext, ex);
                await this.UpdateFailedJobAsync(jobManager, jobId, jobContext, ex);

                this.logger.Error($"Job {jobId} failed to execute", ex);
            }
        }

        /// <summary>
        /// Builds the context for one pass: it settles the run mode for this pass, applies run
        /// arguments to the action configs, picks or creates the execution record and its action
        /// records, and publishes their ids to the job data service under the Hangfire id.
        /// </summary>
        private async Task<JobContext> CreateJobContextAsync( 
            IJobManager jobMgr,
            rule jobItem,
            ruleRunMode runMode,
            JobRunParams jobRunParams,
            CancellationToken cancellationToken,
            PerformContext performContext,
            JobContext previousJobContext)
        {
            string nativeJobId = performContext.BackgroundJob.Id;

            // On a restart the arguments are Restartargs carrying timing data, not action
            // arguments, so they must neither change the run mode nor be applied to the actions.
            bool isRestart = jobRunParams?.Args is Restartargs;
            // update the run mode of a manually started job
            if (jobRunParams != null)
            {
                // runMode is a copy here, so these changes affect only this context and not the
                // mode kept by ExecuteJobAsync. For example, parameters without a RunMode on a
                // Hangfire id whose history is scheduled turn a scheduled run into manual, while a
                // requeued run keeps scheduled.
                if (jobRunParams.Verification)
                {
                    runMode = ruleRunMode.verification;
                }
                else if (runMode == ruleRunMode.scheduled && !isRestart)
                {
                    runMode = ruleRunMode.manual;
                }
            }            

            var execRecords = new RuleExecutionRecords
            {
                ActionConfigs = jobItem.actions
            };

            // update actions parameters based on Args
            if(!isRestart) // restart handled in ResetInstanceAsync()
            {
                if (jobRunParams?.Args != null && !jobRunParams.Args.IsEmpty())
                {
                    this.UpdateActionParameters(jobItem.actions, jobRunParams.Args);
                }
            }

            // Reuse is only tried when idle runs should not leave their own history record and no
            // instance id was requested.
            bool trackIdleRunHistory = jobItem.trackIdleRunHistory;

            var masterRuleId = jobItem.Get<string>("masterJobId");
            // try to reuse previous instance data or create a new one
            if (runMode == ruleRunMode.continuous
                || runMode == ruleRunMode.scheduled 
                || !masterRuleId.IsEmpty())
            {
                // don't create an idle run history record
                if(!trackIdleRunHistory)
                {
                    if(string.IsNullOrEmpty(jobRunParams?.InstanceId))
                    {
                        // try get previous execution data
                        var r = await this.GetReusableInstanceAsync(jobMgr, jobItem, previousJobContext);

                        if (r != null)
                        {
                            execRecords.RuleRecord = r;
                            // Clearing the action records means that if ResetInstanceAsync returns
                            // null, the reused record is kept and fresh action records are created
                            // for it further down.
                            execRecords.ActionRecords = null;

                            var newDataRecord = await jobMgr.Traits.ResetInstanceAsync(execRecords, runMode, nativeJobId);

                            if (newDataRecord != null)
                            {
                                execRecords = newDataRecord;
                            }
                        }
                    }
                }
            }

            // create new instance
            if (execRecords.RuleRecord == null)
            {
                var er = await this.CreateJobInstanceAsync(jobMgr, jobItem, nativeJobId, jobRunParams, runMode);
                execRecords.RuleRecord = er;
            }

            if (execRecords.ActionRecords == null)
            {
                var ar = await jobMgr.Traits.CreateActionsAsync(execRecords.RuleRecord.id, runMode, jobRunParams, jobItem.actions);
                execRecords.ActionRecords = ar?.ToArray();
            }

            // store job instance data in monitoring
            this.dataService.SetJobData(nativeJobId, JobDataKey.JobActions, execRecords.ActionRecords.Select(item => item.id).ToArray());
            this.dataService.SetJobData(nativeJobId, JobDataKey.JobInstanceId, execRecords.RuleRecord.id);
            this.dataService.SetJobData(nativeJobId, JobDataKey.JobId, jobItem.id);            

            // The token is built from the job id, the master job id, the monitoring services and
            // the Hangfire context together with the host token.
            var ct = new JobCancellationToken(
                logger,
                jobItem.id,
                masterRuleId,
                dataService,
                jobMonitoring,
                performContext,
                cancellationToken);

            // the jobmanager is injected in the JobContext to allow tests use injected context object
            return new JobContext(
                dataService, 
                ct, 
                notificationService, 
                jobItem, 
                execRecords, 
                jobRunParams, 
                workflowFactory, 
                variablesFactory,
                jobMgr);
        }

        /// <summary>
        /// Returns the latest execution record when the next run may write into it instead of
        /// adding history, or null when a new record is needed. Only the two latest runs are read,
        /// newest first.
        /// </summary>
        private async Task<executionRecord> GetReusableInstanceAsync(
            IJobManager jobMgr,
            rule jobItem,
            JobContext previousJobContext)
        {
            var executions = await jobMgr.Traits.GetLastRunsAsync(jobItem.id, 2);

            if (executions == null || !executions.Any())
            {
                return null;
            }

            var runs = executions
                .OrderByDescending(a => a.startedDateTime)
                .ToArray();

            executionRecord lastRun = runs.FirstOrDefault();

            if(!JobExtension.IsReusable(lastRun))
            {
                return null;
            }

            // if last and previous records are nominal and recur with the same errors's text then we won't create
            // another execution history record
            var prevExecution = runs.LastOrDefault(); 
            // A warning run is reused only when both latest runs are warnings with the same
            // non-empty error messages. For example, last run messages {A} and previous {A} give
            // reuse; previous {} or {B}, or only one run on record, give null. The message sets
            // are compared with SequenceEqual, in the order the sets enumerate them.
            if (lastRun.executionResult == executionResult.warning)
            {
                if (runs.Length != 2 || prevExecution?.executionResult != executionResult.warning)
                {
                    return null;
                }

                var lastRunErrorsText = lastRun.GetJobInstanceErrors()?.Select(a => a.message).ToHashSet();
                var prevRunErrorsText = (prevExecution).GetJobInstanceErrors()?.Select(a => a.message).ToHashSet();

                if (lastRunErrorsText?.Any() != true
                    || prevRunErrorsText?.Any() != true
                    || !lastRunErrorsText.SequenceEqual(prevRunErrorsText))
                {
                    this.logger.Debug($"JM: Leaving idle execution history record for instance {lastRun}");
                    return null;
                }
            }

            // Any reusable run that is not a warning is returned without looking at the earlier
            // run.
            return lastRun;
        }

        /// <summary>
        /// Only scheduled runs are checked: they are refused when the license for the rule's object
        /// type lists a disabled element matching schedule. Other run modes, a rule with no type,
        /// and a null license result are all allowed.
        /// </summary>
        private async Task<bool> IsLicensedAsync(
            rule jobItem,
            ruleRunMode runMode)
        {
            // require schedule extension for scheduled runs
            if (runMode == ruleRunMode.scheduled)
            {
                var jobType = jobItem?.GetObjectType();

                if (!jobType.IsEmpty())
                {
                    var license = await this.licenseCheck.CheckTypeAsync(jobType);
                    if (license?.DisabledElements?.Any(a => a.Is("schedule")) == true)
                    {
                        this.logger.Warn($"Execution of {jobType} is disabled due to license restrictions. Run mode: {runMode}");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Hands the job to a new background job started through the job manager. The Restartargs
        /// let the new run wait for this Hangfire job to end and keep the first start time, and the
        /// explicit run mode is taken as is by GetJobRunMode.
        /// </summary>
        private async Task RequeueJobAsync(
            IJobManager jobMgr, 
            string jobId, 
            DateTime lastStartTime,
            DateTime firstStartTime,
            PerformContext performContext,
            ruleRunMode runMode)
        {
            // stop the native job so it does not refresh the monitoring service, otherwise the job will still be listed as running.
            backgroundJobs.Stop(performContext.BackgroundJob.Id);

            // do not update the failure status yet, but remove the running instance
            await this.UpdateCompletedJobAsync(jobMgr, jobId, null, null);

            var args = new Restartargs
            {
                FirstStartTime = firstStartTime,
                LastStartTime = lastStartTime,
                LastNativeJobId = performContext.BackgroundJob.Id
            };

            await jobMgr.ExecuteJobAsync(jobId, new JobRunParams { Args = args, RunMode = runMode });
        }

        /// <summary>
        /// Servants start only after a success or warning. Each is started in system mode, which is
        /// the one mode the servant check in ExecuteJobAsync accepts; a servant that fails to start
        /// is logged and the rest are still started.
        /// </summary>
        private async Task RunServantJobsAsync(IJobManager jobMgr, JobContext jobContext)
        {
            if (jobContext.ExecutionResult != executionResult.success
                && jobContext.ExecutionResult != executionResult.warning)
            {
                return;
            }

            var servantIds = await jobMgr.Traits.GetServantRulesAsync(jobContext.JobId);

            if (servantIds != null && servantIds.Any())
            {
                foreach (var servantId in servantIds)
                {
                    try
                    {
                        await jobMgr.ExecuteJobAsync(servantId, new JobRunParams { RunMode = ruleRunMode.system });
                        this.logger.Info($"Servant job {servantId} has been started");
                    }
                    catch (Exception ex)
                    {
                        this.logger.Warn($"Failed to start servant job {servantId}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// The own Hangfire id is left out of the list, so only other background jobs for the same
        /// rule count as rivals. The exception is one that UpdateFailedJobAsync treats as a start
        /// failure and does not write to the job status.
        /// </summary>
        private void CheckRivals(rule jobItem, PerformContext performContext)
        {
            var nativeJobId = performContext.BackgroundJob.Id;

            // check if another same job instances are running under the same traits
            var runningIds = this.jobMonitoring.GetRunningIds(jobItem.id)
                    .Where(item => item != nativeJobId);

            if (runningIds.Any())
            {
                this.logger.Warn($@"Another instance of the job '{jobItem.id}' is already running. Native Ids: {String.Join(", ", runningIds)}");
                throw new JobAlreadyRunningException(jobItem.name);
            }
        }

        /// <summary>
        /// Creates a new execution record and links each object named in the run parameters to it.
        /// A failed link is logged and skipped, so one bad object never stops the job.
        /// </summary>
        private async Task<executionRecord> CreateJobInstanceAsync(
            IJobManager jobMgr, 
            rule jobItem,
            string nativeJobId, 
            JobRunParams jobRunParams, 
            ruleRunMode runMode)
        {
            var er = await jobMgr.Traits.CreateInstanceAsync(jobItem.id, nativeJobId, runMode, jobRunParams);

            // link execution record to passed objects
            if (jobRunParams?.LinkedObjects?.Any() == true)
            {
                foreach (var objectId in jobRunParams.LinkedObjects)
                {
                    try
                    {
                        await this.requestService.LinkAsync(objectId, er.GetObjectPath(), ExecutionFlow.Concurent);
                    }
                    catch(Exception ex)
                    {
                        this.logger.Warn($"Failed to link {objectId} to {er.GetObjectName()}", ex);
                    }
                }
            }

            return er;
        }

        /// <summary>
        /// Sets the job to running. First pass without a result: started time of the instance, no
        /// stopped time, result none. First pass with a result (before a retry): started and
        /// stopped times and that result. Later passes: no started time, and the stopped time and
        /// result only if a result is given.
        /// </summary>
        private async Task UpdateRunningJobAsync(
            IJobManager jobManager, 
            JobContext jobContext, 
            int executionCount,
            executionResult? result = null)
        {
            var startedTime = executionCount == 0 ? jobContext.JobInstance.startedDateTime : default(DateTime?);
            var stoppedTime = result == null ? default(DateTime?) : jobContext.JobInstance.stoppedDateTime;

            if(result == null && executionCount == 0)
            {
                result = executionResult.none;
            }

            await jobManager.Traits.UpdateJobAsync(
                jobContext.JobId,
                jobContext.JobInstanceId,
                startedTime,
                stoppedTime,
                executionState.running,
                result);
        }

        /// <summary>
        /// Sets the job idle; errors are logged and not rethrown so a failed status write cannot
        /// turn a completed run into a failed one.
        /// </summary>
        private async Task UpdateCompletedJobAsync(
            IJobManager jobManager,
            string jobId,
            DateTime? lastCompletionTime,
            executionResult? result)
        {
            try
            {
                await jobManager.Traits.UpdateJobAsync(
                    jobId,
                    null,
                    null,
                    lastCompletionTime ?? DateTime.UtcNow,
                    executionState.idle,
                    result);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to update completed job " + jobId, ex);
            }
        }

        /// <summary>
        /// Records a failed run. JobsDisabledException leads to a cancelled result and cancels the
        /// instance without attaching the exception; any other exception gives a failure result.
        /// </summary>
        private async Task UpdateFailedJobAsync(
            IJobManager jobManager,
            string jobId, 
            JobContext context,
            Exception jobFailure)
        {
            // don't bother updating db status in "Job already running" exception
            if(jobFailure is JobAlreadyRunningException)
            {
                this.logger.Warn($"Job {jobId} start failed: {jobFailure.Message}");
                return;
            }

            bool disabled = jobFailure is JobsDisabledException;

            try
            {   
                // update execution record status only if associated with specific job execution,
                // for example it al major exceptions will not be related to particular job instance
                if (context?.JobInstanceId != null)
                {
                    // The instance is cancelled only when the latest run is still running and is
                    // the same record as this context, so an older or already finished record is
                    // never touched.
                    var instanceRec = await jobManager.Traits.GetLastRunAsync(jobId, false);

                    if (instanceRec != null
                        && instanceRec.executionState == executionState.running
                        && context.JobInstanceId.IsIdEqual(instanceRec.id))
                    {
                        await jobManager.Traits.CancelInstanceAsync(instanceRec.id, false, disabled? null : jobFailure);
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error("Failed to update completed job " + jobId, ex);
            }

            // update job status
            try
            {
                await jobManager.Traits.UpdateJobAsync(
                    jobId,
                    null,
                    null,
                    DateTime.UtcNow, 
                    executionState.idle,
                    disabled ? executionResult.cancelled: executionResult.failure);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to update completed job " + jobId, ex);
            }
        }

        /// <summary>
        /// Polls every second, for at most ten minutes, until the given Hangfire id is no longer
        /// listed for the job. On timeout it throws JobAlreadyRunningException, which leaves the
        /// job status untouched; a cancellation throws instead and is recorded as a failure.
        /// </summary>
        private async Task WaitForJobCompletionAsync(
           IJobManager jobManager,
           string jobId, 
           string nativeJobId, 
           CancellationToken cancellationToken)
        {
            TimeSpan waitSpan = TimeSpan.FromMinutes(10);
            var delaySpan = TimeSpan.FromSeconds(1);
            DateTime started = DateTime.UtcNow;

            while (DateTime.UtcNow - started < waitSpan)
            {
                if (!jobManager.GetNativeJobIds(jobId).Any(item => item == nativeJobId))
                {
                    return;
                }
                this.logger.Debug($@"Another instance of the job '{jobId}' is still running. Native Id: {nativeJobId}");

                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(delaySpan);
            }

            throw new JobAlreadyRunningException(jobId);
        }

        /// <summary>
        /// Runs the workflow one action at a time until it returns no report, passing each report
        /// to the context before the next action starts, and then completes the context.
        /// </summary>
        private async Task ExecuteActionsAsync(
            JobContext jobContext)
        { 
            ExecutionReport report;

            while(true)
            {
                report = await jobContext.Workflow.RunNextAsync();

                if (report == null)
                {
                    break;
                }

                jobContext.ReportActionResult(report);
            }
            await jobContext.CompleteAsync();
        }

        /// <summary>
        /// Only None versus any other reason matters to the caller. Cancelled runs, a missing or
        /// disabled rule and non-continuous rules never retry; a failed continuous run retries
        /// unless HandleContinuousFailureAsync stops it.
        /// </summary>
        private async Task<RetryReason> CheckRetryConditionsAsync(
            JobContext jobContext,
            rule currentRule)
        {
            if ((jobContext.ExecutionResult == executionResult.cancelled) || (currentRule == null))
            {
                return RetryReason.None;
            }

            if (!currentRule.IsContinuousJob() || currentRule.disabled)
            {
                return RetryReason.None;
            }

            if (currentRule.IsContinuousJob() && jobContext.ExecutionResult == executionResult.failure)
            {
                this.logger.Warn($"Continuous job failed {jobContext.Name} ({jobContext.JobId}:{jobContext.JobInstanceId}) Period: {this.jobSettings.ContinuousJobsRetryPeriod} Delay: {this.jobSettings.ContinuousJobsRetryDelay}");

                if (await this.HandleContinuousFailureAsync(jobContext))
                {
                    return RetryReason.None;
                }
            }

            // IdleContinuous marks a retry whose context is reusable, Continuous any other retry.
            return currentRule.IsContinuousJob() && jobContext.IsReusable ?
                    RetryReason.IdleContinuous:
                    RetryReason.Continuous;
        }

        /// <summary>
        /// Returns true when the failed continuous run must stop (its instance is then cancelled),
        /// false when it should be retried after the configured delay.
        /// </summary>
        private async Task<bool> HandleContinuousFailureAsync(JobContext jobContext)
        {
            this.logger.Warn($"Continuous job failed {jobContext.Name} ({jobContext.JobId}:{jobContext.JobInstanceId}) Period: {this.jobSettings.ContinuousJobsRetryPeriod} Delay: {this.jobSettings.ContinuousJobsRetryDelay}");

            // stop the execution if there is no retries configured
            if (this.jobSettings.ContinuousJobsRetryPeriod <= 0)
            {
                await jobContext.ReportPostExecutionMessagesAsync(Messages.Job_ContinuousJobCancelledNoRetries, severity.error);
                await jobContext.JobMgr.Traits.CancelInstanceAsync(jobContext.JobInstanceId, false);
                return true;
            }

            // the time before which continuous executions are considered errors
            var failStartTime = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(this.jobSettings.ContinuousJobsRetryPeriod));

            var executions = await jobContext.JobMgr.Traits.GetLastRunsAsync(jobContext.JobId, -1);

            int retryCount = 0;
            // Walks back through the latest run of a failure streak: only consecutive failed
            // continuous runs count, and the streak is taken to start at the record whose
            // executionCount is 1.
            var instances = executions?.OrderByDescending(a => a.startedDateTime);

            foreach (var exec in instances)
            {
                // break at first consistent instance
                if (exec.executionResult != executionResult.failure
                    || exec.runMode != ruleRunMode.continuous)
                {
                    break;
                }

                retryCount++;

                if (exec.executionCount != 1)
                {
                    continue; // the first record should contain execution count == 1, all retries have larger counters
                }

                // For example, with a 60 minute period, a streak whose first run stopped 90
                // minutes ago is cancelled with the streak length in the message; one that stopped
                // 30 minutes ago is retried.
                if (exec.stoppedDateTime < failStartTime) // first execution is too far in the past
                {
                    await jobContext.ReportPostExecutionMessagesAsync(string.Format(Messages.Job_ContinuousJobCancelled, retryCount), severity.error);
                    await jobContext.JobMgr.Traits.CancelInstanceAsync(jobContext.JobInstanceId, false);
                    return true;
                }

                break;
            }

            // A zero delay still posts the retry message; a negative delay skips both the message
            // and the wait.
            if (this.jobSettings.ContinuousJobsRetryDelay >= 0)
            {
                var delay = TimeSpan.FromMinutes(this.jobSettings.ContinuousJobsRetryDelay);

                try
                {
                    this.logger.Info($"Delaying failed continuous execution for {delay}. Job instance: {jobContext.JobInstanceId}");

                    await jobContext.ReportPostExecutionMessagesAsync(
                        string.Format(Messages.Job_ContinuousJobFailureRetry, this.jobSettings.ContinuousJobsRetryDelay, Math.Max(1, retryCount)),
                        severity.error);

                    await Task.Delay(delay, jobContext.CancellationToken);
                }
                catch (Exception ex)
                {
                    this.logger.Info($"An error occurred while handling failed continuous execution", ex);

                    // Only a cancelled job stops here; any other error while waiting or reporting
                    // is logged and the run is still retried.
                    if (jobContext.IsCancellationRequested)
                    {
                        await jobContext.JobMgr.Traits.CancelInstanceAsync(jobContext.JobInstanceId, false);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Order of precedence: an explicit run mode in the parameters, then continuous for
        /// continuous rules, then scheduled when the run history of this Hangfire id holds a
        /// scheduled entry, else manual.
        /// </summary>
        private ruleRunMode GetJobRunMode(
            rule jobItem,
            PerformContext performContext,
            JobRunParams jobRunParams)
        {
            // calculate run mode

            if (jobRunParams != null)
            {
                if (jobRunParams.RunMode.HasValue)
                {
                    return jobRunParams.RunMode.Value;
                }
            }

            if (jobItem.IsContinuousJob())
            {
                // continuous job
                return ruleRunMode.continuous;
            }

            var nativeJobId = performContext.BackgroundJob.Id;

            var runHistory = this.jobMonitoring.GetNativeRunHistory(nativeJobId);
            if (runHistory != null)
            {
                bool skippingExecution = runHistory.Any(a => a.RunMode == ruleRunMode.scheduled);
                if (skippingExecution)
                {
                    return ruleRunMode.scheduled;
                }
            }

            return  ruleRunMode.manual;
        }

        /// <summary>
        /// True once the host has begun stopping or has stopped.
        /// </summary>
        private bool IsShuttindDown()
        {
            return this.applicationLifetime.ApplicationStopping.IsCancellationRequested 
                || this.applicationLifetime.ApplicationStopped.IsCancellationRequested;
        }

        private void UpdateActionParameters(actionConfig[] actions, GraphObject args)
        {
            this.actionArguments.UpdateActions(actions, args);
        }

        /// <summary>
        /// Writes the final state of the instance and keeps the returned record, whose stopped time
        /// later feeds the job status updates.
        /// </summary>
        private async Task CompleteInstanceAsync(JobContext jobContext)
        {
            executionResult actualResult = jobContext.ExecutionResult;
            actionResult[] results = jobContext.ActionResults;

            // fix execution result if requeued by timeout
            if(actualResult == executionResult.cancelled)
            {
                // A cancellation caused by the host shutting down is recorded as success, so the
                // run is not reported as cancelled.
                if (this.IsShuttindDown())
                {
                    actualResult = executionResult.success;
                }
                else
                {
                    // When actions ran without errors, the last action gets a cancellation error
                    // so the record shows why the run ended; if some action already has errors,
                    // nothing is added.
                    if (results != null && results.Any() == true
                        && !results.Any(a => a.errors?.Any() == true))
                    {
                        results.Last().errors = JobExtension.CreateCancellationError();
                    }
                }
            }

            jobContext.JobInstance = await jobContext.JobMgr.Traits.CompleteInstanceAsync(
                jobContext.Rule, 
                jobContext.JobInstance, 
                actualResult, 
                results, 
                jobContext.IdleRun,
                jobContext.IsReusable);
        }

        /// <summary>
        /// Converts seconds to milliseconds, for example 5 seconds becomes a 5000 ms wait; zero
        /// means no wait.
        /// </summary>
        private Task ConfiguredRunDelayAsync(JobContext jobContext, int delaySeconds)
        {
            if (delaySeconds != 0)
            {
                this.logger.Debug($"Configured execution delay for {TimeSpan.FromSeconds(delaySeconds)}. Job instance: {jobContext.JobInstanceId}");
                return this.ExecutionDelayAsync(jobContext, delaySeconds * 1000);
            }

            return Task.CompletedTask;
        }

        private Task IdleRunDelayAsync(JobContext jobContext, int executionCount)
        {
            // The Fibonacci index grows with each pass and is capped at 10, so from the tenth pass
            // on (executionCount 9 and above) the idle delay stops growing; it is scaled by 100
            // ms.
            var delayMillisec = MathExtension.GetFibonacciNumber(Math.Min(executionCount + 1, 10)) * 100;

            if (delayMillisec != 0)
            {
                this.logger.Debug($"Delaying idle run execution for {TimeSpan.FromMilliseconds(delayMillisec)}. Job instance: {jobContext.JobInstanceId}");
                return this.ExecutionDelayAsync(jobContext, delayMillisec);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// A cancelled or failed wait is logged and swallowed, so the retry loop in ExecuteJobAsync
        /// moves on to its next pass instead of failing.
        /// </summary>
        private async Task ExecutionDelayAsync(JobContext jobContext, int delayMsec)
        {
            try
            {
                await Task.Delay(delayMsec, jobContext.CancellationToken);
            }
            catch (Exception ex)
            {
                this.logger.Info("Execution delay aborted: " + ex.Message);
            }
        }
    }
}
