/*
 * Schedules group rules for background execution and runs previews, command-definition lookups and
 * setting checks synchronously on the caller's thread, each with a freshly built PolicyRunContext.
 * Queued group rules go into ExecutionRuleList. The two preview paths register their run in
 * CurrentRunningRulesInfo only for the duration of the call, then signal ManagerThreadInformer.
 * The remaining static helpers restart the service when its working set passes a threshold, detect
 * rules that need a Skype for Business session check, and convert a Hashtable to a typed
 * Dictionary.
 */
#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.ServiceModel;
using System.Threading;
using Cyverex.PolicyManager.Common;

#endregion


namespace Cyverex.PolicyManager
{
    using Cyverex.License;
    using System.Diagnostics;

    internal partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Queues a group rule for the manager thread instead of running it here; it returns
        /// without queuing when the service is not initialized or an equal rule is already pending.
        /// </summary>
        public void ExecuteGroupRule(PolicyTask task)
        {

            if (!IsServiceInitialized)
            {
                PolicyManagerWindowsService.GetLog().Trace("ExecuteGroupRule - !RuleManager.IsServiceInitialized");
                return;
            }

            // A disabled rule is skipped only on scheduled runs, so a manual run of a disabled
            // rule still proceeds.
            if (!task.Rule.Enabled && task.OnSchedule)
            {
                return;
            }

            // Builds a new PolicyTask with the caller's field values, so the queued context owns
            // its own task object, while Rule, Parameters and the execution contexts stay the same
            // referenced objects.
            var context = new PolicyRunContext
            {
                CreatedTime = DateTime.Now,
                ExecutionRunId = Guid.NewGuid(),
                DbStorage = _dbManager,
                Task = new PolicyTask
                {
                    Rule = task.Rule,
                    Initiator = task.Initiator,
                    OnSchedule = task.OnSchedule,
                    Param = task.Param,
                    Parameters = task.Parameters,
                    ExecutionOpContext = task.ExecutionOpContext,
                    ExecutionContext = task.ExecutionContext
                },
                RuleManager = this,
                Settings = DbManager.GetSettings(),
            };


            // Both locks are taken in this order, CurrentRunningRulesInfo then ExecutionRuleList;
            // other code that holds both must keep the same order.
            lock (CurrentRunningRulesInfo)
            {
                lock (ExecutionRuleList)
                {

                    // Don't run rules from the same Group ONLY on Scheduled task
                    if (ExecutionRuleList.Find(f => f.Task.Rule.RuleId == task.Rule.RuleId) != null ||
                        CurrentRunningRulesInfo.Where(x => x.Value.ScheduledRun && x.Value.RunContext != null
                                                           && x.Value.RunContext.Task != null && x.Value.RunContext.Task.Rule != null &&
                                                     x.Value.RunContext.Task.Rule.RuleId == task.Rule.RuleId).ToList().Count > 0)
                    {
                        // Skipped when the RuleId is already queued, or is running as a scheduled
                        // run; a running non-scheduled run, such as a preview, does not block it.
                        PolicyManagerWindowsService.GetLog().Trace($"ExecuteGroupRule - Group Rule already running, skipped");
                        return;
                    }

                    // The duplicate check and the add happen under the same locks, so two
                    // concurrent calls for one RuleId cannot both enqueue it.
                    ExecutionRuleList.Add(context);

                }
            }

            // Reached only after a successful enqueue, outside the locks.
            ManagerThreadInformer.Set();
        }

        /// <summary>
        /// Runs the preview on the caller's thread and registers it with ScheduledRun false while
        /// it runs.
        /// </summary>
        public PreviewDataResults QueryPreviewObjects(PolicyTask input)
        {
            var context = new PolicyRunContext
            {
                CreatedTime = DateTime.Now,
                ExecutionRunId = Guid.NewGuid(),
                DbStorage = _dbManager,
                RuleManager = this,
                Task = input,
                Settings = DbManager.GetSettings()
            };

            try
            {
                lock (CurrentRunningRulesInfo)
                {
                    // Dictionary.Add throws on an existing key; the fresh Guid from above keeps
                    // the key new.
                    CurrentRunningRulesInfo.Add(context.ExecutionRunId, new RunInfo
                    {
                        RunContext = context,
                        CurrentExecutingRuileId = Guid.Empty,
                        ScheduledRun = false
                    });
                }

                return MakePreview(context);
            }
            finally
            {
                // Runs even when MakePreview throws, so the run entry never outlives the call; the
                // ContainsKey check covers the case where Add itself failed.
                lock (CurrentRunningRulesInfo) if (CurrentRunningRulesInfo.ContainsKey(context.ExecutionRunId)) { CurrentRunningRulesInfo.Remove(context.ExecutionRunId); }

                ManagerThreadInformer.Set();
            }
        }

        /// <summary>
        /// Unlike the preview methods, this run is neither registered in CurrentRunningRulesInfo
        /// nor followed by a signal; any failure text comes back through error.
        /// </summary>
        public List<ComInfo> GetCommandsDefinition(PolicyTask input, bool getDefault, out string error)
        {
            var context = new PolicyRunContext
            {
                CreatedTime = DateTime.Now,
                ExecutionRunId = Guid.NewGuid(),
                DbStorage = _dbManager,
                RuleManager = this,
                Task = input,
                Settings = DbManager.GetSettings()
            };

            return GetCommandsDef(context, getDefault, out error);
        }

