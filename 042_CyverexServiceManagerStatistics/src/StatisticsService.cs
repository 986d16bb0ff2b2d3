/*
 * Keeps the statistics counters up to date by starting one built-in system job, found by a fixed
 * template id, with only the actions a request needs. Public methods turn a request into a
 * StatsRun of three flags, and RunJobAsync maps each flag to an action config type, disables the
 * job's other actions through ruleParameters and starts the job. InitializeAsync loads default
 * aggregation rules and creates or updates the job from AllocateJobTemplate; until that job
 * exists, RunJobAsync returns without starting anything. CheckSystemCountersAsync reads a counter
 * list that is cached on first use and kept until Reset clears it.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Ensure.That;
using log4net;
using static MoreLinq.Extensions.ForEachExtension;

namespace Cyverex.ServiceManager.Statistics;

public class StatisticsService(
    IRequestService requestService,
    IHistoryService historyService,
    ITemplateLoader templateLoader,
    IJobServices jobsService,
    log4net.ILog log
) : IStatisticsService, IInitializationTask
{
    private readonly log4net.ILog log = log;
    private readonly IRequestService requestService = requestService;
    private readonly IHistoryService historyService = historyService;
    private readonly ITemplateLoader templateLoader = templateLoader;
    private readonly IJobServices jobsService = jobsService;
    /// <summary>
    /// Filled by the first GetCachedCountersAsync call and reused until Reset sets it back to null.
    /// </summary>
    private IEnumerable<GraphObject>? cachedCounters;

    /// <summary>
    /// One hourly schedule, period 1 at minute 0, which every template built by AllocateJobTemplate
    /// gets.
    /// </summary>
    private readonly schedule statsJobschedule = new hourlySchedule
    {
        period = 1,
        minute = 0,
    };

    /// <summary>
    /// Asks for all three actions; the bool from TryRunJobJobAsync is dropped, so a failure shows
    /// only as a logged warning.
    /// </summary>
    public Task BuildCountersAsync(bool systemMode)
    {
        return TryRunJobJobAsync(new StatsRun { License = true, Objects = true, Rules = true }, systemMode);
    }

    /// <summary>
    /// Returns false when the job could not be started, including when it is already running.
    /// </summary>
    public Task<bool> TryBuildObjectsCounterAsync(bool systemMode)
    {
        return TryRunJobJobAsync(new StatsRun { Objects = true }, systemMode);
    }

    public Task<bool> TryBuildLicenseCounterAsync(bool systemMode)
    {
        return TryRunJobJobAsync(new StatsRun { License = true }, systemMode);
    }

    public Task<bool> TryBuildDashboardCountersAsync(bool systemMode)
    {
        return TryRunJobJobAsync(new StatsRun { Rules = true }, systemMode);
    }

    public async Task InitializeAsync()
    {
        // Load default rules
        try
        {
            // A failure here is only logged, so the job setup below still runs.
            await templateLoader.LoadEntitiesAsync<aggregationRule>("CounterRules.json");
        }
        catch (Exception ex)
        {
            log.Warn("Failed to create default counter rules:", ex);
        }

        // Create or update the default stats job
        try
        {
            // Always brings the stored job back in line with this template, including the
            // three actions and the hourly schedule at minute 0.
            await jobsService.CreateOrUpdateSystemJobAsync(
                AllocateJobTemplate(),
                UpdateBehaviour.Always, false, false
            );
        }
        catch (Exception ex)
        {
            log.Warn("Failed to create default stats job:", ex);
        }
    }

    /// <summary>
    /// Unlike the Try methods, exceptions reach the caller here, including the ConflictException
    /// for a job already running.
    /// </summary>
    public async Task BuildCounterAsync(string id, bool silentJobRun)
    {
        var statsRun = new StatsRun();
        // Only objectType is requested, since the counter's type alone decides which action to
        // run.
        var counter = await requestService.GetAsync(GraphPath.Build(GraphPath.Counters, id), attributes: new[] { nameof(entity.objectType) });
        if (counter.IsObjectType("cyverex.graph.licenseCounter"))
        {
            statsRun.License = true;
        }
        else if (counter.IsObjectType("cyverex.graph.protectedItemsCounter"))
        {
            statsRun.Objects = true;
        }
        else
        {
            // Every counter type other than license and protected items is served by the
            // aggregation rules action.
            statsRun.Rules = true;
        }

        await RunJobAsync(statsRun, silentJobRun);
    }

    public async Task CheckSystemCountersAsync(IEnumerable<string> systems)
    {
        var counters = await GetCachedCountersAsync();

        var licenseCounter = counters.FirstOrDefault(
            item => item.GetObjectType() == "cyverex.graph.licenseCounter"
        );
        var statsRun = new StatsRun();

        // Null when there is no license counter or it has no managedSystemsStats collection, which
        // forces License to true below.
        var countedSystems = licenseCounter
            ?.GetAsGraphCollection("managedSystemsStats")
            ?.Select(item => item.Get<string>("systemId"))
            .ToHashSet();

        if (countedSystems == null || !countedSystems.IsSupersetOf(systems))
        {
            // Runs only when a requested system is missing from the counter. Example: counted
            // {A,B}, requested {A,C}; if the collected systems are {A,B}, nothing is missing and
            // License stays false, but if they are {A,B,C}, C is missing and License becomes true.
            var managedSystems = await historyService.GetCollectedSystemsAsync();
            if (countedSystems == null || managedSystems.Any(item => !countedSystems.Contains(item)))
            {
                statsRun.License = true;
            }
        }

        var poCounter = counters.FirstOrDefault(
            item => item.GetObjectType() == "cyverex.graph.protectedItemsCounter"
        );
        // The != true comparison turns a missing counter or collection (null) into true, so
        // Objects is set when the data is absent or any requested system has no objectsPerSystem
        // entry.
        statsRun.Objects = poCounter
            ?.GetAsGraphCollection("objectsPerSystem")
            ?.Select(item => item.Get<string>("systemId"))
            .ToHashSet()
            ?.IsSupersetOf(systems) != true;

        // Runs in system mode; if both flags are false, RunJobAsync returns without starting the
        // job.
        await TryRunJobJobAsync(statsRun, true);
    }

    public async Task<managedSystemObjects?> GetSystemObjectsAsync(string systemId)
    {
        var counter = await requestService.SearchFirstAsync(
            GraphPath.Counters,
            options: new[] { new FilterOption("objectType eq 'cyverex.graph.protectedItemsCounter'") }
        );
        if (counter != null)
        {
            // A null id or "Total" in any letter case selects the totals collection, returned
            // under the system name "Total".
            if (systemId == null || StringComparer.OrdinalIgnoreCase.Equals(systemId, "Total"))
            {
                var totals = counter
                    ?.GetAsGraphCollection("totals")
                    ?.Select(item => item.ToDerivedType<longCounterValue>())
                    .ToArray();
                if (totals != null)
                {
                    return new managedSystemObjects { systemName = "Total", objects = totals };
                }
            }
            else
            {
                var systems = counter
                    ?.GetAsGraphCollection("objectsPerSystem")
                    ?.Select(item => item.ToDerivedType<managedSystemObjects>());

                if (systems != null)
                {
                    // An entry matches by id through IsIdEqual or by its name, ignoring case; the
                    // first match wins, and null is returned if none matches.
                    return systems.FirstOrDefault(item =>
                        item.systemId?.IsIdEqual(systemId) == true
                        || StringComparer.OrdinalIgnoreCase.Equals(item.systemName, systemId)
                    );
                }
            }
        }

        return null;
    }

    private async Task<IEnumerable<GraphObject>> GetCachedCountersAsync()
    {
        // The ??= operator searches only while the field is null, so later calls return the same
        // list until Reset.
        return cachedCounters ??=
            await requestService.SearchAllAsync(GraphPath.Counters, null, null, ExecutionFlow.Internal);
    }

    public void Reset()
    {
        // Makes the next CheckSystemCountersAsync read fresh counters from the request service.
        cachedCounters = null;
    }

    private async Task RunJobAsync(StatsRun statsRun, bool systemMode)
    {
        try
        {
            // args carries the per-action values and the disabled actions for this one run only.
            var args = new ruleParameters();
            var enabledActions = new HashSet<Type>();
            if (statsRun.License)
            {
                enabledActions.Add(typeof(licenseCounterActionConfig));
                // forceUpdate is set on the license action only when a license count was
                // requested.
                args.SetFullActionValue<licenseCounterActionConfig>(a => a.forceUpdate, true);
            }
            if (statsRun.Objects)
            {
                enabledActions.Add(typeof(protectedObjectsCounterActionConfig));
            }
            if (statsRun.Rules)
            {
                enabledActions.Add(typeof(aggregationRuleActionConfig));
            }

            // With no flag set there is nothing to run, so no job is started.
            if (!enabledActions.Any())
                return;

            // Same template id as AllocateJobTemplate, which is how the job created in
            // InitializeAsync is found; when it is absent the method returns quietly.
            var job = await jobsService.GetJobByTemplateIdAsync<job>(
                "4325D8F3-2C72-4AAE-898D-FF0E904A6F9D"
            );
            if (job == null)
                return;

            // Each action whose runtime type was not requested is disabled for this run. Example:
            // with only Rules set, the protected objects and license actions are disabled.
            job.actions
                .Select(c => c.GetType())
                .Where(c => !enabledActions.Contains(c))
                .ForEach(c => args.DisableAction(c));

            if (log.IsInfoEnabled)
            {
                log.Info("Running stats job for " + PropName.JoinValues(enabledActions.Select(c => c.Name)));
            }

            await jobsService.StartSystemJobAsync(job.id, taskName: null, forceSystemMode: systemMode, args: args);
        }
        catch (JobAlreadyRunningException)
        {
            // Callers of TryRunJobJobAsync see this only as a false result and a warning.
            throw new ConflictException(Errors.Stats_ActionAlreadyRunning);
        }
    }

    /// <summary>
    /// All three actions are mandatory; the license and aggregation actions set continueOnError,
    /// while the protected objects action does not.
    /// </summary>
    private job AllocateJobTemplate()
    {
        var statsJob = new statisticsJob
        {
            name = Messages.Stats_JobName,
            description = Messages.Stats_JobDescription,
            templateId = "4325D8F3-2C72-4AAE-898D-FF0E904A6F9D",
            builtIn = true,
            version = 2
        };

        // Set up the job actions
        statsJob.actions = new actionConfig[]
        {
            new protectedObjectsCounterActionConfig()
            {
                name = Messages.Stats_ProtectedObjectsCounterActionName,
                mandatory = true,
                disabled = false,
            },
            new licenseCounterActionConfig()
            {
                name = Messages.Stats_LicenseCounterActionName,
                mandatory = true,
                disabled = false,
                continueOnError = true,
            },
            new aggregationRuleActionConfig()
            {
                name = Messages.Stats_DashboardCounterActionName,
                mandatory = true,
                disabled = false,
                continueOnError = true,
            }
        };

        // Assigns the shared field, so every template built here holds the same schedule object.
        statsJob.schedule = statsJobschedule;
        return statsJob;
    }

    /// <summary>
    /// Catches every exception, logs it with the StatsRun text and returns false instead of
    /// throwing.
    /// </summary>
    private async Task<bool> TryRunJobJobAsync(StatsRun statsRun, bool systemMode)
    {
        try
        {
            await RunJobAsync(statsRun, systemMode);
            return true;
        }
        catch (Exception ex)
        {
            log.Warn($"Failed to run stats job {statsRun}", ex);
            return false;
        }
    }

    /// <summary>
    /// Each flag selects one job action: License the license counter, Objects the protected objects
    /// counter, Rules the aggregation rules.
    /// </summary>
    internal class StatsRun
    {
        internal bool License { get; set; }
        internal bool Objects { get; set; }
        internal bool Rules { get; set; }

        public override string ToString()
        {
            // Gives the flag values that appear in the warning written by TryRunJobJobAsync.
            return $"License: {License} PO: {Objects} Rules: {Rules}";
        }
    }
}
