/*
 * Hooks into get, search and action requests for job rules, job instances, action instances and
 * execution records, with the request kind decided from the entity type through the job manager
 * factory or by comparison with the record type. The pre-get and pre-search hooks add attributes
 * to the selection, so that data needed for computed fields such as "statsText", "errors" and
 * "duration" is loaded by the query. The post-get hook then fills those fields, either from stored
 * results or, for a running job instance, from in-memory runtime data. The execute hooks start,
 * verify, stop and custom-run jobs, and can poll until the new execution record appears. Two
 * navigation properties of a job instance are answered directly in the pre-get hook, bypassing the
 * normal query.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GraphObject = Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject;
using ILog = log4net.ILog;

namespace Cyverex.ServiceManager.Jobs.Policies;

/// <summary>
///     Схема преобразования выполнения actions для получения данных из Jobs.Manager.
/// </summary>
internal sealed class JobPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
{
    /// <summary>
    /// Source of job managers looked up by rule, instance or action entity type; most request
    /// classification below depends on it.
    /// </summary>
    private readonly IJobManagerFactory jobManagerFactory;
    /// <summary>
    /// Per-rule in-memory runtime data: running instance id, last stats, next execution time and
    /// last action message.
    /// </summary>
    private readonly IJobDataService dataService;
    /// <summary>
    /// Resolved once in the constructor and used only by IsRecordRequest to recognise execution
    /// record requests.
    /// </summary>
    private readonly IEdmEntityType recordType;
    private readonly IJobExecStatsService jobExecStatsService;

    /// <summary>
    ///     Создает инстанцию <see cref="JobPolicy" />.
    /// </summary>
    public JobPolicy(
        ILog logger,
        ISchema schema,
        IJobManagerFactory jobManagerFactory,
        IJobExecStatsService jobExecStatsService,
        IJobDataService dataService)
        : base(logger, PolicyType.Default, BuiltinPolicyId.Jobs)
    {
        this.jobManagerFactory = jobManagerFactory;
        this.dataService = dataService;
        this.jobExecStatsService = jobExecStatsService;
        this.recordType = schema.GetEntityType("cyverex.graph.executionRecord");
    }

    /// <inheritdoc />
    public override async Task PreGetAsync(GetObjectRequest request)
    {
        // A non-null manager means the requested entity is a job instance type, so this branch is
        // checked before action, rule and record types and wins over them.
        var job = this.jobManagerFactory.GetByInstanceType(request.EntityType);
        if (job != null)
        {
            // если есть обращение к навигационному свойству instance
            if (request is GetNavigationRequest navRequest)
            {
                // Both handled navigation properties set the result and handler id and return, so
                // no attribute preparation runs; any other navigation property falls through to
                // PrepareJobInstanceRequest.
                if (navRequest.PropertyName.Equals("lastCompletedInstance"))
                {
                    // The last path key is the job id whose instances are searched.
                    var instance = await GetLastCompletedInstanceAsync(job, request.Path.LastKey);

                    request.SetResult(instance);
                    request.SetHandlerId(Id);

                    return;
                }
                else if (navRequest.PropertyName.Equals("runningInstance"))
                {
                    var instance = await GetRunningJobInstanceAsync(job, request.Path.LastKey);

                    request.SetResult(instance);
                    request.SetHandlerId(Id);

                    return;
                }
            }

            PrepareJobInstanceRequest(request.Attributes);
        }
        else if (this.IsActionInstanceRequest(request))
        {
            PrepareActionInstanceRequest(request.Attributes);
        }
        else if (this.IsRuleRequest(request))
        {
            this.PrepareRuleRequest(request.Attributes);
        }
        else if (this.IsRecordRequest(request))
        {
            PrepareRecordRequest(request.Attributes);
        }
    }

    /// <inheritdoc />
    public override Task PreSearchAsync(SearchRequest request)
    {
        // Rule preparation is independent of the instance/action chain below, so an entity type
        // matching both would get both preparations.
        if (this.IsRuleRequest(request))
        {
            this.PrepareRuleRequest(request.Attributes);
        }

        if (this.IsJobInstanceRequest(request))
        {
            PrepareJobInstanceRequest(request.Attributes);
        }
        else if (this.IsActionInstanceRequest(request))
        {
            PrepareActionInstanceRequest(request.Attributes);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override async Task PostGetAsync(GetObjectRequest request)
    {
        // Rule types get their computed properties from GetJobPropsAsync; the remaining branches
        // are exclusive and checked in order.
        if (this.jobManagerFactory.GetByRuleType(request.EntityType) != null)
        {
            await GetJobPropsAsync(request);
        }
        else if (this.IsJobInstanceRequest(request))
        {
            var jobInstance = request.GetResponse().Item;
            var attrs = request.Attributes;

            // For a non-running instance the computed fields come from the stored action results,
            // which PrepareJobInstanceRequest added to the selection.
            var state = jobInstance.Get<executionState>("executionState");

            //Если запись не является запущенной, пытаемся получить информацию из сохраненной истории выполнения записи
            if (state != executionState.running)
            {
                if (attrs.IsSelectedOrDefault("statsText"))
                    jobInstance.Set("statsText", jobInstance.GetJobInstanceStats(false).ToText());

                if (attrs.IsSelectedOrDefault("errors"))
                    jobInstance.Set("errors", jobInstance.GetJobInstanceErrors());

                if (attrs.IsSelectedOrDefault("duration"))
                    this.SetRecordDuration(jobInstance);
            }
            //В противном случае запрос информации по запущенной задаче в памяти
            else if (attrs.IsSelectedOrDefault("statsText") || attrs.IsSelectedOrDefault("duration"))
            {
                // sourceRuleId is available because PrepareJobInstanceRequest always selects it
                // when an explicit selection exists.
                var ruleId = jobInstance.Get<string>("sourceRuleId");
                if (!string.IsNullOrEmpty(ruleId))
                {
                    var data = this.dataService.GetRunTimeData(ruleId);

                    // In-memory stats are used only if the rule is currently running this exact
                    // instance; for example, if instance A is requested while the rule runs B,
                    // statsText and duration stay unset.
                    if (data?.RunningInstanceId != null &&
                        data.RunningInstanceId.IsIdEqual(request.Path.LastKey))
                    {
                        if (attrs.IsSelectedOrDefault("statsText"))
                            jobInstance.Set("statsText", data.LastStats.ToText());

                        if (attrs.IsSelectedOrDefault("duration"))
                            this.SetRecordDuration(jobInstance);
                    }
                }
            }
        }
        else if (this.IsActionInstanceRequest(request))
        {
            var actionInstance = request.GetResponse().Item;

            var result = actionInstance.Get<actionResult>("actionResult");
            // Errors are copied only when non-empty, so an empty array leaves the "errors" field
            // as it was.
            var errors = result?.errors?.ToArray();
            if (errors != null && errors.Any())
            {
                actionInstance.Set("errors", errors);
            }

            if (request.Attributes.IsSelectedOrDefault("duration"))
            {
                this.SetRecordDuration(actionInstance);
            }
        }
        else if (this.IsRecordRequest(request))
        {
            var runParams = request.GetResponse().Item;
            if (request.Attributes.IsSelectedOrDefault("duration"))
            {
                this.SetRecordDuration(runParams);
            }
        }
    }

    /// <inheritdoc />
    public override async Task PreExecuteAsync(ActionRequest request)
    {
        // Запуск задачи (выдается не только после Verify)
        if (request.Action == "run")
        {
            // "run" waits for the record only if the caller passes waitForStart; it then matches
            // none of the branches below.
            await this.RunJobAsync(request, null, request.GetParameter<bool>("waitForStart"));
        }

        if (request.Action == "start")
        {
            // "start" always waits until the execution record exists.
            await this.RunJobAsync(request, null, true);
        }
        // Служебная операция: Запуск с проверкой перед выполнением 
        else if (request.Action == "verify")
        {
            // Verification runs also wait, so the caller receives the record of the verification
            // run.
            await this.RunJobAsync(request, new JobRunParams { Verification = true }, true);
        }
        // Остановка задачи
        else if (request.Action == "stop")
        {
            // Stopping first treats the key as an instance id, and otherwise as a rule id; the
            // handler id is set even when neither manager type matches.
            var id = request.Path.LastKey;

            var job = this.jobManagerFactory.GetByInstanceType(request.EntityType);

            if (job != null)
            {
                await job.StopJobInstanceAsync(id);
            }
            else
            {
                job = this.jobManagerFactory.GetByRuleType(request.EntityType);
                if (job != null)
                {
                    await job.StopJobAsync(id);
                }
            }

            request.SetHandlerId(Id);
        }
        else if (request.Action == "customRun"
            && this.jobManagerFactory.GetByRuleType(request.EntityType) != null)
        {
            // All run settings come from action parameters; missing ones take the defaults
            // returned by GetParameter.
            var jobRunParams = new JobRunParams
            {
                InstanceId = request.GetParameter<string>("instanceId"),
                ExecutionPath = request.GetParameter<string>("executionPath"),
                InstanceName = request.GetParameter<string>("instanceName"),
                LinkedObjects = request.GetCollectionParameter<string>("linkedObjects"),
                Verification = request.GetParameter<bool>("verification"),
                Args = request.GetParameter<GraphObject>("parameters"),
                TargetObject = request.GetParameter<GraphObject>("targetObject"),
                SkipChecks = request.GetParameter<bool>("skipChecks")
            };

            // В системном режиме всегда запускаем с новым контентом
            // В режиме замены контента в ключе условия, как во время непрерывного выполнения
            if (request.GetParameter<bool>("systemMode") == true
                || (!request.IsExternal && request.Context?.ExecutionContext.IsExternal != true))
            {
                // System mode is chosen when systemMode is set, or when neither the request nor
                // its execution context is external.
                logger.Info($"Custom job run. Id: {request.Path.LastKey} with {ruleRunMode.system} mode");
                jobRunParams.RunMode = ruleRunMode.system;
            }
            else
            {
                logger.Info("Custom job run. Id: " + request.Path.LastKey);
            }

            await this.RunJobAsync(request, jobRunParams, request.GetParameter<bool>("waitForStart"));
        }
    }

    /// <inheritdoc />
    public override async Task PostExecuteAsync(ActionRequest request)
    {
        // Only single-target annotation requests for rule types are adjusted; anything else
        // returns unchanged.
        if (!request.IsMultiTarget && request.Action == "effectiveActionAnnotations")
        {
            // Если это job и мы ее не выполняем - отключаем операцию "Остановить"
            var job = this.jobManagerFactory.GetByRuleType(request.EntityType);
            if (job == null)
            {
                return;
            }

            var id = request.Path.LastKey;
            if (!string.IsNullOrEmpty(id))
            {
                IEnumerable<effectiveAnnotation> annotations = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
                if (annotations == null)
                {
                    return;
                }

                var stopAnnotation = annotations.GetOperationAnnotation("cyverex.graph.stop");
                if (stopAnnotation != null)
                {
                    // Only executionState is loaded; if the rule is missing or running, the stop
                    // annotation is kept as is.
                    var rule = await job.Traits.GetRuleAsync(id, new string[] { "executionState" });
                    if (rule != null && rule.executionState != executionState.running)
                    {
                        // Removing the toolbar position hides the "stop" operation from the
                        // toolbar for a rule that isn't running.
                        stopAnnotation?.Remove(ShortTerms.ActionToolbarPosition);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns false without setting the handler id when the entity isn't a rule type, leaving the
    /// request for other handlers.
    /// </summary>
    private async Task<bool> RunJobAsync(ActionRequest request, JobRunParams runParams, bool wait)
    {
        var mgr = this.jobManagerFactory.GetByRuleType(request.EntityType);
        if (mgr == null)
        {
            return false;
        }

        var id = request.Path.LastKey;

        if (wait)
        {
            if (runParams == null)
                runParams = new JobRunParams();

            // Waiting needs a known instance id to poll for, so one is generated when the caller
            // gave none.
            if (string.IsNullOrEmpty(runParams.InstanceId))
                runParams.InstanceId = System.Guid.NewGuid().ToString();
        }

        await mgr.ExecuteJobAsync(id, runParams);

        if (wait)
        {
            // Deadline is 120 seconds after launch; at 100 ms per poll that is roughly 1200
            // lookups before TimeoutException, fewer if lookups are slow.
            var startTimeout = System.DateTime.UtcNow + System.TimeSpan.FromSeconds(120);

            while (true)
            {
                // The loop ends when the record appears (it becomes the result), on cancellation,
                // or after the deadline.
                var execRecord = await mgr.Traits.GetInstanceAsync(runParams.InstanceId);
                if (execRecord != null)
                {
                    request.SetResult(execRecord);
                    break;
                }

                await Task.Delay(System.TimeSpan.FromMilliseconds(100), request.CancellationToken);
                if (request.CancellationToken.IsCancellationRequested)
                {
                    throw new System.OperationCanceledException();
                }

                if (execRecord == null && startTimeout < System.DateTime.UtcNow)
                    throw new System.TimeoutException();
            }
        }

        //если до этого места дошли, то запуск прошел успешно
        request.SetHandlerId(Id);

        return true;
    }

    private async Task GetJobPropsAsync(GetObjectRequest request)
    {
        var jobItem = request.GetResponse().Item;

        // The rule id keys both the runtime data and the execution stats summary.
        var ruleId = jobItem.GetId();
        var runtimeData = this.dataService.GetRunTimeData(ruleId);

        if (request.Attributes.IsSelectedOrDefault("nextRunDateTime"))
        {
            jobItem.Set("nextRunDateTime", runtimeData.NextExecution);
        }

        var lastInstance = jobItem.Get<GraphObject>("lastInstance");

        if (request.Attributes.IsSelectedOrDefault("lastRunStats"))
        {
            // In-memory last stats are preferred; otherwise stats are computed from the
            // "lastInstance" that PrepareRuleRequest expanded.
            var stats = runtimeData.LastStats ?? lastInstance?.GetJobInstanceStats(true);
            jobItem.Set("lastRunStats", stats.ToText());
        }

        if (request.Attributes.IsAllOrSelectedAnyOf("executionStatsSummary"))
        {
            // Relies on "id" and "objectType", which PrepareRuleRequest adds whenever this summary
            // is requested.
            var stats = await this.jobExecStatsService.GetSummaryAsync(ruleId, jobItem.GetObjectType());
            jobItem.Set("executionStatsSummary", stats);
        }

        if (request.Attributes.IsSelectedOrDefault("currentActionMessage"))
        {
            var actionMessage = runtimeData.LastActionMessage;
            jobItem.Set("currentActionMessage", actionMessage?.message);
        }

        if (lastInstance != null && request.Attributes.IsSelectedOrDefault("lastRunErrors"))
        {
            jobItem.Set("lastRunErrors", lastInstance.GetJobInstanceErrors());
        }

        // Marks the "stop" operation disabled for rules not running; executionState and categories
        // are selected in PrepareRuleRequest.
        if (jobItem.Get<executionState>("executionState") != executionState.running)
        {
            jobItem.SetCategory("stop", "Disabled");
        }
    }

    private void SetRecordDuration(GraphObject jobInstance)
    {
        // Duration is derived from the started and stopped dates added during preparation; when no
        // value results, the field is left unset.
        var duration = jobInstance.GetRecordDuration();
        if (duration.HasValue)
        {
            jobInstance.Set("duration", duration.Value);
        }
    }

    private async Task<GraphObject> GetRunningJobInstanceAsync(IJobManager jobManager, string jobId)
    {
        // A job with no native ids has no running instance, so NotFound is thrown before any
        // query.
        var nativeIds = jobManager.GetNativeJobIds(jobId);
        if (!nativeIds.Any())
            throw new NotFoundException();

        // Fetches as many running runs as there are native ids and returns the first whose
        // originalId matches one of them.
        var instances = await jobManager.Traits.GetLastRunsAsync(jobId, nativeIds.Count(), executionState.running);
        var instance = instances.FirstOrDefault(_ => nativeIds.Any(nid => nid.IsIdEqual(_.originalId)));
        if (instance == null)
        {
            throw new NotFoundException();
        }

        return instance;
    }

    private async Task<GraphObject> GetLastCompletedInstanceAsync(IJobManager jobManager, string jobId)
    {
        // Only the last two idle runs are examined; the newest with a start time and a non-zero
        // execution result is returned.
        var instances = await jobManager.Traits.GetLastRunsAsync(jobId, 2, executionState.idle);

        var instance = instances.Where(r => r.startedDateTime.HasValue && r.executionResult != 0)
            .OrderByDescending(r => r.startedDateTime)
            .FirstOrDefault();
        if (instance == null)
        {
            throw new NotFoundException();
        }

        return instance;
    }

    #region Preparation

    /// <summary>
    /// Adds fields only for an explicit selection; with a default selection the query already
    /// returns everything needed.
    /// </summary>
    private static void PrepareJobInstanceRequest(IQueryAttributes attrs)
    {
        if (attrs.IsSelectedOrDefault("statsText")
            || attrs.IsSelectedOrDefault("errors"))
        {
            // "actionResults" feed both statsText and errors in PostGetAsync.
            if (attrs.IsAnySelected)
                attrs.AddSelected("actionResults");
        }

        if (attrs.IsSelectedOrDefault("duration") && attrs.Selected.Any())
        {
            attrs.AddSelected("startedDateTime");
            attrs.AddSelected("stoppedDateTime");
        }

        if (attrs.IsAnySelected)
        {
            // Needed by PostGetAsync to find runtime data for a running instance.
            attrs.AddSelected("sourceRuleId");
        }
    }

    private void PrepareRuleRequest(IQueryAttributes attrs)
    {
        // "lastInstance" supplies fallback stats and the errors in GetJobPropsAsync.
        if (attrs.IsDefaultOrSelectedAnyOf("lastRunStats", "lastRunErrors"))
        {
            attrs.AddExpanded("lastInstance");
        }

        if (attrs.IsAllOrSelectedAnyOf("executionStatsSummary"))
        {
            attrs.AddSelected("id");
            attrs.AddSelected("objectType");
        }

        if (attrs.IsAnySelected)
        {
            // Needed by GetJobPropsAsync to decide whether to disable the "stop" category.
            attrs.AddSelected("executionState");
            attrs.AddSelected("categories");
        }
    }

    private static void PrepareActionInstanceRequest(IQueryAttributes attrs)
    {
        // "errors" is copied from "actionResult" in PostGetAsync.
        if (attrs.IsSelectedOrDefault("errors") && attrs.Selected.Any())
            attrs.AddSelected("actionResult");

        if (attrs.IsSelectedOrDefault("duration") && attrs.Selected.Any())
        {
            attrs.AddSelected("startedDateTime");
            attrs.AddSelected("stoppedDateTime");
        }
    }

    private static void PrepareRecordRequest(IQueryAttributes attrs)
    {
        // Started and stopped dates are the inputs of the duration computed in SetRecordDuration.
        if (attrs.IsSelectedOrDefault("duration") && attrs.Selected.Any())
        {
            attrs.AddSelected("startedDateTime");
            attrs.AddSelected("stoppedDateTime");
        }
    }

    #endregion Preparation

    #region Request Type

    private bool IsRuleRequest(Request request)
    {
        return this.jobManagerFactory.GetByRuleType(request.EntityType) != null;
    }

    private bool IsJobInstanceRequest(Request request)
    {
        // Instance types are recognised by the factory directly, without fetching a manager.
        return this.jobManagerFactory.IsInstanceType(request.EntityType);
    }

    private bool IsActionInstanceRequest(Request request)
    {
        return this.jobManagerFactory.IsActionType(request.EntityType);
    }

    private bool IsRecordRequest(Request request)
    {
        // Compared with the type resolved in the constructor by name
        // "cyverex.graph.executionRecord".
        return request.EntityType == this.recordType;
    }

    #endregion
}
