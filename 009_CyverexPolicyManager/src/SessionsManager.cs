/*
 * Keeps a pool of worker processes, each started as another run of Cyverex.PolicyManager.exe with
 * a PSSession argument and its own instance id, and lends them out to run actions. DoJob works out
 * from the rules involved which extension ids an action needs, asks GetSession for a limited or
 * full session (reusing a Ready one or creating one within the configured caps), runs the action
 * through the session's ComMgr, and then returns the session to Ready. CreateSession starts the
 * process and blocks until SessionStarted marks it Initialized, then asks it to prepare its
 * extension list. Most methods lock the _sessionsInfo list before reading or changing session
 * states. The constructor loads the static limits from app settings and stored settings; when
 * SessionStrategy is 1, a waitable timer armed by PrepareStartSessions drives TimerCallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Utils;
using NLog;
using System.IO;
using System.Reflection;
using System.Configuration;
using Cyverex.PolicyManager.Common.Misc;
using System.Collections;

namespace Cyverex.PolicyManager
{
    partial class SessionsManager : IDisposable
    {
        #region Fields
        /// <summary>
        /// Every session this manager tracks, in any state from New to Fault. The list object is
        /// also the lock most methods take, so callers that lock SessionsInfo take the same lock.
        /// </summary>
        readonly List<PSSessionInfoItem> _sessionsInfo = new List<PSSessionInfoItem>();
        public List<PSSessionInfoItem> SessionsInfo { get { return _sessionsInfo; } }
        /// <summary>
        /// Held around GetSession's scan for a Ready session, outside the _sessionsInfo lock. The
        /// lock order there is _sync first, then _sessionsInfo.
        /// </summary>
        readonly object _sync = new object();
        /// <summary>
        /// Held by CreateSession for the whole start-up of a worker, and by GetSession around its
        /// recount-and-create step, so only one worker starts at a time. Monitor locks are
        /// reentrant, so GetSession can call CreateSession while holding it without deadlocking.
        /// </summary>
        readonly object _syncCreateNewSession = new object();
        /// <summary>
        /// Reset by CreateSession just before it starts a process and set by SessionStarted;
        /// CreateSession waits on it. One event is enough because _syncCreateNewSession allows only
        /// one creation at a time.
        /// </summary>
        readonly AutoResetEvent _waiter = new AutoResetEvent(false);
        /// <summary>
        /// Set each time DoJob hands a session back, which wakes one GetSession caller waiting for
        /// a free session. Because it is AutoReset, each Set releases at most one waiter.
        /// </summary>
        readonly AutoResetEvent _waiterSession = new AutoResetEvent(false);
        /// <summary>
        /// Caps and start counts for the two kinds of worker. GetSession compares the number of
        /// non-Fault full (DoNotUseLimited) and limited (AllowUsingLimited) sessions against
        /// AllExtensionIncludedSession and AdAndLimitedOffice365Session. The two *Init values are
        /// how many of each kind PrepareStartSessions starts. The constructor overwrites all four
        /// from settings.
        /// </summary>
        public  static int AllExtensionIncludedSession = 3;
        public static int AdAndLimitedOffice365Session = 2;
        public static int AllExtensionIncludedSessionInit = 1;
        public static int AdAndLimitedOffice365SessionInit = 1;
        /// <summary>
        /// Base lifetime of a session in minutes. CreateSession adds 3 minutes for each session
        /// already in the list, so expiry times are staggered.
        /// </summary>
        public static int ExpireSessionInMinutes = 600;
        /// <summary>
        /// Number of timed-out waits GetSession accepts before it gives up and returns null.
        /// </summary>
        public static int AttemptsToSession =30;
        public static int SessionsRunSimultaneously = 2;
        public static int KeepFullSessionsRunSimultaneously = 1;
        /// <summary>
        /// Hours a Busy session may stay busy and still hold off TimerCallback's memory restart
        /// check. It comes from stored settings within 1 to 240, and is otherwise 48.
        /// </summary>
        public static int MaxRuleRunTime = 48;

        /// <summary>
        /// Only the value 1 creates the timer in the constructor. RecreateBeforeExpireMinutes is
        /// subtracted from the expire time in CreateSession's trace line.
        /// </summary>
        private static int SessionStrategy = 0;
        private static int SessionKeepRemoteAlive = 0;
        private static int RecreateBeforeExpireMinutes = 10;

        /// <summary>
        /// Counters that CreateOfficeWithoutCloudOnly and CreateAllAvaliable set back to zero
        /// through Interlocked.Exchange whenever a session of their kind is created.
        /// </summary>
        public static int ErrorOnRecreationCountSimple = 0;
        public static int ErrorOnRecreationCountFull = 0;
        public static int MaxErrorsOnRecreation = 10;
        /// <summary>
        /// Minutes that PrepareStartSessions waits before the timer's first pulse.
        /// </summary>
        public static int StartSessionCheckerDelayMinutes = 5;
        public static int RemoteIdleTimeOut = 900000;
        public static int KeepAliveSignalMinutes = 50;

        /// <summary>
        /// A comma-separated list whose default is set in the constructor through the string
        /// overload of GetConfigSettings.
        /// </summary>
        public static string Office365LicenseServicesAddIns = string.Empty;

        /// <summary>
        /// These are kept as strings. The constructor gives each one a numeric-text default when
        /// the setting is blank.
        /// </summary>
        public static string MSOnlineReconnectAttempts = string.Empty;
        public static string MSOnlineReconnectAttemptDelay = string.Empty;

        public static string MSOnlineMsolAccountSkuAttempts = string.Empty;
        public static string MSOnlineMsolAccountSkuAttemptDelay = string.Empty;

        public static string ActiveDirectoryOverrideGC = string.Empty;

        /// <summary>
        /// Stays 0 unless the setting parses to a positive integer.
        /// </summary>
        public static int ConnectEXOAttemptDelay = 0;

        /// <summary>
        /// Extension id that GetUsedExtensionsWithFlags looks for when deciding
        /// allowOffice365Limited.
        /// </summary>
        private const string Office365ExtName = "Office365Ext";

        /// <summary>
        /// Extension ids that a limited session may serve. IsRequireFullSession and DoJob switch to
        /// a full session as soon as any used extension id is not in this list, compared ignoring
        /// case.
        /// </summary>
        private static List<string> _lstForLimited = new List<string>
        {
            "GuardianExt", "PM.Ext.AD", "PM.Ext.ADLDS", "PM.Ext.Windows", "PM.Ext.Utils", "PM.Ext.MSHybrid", "PM.Ext.CleanAD", "OktaExt", "GSuiteExt"
        };

        /// <summary>
        /// Exist only when SessionStrategy is 1. The wait is registered with no timeout and is not
        /// one-shot, so TimerCallback runs on a pool thread each time the timer signals, until
        /// Dispose unregisters it.
        /// </summary>
        WaitableTimerMgr _timer;
        private System.Threading.RegisteredWaitHandle _waitHandle;

        /// <summary>
        /// Job that the service's own process and every started worker process are added to.
        /// </summary>
        private Job _jobManager;

        private RuleManager _ruleManager;
        /// <summary>
        /// Period passed to SetTimer in PrepareStartSessions.
        /// </summary>
        private const int PulseMs = 60000;

        #endregion

        #region Methods
        /// <summary>
        /// Fault is sticky: once a session is Fault, later calls leave the state alone.
        /// BusyStateTime is still recomputed from the resulting state, so it is stamped only on
        /// entering Busy and is cleared for any other state, Fault included. TimerCallback reads
        /// this stamp.
        /// </summary>
        public void SetSessionState(PSSessionInfoItem session, SessionState state)
        {
            lock (_sessionsInfo)
            {
                if (session.State != SessionState.Fault)
                    session.State = state;
                if (session.State == SessionState.Busy)
                {
                    session.BusyStateTime = DateTime.Now;
                }
                else
                {
                    session.BusyStateTime = null;
                }
            }
        }
        /// <summary>
        /// Written under the list lock so readers that take the same lock see a whole task or null.
        /// DoJob sets null in its finally block.
        /// </summary>
        public void SetSessionTask(PSSessionInfoItem session, PSCurrentTask task)
        {
            lock (_sessionsInfo)
            {
                session.CurrentTask = task;
            }
        }
        public object SyncCreateNewSession { get { return _syncCreateNewSession; } }
        /// <summary>
        /// Reads an integer app setting and falls back to defValue when the setting is missing,
        /// blank, not a number, or zero. Because 0 returns the default, a setting cannot lower a
        /// value to 0. For example, "5" gives 5, "0" gives defValue, and "abc" raises a format
        /// error that is traced and then gives defValue. Each lookup is traced with its raw value.
        /// </summary>
        public static int GetConfigSettings(string name, int defValue)
        {
            var strValue = ConfigurationManager.AppSettings[name];
            PolicyManagerWindowsService.GetLog().Trace("Config: {0}-{1}", name, strValue ?? "");

            try
            {
                if (!string.IsNullOrWhiteSpace(strValue))
                {
                    var val = Convert.ToInt32(strValue);
                    if (val != 0) return val;
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "[GetConfigSettings]>>");
            }
            return defValue;
        }

        /// <summary>
        /// Returns the raw setting text unless it is null, empty or whitespace, in which case
        /// defValue is returned. No parsing or trimming is done.
        /// </summary>
        public static string GetConfigSettings(string name, string defValue)
        {
            var strValue = ConfigurationManager.AppSettings[name];
            PolicyManagerWindowsService.GetLog().Trace("Config: {0}-{1}", name, strValue ?? "");

            try
            {
                if (!string.IsNullOrWhiteSpace(strValue))
                {
                    return strValue;
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "[GetConfigSettings]>>");
            }
            return defValue;
        }

        /// <summary>
        /// Runs on each timer pulse. It returns at once while CheckerWork is set, so pulses never
        /// overlap a running checker. Otherwise it runs RuleManager's memory restart check only
        /// when no session has been Busy for less than MaxRuleRunTime hours, forces a garbage
        /// collection, and starts a new thread on CheckerWorkThread with this manager as its
        /// argument.
        /// </summary>
        void TimerCallback(object state, bool timedOut)
        {
            PolicyManagerWindowsService.GetLog().Trace("Session manager pulse...");
            if (CheckerWork)
                return;

            bool b = true;
            lock (SessionsInfo)
            {
                // Threshold time. With MaxRuleRunTime 48 and a pulse at noon Wednesday, checkTre
                // is noon Monday. A session Busy since Tuesday is newer than that, which sets b to
                // false and skips the memory check on this pulse.
                DateTime checkTre = DateTime.Now.AddHours(-1 * MaxRuleRunTime);
                foreach (var session in SessionsInfo)
                {
                    // Only Busy sessions with a stamp count. A Busy entry without a BusyStateTime
                    // does not block the check.
                    if (session.State == SessionState.Busy)
                    {
                        if (session.BusyStateTime.HasValue)
                        {
                            if (session.BusyStateTime.Value > checkTre)
                            {
                                b = false;
                                break;
                            }
                        }
                    }
                }
            }
            if (b)
                RuleManager.CheckForRestartOnMemoryUsage();

            System.GC.Collect();

            // Set before the thread starts, so a pulse arriving meanwhile returns at the first
            // check. This method never clears it.
            CheckerWork = true;
            Thread sessionChecker = new Thread(CheckerWorkThread);
            sessionChecker.Start(this);
        }
        /// <summary>
        /// Volatile because timer pool threads, the checker thread and PrepareStartSessions read
        /// and write it without a lock. It is true from construction until PrepareStartSessions
        /// clears it, so pulses before the first sessions exist do nothing.
        /// </summary>
        public volatile bool CheckerWork;
        /// <summary>
        /// Order matters here: config values are read first, then stored settings override some of
        /// them, and only then is the timer built. The timer is not armed until
        /// PrepareStartSessions calls SetTimer.
        /// </summary>
        public SessionsManager(RuleManager ruleManager, DbManager dbManager)
        {
            _ruleManager = ruleManager;
            _jobManager = new Job();
            _jobManager.AddProcess(Process.GetCurrentProcess().Handle);
            // Plain assignment, so this replaces whatever handler DbManager held before; cache
            // changes are then forwarded to every live worker.
            dbManager.CacheChanged = new CacheChangedDelegate(CacheChangedEvent);

            AllExtensionIncludedSession = GetConfigSettings("CacheSessionsAll", AllExtensionIncludedSession);
            AdAndLimitedOffice365Session = GetConfigSettings("CacheSessionsAdO365Limited", AdAndLimitedOffice365Session);
            AllExtensionIncludedSessionInit = GetConfigSettings("CacheSessionsAllInit", AllExtensionIncludedSessionInit);
            AdAndLimitedOffice365SessionInit = GetConfigSettings("CacheSessionsAdO365LimitedInit", AdAndLimitedOffice365SessionInit);
            ExpireSessionInMinutes = GetConfigSettings("CacheTimeOut", ExpireSessionInMinutes);
            AttemptsToSession = GetConfigSettings("CacheAttempts", AttemptsToSession);
            SessionsRunSimultaneously = GetConfigSettings("SessionsRunSimultaneously", SessionsRunSimultaneously);
            var rulesSetting = dbManager.GetSettings(false);
            // The stored MaxLimitedSession wins over the config value, but only within 1 to 30.
            if (rulesSetting.MaxLimitedSession > 0 && rulesSetting.MaxLimitedSession <= 30)
                AdAndLimitedOffice365Session = rulesSetting.MaxLimitedSession;

            // MaxParallelSession is accepted only from 1 up to the total of both caps as they
            // stand after the line above. For example, with 3 full and 2 limited, 4 is taken and 6
            // is ignored.
            if (rulesSetting.MaxParallelSession > 0 && rulesSetting.MaxParallelSession <= (AllExtensionIncludedSession + AdAndLimitedOffice365Session))
                SessionsRunSimultaneously = rulesSetting.MaxParallelSession;

            // Outside 1 to 240 the value falls back to 48 and the rejected value is traced with an
            // [Error] prefix.
            if (rulesSetting.MaxRuleRunTime >= 1 && rulesSetting.MaxRuleRunTime <= 240)
            {
                MaxRuleRunTime = rulesSetting.MaxRuleRunTime;
                PolicyManagerWindowsService.GetLog().Trace(string.Format("MaxRuleRunTime: {0}", MaxRuleRunTime));
            }
            else
            {
                MaxRuleRunTime = 48;
                PolicyManagerWindowsService.GetLog().Trace(string.Format("[Error]MaxRuleRunTime: {0}", rulesSetting.MaxRuleRunTime));
            }

            KeepFullSessionsRunSimultaneously = GetConfigSettings("KeepFullSessionsRunSimultaneously", KeepFullSessionsRunSimultaneously);
            PolicyManagerWindowsService.GetLog().Trace(string.Format("AllExtensionIncludedSession: {0} | AdAndLimitedOffice365Session: {1} | SessionsRunSimultaneously: {2} |  KeepFullSessionsRunSimultaneously: {3}", AllExtensionIncludedSession, AdAndLimitedOffice365Session, SessionsRunSimultaneously, KeepFullSessionsRunSimultaneously));
            SessionStrategy = GetConfigSettings("SessionStrategy", SessionStrategy);
            SessionKeepRemoteAlive = GetConfigSettings("SessionKeepRemoteAlive", SessionKeepRemoteAlive);
            RecreateBeforeExpireMinutes = GetConfigSettings("RecreateBeforeExpireMinutes", RecreateBeforeExpireMinutes);
            MaxErrorsOnRecreation = GetConfigSettings("MaxErrorsOnRecreation", MaxErrorsOnRecreation);

            StartSessionCheckerDelayMinutes = GetConfigSettings("StartSessionCheckerDelayMinutes", StartSessionCheckerDelayMinutes);

            KeepAliveSignalMinutes = GetConfigSettings("KeepAliveSignalMinutes", KeepAliveSignalMinutes);
            RemoteIdleTimeOut = GetConfigSettings("RemoteIdleTimeOut", RemoteIdleTimeOut);

            Office365LicenseServicesAddIns = GetConfigSettings("Office365LicenseServicesAddIns", "EXCHANGEARCHIVE*,MCOMEETADV,MCOMEETADV_GOV");


            MSOnlineReconnectAttempts = GetConfigSettings("MSOnlineReconnectAttempts", "2");
            MSOnlineReconnectAttemptDelay = GetConfigSettings("MSOnlineReconnectAttemptDelay", "5");

            MSOnlineMsolAccountSkuAttempts = GetConfigSettings("MSOnlineMsolAccountSkuAttempts", "1");
            MSOnlineMsolAccountSkuAttemptDelay = GetConfigSettings("MSOnlineMsolAccountSkuAttemptDelay", "30");

            ActiveDirectoryOverrideGC = GetConfigSettings("ActiveDirectoryOverrideGC", "");

            // The default passed in is the current value as text ("0"). The value changes only
            // when the setting parses to an integer above zero.
            var ConnectEXOAttemptDelayStr = GetConfigSettings("ConnectEXOAttemptDelay", ConnectEXOAttemptDelay.ToString());
            var ConnectEXOAttemptDelayTmp = 0;
            if (!string.IsNullOrWhiteSpace(ConnectEXOAttemptDelayStr) && Int32.TryParse(ConnectEXOAttemptDelayStr, out ConnectEXOAttemptDelayTmp))
            {
                if (ConnectEXOAttemptDelayTmp > 0)
                {
                    ConnectEXOAttemptDelay = ConnectEXOAttemptDelayTmp;
                }
            }

            // Keeps TimerCallback idle until PrepareStartSessions has created the start-up
            // sessions.
            CheckerWork = true;

            if (SessionStrategy == 1)
            {
                _timer = new WaitableTimerMgr(EventResetMode.AutoReset);
                _waitHandle = ThreadPool.RegisterWaitForSingleObject(_timer, TimerCallback, null, -1, false);
            }

        }

        /// <summary>
        /// Forwards every cache-change notification from DbManager to the workers.
        /// </summary>
        private void CacheChangedEvent(ResetCacheEnum type)
        {
            if (_sessionsInfo != null)
                UpdateSessionCashe(type);

        }

        /// <summary>
        /// Works out, for one action, the set of extension ids its rules use, the list of rules
        /// reported as running, whether a limited session may serve it (allowOffice365Limited), and
        /// whether a web rule needs a Ready session to already exist. Only ExecOneRuleWithUndone,
        /// WebActionWithRule, ExploreWithPsQuery, ExecGroupPolicyRuleWithoutUndone and
        /// CheckRestriction fill these. Any other action returns an empty set, an empty list, true
        /// and false.
        /// </summary>
        private void GetUsedExtensionsWithFlags(ActionCommandEnum action, PolicyTaskInfo actionInfo, out HashSet<string> usedExtensions, out bool allowOffice365Limited
            , out ArrayList rulesToRun, out bool isWebRuleToCheck)
        {
            allowOffice365Limited = true;
            isWebRuleToCheck = false;
            usedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            ArrayList _rulesToRun = new ArrayList();
            // Rules and groups go into one list so that a lookup by RuleId finds either kind.
            List<PolicyRule> _rules = _ruleManager.DbManager.GetRulesObj();


            var modules = _ruleManager.GetModules();
            List<PolicyRule> groups = _ruleManager.DbManager.GetGroupsObj();
            _rules.AddRange(groups);
            HashSet<string> _exList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            #region rules by rule
            switch (action)
            {
                // These three actions share one path: find the rule by id, collect its post rules,
                // and gather extension ids from it and, unless a web data flag is set, from its
                // post rules.
                case ActionCommandEnum.ExecOneRuleWithUndone:
                case ActionCommandEnum.WebActionWithRule:
                case ActionCommandEnum.ExploreWithPsQuery:
                    // When a web import, prepare-data or get-data flag is set,
                    // flgsNoLimitedSession skips the post-rule scan below, so only the main rule's
                    // extensions and its Office365 flag count.
                    bool flgsIsWebImport = actionInfo.ExecutionContext != null && (actionInfo.ExecutionContext.Flags & ExecutionFlagsEnum.WebImportCommand) == ExecutionFlagsEnum.WebImportCommand;
                    bool flgsIsWebRulePrepareData = actionInfo.ExecutionContext != null && (actionInfo.ExecutionContext.Flags & ExecutionFlagsEnum.WebRulePrepareData) == ExecutionFlagsEnum.WebRulePrepareData;
                    bool flgsIsWebRuleGetData = actionInfo.ExecutionContext != null && (actionInfo.ExecutionContext.Flags & ExecutionFlagsEnum.WebRuleGetData) == ExecutionFlagsEnum.WebRuleGetData;
                    bool flgsNoLimitedSession = flgsIsWebImport || flgsIsWebRulePrepareData || flgsIsWebRuleGetData;
                    Guid ruleId = actionInfo.Rule;
                    var rule = _rules.Find(r => r.RuleId == ruleId);
                    HashSet<Guid> used = new HashSet<Guid>();
                    if (rule != null)
                    {
                        // isWebRuleToCheck becomes true only for WebPowerShellTask or CSVBasedRule
                        // rules, and only under ExploreWithPsQuery or WebActionWithRule with the
                        // WebImportCommand flag. DoJob then refuses the job when no Ready session
                        // of the right kind exists.
                        if (rule.Type == RuleTypeHandleEnum.WebPowerShellTask || rule.Type == RuleTypeHandleEnum.CSVBasedRule)
                        {
                            if (action == ActionCommandEnum.WebActionWithRule || action == ActionCommandEnum.ExploreWithPsQuery)
                            {
                                if ((action == ActionCommandEnum.WebActionWithRule && flgsIsWebImport) || action == ActionCommandEnum.ExploreWithPsQuery)
                                {
                                    isWebRuleToCheck = true;
                                }
                            }
                        }
                    }
                    used.Add(ruleId);
                    bool needRunRemoteRules = false;
                    // AddPostRules fills _rulesToRun with PostRunItem entries, which the loop
                    // below reads; the set of used ids is passed along by reference.
                    RuleManager.AddPostRules(rule, _rules, ref used, ref _rulesToRun, true, ref needRunRemoteRules);

                    if (rule is PSQueryPolicyRule)
                    {
                        // The out argument replaces _exList with the main rule's extension set. If
                        // the rule is not a PSQueryPolicyRule, _exList stays the empty set made
                        // above. Using Office365Ext without the AllowOffice365Limited flag on the
                        // rule clears allowOffice365Limited.
                        RuleManager.UsedInRules(rule as PSQueryPolicyRule, modules, true, out _exList);
                        if (_exList.Contains(Office365ExtName))
                        {
                            if (_ruleManager.DbManager.GetFalgs(rule.RuleId) != ExecuteRuleFlagsEnum.AllowOffice365Limited)
                                allowOffice365Limited = false;
                        }
                    }

                    if (!flgsNoLimitedSession)
                    {
                        foreach (RuleManager.PostRunItem item in _rulesToRun)
                        {
                            if (item.Rule != null)
                            {
                                if (item.Rule is PSQueryPolicyRule)
                                {
                                    HashSet<string> _extList;
                                    RuleManager.UsedInRules(item.Rule as PSQueryPolicyRule, modules, true, out _extList);

                                    if (_extList.Contains(Office365ExtName))
                                    {
                                        if (_ruleManager.DbManager.GetFalgs((item.Rule as PSQueryPolicyRule).RuleId) != ExecuteRuleFlagsEnum.AllowOffice365Limited)
                                            allowOffice365Limited = false;
                                    }
                                    foreach (var ex in _extList)
                                    {
                                        _exList.Add(ex);
                                    }
                                }
                                // Group post rules are scanned by wrapping their ScriptCmdlet and
                                // QueryCommands commands, plus one command that names only the
                                // TargetExtension, in a temporary PSQueryPolicyRule so UsedInRules
                                // can read them. Here Office365Ext clears allowOffice365Limited
                                // with no flag check.
                                if (item.Rule is PSGroupPolicyRule)
                                {
                                    PSGroupPolicyRule gr = item.Rule as PSGroupPolicyRule;

                                    List<CmdLetCommand> commands = new List<CmdLetCommand>();
                                    foreach (var membershipRule in gr.MembershipRules)
                                    {
                                        if (membershipRule.Type == MembershipTypenum.ScriptCmdlet || membershipRule.Type == MembershipTypenum.QueryCommands)
                                        {
                                            commands.AddRange(membershipRule.RuleQueryCommands);
                                        }
                                    }
                                    var _addCommand = new CmdLetCommand { ExtModuleID = gr.TargetExtension };
                                    commands.Add(_addCommand);

                                    HashSet<string> _extList;
                                    RuleManager.UsedInRules(new PSQueryPolicyRule { QueryCommands = new List<CmdLetCommand>(commands) }, modules, true, out _extList);

                                    if (_extList.Contains(Office365ExtName))
                                    {
                                        allowOffice365Limited = false;
                                    }
                                    foreach (var ex in _extList)
                                    {
                                        _exList.Add(ex);
                                    }
                                }
                            }
                        }
                    }
                    // The main rule goes to the front, ahead of the PostRunItem entries, so the
                    // list mixes PolicyRule objects and PostRunItem objects.
                    _rulesToRun.Insert(0, rule);
                    break;
            }
            #endregion
            #region rules by UniversalId
            // For a group run, the extensions come from the group's membership commands, its
            // TargetExtension and, for a family group, its PostCommands. This replaces _exList and
            // leaves allowOffice365Limited true. An unknown id, or one that is not a group, leaves
            // the set empty.
            if (action == ActionCommandEnum.ExecGroupPolicyRuleWithoutUndone)
            {
                Guid groupRuleId = actionInfo.Rule;
                PSGroupPolicyRule item = _rules.Find(r => r.RuleId == groupRuleId) as PSGroupPolicyRule;
                if (item != null)
                {
                    List<CmdLetCommand> commands = new List<CmdLetCommand>();
                    foreach (var membershipRule in item.MembershipRules)
                    {
                        if (membershipRule.Type == MembershipTypenum.ScriptCmdlet || membershipRule.Type == MembershipTypenum.QueryCommands)
                        {
                            commands.AddRange(membershipRule.RuleQueryCommands);
                        }
                    }
                    var addCommand = new CmdLetCommand { ExtModuleID = item.TargetExtension };
                    commands.Add(addCommand);
                    if (item is PSFamilyGroupPolicyRule)
                    {
                        commands.AddRange(item.PostCommands);
                    }
                    RuleManager.UsedInRules(new PSQueryPolicyRule { QueryCommands = new List<CmdLetCommand>(commands) }, modules, true, out _exList);
                    _rulesToRun.Add(item);
                }
            }
            #endregion
            #region restriction
            // Extensions for a restriction check come either from the group named by ParamGuid or,
            // when ParamGuid is empty, from the raw commands in ParamList.
            if (action == ActionCommandEnum.CheckRestriction)
            {
                PSQueryPolicyRule item = new PSQueryPolicyRule();
                if (actionInfo.ParamGuid != Guid.Empty)
                {
                    List<CmdLetCommand> commands = new List<CmdLetCommand>();

                    // If the group is not found locally and replication settings give the Shared
                    // role, the group is fetched through the replication lookup instead.
                    PSGroupPolicyRule groupRule = (_rules.Find(r => r.RuleId == actionInfo.ParamGuid)) as PSGroupPolicyRule;

                    var includeExtensionRestriction = (actionInfo.ExecutionContext.Flags & ExecutionFlagsEnum.IncludeExtensionRestriction) == ExecutionFlagsEnum.IncludeExtensionRestriction;

                    if (groupRule == null)
                    {
                        var ReplicationSettings = _ruleManager.DbManager.GetReplicationSettings(false);
                        if (ReplicationSettings != null && ReplicationSettings.ReplicationRole == ReplicationRoleEnum.Shared)
                        {
                            var groupObject = _ruleManager.DbManager.GetGroupObjectRepl(actionInfo.ParamGuid);
                            groupRule = groupObject as PSGroupPolicyRule;
                        }
                    }
                    var isRestrictionRuleMode = groupRule?.RestrictionRuleMode == true;

                    // A group in restriction mode with IncludeExtensionRestriction uses its
                    // GroupScopeMembershipRules. Otherwise its MembershipRules are used, and a
                    // group without any throws unless it is in restriction mode. A group that was
                    // not found also throws there, since a null RestrictionRuleMode is not true.
                    if (isRestrictionRuleMode && includeExtensionRestriction)
                    {
                        foreach (var membershipRule in groupRule.GroupScopeMembershipRules)
                        {
                            if (membershipRule.Type == MembershipTypenum.ScriptCmdlet || membershipRule.Type == MembershipTypenum.QueryCommands)
                            {
                                commands.AddRange(membershipRule.RuleQueryCommands);
                            }
                        }
                    }
                    else
                    {
                        if (groupRule == null || groupRule.MembershipRules == null || !groupRule.MembershipRules.Any())
                        {
                            if (groupRule?.RestrictionRuleMode != true)
                                throw new Exception(Resource.Error_MembershipCmdletwasntspecified);
                        }
                        if (groupRule?.MembershipRules?.Count > 0)
                        {
                            foreach (var membershipRule in groupRule.MembershipRules)
                            {
                                if (membershipRule.Type == MembershipTypenum.ScriptCmdlet || membershipRule.Type == MembershipTypenum.QueryCommands)
                                {
                                    commands.AddRange(membershipRule.RuleQueryCommands);
                                }
                            }
                        }
                    }
                    // On this path groupRule is never null: restriction mode implies a group, and
                    // a missing group threw above.
                    var command = new CmdLetCommand
                    {
                        ExtModuleID = groupRule.TargetExtension
                    };

                    commands.Add(command);

                    if (groupRule is PSFamilyGroupPolicyRule)
                    {
                        commands.AddRange(groupRule.PostCommands);
                    }
                    item = new PSQueryPolicyRule
                    {
                        QueryCommands = new List<CmdLetCommand>(commands)
                    };
                    _rulesToRun.Add(groupRule);
                }
                else
                {
                    // With no ParamGuid and an empty or null ParamList, item stays an empty
                    // PSQueryPolicyRule, which UsedInRules still scans.
                    if (actionInfo.ParamList != null && actionInfo.ParamList.Any())
                    {
                        List<CmdLetCommand> commands = new List<CmdLetCommand>();
                        commands = actionInfo.ParamList;

                        item = new PSQueryPolicyRule
                        {
                            QueryCommands = new List<CmdLetCommand>(commands)
                        };
                    }
                }
                RuleManager.UsedInRules(item, modules, true, out _exList);
            }
            #endregion
            usedExtensions = _exList;
            rulesToRun = _rulesToRun;
        }

        /// <summary>
        /// Returns early when trace logging is off, so the format string is not built for every
        /// session on each cleanup.
        /// </summary>
        private static void DumpSessionInfo(PSSessionInfoItem item)
        {
            var logger = PolicyManagerWindowsService.GetLog();
            if (!logger.IsTraceEnabled)
                return;

            logger.Trace(string.Format(
                "Session. State: '{0}' Order: '{1}' Pid: '{2}' Created: '{3}' Expired: '{4}' MarkedToDestroy: '{5}'",
                item.State,
                item.SortOrder,
                item.Pid,
                item.CreationTime,
                item.ExpireTime,
                item.MarkedToDestroy));
        }

        /// <summary>
        /// Removes every session that is not New or Busy and is marked to destroy, past its
        /// ExpireTime, or Fault. Before removal it checks that the process still exists and asks
        /// the worker to free and exit. Any error there is only traced, and the finally block
        /// queues the entry anyway, so a dead process is dropped too. For example, a Ready session
        /// with ExpireTime 10:00 is removed at 10:05. An expired Busy session stays until it leaves
        /// Busy.
        /// </summary>
        private void CleanUpProcesses()
        {
            lock (_sessionsInfo)
            {
                List<PSSessionInfoItem> lDelete = new List<PSSessionInfoItem>();
                var logger = PolicyManagerWindowsService.GetLog();
                foreach (var item in SessionsInfo)
                {
                    DumpSessionInfo(item);

                    if (item.State != SessionState.New && item.State != SessionState.Busy)
                    {
                        bool expired = item.ExpireTime < DateTime.Now;
                        if (item.MarkedToDestroy || expired || item.State == SessionState.Fault)
                        {
                            try
                            {
                                PolicyManagerWindowsService.GetLog().Trace("CleanUpProcesses-Free:{0}>>", item.Pid);
                                Process.GetProcessById(item.Pid);
                                if (item.ComMgr != null)
                                {
                                    item.ComMgr.FreeSession();
                                    item.ComMgr.Exit();
                                    PolicyManagerWindowsService.GetLog().Trace("CleanUpProcesses-Free:{0}<<", item.Pid);
                                }
                            }
                            catch (Exception e)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(e, "CleanUpProcesses");
                            }
                            finally
                            {
                                logger.Trace("CleanUpProcesses: Remove session. Pid: {0}", item.Pid);
                                lDelete.Add(item);
                            }
                        }
                    }
                }

                // Entries are removed after the loop because the list cannot change while foreach
                // walks it.
                if (lDelete.Count > 0)
                {
                    foreach (var item in lDelete)
                    {
                        RemoveSessionInfo(item);
                    }
                }
            }
        }
        /// <summary>
        /// Sends the RuleActionPreRunCompleted reset to every live worker.
        /// </summary>
        public void ResetSessionsCaches()
        {
            UpdateSessionCashe(ResetCacheEnum.RuleActionPreRunCompleted);
        }
        /// <summary>
        /// Marks Busy sessions too. CleanUpProcesses removes them only once they are no longer New
        /// or Busy, and it runs at the start of each GetSession pass, so a marked Ready session is
        /// dropped before any scan can hand it out.
        /// </summary>
        public void MarkAlltoRebuild()
        {
            lock (_sessionsInfo)
            {
                foreach (var item in SessionsInfo)
                {
                    item.MarkedToDestroy = true;
                }
            }
        }
        /// <summary>
        /// Only Ready and Busy sessions are told to reset their cache, so a Busy worker gets the
        /// call while it is running an action. If the process is gone or ResetCache throws, the
        /// session is marked to destroy instead of being removed here.
        /// </summary>
        public void UpdateSessionCashe(ResetCacheEnum type)
        {
            lock (_sessionsInfo)
            {
                foreach (var item in SessionsInfo)
                {
                    if (item.State == SessionState.Ready || item.State == SessionState.Busy)
                    {
                        try
                        {
                            Process.GetProcessById(item.Pid);
                            if (item.ComMgr != null)
                            {
                                item.ComMgr.ResetCache(type);
                            }
                        }
                        catch (Exception e)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(e, "UpdateSessionCashe");
                            item.MarkedToDestroy = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Loops until it can return a session. Each pass runs cleanup, then hands out the first
        /// Ready session, by descending SortOrder, whose process still exists. A full session
        /// always fits; a limited one fits only a limited request. Failing that, it creates a
        /// session if the caps allow, and otherwise waits for one to be released. The returned
        /// session is Busy, and the caller must put it back. After AttemptsToSession timed-out
        /// waits it returns null.
        /// </summary>
        PSSessionInfoItem GetSession(bool limited)
        {
            int i = 0;
            while (true)
            {
                i++;
                PSSessionInfoItem session = null;
                var allActiveLimited = 0;
                var allActiveFull = 0;
                CleanUpProcesses();
                lock (_sync)
                {
                    lock (_sessionsInfo)
                    {
                        foreach (PSSessionInfoItem item in SessionsInfo.ToList().OrderByDescending((PSSessionInfoItem w) => w.SortOrder))
                        {
                            // DoNotUseLimited marks a full session and AllowUsingLimited marks a
                            // limited one. The two counters here feed only the trace below.
                            var isFull = item.InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.DoNotUseLimited);
                            var islimited = item.InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.AllowUsingLimited);
                            if (item.State == SessionState.Ready)
                            {
                                if ((limited && islimited) || isFull)
                                {
                                    try
                                    {
                                        // GetProcessById throws when no process has that id. The
                                        // session then becomes Fault and marked, and the scan
                                        // moves on to the next item.
                                        Process.GetProcessById(item.Pid);
                                    }
                                    catch (Exception e)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace(e, "GetSession>>");
                                        SetSessionState(item, SessionState.Fault);
                                        item.MarkedToDestroy = true;
                                        continue;
                                    }
                                    session = item;
                                    SetSessionState(session, SessionState.Busy);
                                    return session;
                                }
                            }
                            if (isFull)
                                allActiveFull++;
                            if (islimited)
                                allActiveLimited++;
                        }
                    }
                }
                PolicyManagerWindowsService.GetLog().Trace("GetSession:{0},{1}>>", allActiveFull, allActiveLimited);
                lock (_syncCreateNewSession)
                {
                    lock (_sessionsInfo)
                    {
                        // The counts are redone under the creation lock and include every
                        // non-Fault session, even New ones still starting, so a worker being
                        // created already counts against its cap.
                        allActiveFull = SessionsInfo.Count(w => w.State != SessionState.Fault && w.InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.DoNotUseLimited));
                        allActiveLimited = SessionsInfo.Count(w => w.State != SessionState.Fault && w.InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.AllowUsingLimited));
                    }
                    // A full request can only create a full session. A limited request prefers a
                    // new limited session and falls back to a full one. For example, with caps of
                    // 3 full and 2 limited, a limited request with 2 limited and 1 full already
                    // present creates a full session.
                    if (!limited)
                    {
                        if (allActiveFull < AllExtensionIncludedSession)
                            session = CreateAllAvaliable();
                    }
                    else
                    {
                        if (allActiveLimited < AdAndLimitedOffice365Session)
                        {
                            session = CreateOfficeWithoutCloudOnly();
                        }
                        else if (allActiveFull < AllExtensionIncludedSession)
                        {
                            session = CreateAllAvaliable();
                        }
                    }
                    if (session != null)
                    {
                        return session;
                    }
                }
                PolicyManagerWindowsService.GetLog().Trace("GetSession:Go Wait>>");


                // The wait is clamped to 1 to 60 minutes, and 3 is used when parsing fails. For
                // example, "0" gives 1, "90" gives 60 and "x" gives 3.
                var createSessionTimeoutMinutes = 3;
                var tmpCreateSessionTimeoutMinutes = GetConfigSettings("CreateSessionTimeoutMinutes", "3");
                if (!string.IsNullOrWhiteSpace(tmpCreateSessionTimeoutMinutes))
                {
                    if (!Int32.TryParse(tmpCreateSessionTimeoutMinutes, out createSessionTimeoutMinutes))
                        createSessionTimeoutMinutes = 3;

                    if (createSessionTimeoutMinutes < 1)
                        createSessionTimeoutMinutes = 1;

                    if (createSessionTimeoutMinutes > 60)
                        createSessionTimeoutMinutes = 60;

                }
                PolicyManagerWindowsService.GetLog().Trace(string.Format("GetSession>> CreateSessionTimeoutMinutes: {0}", createSessionTimeoutMinutes));

                // The wait ends early when DoJob releases a session. Only passes that time out
                // reach the attempt check, although i counts every pass. With the defaults (30
                // attempts, 3 minutes) that allows about 90 minutes of timeouts.
                if (!_waiterSession.WaitOne(new TimeSpan(0, createSessionTimeoutMinutes, 0)))
                {
                    PolicyManagerWindowsService.GetLog().Trace("GetSession:Go Wait Timeout>>:{0}", i);
                    if (i >= AttemptsToSession)
                    {
                        PolicyManagerWindowsService.WriteEventLog(Resource.Event_Serviceexceedsthenumber, 6226, EventLogEntryType.Error);
                        return null;
                        
                    }
                }
                // Whether the wait was signalled or timed out, the loop pauses 3 seconds and
                // writes event 6225 with the attempt count before it scans again.
                Thread.Sleep(3000);
                PolicyManagerWindowsService.WriteEventLog(string.Format("Session creation failed. Attempt {0} of {1}. PID: {2}", i, AttemptsToSession, Process.GetCurrentProcess().Id), 6225, EventLogEntryType.Error);
                PolicyManagerWindowsService.GetLog().Trace("GetSession:Go Try Again>>");
            }
        }

        /// <summary>
        /// Uses the same matching rule as GetSession's scan but does not claim the session. It
        /// returns false for an empty list, and marks as Fault any Ready match whose process has
        /// gone.
        /// </summary>
        private bool IsSessionAvaliable(bool limited)
        {
            CleanUpProcesses();
            lock (_sessionsInfo)
            {
                if (SessionsInfo == null || SessionsInfo.Count == 0)
                {
                    return false;
                }

                foreach (PSSessionInfoItem item in SessionsInfo)
                {
                    var isFull = item.InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.DoNotUseLimited);
                    var islimited = item.InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.AllowUsingLimited);
                    if (item.State == SessionState.Ready)
                    {
                        if ((limited && islimited) || isFull)
                        {
                            try
                            {
                                Process.GetProcessById(item.Pid);
                            }
                            catch (Exception e)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(e, "GetSession>>");
                                SetSessionState(item, SessionState.Fault);
                                item.MarkedToDestroy = true;
                                continue;
                            }
                            PolicyManagerWindowsService.GetLog().Trace("IsSessionAvaliable>> true");
                            return true;
                        }
                    }
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("IsSessionAvaliable>> false");
            return false;
        }

        /// <summary>
        /// Returns true when any used extension id is outside _lstForLimited or
        /// allowOffice365Limited is false. For example, a rule using only PM.Ext.AD and
        /// PM.Ext.CleanAD can run limited, so the result is false. An action type that collects no
        /// extensions also gets false.
        /// </summary>
        public bool IsRequireFullSession(ActionCommandEnum action, PolicyTaskInfo actionInfo)
        {
            ArrayList _rulesToRun;
            bool allowOffice365Limited = true;
            HashSet<string> usedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool isWebRuleToCheck;
            GetUsedExtensionsWithFlags(action, actionInfo, out usedExtensions, out allowOffice365Limited, out _rulesToRun, out isWebRuleToCheck);

            var useLimitedSession = allowOffice365Limited;
            foreach (var ex in usedExtensions)
            {
                if (!(_lstForLimited.Contains(ex, StringComparer.OrdinalIgnoreCase)))
                {
                    useLimitedSession = false;
                }
            }
            return !useLimitedSession;
        }
        /// <summary>
        /// Runs one action on a worker and returns its answer. TurnOnRemote only makes sure a full
        /// session exists and returns null. For other actions it picks limited or full from the
        /// extensions used, refuses web rule checks when nothing suitable is Ready, waits for a
        /// session, records it on the matching running rule, and runs DoAction. The finally block
        /// always hands the session back and signals waiters. Every exception is traced and
        /// rethrown.
        /// </summary>
        public SessionAnwser DoJob(ActionCommandEnum action, PolicyTaskInfo actionInfo)
        {
            PolicyManagerWindowsService.GetLog().Trace("DoJob>>{0}", action);
            SessionAnwser answer = null;
            HashSet<string> usedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (RuleManager.PsWrongVersion)
                    throw new Exception(Resource.Error_IncorrectVersionOfPS);
                PSSessionInfoItem session = null;
                if (action == ActionCommandEnum.TurnOnRemote)
                {
                    session = GetSession(false);
                    if (session != null)
                    {
                        // No work runs on this session, so it goes straight back to Ready and
                        // waiters are woken.
                        SetSessionState(session, SessionState.Ready);
                        _waiterSession.Set();
                        RuleManager.ManagerThreadInformer.Set();
                    }
                    return null;
                }

                ArrayList _rulesToRun;
                bool allowOffice365Limited = true;
                bool isWebRuleToCheck;
                GetUsedExtensionsWithFlags(action, actionInfo, out usedExtensions, out allowOffice365Limited, out _rulesToRun, out isWebRuleToCheck);

                var useLimitedSession = allowOffice365Limited;
                foreach (var ex in usedExtensions)
                {
                    if (!(_lstForLimited.Contains(ex, StringComparer.OrdinalIgnoreCase)))
                    {
                        useLimitedSession = false;
                    }
                }



                // For web rule checks, this fails at once rather than waiting on or creating a
                // session when no matching Ready session exists.
                if ((actionInfo.Rule != Guid.Empty && (action == ActionCommandEnum.WebActionWithRule || action == ActionCommandEnum.ExploreWithPsQuery))
                    && isWebRuleToCheck && !IsSessionAvaliable(useLimitedSession))
                {
                    throw new Exception(Resource.ServiceIsNotReadyForWeb);
                }

                PolicyManagerWindowsService.GetLog().Trace("GetSession-{3}-useLimitedSession:{0} Rule:{1} ParamGuid:{2}>>", useLimitedSession, actionInfo.Rule, actionInfo.ParamGuid, action);
                // GetSession may block for a long time. It returns null only after its attempts
                // run out, which leads to the "Session TimeOut" exception below.
                session = GetSession(useLimitedSession);
                if (session != null)
                {
                    lock (RuleManager.CurrentRunningRulesInfo)
                    {
                        // Only the first running-rule entry with this ExecutionRunId gets the
                        // session id, because the loop breaks after one.
                        var runningInfo = RuleManager.CurrentRunningRulesInfo.Where(p => p.Value != null && p.Value.RunContext != null && p.Value.RunContext.ExecutionRunId == actionInfo.ExecutionRunId).ToList();


                        if (runningInfo.Count > 0)
                        {
                            foreach (var item in runningInfo)
                            {
                                item.Value.SessionId = session.InstanceId;
                                break;
                            }
                        }
                    }

                    PolicyManagerWindowsService.GetLog().Trace("GetSession-Id:{0} Pid:{1}", session.InstanceId, session.Pid);

                    // update running state to other sessions
                    var notifyRuleManager = action == ActionCommandEnum.ExecOneRuleWithUndone || action == ActionCommandEnum.ExecGroupPolicyRuleWithoutUndone ||
                        action == ActionCommandEnum.WebActionWithRule && !String.IsNullOrWhiteSpace(actionInfo.AsyncId);
                    try
                    {
                        try
                        {
                                SetSessionTask(session, new PSCurrentTask()
                                {
                                    Action = action,
                                    ExecutingRules = _rulesToRun,
                                    IsWebAsync = !String.IsNullOrWhiteSpace(actionInfo.AsyncId)
                                });
                                if (notifyRuleManager)
                                    SendRunningState();

                                // answer is set before the ExceptionError check throws, so the
                                // finally block can still read the SessionCorrupted flag on a
                                // failed call.
                                answer = session.ComMgr.DoAction(action, actionInfo, session.InstanceId);

                                if (!string.IsNullOrWhiteSpace(answer.ExceptionError))
                                    throw new Exception(answer.ExceptionError);

                                // After the license quota rule runs through the web, this process
                                // clears its rule cache. After the replication rule runs, it
                                // clears its rule, group and AU caches.
                                if (action == ActionCommandEnum.WebActionWithRule && actionInfo != null && actionInfo.Rule == SharedGuids.EditWebLicenseQuotaRule && _ruleManager != null && _ruleManager.DbManager != null)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Clear Cache main session");
                                    _ruleManager.DbManager.ClearRuleCache();
                                }
                                if (action == ActionCommandEnum.ExecOneRuleWithUndone && actionInfo != null && actionInfo.Rule == SharedGuids.ReplicationRule && _ruleManager != null && _ruleManager.DbManager != null)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Clear Cache main session");
                                    _ruleManager.DbManager.ClearRuleCache();
                                    _ruleManager.DbManager.ClearGroupCache();
                                    _ruleManager.DbManager.ClearAUCache();
                                }
                            PolicyManagerWindowsService.GetLog().Trace("DoAction<< Id:{0} Pid:{1}", session.InstanceId, session.Pid);
                        }
                        catch (Exception e)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(e, "DoJob>>");
                            throw;
                        }
                    }
                    finally
                    {
                        // Setting Fault and then Ready leaves a corrupted session as Fault,
                        // because Fault is sticky. The next GetSession cleanup removes it. Every
                        // other session returns to Ready, and one waiting GetSession wakes.
                        SetSessionTask(session, null);
                        if(answer!=null && (answer.Flags & SessionReturnFlagsEnum.SessionCorrupted) == SessionReturnFlagsEnum.SessionCorrupted)
                            SetSessionState(session, SessionState.Fault);
                        SetSessionState(session, SessionState.Ready);
                        _waiterSession.Set();
                        if (notifyRuleManager)
                            SendRunningState();
                        RuleManager.ManagerThreadInformer.Set();
                    }
                    return answer;
                }
                // Reached only when GetSession returned null.
                throw new Exception("Session TimeOut");
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "DoJob");
                throw;
            }
        }
        /// <summary>
        /// Creates a limited session with a fixed extension list and the AllowUsingLimited and
        /// WorkWithRemote flags. Like CreateAllAvaliable, the session it returns is Busy, or it
        /// returns null when creation fails.
        /// </summary>
        PSSessionInfoItem CreateOfficeWithoutCloudOnly()
        {
            var ses = CreateSession(new InitSessionInfo
            {
                ListOfExtension = new List<string>
                {
                    "PM.Ext.AD",
                    "PM.Ext.ADLDS",
                    "PM.Ext.Utils",
                    "PM.Ext.Windows",
                    "PM.Ext.MSHybrid",
                    Office365ExtName,
                    "GuardianExt",
                    "OktaExt",
                    "GSuiteExt"
                },
                SessionFlags = SessionFlagsEnum.AllowUsingLimited | SessionFlagsEnum.WorkWithRemote
            });
            if (ses != null)
            {
                Interlocked.Exchange(ref ErrorOnRecreationCountSimple, 0);
            }
            return ses;
        }
        PSSessionInfoItem CreateAllAvaliable()
        {
            // A full session loads every module the rule manager knows.
            List<string> extensionList = _ruleManager.GetModules().Select(x => x.Id).ToList();
            var initInfo = new InitSessionInfo
            {
                ListOfExtension = extensionList,
                SessionFlags = SessionFlagsEnum.DoNotUseLimited | SessionFlagsEnum.WorkWithRemote
            };
            var session = CreateSession(initInfo);
            if (session != null)
            {
                Interlocked.Exchange(ref ErrorOnRecreationCountFull, 0);
            }
            return session;
        }
        /// <summary>
        /// Starts the limited sessions first, then the full ones, and sets each to Ready since
        /// CreateSession returns them Busy. One catch covers both loops, so an exception stops all
        /// remaining creations. Afterwards the timer's first pulse is set
        /// StartSessionCheckerDelayMinutes ahead with period PulseMs, and CheckerWork is cleared so
        /// pulses do work.
        /// </summary>
        public void PrepareStartSessions()
        {
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("PrepareStartSessions>>");
                // fill other sessions
                for (int i = 0; i < AdAndLimitedOffice365SessionInit; i++)
                {
                    var item = CreateOfficeWithoutCloudOnly();
                    if (item != null) SetSessionState(item, SessionState.Ready);
                }
                // rest - full
                for (int i = 0; i < AllExtensionIncludedSessionInit; i++)
                {
                    var item = CreateAllAvaliable();
                    if (item != null) SetSessionState(item, SessionState.Ready);
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "PrepareStartSessions");
            }

            if (_timer != null)
            {
                _timer.SetTimer(DateTime.Now.AddMinutes(StartSessionCheckerDelayMinutes), PulseMs);
            }

            CheckerWork = false;
            PolicyManagerWindowsService.GetLog().Trace("PrepareStartSessions<<");
        }
        public void AddSessionInfo(PSSessionInfoItem session)
        {
            lock (_sessionsInfo)
            {
                _sessionsInfo.Add(session);
            }
        }
        /// <summary>
        /// Removing an entry that is not in the list does nothing.
        /// </summary>
        public void RemoveSessionInfo(PSSessionInfoItem session)
        {
            lock (_sessionsInfo)
            {
                if (_sessionsInfo.Contains(session))
                {
                    _sessionsInfo.Remove(session);
                }
            }
        }
        /// <summary>
        /// CreateSession uses this count to stagger expiry times.
        /// </summary>
        public int GetSessionInfoCount()
        {
            lock (_sessionsInfo)
            {
                return _sessionsInfo.Count;
            }
        }
        /// <summary>
        /// Set only for sessions whose extension list has PM.Ext.ExchangeOnPrem or
        /// PM.Ext.LyncOnPerm: the worker's failure details when prepare fails, and empty text after
        /// a successful prepare.
        /// </summary>
        public string LastErrorOnCreateSession { get; set; }


        /// <summary>
        /// Cuts the message to 16000 characters before writing event 1005. A null message is passed
        /// through unchanged.
        /// </summary>
        static void AddFailSessionMessage(int pid, string strMessage)
        {
            var msg = strMessage;
            if (msg != null && msg.Length > 16000)
                msg = msg.Substring(0, 16000);
            EventLog.WriteEntry(Resource.ServiceDisplayName,
                   string.Format(Resource.Event_Sessioncreationfailed, pid, msg),
                   EventLogEntryType.Error, 1005);
        }
        /// <summary>
        /// Starts one worker and blocks until it is ready or has failed, holding the creation lock
        /// throughout. The steps are: start the process with the new instance id, add the entry as
        /// New, wait for SessionStarted, check the entry is Initialized, then send PrepareSession
        /// with the extension list. It returns the session as Busy, returns null on a timeout or
        /// failure, or throws with the worker's details.
        /// </summary>
        public PSSessionInfoItem CreateSession(InitSessionInfo initInfo)
        {
            lock (_syncCreateNewSession)
            {
                DateTime now = DateTime.Now;
                // Expiry adds 3 minutes for each tracked session. For example, with 600 minutes
                // and 2 sessions tracked, a session created at 08:00 expires at 18:06.
                PSSessionInfoItem sessionItem = new PSSessionInfoItem
                {
                    InstanceId = Guid.NewGuid(),
                    CreationTime = now,
                    KeepAliveTime = now,
                    ExpireTime = now.AddMinutes(ExpireSessionInMinutes + (3 * GetSessionInfoCount())),
                    State = SessionState.New,
                    InitInfo = initInfo
                };
                try
                {
                    if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
                        PolicyManagerWindowsService.GetLog().Trace("Create Session:Flag:{0} ExpireTime:{1}>>", initInfo?.SessionFlags, sessionItem.ExpireTime.AddMinutes(-RecreateBeforeExpireMinutes));
                    // Cleared before the process starts, so a Set left over from an earlier
                    // SessionStarted call cannot end the wait below.
                    _waiter.Reset();
                    var psStarter = new ProcessStartInfo(AssemblyDirectory + "\\Cyverex.PolicyManager.exe",
                        string.Format("PSSession {0} {1}", sessionItem.InstanceId, PolicyManagerWindowsService.DebugLogName));
                    Process proc = Process.Start(psStarter);
                    if (proc != null)
                    {
                        sessionItem.Pid = proc.Id;
                        // The entry joins the list before the wait so SessionStarted can find it
                        // by id. Its New state keeps CleanUpProcesses away from it and still
                        // counts it against the caps.
                        AddSessionInfo(sessionItem);
                        PolicyManagerWindowsService.GetLog().Trace("PID: {0}", proc.Id);
                        _jobManager.AddProcess(proc.Handle);
                        // Close releases only this Process object after the handle has been added
                        // to the job; the worker keeps running.
                        proc.Close();
                    }
                    else
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Failed to create process");
                        Thread.Sleep(1000);//wait if it is a big problem
                        AddFailSessionMessage(0, Resource.Error_CreateSession_1);
                        return null;
                    }
                    var createSessionTimeoutMinutes = 3;
                    var createSessionTimeoutMinutesStr = GetConfigSettings("CreateSessionTimeoutMinutes", "3");
                    if (!string.IsNullOrWhiteSpace(createSessionTimeoutMinutesStr))
                    {
                        if (!Int32.TryParse(createSessionTimeoutMinutesStr, out createSessionTimeoutMinutes))
                            createSessionTimeoutMinutes = 3;

                        if (createSessionTimeoutMinutes < 1)
                            createSessionTimeoutMinutes = 1;

                        if (createSessionTimeoutMinutes > 60)
                            createSessionTimeoutMinutes = 60;
                    }
                    PolicyManagerWindowsService.GetLog().Trace(string.Format("GetSession>> CreateSessionTimeoutMinutes: {0}", createSessionTimeoutMinutes));

                    // Uses the same 1 to 60 minute clamp as GetSession. On a timeout the entry is
                    // removed and an event is written.
                    if (!_waiter.WaitOne(new TimeSpan(0, createSessionTimeoutMinutes, 0)))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Create Session TimeOut<<");
                        AddFailSessionMessage(sessionItem.Pid, Resource.Error_CreateSession_2);
                        RemoveSessionInfo(sessionItem);
                        return null;
                    }

                    PolicyManagerWindowsService.GetLog().Trace("SessionState.Initialized");
                    // This finds the same object added above. It must be Initialized, because
                    // SessionStarted sets _waiter even for an id it cannot find.
                    var initedSession = _sessionsInfo.Find(x => x.InstanceId == sessionItem.InstanceId);
                    if (initedSession != null && initedSession.State == SessionState.Initialized)
                    {
                        sessionItem.ComMgr = new SessionCommunicationManager(initedSession.InstanceId);
                    }
                    else
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Create Session-FAILED<<");
                        AddFailSessionMessage(sessionItem.Pid, Resource.Error_CreateSession_3);
                        RemoveSessionInfo(sessionItem);
                        return null;
                    }
                    PolicyManagerWindowsService.GetLog().Trace("PrepareSession>>");
                    var response = sessionItem.ComMgr.PrepareSession(initedSession.InitInfo);
                    PolicyManagerWindowsService.GetLog().Trace("PrepareSession<<:{0}", response);
                    // On a failed prepare the worker is told to exit and its entry is removed.
                    // When details are present, they are thrown, and the catch below writes a
                    // second event and rethrows.
                    if (response == null || response.Result != true)
                    {
                        AddFailSessionMessage(sessionItem.Pid, Resource.Error_CreateSession_4);
                        if (initedSession.InitInfo.ListOfExtension.Contains("PM.Ext.ExchangeOnPrem") || initedSession.InitInfo.ListOfExtension.Contains("PM.Ext.LyncOnPerm"))
                        {
                            LastErrorOnCreateSession = response?.Details;
                        }
                        PolicyManagerWindowsService.GetLog().Trace("PrepareSession-FAILED<<");
                        sessionItem.ComMgr.Exit();
                        RemoveSessionInfo(sessionItem);
                        if (!String.IsNullOrWhiteSpace(response?.Details))
                        {
                            throw new Exception(response.Details);
                        }
                        return null;
                    }
                    else
                    {
                        EventLog.WriteEntry(Resource.ServiceDisplayName,
                            string.Format(Resource.Event_Newsessioncreated, sessionItem.Pid),
                            EventLogEntryType.Information, 1004);
                        if (initedSession.InitInfo.ListOfExtension.Contains("PM.Ext.ExchangeOnPrem") || initedSession.InitInfo.ListOfExtension.Contains("PM.Ext.LyncOnPerm"))
                        {
                            LastErrorOnCreateSession = String.Empty;
                        }
                    }
                    // Returned Busy so no GetSession scan can take it before the caller does.
                    // PrepareStartSessions sets Ready itself, and GetSession hands it straight to
                    // its caller.
                    SetSessionState(sessionItem, SessionState.Busy);
                    PolicyManagerWindowsService.GetLog().Trace("Create Session<<");
                }
                catch (Exception e)
                {
                    AddFailSessionMessage(sessionItem.Pid, e.Message);
                    if (_sessionsInfo != null)
                    {
                        PSSessionInfoItem inited = _sessionsInfo.Find(x => x.InstanceId == sessionItem.InstanceId);
                        if (inited != null)
                        {
                            RemoveSessionInfo(inited);
                        }
                    }
                    PolicyManagerWindowsService.GetLog().Trace(e, "Create Session");
                    throw;
                }
                return sessionItem;
            }
        }
        /// <summary>
        /// Marks the session Initialized when the id is known and always sets _waiter. The one
        /// CreateSession waiting under the creation lock then checks its own entry's state.
        /// </summary>
        public void SessionStarted(Guid id)
        {
            PolicyManagerWindowsService.GetLog().Trace("SessionStarted:{0}", id);
            PSSessionInfoItem session = _sessionsInfo.Find(x => x.InstanceId == id);
            if (session != null)
            {
                SetSessionState(session, SessionState.Initialized);
            }
            _waiter.Set();
        }
        /// <summary>
        /// Frees and exits every worker that has a ComMgr. A failure on one session is traced and
        /// the loop goes on. The list itself is left unchanged.
        /// </summary>
        public void StopServices()
        {
            PolicyManagerWindowsService.GetLog().Trace("StopServices>>");
            foreach (PSSessionInfoItem session in _sessionsInfo)
            {
                try
                {
                    if (session.ComMgr != null)
                    {
                        session.ComMgr.FreeSession();
                        session.ComMgr.Exit();
                    }
                }
                catch (Exception e)
                {
                    PolicyManagerWindowsService.GetLog().Trace(e, "Stop Service");
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("StopServices<<");
        }
        /// <summary>
        /// Stops the worker whose instance id is given, as StopServices stops each one, and marks it
        /// for destruction so the next CleanUpProcesses removes it. An unknown id does nothing.
        /// </summary>
        public void ManualStopSession(Guid sessionId)
        {
            PolicyManagerWindowsService.GetLog().Trace("ManualStopSession:{0}>>", sessionId);
            PSSessionInfoItem session;
            lock (_sessionsInfo)
            {
                session = _sessionsInfo.Find(x => x.InstanceId == sessionId);
                if (session == null)
                    return;
                // The mark is set under the lock, but FreeSession and Exit run after it is
                // released, so slow calls do not hold up other users of the list. Exceptions from
                // them reach the caller.
                session.MarkedToDestroy = true;
            }
            if (session.ComMgr != null)
            {
                session.ComMgr.FreeSession();
                session.ComMgr.Exit();
            }
            PolicyManagerWindowsService.GetLog().Trace("ManualStopSession<<");
        }
        /// <summary>
        /// CodeBase is a file URI, so its path is unescaped (%20 back to a space) before the
        /// directory is taken. CreateSession starts the worker executable from this folder.
        /// </summary>
        static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }
        #endregion

        /// <summary>
        /// Releases only the timer: unregistering first stops further TimerCallback runs, then the
        /// timer is cancelled and closed. Worker processes are not touched here; StopServices ends
        /// them.
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                _waitHandle.Unregister(_timer);
                _timer.CancelTimer();
                _timer.Close();
                _timer = null;
            }
        }
    }
}
