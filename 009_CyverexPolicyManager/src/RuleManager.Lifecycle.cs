/*
 * Manages the lifecycle of a RuleManager and dispatches queued policy runs. The constructor reads
 * the working-set restart threshold and debug mode from app settings, creates the session and role
 * managers, the report directories and the sync primitives, creates the planner thread, and starts
 * service preparation asynchronously. The static planner loop waits on ManagerThreadInformer and
 * then drains ExecutionRuleList under locks on CurrentRunningRulesInfo and ExecutionRuleList,
 * moving each context into CurrentRunningRulesInfo and starting a worker thread while session
 * capacity allows. Dispose shuts down sessions, sets ShouldanagerThreadStop and signals the event
 * so the planner wakes and exits, then aborts threads that outlive their wait.
 */
#pragma warning disable CC0021 // Use nameof
#pragma warning disable CC0022 // Should dispose object
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Threading;
using NLog;
using System.Data.SQLite;
using System.ServiceModel;
using System.Linq;
using System.Management;
using Newtonsoft.Json;
using Cyverex.License;
using Cyverex.Api.Licensing;
using Cyverex.Api.WinAuth;
using Cyverex.Graph.Common.Services;
using Cyverex.Graph.Common;
using Cyverex.Graph.Client;
using Cyverex.Graph.PowerShell;
using Cyverex.Plugins.Common;
using Cyverex.Plugins.Loader;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Telemetry;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        #region ServiceConnection
        private readonly Dictionary<string, LicenseStatus> _licensesStatus = new Dictionary<string, LicenseStatus>();
        private readonly ModulesLoader _modulesLoader = new ModulesLoader();
        private List<AsyncWebResult> _asyncWebResults = new List<AsyncWebResult>();

        /// <summary>
        /// Poller for execution list
        /// </summary>
        /// <param name="ruleManger"></param>
        private static void PlannerManagerThread(object ruleManger)
        {
            PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread >> Start");
            try
            {

                // The outer loop blocks on the AutoResetEvent once per pass, so queued contexts
                // are only dispatched after something signals ManagerThreadInformer.
                while (!ShouldanagerThreadStop)
                {
                    PolicyRunContext prContext = null;
                    ManagerThreadInformer.WaitOne();
                    PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread>>");

                    // Dispose sets the stop flag before signalling, so a wake-up caused by Dispose
                    // lands here. The throw leaves both loops and is caught below, which ends the
                    // thread.
                    if (ShouldanagerThreadStop)
                    {
                        throw new Exception("Exit");
                    }
                    // The inner loop dispatches as many queued contexts as capacity allows for one
                    // wake-up. Every exit path is a break, except the continue after a rule
                    // dispatch when more work can still fit.
                    while (true)
                    {
                        prContext = null;
                        var alreadyrunCount = 0;
                        var alreadyrunFullCount = 0;

                        // This is the cap on runs counted as full. For example,
                        // AllExtensionIncludedSession 5 and KeepFullSessionsRunSimultaneously 2
                        // give 3, so a full-session task waits once three such runs are counted.
                        var allowFullToRun = SessionsManager.AllExtensionIncludedSession - SessionsManager.KeepFullSessionsRunSimultaneously;
                        PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread>> allowFullToRun:{0}", allowFullToRun);
                        // The locks are always taken in this order, CurrentRunningRulesInfo then
                        // ExecutionRuleList. Any other code that locks both must use the same
                        // order, or the two threads can deadlock.
                        lock (CurrentRunningRulesInfo)
                            lock (ExecutionRuleList)
                            {
                                if (ExecutionRuleList.Count == 0)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread>> ExecutionRuleList.Count == 0");
                                    break; // from while 
                                }
                                // When the service is not initialized, the queue is left
                                // untouched, so its contexts stay pending for a later signal.
                                if (!IsServiceInitialized)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread>> !IsServiceInitialized");
                                    break;
                                }
                                prContext = ExecutionRuleList[0];

                                var requireFullSessionToRun = prContext.RuleManager.PsSessionManager
                                    .IsRequireFullSession(
                                        prContext != null && prContext.Task.Rule.RuleType == RuleTypeEnum.Group ? ActionCommandEnum.RunGroup :
                                        ActionCommandEnum.RunRule,
                                        FromPolicyRunContext(prContext, false));

                                // Runs with an AssignedSession are counted as limited and the rest
                                // as full. With three entries, one of them without a session,
                                // alreadyrunCount is 2 and alreadyrunFullCount is 1.
                                alreadyrunCount = CurrentRunningRulesInfo.Where(runInfo => runInfo.Value.AssignedSession != null).ToList().Count;
                                alreadyrunFullCount = CurrentRunningRulesInfo.Where(runInfo => runInfo.Value.AssignedSession == null).ToList().Count;
                                PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread>> requireFullSessionToRun: {0} alreadyrunCount:{1} alreadyrunFullCount:{2}", requireFullSessionToRun, alreadyrunCount, alreadyrunFullCount);
                                // The total of both counts is checked against
                                // SessionsRunSimultaneously. At or above that limit, nothing more
                                // is started until another signal arrives.
                                if ((alreadyrunCount + alreadyrunFullCount >= SessionsManager.SessionsRunSimultaneously) || ExecutionRuleList.Count == 0)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread>> >= SessionsManager.SessionsRunSimultaneously");
                                    break; // from while
                                }
                                // When the head needs a full session and the full cap is reached,
                                // the first later task that does not need one is swapped to the
                                // front. For example, [A full, B full, C limited] becomes [C, B,
                                // A]. If no such task exists, the pass stops and the queue keeps
                                // its order.
                                if (requireFullSessionToRun && alreadyrunFullCount >= allowFullToRun)
                                {
                                    var alternatIdx = -1;
                                    for (var i = 1; i < ExecutionRuleList.Count; i++)
                                    {
                                        var next = ExecutionRuleList[i];
                                        if (!prContext.RuleManager.PsSessionManager
                                    .IsRequireFullSession(
                                        next != null && next.Task.Rule.RuleType == RuleTypeEnum.Group ?
                                        ActionCommandEnum.RunGroup :
                                        ActionCommandEnum.RunRule,
                                        FromPolicyRunContext(next, false)))
                                        {
                                            alternatIdx = i;
                                            break;
                                        }
                                    }
                                    if (alternatIdx != -1)
                                    {
                                        ExecutionRuleList[0] = ExecutionRuleList[alternatIdx];
                                        ExecutionRuleList[alternatIdx] = prContext;
                                        PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread>> Replaced with another limited execution task");
                                    }
                                    else
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread>> freeze for next session release");
                                        break; // from while 
                                    }
                                }
                                // The head is read again because the swap above may have replaced
                                // it.
                                prContext = ExecutionRuleList[0];
                                ExecutionRuleList.RemoveAt(0);
                                // The context is registered as running before its thread starts
                                // and while both locks are held. This means the counts on the next
                                // inner pass already include it.
                                CurrentRunningRulesInfo.Add(prContext.ExecutionRunId, new RunInfo { RunContext = prContext, CurrentExecutingRuileId = Guid.Empty, ScheduledRun = true , RequireFullSession = requireFullSessionToRun});
                                if (prContext != null)
                                {
                                    if (prContext.Task.Rule.RuleType == RuleTypeEnum.Group)
                                    {
                                        // The group is looked up fresh by RuleId. If it is gone,
                                        // the run entry is removed and the pass ends, and the
                                        // context is dropped because it was already taken off the
                                        // queue.
                                        var rule = prContext.RuleManager.GetGroupsList().Find((r) => r.RuleId == prContext.Task.Rule.RuleId);
                                        if (rule == null)
                                        {
                                            PolicyManagerWindowsService.GetLog().Error(" PlannerManagerThread >> Group added to execution was'n found");
                                            CurrentRunningRulesInfo.Remove(prContext.ExecutionRunId);
                                            break;
                                        }
                                        prContext.Task.Rule = rule;


                                        // CurrentExecutingRuleThread is overwritten on every
                                        // dispatch, so only the most recently started worker can
                                        // be reached by Dispose. After a group starts, control
                                        // falls to the final break, so a group dispatch always
                                        // ends the pass.
                                        CurrentExecutingRuleThread = new Thread(GroupEngine.GroupMainExecutionProcess);
                                        CurrentExecutingRuleThread.Start(prContext);
                                    }
                                    else
                                    {
                                        var rule = prContext.RuleManager.GetRulesList(true).Find((r) => r.RuleId == prContext.Task.Rule.RuleId);
                                        if (rule == null)
                                        {
                                            PolicyManagerWindowsService.GetLog().Error(" PlannerManagerThread >> Rule added to execution was'n found");
                                            CurrentRunningRulesInfo.Remove(prContext.ExecutionRunId);
                                            break;
                                        }
                                        prContext.Task.Rule = rule;
                                        // A context with an empty or whitespace AsyncId runs
                                        // through MainExecutionProcess. Any other value selects
                                        // the web-command process.
                                        if (string.IsNullOrWhiteSpace(prContext.Task.AsyncId))
                                        {
                                            CurrentExecutingRuleThread = new Thread(MainExecutionProcess);
                                        }
                                        else
                                        {
                                            CurrentExecutingRuleThread = new Thread(MainWebCommandExecutionProcessVoid);
                                        }
                                        CurrentExecutingRuleThread.Start(prContext);

                                        //Try to run possible another concurrently rule
                                        if (ExecutionRuleList.Count > 0)
                                        {
                                            // The remaining queue is split into tasks that need a
                                            // full session and tasks that do not. The pass
                                            // continues if capacity is left and either a limited
                                            // task waits or a full task fits under allowFullToRun.
                                            // Example: limit 4, one full and one limited running,
                                            // allowFullToRun 1, queue holding only full tasks: 2 <
                                            // 4 but 1 is not < 1, so the pass stops.
                                            var fullToRun = 0;
                                            var shortToRun = 0;
                                            foreach (var scheduledCtx in ExecutionRuleList)
                                            {
                                                var requireFullSession = prContext.RuleManager.PsSessionManager
                                    .IsRequireFullSession(
                                        scheduledCtx != null && scheduledCtx.Task.Rule.RuleType == RuleTypeEnum.Group ? ActionCommandEnum.RunGroup :
                                        ActionCommandEnum.RunRule,
                                        FromPolicyRunContext(scheduledCtx, false));

                                                if (requireFullSession)
                                                {
                                                    ++fullToRun;
                                                }
                                                else
                                                {
                                                    ++shortToRun;
                                                }
                                            }
                                            var alreadyrunCountFinal = CurrentRunningRulesInfo.Where(runInfo => runInfo.Value.AssignedSession != null).ToList().Count;
                                            var alreadyrunFullCountFinal = CurrentRunningRulesInfo.Where(runInfo => runInfo.Value.AssignedSession == null).ToList().Count;
                                            PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread>> fullToRun:{0} limitedToRun:{1} alreadyrunCountFinal:{2} alreadyrunFullCountFinal:{3}", fullToRun, shortToRun, alreadyrunCountFinal, alreadyrunFullCountFinal);
                                            if (alreadyrunFullCountFinal + alreadyrunCountFinal < SessionsManager.SessionsRunSimultaneously)
                                            {
                                    if ((fullToRun > 0 && alreadyrunFullCountFinal < allowFullToRun) || (shortToRun > 0))
                                                {
                                                    // Continuing restarts the inner loop, which
                                                    // recomputes the counts and the head requirement
                                                    // from scratch.
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception, including the deliberate Exit, is logged only at Trace level,
                // and the planner thread then ends.
                PolicyManagerWindowsService.GetLog().Trace(e, "PlannerManagerThread");
            }
            finally
            {
                PolicyManagerWindowsService.GetLog().Trace("PlannerManagerThread << Stop");
            }
        }

        /// <summary>
        /// This only clears the flag. The planner's next pass then stops dispatching and leaves
        /// ExecutionRuleList intact.
        /// </summary>
        public static void UnInitialize()
        {
            _serviesInitialized = false;

        }
        /// <summary>
        /// The getter reads _serviesInitialized without taking SyncObj, although the constructor
        /// writes it under that lock.
        /// </summary>
        public static bool IsServiceInitialized
        {
            get
            {
                return _serviesInitialized;
            }
        }

        public RolesManager RolesManager
        {
            get
            {
                return _roleManager;
            }
        }
        private readonly string[] _clearFormSelectPropertiesForADWebQueries =
            new[]
            {
            "d12af89f-ec14-4737-a993-57cccd62c316",
            "a80988b3-2b95-43fd-a8f9-155f5b631dd6",
            "e5b2fbe9-d01a-4c29-97fe-466e01fddee8",
            "38dcbfb4-a791-400a-90af-87a2cec2e720",
            "4fbabb4b-f3be-4408-b91f-bca2d55492ad",
            "67f8b1fc-9a71-4982-bfda-ae107096c3f0",
            "c7f3cc93-7d43-4e91-8e11-060b20a907e6",
            "d7107290-0bbc-4700-ab7e-c2af05769422",
            "5f25aada-8db1-4ca4-a60a-b80ef2409dd4",
            "8ad4e508-8adc-4ef2-8c0d-754fa2cad602",
            "42e65251-0d64-4b7f-880a-cb9944afd098",
            };
        /// <summary>
        /// Maps identifier strings to integer values. One key also appears in
        /// _clearFormSelectPropertiesForADWebQueries.
        /// </summary>
        private readonly Dictionary<string, int> _dicReplaceFormPropertiesToDisplayList =
        new Dictionary<string, int>
        {
            { "c95a5307-efaf-47d3-a180-9b1e36570d9d", 46 },
                            { "42e65251-0d64-4b7f-880a-cb9944afd098", 97 },
        };
        /// <summary>
        /// Singleton for planner
        /// </summary>
        /// <param name="planner"></param>
        /// <param name="dbManager"></param>
        /// <param name="apiManager"></param>
        /// <param name="telemetryManager"></param>
        public RuleManager(DbManager dbManager, PolicyPlanner planner, PublicApiManager apiManager, TelemetryManager telemetryManager)
        {
            // SessionsManager receives this instance, which gives it a reference back to the rule
            // manager that owns it.
            _psSessionManager = new SessionsManager(this, dbManager);
            _roleManager = new RolesManager(dbManager);
            try
            {
                // RestartOnWorkingSet is either a percentage of physical memory (text containing
                // "%") or an absolute number. A missing value, zero, or any failure in this block
                // leaves _restartOnWorkingSet at 0.
                var restartOnWorkSetPercentSys = ConfigurationManager.AppSettings["RestartOnWorkingSet"];
                PolicyManagerWindowsService.GetLog().Trace("RestartOnWorkingSet = {0}", restartOnWorkSetPercentSys ?? "");

                var debugSys = ConfigurationManager.AppSettings["DebugMode"];
                if (!string.IsNullOrWhiteSpace(debugSys))
                {
                    // Boolean.Parse throws on anything other than true or false text. Because this
                    // runs before the restart value is parsed, a bad DebugMode jumps to the catch
                    // and forces _restartOnWorkingSet to 0 even when RestartOnWorkingSet is valid.
                    DebugMode = Boolean.Parse(debugSys);
                    PolicyManagerWindowsService.GetLog().Trace("[DebugMode] = {0}", DebugMode);
                }

                if (!string.IsNullOrWhiteSpace(restartOnWorkSetPercentSys))
                {
                    if (restartOnWorkSetPercentSys.Contains("%"))
                    {
                        var physical = MemoryInfo.GetPhysicalMemory();
                        PolicyManagerWindowsService.GetLog().Trace("PhysicalMemory = {0}", physical);
                        var restartPercentLong = Convert.ToInt64(restartOnWorkSetPercentSys.Replace("%", ""));
                        if (restartPercentLong == 0)
                        {
                            _restartOnWorkingSet = 0;
                        }
                        else
                        {
                            // Percentages above 100 are capped at 100. The division happens before
                            // the multiplication, so with physical 1050 and "25%" the result is
                            // 1050/100 = 10, times 25 = 250, and the remainder below 100 is
                            // dropped.
                            restartPercentLong = Math.Min(100, restartPercentLong);
                            _restartOnWorkingSet = physical / 100 * restartPercentLong;
                        }
                    }
                    else
                    {
                        // Without "%", the text is taken as the value itself. Non-numeric or
                        // overflowing text throws and is caught below.
                        _restartOnWorkingSet = Convert.ToInt64(restartOnWorkSetPercentSys);
                    }
                }
                else
                {
                    _restartOnWorkingSet = 0;
                }

                PolicyManagerWindowsService.GetLog().Trace("RestartOnWorkingSet final value = {0}", _restartOnWorkingSet);
            }
            catch (Exception e)
            {
                _restartOnWorkingSet = 0;
                PolicyManagerWindowsService.GetLog().Error(e, "RestartOnWorkingSet>>");
            }
            _planner = planner;
            // The stop and version flags are reset here, before the planner thread is created, so
            // a fresh instance starts with both cleared.
            ShouldanagerThreadStop = false;
            PsWrongVersion = false;

            // The planner thread is only created here, not started. Dispose checks for the
            // Unstarted state before joining it.
            _executionPlanningManagerThread = new Thread(PlannerManagerThread);
            lock (SyncObj)
            {
                _serviesInitialized = false;
            }
            // A named mutex is shared system-wide with any process that opens the same name.
            // Passing false means this instance does not own it on creation.
            OpenCloseConnectionLocker = new Mutex(false, "PolicyEngineOpenCloseConnectionMutex");
            // Several Set calls made before the planner reaches WaitOne collapse into a single
            // wake-up. The inner dispatch loop compensates by draining as much of the queue as
            // capacity allows per wake-up.
            ManagerThreadInformer = new AutoResetEvent(false);
            _dbManager = dbManager;

            try
            {
                // Failing to create the list or report directories is only logged, and
                // construction carries on.
                var listContainer = DbManager.GetListContainer();
                var reportsContainer = DbManager.GetReportsContainer();
                if (!FileOrDirectoryExists(listContainer))
                {
                    Directory.CreateDirectory(listContainer);
                }
                if (!FileOrDirectoryExists(reportsContainer))
                {
                    Directory.CreateDirectory(reportsContainer);
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Error(e, "Create report directories");
            }

            if (_dbManager.IsNewInstallation)
            {
                PolicyManagerWindowsService.GetLog().Trace("RuleManager New installation.");
            }

            _apiManager = apiManager;
            _telemetryManager = telemetryManager;

            // BeginInvoke runs RunServicePreparation on a thread-pool thread. The constructor
            // returns before preparation finishes, so IsServiceInitialized can still be false at
            // that point.
            new Action(RunServicePreparation).BeginInvoke(null, null);
        }

        /// <summary>
        /// Dispose plenner
        /// </summary>
        public void Dispose()
        {
            // The teardown order is: PowerShell-related sessions first, then the session manager's
            // services, and only then the planner and worker threads.
            if (_scopegenSession != null)
            {
                _scopegenSession.Dispose();
                _scopegenSession = null;
            }
            ClearADHelperSession();
            _psSessionManager.StopServices();
            _psSessionManager.Dispose();
            _psSessionManager = null;
            // The flag must be set before Set. Otherwise the woken planner could go back to
            // WaitOne instead of exiting.
            ShouldanagerThreadStop = true;
            ManagerThreadInformer.Set();
            // The planner is given two seconds to exit after the signal and is aborted if it has
            // not.
            if (_executionPlanningManagerThread.ThreadState != System.Threading.ThreadState.Unstarted && !_executionPlanningManagerThread.Join(new TimeSpan(0, 0, 2)))
            {
                _executionPlanningManagerThread.Abort();
            }
            if (CurrentExecutingRuleThread != null && CurrentExecutingRuleThread.IsAlive)
            {
                // The abort is issued while holding the _dbManager lock. The worker is therefore
                // not interrupted while another thread is inside a block locked on _dbManager.
                lock (_dbManager)
                {
                    CurrentExecutingRuleThread.Abort();
                }
            }
            // The event is closed and nulled last, after the planner has been signalled and has
            // finished or been aborted.
            ManagerThreadInformer.Close();
            ManagerThreadInformer.Dispose();
            ManagerThreadInformer = null;
        }

        #endregion

        /// <summary>
        /// Returns an empty string for null or when trace logging is off. This skips serializing
        /// the object when the result would not be logged.
        /// </summary>
        public static string GetLogFor(object target)
        {
            if (target == null || !PolicyManagerWindowsService.GetLog().IsTraceEnabled)
            {
                return string.Empty;
            }

            return ObjectCopier.Serialize(target);
        }

        /// <summary>
        /// Writes the culture name and the JSON forms of its number format, date-time format,
        /// calendar and optional calendars, each at Trace level and tagged with the prefix.
        /// </summary>
        private static void DumpCultureSettings(string prefix, System.Globalization.CultureInfo culture)
        {
            var log = PolicyManagerWindowsService.GetLog();
            log.Trace("{0} Name: {1}", prefix, culture);
            log.Trace("{0} Number format: {1}", prefix, JsonConvert.SerializeObject(culture.NumberFormat));
            log.Trace("{0} DateTime format: {1}", prefix, JsonConvert.SerializeObject(culture.DateTimeFormat));
            log.Trace("{0} Calendar: {1}", prefix, JsonConvert.SerializeObject(culture.Calendar));
            log.Trace("{0} Optional calendar: {1}", prefix, JsonConvert.SerializeObject(culture.OptionalCalendars));
        }
    }
}
#pragma warning restore CC0022 // Should dispose object
#pragma warning restore CC0021 // Use nameof