        /// <summary>
        /// Same pattern as GetCommandsDefinition: a throwaway context, with the result passed
        /// straight through from CheckSetting.
        /// </summary>
        public ExtResult CheckSettingMethod(PolicyTask input, string strExt, string options)
        {
            var context = new PolicyRunContext
            {
                CreatedTime = DateTime.Now,
                ExecutionRunId = Guid.NewGuid(),
                DbStorage = _dbManager,
                RuleManager = this,
                Task = input,
                Settings = DbManager.GetSettings()
            };

            return CheckSetting(context, strExt, options);
        }

        /// <summary>
        /// Same registration and cleanup as QueryPreviewObjects, with the work delegated to
        /// GroupEngine.MakePreviewGroup.
        /// </summary>
        public List<PpObj> PreviewGroup(PolicyTask input)
        {
            var context = new PolicyRunContext
            {
                CreatedTime = DateTime.Now,
                ExecutionRunId = Guid.NewGuid(),
                DbStorage = _dbManager,
                RuleManager = this,
                Task = input,
                Settings = DbManager.GetSettings()
            };

            try
            {
                lock (CurrentRunningRulesInfo)
                {
                    CurrentRunningRulesInfo.Add(context.ExecutionRunId, new RunInfo
                    {
                        RunContext = context,
                        CurrentExecutingRuileId = Guid.Empty,
                        ScheduledRun = false
                    });
                }

                return GroupEngine.MakePreviewGroup(context);
            }
            finally
            {
                lock (CurrentRunningRulesInfo) if (CurrentRunningRulesInfo.ContainsKey(context.ExecutionRunId)) { CurrentRunningRulesInfo.Remove(context.ExecutionRunId); }

                ManagerThreadInformer.Set();
            }
        }

        /// <summary>
        /// A threshold of zero or less disables the check. For example, a threshold of
        /// 2,000,000,000 bytes with a working set of 2,100,000,000 triggers a restart.
        /// </summary>
        public static void CheckForRestartOnMemoryUsage()
        {
            PolicyManagerWindowsService.GetLog().Trace("CheckForRestartOnMemoryUsage>>restartOnWorkingSet: {0}", _restartOnWorkingSet);

            if (_restartOnWorkingSet > 0)
            {
                try
                {
                    var workingset64 = Process.GetCurrentProcess().WorkingSet64;
                    PolicyManagerWindowsService.GetLog().Trace("CheckForRestartOnMemoryUsage>>WorkingSet64: {0}", workingset64);

                    if (workingset64 >= _restartOnWorkingSet)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("RestartService>>");
                        var physicalMemory = MemoryInfo.GetPhysicalMemory();
                        PolicyManagerWindowsService.WriteEventLog($"Main session consumed too much RAM and will be recycled now. RAM consumption: {workingset64} of {physicalMemory}.", 6221, EventLogEntryType.Information);
                        RestartService();
                    }
                }
                catch (Exception e)
                {
                    // Any failure is logged and swallowed, so callers carry on.
                    PolicyManagerWindowsService.GetLog().Trace(e, "[CheckForRestartOnMemoryUsage)]>>");
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("CheckForRestartOnMemoryUsage<<");
        }

        /// <summary>
        /// Uninitializes first, then launches this assembly again with the argument "Restart"; it
        /// does not wait for the new process.
        /// </summary>
        private static void RestartService()
        {
            UnInitialize();
            var callBack = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
            if (callBack.StartsWith("file:///"))
            {
                callBack = callBack.Remove(0, 8);
            }
            var p = Process.Start(callBack, "Restart");
            // Close releases only the process handle; it does not stop the started process.
            if (p != null) p.Close();
        }

        /// <summary>
        /// Returns false for a null rule or null Categories; otherwise true when any category
        /// matches either the Platforms or the Category name/value pair.
        /// </summary>
        public static bool IsLyncSessionCheckRequired(PolicyRule rule)
        {
            if (rule == null) { return false; }

            if (rule.Categories != null && rule.Categories.Find(x => (x.Name == "Platforms" && x.Value == "Skype for Business") || ((x.Name == "Category") && (x.Value == "Skype Users (Online)"))) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The flag is set around KeepAlive and is reset only if KeepAlive returns normally;
        /// KeepAlive's out list is discarded.
        /// </summary>
        public static void DoLyncSessionValidate(PSGenericSession session)
        {
            session.GetRunspace().SessionStateProxy.SetVariable("CsOnlineIgnoreCheckFlag", true);
            KeepAlive(session.GetPowerShell(), session.GetListOfExtension(), session.FixedNames, session.ExtStatuses, out IEnumerable<string> _);
            session.GetRunspace().SessionStateProxy.SetVariable("CsOnlineIgnoreCheckFlag", false);
        }

        /// <summary>
        /// Casts each key and value to K and V; a key or value of another type makes the cast throw
        /// while the dictionary is being built.
        /// </summary>
        public static Dictionary<K, V> HashtableToDictionary<K, V>(Hashtable table)
        {
            return table
                .Cast<DictionaryEntry>()
                .ToDictionary(kvp => (K)kvp.Key, kvp => (V)kvp.Value);
        }

    }
}
