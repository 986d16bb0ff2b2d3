using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;


namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    /// A container for atomic action's <see cref="ActionContext"/>.
    /// </summary>
    public class JobContext : IJobContext, IJobExecutionResult
    {
        private readonly IJobDataService dataService;
        private readonly List<ExecutionReport> executionReports;
        private readonly ICancellationToken cancellationToken;
        private readonly IJobNotificationService notificationService;

        public JobContext(IJobDataService dataService,
            ICancellationToken cancellationToken,
            IJobNotificationService notificationService,
            Schema.Contracts.Models.Jobs.rule rule,
            RuleExecutionRecords records, JobRunParams jobRunParams,
            IFactory<IActionsWorkflow> workflowFactory,
            IFactory<IVariables> variablesFactory,
            IJobManager jobManager
        )
        {
            this.dataService = dataService;
            this.notificationService = notificationService;
            this.cancellationToken = cancellationToken;

            RuntimeVariables = variablesFactory.GetInstance();
            PublicVariables = variablesFactory.GetInstance();

            Args = jobRunParams?.Args;
            TargetObject = jobRunParams?.TargetObject;
            JobInstance = records.RuleRecord;
            JobMgr = jobManager;
            Rule = rule;
            this.executionReports = new List<ExecutionReport>();
            // The workflow receives this context while the constructor is still running. Fields
            // assigned after this line are not yet set if the factory reads them.
            this.Workflow = workflowFactory.CreateInstance(this, records);
            this.IsContinuous = JobInstance.runMode == ruleRunMode.continuous;
            this.Verification = jobRunParams?.Verification ?? false;
            // The last dot-separated segment of the job type, pascalized, becomes the public
            // variable name for the rule. If JobType is null, the key passed to Set is null.
            var jobType = jobManager.Traits.JobType?.Split(".").LastOrDefault()?.Pascalize();

            PublicVariables.Set(jobType, rule);
            PublicVariables.Set("ExecutionHistoryItem", JobInstance);
        }

        public string JobInstanceId => JobInstance.id;

        /// <summary>
        /// rule object 
        /// </summary>
        public Schema.Contracts.Models.Jobs.rule Rule { get; }


        /// <summary>
        /// Id of the rule
        /// </summary>
        public string JobId => JobInstance.sourceRuleId;
        /// <summary>
        /// Id of the master rule
        /// </summary>
        public string MasterRuleId => Rule?.Get<string>("masterJobId");

        /// <summary>
        /// Id of any native unit that the job will work on. Example: host id
        /// </summary>
        public GraphObject Args { get; private set; }
        /// <summary>
        /// Id of any Cyverex unit that the job will work on. Example: hostEntity id
        /// </summary>
        public GraphObject TargetObject { get; }

        public bool Verification { get; }
        /// <summary>
        /// Get the workflow action configs
        /// </summary>
        public IEnumerable<actionConfig> ActionConfigs => this.Workflow.ActionConfigs;

        public IEnumerable<T> GetActionResults<T>()
            where T : actionResult
        {
            // The result is materialized, so later reports added to the context do not appear in
            // an array already returned.
            return this.executionReports.Select(item => item.ActionResult).OfType<T>().ToArray();
        }

        public T GetActionResult<T>()
            where T : actionResult
        {
            var results = this.executionReports.Select(item => item.ActionResult).OfType<T>();

            // This returns the first report whose result is of type T, in report order, or null if
            // none match.
            return results?.FirstOrDefault();
        }

        /// <summary>
        /// A collection of completed actions <see cref="IActionDescriptor"/>
        /// </summary>
        public IEnumerable<IJobActionContext> CompletedActions => this.Actions
            .Where(a => a.ExecutionResult != executionResult.none).ToArray();

        /// <summary>
        /// A collection of the workflow's action contexts
        /// </summary>
        public IEnumerable<IJobActionContext> Actions => this.Workflow.ActionContexts;
        internal IActionsWorkflow Workflow { get; }

        public async Task UpdateActionParametersAsync(ruleParameters updateArgs)
        {
            // Only a non-null, empty update is skipped. A null update still rebuilds the
            // parameters from Args.
            if (updateArgs?.IsEmpty() ?? false)
                return;

            // The new parameters are merged in order, initial Args first, then the update, so
            // update values take precedence where keys overlap.
            var actionParams = new GraphObject();
            // copy the initial args
            if (Args != null)
                actionParams.Merge(Args, true);
            // add the args from the command
            actionParams.Merge(updateArgs, true);

            await this.Workflow.UpdateActionParametersAsync(actionParams);

            // Args is replaced only after the workflow accepts the new parameters. If that call
            // throws, the previous Args is kept.
            this.Args = actionParams;
        }
        /// <summary>
        /// Job level variable container that can be used to pass data between the actions
        /// </summary>
        public IVariables RuntimeVariables { get; }

        /// <summary>
        /// Public variable container that can be used to pass data between the actions
        /// </summary>
        public IVariables PublicVariables { get; }

        /// <summary>
        /// Local working path for execution metafiles
        /// </summary>
        internal string ExecutionPath { get; }

        /// <summary>
        /// Native identification to the job
        /// </summary>
        internal string NativeJobId => this.JobInstance.originalId;

        internal JobRunParams RunParams { get; }

        internal IJobManager JobMgr { get; }

        /// <summary>
        /// Cyverex exposed identification to the job 
        /// </summary>
        public Schema.Contracts.Models.Jobs.executionRecord JobInstance { get; set; }

        /// <summary>
        /// Job's common and friendly name
        /// </summary>
        public string Name => this.JobInstance.name;

        internal CancellationToken CancellationToken => cancellationToken.Handle;

        internal bool IsCancellationRequested => cancellationToken.IsCancellationRequested();

        public void ThrowIfCancellationRequested()
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Job level execution state
        /// </summary>
        public executionResult ExecutionResult
        {
            get
            {
                // Precedence is Aborted, then Failed, then Warning, then Success. With no reports
                // and no cancellation, the result is Success.
                var result = executionResult.success;
                // A cancellation request makes the job Aborted even if no action reported an
                // abort.
                if (this.executionReports.Any(item => item.ExecutionResult == executionResult.cancelled)
                    || cancellationToken.IsCancellationRequested())
                {
                    result = executionResult.cancelled;
                }
                else if (this.executionReports.Any(item => item.ExecutionResult == executionResult.failure))
                {
                    result = executionResult.failure;
                }
                else if (this.executionReports.Any(item => item.ExecutionResult == executionResult.warning))
                {
                    result = executionResult.warning;
                }
                return result;
            }
        }

        /// <summary>
        /// A non-critical failure still makes ExecutionResult Failed, but it does not set this
        /// flag.
        /// </summary>
        public bool IsAnyCriticalFailed => this.executionReports
            .Any(item => item.ExecutionResult == executionResult.failure && item.Critical);

        /// <summary>
        /// Action results that are produced by the execution
        /// </summary>
        internal actionResult[] ActionResults => this.executionReports.Select(item => item.ActionResult).ToArray();
        internal performanceCounterData[] PerformanceCounters
        {
            get
            {
                // Counters from every report are folded together one report at a time. With no
                // reports, the result is an empty array.
                var result = Array.Empty<performanceCounterData>().AsEnumerable();
                foreach (var execAction in this.executionReports)
                {
                    result = result.MergeCounters(execAction.PerformanceCounters);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Idle run flag
        /// </summary>
        internal bool IdleRun => this.executionReports.All(item => item.ActionResult.idleRun);

        internal bool IsExecutionAborted => this.executionReports.Any(item => item.ActionResult.ruleExecutionAborted);

        /// <summary>
        /// TRUE is the job are planned to be repeated until been canceled by the user
        /// </summary>
        public bool IsContinuous { get; }

        /// <summary>
        /// A run is reusable only when it is continuous, idle in every action, and ended in Success
        /// or Warning. An aborted or failed run is never reused.
        /// </summary>
        public bool IsReusable => this.IsContinuous && this.IdleRun && 
            (this.ExecutionResult == executionResult.success || this.ExecutionResult == executionResult.warning);

        internal void ReportActionResult(ExecutionReport actionResult)
        {
            this.executionReports.Add(actionResult);
        }

        public async Task ReportStatsAsync(string actionId, statsCounter[] statsCounters)
        {
            // Null or empty counter arrays are ignored, so nothing is stored and no notification
            // is sent.
            if (statsCounters != null && statsCounters.Any())
            {
                // The data is stored before the notification is sent. If the notification fails,
                // the stored counters remain.
                this.dataService.SetActionData(this.NativeJobId, actionId, JobDataKey.RuntimeStats, statsCounters);

                await notificationService.OnActionCountersAsync(this.JobInstance, statsCounters);
            }
        }

        public async Task ReportLastMessageAsync(string actionId, executionMessage message)
        {
            if (message != null)
            {
                this.dataService.SetActionData(this.NativeJobId, actionId, JobDataKey.LastMessage, message);

                await notificationService.OnActionMessageAsync(this.JobInstance, message);
            }
        }

        public async Task ReportPostExecutionMessagesAsync(string messageText, severity severity)
        {
            // If the workflow has no last action, the message is dropped without notice.
            var lastAction = await Workflow.GetLastActionAsync();
            if (lastAction != null)
            {
                await lastAction.Messages.CreateMessageAsync(messageText, severity);
            }
        }
        public Task ReportProgressAsync(string actionId, int processed, int total)
        {
            // Progress is accepted but neither stored nor forwarded.
            return Task.CompletedTask;
        }

        internal async Task CompleteAsync()
        {
            await this.Workflow.CompleteAsync();
            // Runtime data keyed by NativeJobId is cleared only after the workflow completes. If
            // completion throws, that data is left in place.
            this.dataService.ResetRunTimeData(NativeJobId);
        }
    }
}
