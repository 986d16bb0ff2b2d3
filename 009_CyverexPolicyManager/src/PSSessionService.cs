/*
 * Serves the ISessionControl calls for one worker process as a single shared WCF instance that
 * holds at most one PSGenericSession at a time. PrepareSession creates that session and plugs this
 * service's methods into its host callbacks, which forward replication, AD cache, self-service and
 * membership requests to the parent through the module's communication manager. DoAction then runs
 * previews, rule or group executions and web commands against the prepared session, first applying
 * any flags ResetCache set since the previous call. Exit disposes the session and signals the
 * module, whose Exec thread then closes the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Single instancing lets the module hand its own object to ServiceHost; Multiple concurrency
    /// lets calls enter this one instance on several threads at once.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single)]
    internal class PSSessionService : ISessionControl, IDisposable
    {
        /// <summary>
        /// Null until PrepareSession and again after FreeSession; DoAction throws while it is null
        /// and ResetCache then does nothing beyond tracing.
        /// </summary>
        private PSGenericSession _pssession=null;
        private PSSessionModule _module;

        private PSSessionModule Module
        {
            get { return _module; }
        }

        /// <summary>
        /// Must run before the host opens, since every forwarding method reads Module.
        /// </summary>
        public void Init(PSSessionModule module)
        {
            _module = module;
        }

        /// <summary>
        /// Goes through FreeSession, so calling it after Exit or FreeSession only traces.
        /// </summary>
        public void Dispose()
        {
            FreeSession();
            PolicyManagerWindowsService.GetLog().Trace("PSSessionService-Dispose");
        }

        /// <summary>
        /// Disposes the session first, then sets the module's stop event so the Exec thread closes
        /// the host.
        /// </summary>
        public bool Exit()
        {
            Dispose();
            PolicyManagerWindowsService.GetLog().Trace("PSSessionService-Exit>>");

            Module.RiseExit();
            return true;
        }

        /// <summary>
        /// Wired into the session host as RunReplicationProcessCommand; returns the parent's reply,
        /// or the exception message in place of throwing, so the caller gets text rather than an
        /// error.
        /// </summary>
        private string RunReplicationProcess()
        {
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("RunReplicationProcess>>");
                return Module.ParentService.Notify(_module.InstanceId, SessionStatusNotificationEnum.RunReplication, string.Empty);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "RunReplicationProcess>>");
                return ex.Message;
            }
        }

        /// <summary>
        /// Forwards the rule-start notice to the parent; errors are traced and swallowed so rule
        /// execution goes on.
        /// </summary>
        public void NextRuleRun(Guid sessionId, Guid ruleId, string ruleName)
        {
            PolicyManagerWindowsService.GetLog().Trace("NextRuleRun>>");

            try
            {
                Module.ParentService.NextRuleRun(sessionId, ruleId, ruleName);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "NextRuleRun>>");
            }

            PolicyManagerWindowsService.GetLog().Trace("NextRuleRun<<");
        }
        /// <summary>
        /// Last USN reported by the parent; starts at 0 and changes only when a non-empty cache
        /// sees a different USN.
        /// </summary>
        private long AdCacheUsn;
        private Hashtable AdCache=new Hashtable();

        /// <summary>
        /// The cache is reused until the parent reports a different USN. Trace: the first call
        /// loads with AdCacheUsn still 0; if the parent then reports 42, the second call stores 42
        /// and reloads; a third call seeing 42 returns the cached table. A cache that loads empty
        /// is reloaded on every call, and errors are rethrown to the caller.
        /// </summary>
        public Hashtable GetADCache()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetADCache>>");
            bool needToReload = false;
            if (AdCache.Count != 0)
            {
                try
                {
                    var usn = Module.ParentService.GetAdCacheUsn();
                    PolicyManagerWindowsService.GetLog().Trace("GetAdCacheUsn:{0}", usn);
                    if (usn != AdCacheUsn)
                    {
                        AdCacheUsn = usn;
                        needToReload = true;
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "GetADCache>>");
                    throw;
                }
            }

            if (!needToReload && AdCache.Count > 0)
            {
                return AdCache;
            }
            try
            {
                // Builds a new table instead of clearing the old one, so a table handed out
                // earlier is not changed; a duplicate inner key makes Add throw, and that error is
                // rethrown.
                AdCache = new Hashtable();
                foreach (var objectCache in Module.ParentService.GetAdCache())
                {
                    var record = new Hashtable();
                    foreach (var cache in objectCache.Value)
                    {
                        record.Add(cache.Key, cache.Value);
                    }
                    AdCache.Add(objectCache.Key, record);
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetADCache>>");
                throw;
            }
            PolicyManagerWindowsService.GetLog().Trace("GetADCache<<");

            return AdCache;
        }

        /// <summary>
        /// Reshapes the parent's self-service cache into nested tables keyed by the entry key's
        /// string form, each holding uid, dt and clIp; returns null when the parent has no data or
        /// any step throws.
        /// </summary>
        public Hashtable GetSelfServiceHash()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetSelfServiceHash>>");
            try
            {
                var result = new Hashtable();
                var data = Module.ParentService.GetSSCache();
                if (data != null)
                {
                    foreach (var item in data)
                    {
                        var val = new Hashtable();
                        val.Add("uid", item.Value.ObjectId);
                        val.Add("dt", item.Value.Date);
                        val.Add("clIp", item.Value.Ip);
                        result.Add(item.Key.ToString(), val);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetSelfServiceHash>>");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetSelfServiceHash<<");
            return null;
        }
        /// <summary>
        /// Inverse of GetSelfServiceHash: each key must parse as a Guid and values that are not
        /// Hashtables are skipped. Missing uid, dt or clIp fields leave the item's defaults. A bad
        /// cast, unparsable key or duplicate Guid throws before UpdateSSCache, so the whole batch
        /// is dropped and only traced.
        /// </summary>
        public void SetSelfServiceHash(Hashtable info)
        {
            PolicyManagerWindowsService.GetLog().Trace("SetSelfServiceHash>>");
            try
            {
                if (info != null)
                {
                    var data = new Dictionary<Guid, SelfServiceItemCache>();
                    foreach (DictionaryEntry cr in info)
                    {
                        SelfServiceItemCache val = new SelfServiceItemCache();

                        var record = cr.Value as Hashtable;
                        if (record != null)
                        {
                            // Parsing ignores letter case, so two keys differing only in case map
                            // to the same Guid and the second Add throws.
                            Guid ruleId = Guid.Parse(cr.Key.ToString());

                            if (record.ContainsKey("uid"))
                            {
                                val.ObjectId = (Guid)record["uid"];
                            }

                            if (record.ContainsKey("dt"))
                            {
                                val.Date = (DateTime)record["dt"];
                            }

                            if (record.ContainsKey("clIp"))
                            {
                                val.Ip = (string)record["clIp"];
                            }

                            data.Add(ruleId, val);
                        }
                    }

                    Module.ParentService.UpdateSSCache(data);
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SetSelfServiceHash>>");
            }

            PolicyManagerWindowsService.GetLog().Trace("SetSelfServiceHash<<");
        }


        /// <summary>
        /// Copies the table into a string dictionary and sends it with the DN; a null or empty
        /// table sends an empty dictionary. Keys and values must be strings or null, otherwise the
        /// cast throws, and any error is traced and rethrown.
        /// </summary>
        public void UpdateADCache(string dn, Hashtable info)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateADCache>>");

            try
            {
                var data = new Dictionary<string, string>();
                if (info != null && info.Count > 0)
                {
                    foreach (var i in info.Keys)
                    {
                        data.Add((string)i, (string)info[i]);
                    }
                }

                Module.ParentService.UpdateAdCache(dn, data);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetADCache>>");
                throw;
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateADCache<<");
        }

        /// <summary>
        /// Creates a fresh session from the module's DbManager and, after preparing it, points the
        /// host's callbacks either at this service, which forwards to the parent, or at the
        /// session's own methods.
        /// </summary>
        public SessionSimpleAnwser PrepareSession(InitSessionInfo initInfo)
        {
            _pssession = new PSGenericSession() { DbManager = Module.DbManager, RuleManagerInstance = null };
            var simpleAns = _pssession.PrepareSession(initInfo);

            _pssession.Host.RunReplicationProcessCommand = this.RunReplicationProcess;
            _pssession.Host.CheckLicenseIntCommand = _pssession.CheckLicenseInt;
            _pssession.Host.GetModulesCommand = _pssession.GetModules;
            _pssession.Host.UpdateADCacheCommand = this.UpdateADCache;
            _pssession.Host.GetADCacheCommand = this.GetADCache;
            _pssession.Host.IsO365InTrialMode = _pssession.IsOffice365InTrialMode;
            _pssession.Host.GetSelfServiceHashCommand = this.GetSelfServiceHash;
            _pssession.Host.SetSelfServiceHashCommand = this.SetSelfServiceHash;
            _pssession.Host.ValidateRgMembershipFunc = this.ValidateRgMembership;
            _pssession.NextRuleStartedCommand = this.NextRuleRun;

            return simpleAns;
        }

        /// <summary>
        /// Passes the membership check to the parent and rethrows failures so the caller sees them.
        /// </summary>
        private Dictionary<string, bool> ValidateRgMembership(Guid ruleId, List<string> membership)
        {
            PolicyManagerWindowsService.GetLog().Trace("ValidateRgMembership<<");
            try
            {
                return Module.ParentService.ValidateRgMembership(ruleId, membership);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "ValidateRgMembership>>");
                throw;
            }
        }

        /// <summary>
        /// Requires PrepareSession first. Pending ResetCache flags are applied, then the action
        /// picks one of five branches, each of which clears the session's initial variables in
        /// finally. Preview and run branches put an exception's message into ExceptionError and
        /// still return an answer, while the web command branch rethrows; any other action throws
        /// NotImplementedException.
        /// </summary>
        public SessionAnwser DoAction(ActionCommandEnum action, PolicyTaskInfo actionInfo, Guid InstanceId)
        {
            PolicyManagerWindowsService.GetLog().Trace("DoAction>>: {0} | Rule: {1} | RunGroupId: {2} RunbookRuleId: {3}| " 
                ,action
                ,actionInfo?.Rule
                ,actionInfo?.RunGroupId
                ,actionInfo?.RunbookRuleId
            );

            if (_pssession == null)
                throw new Exception("PS Session was not initialized.");

            // Cleared before acting, so one ResetCache request clears the cached global parameters
            // once.
            if (ClearGlobalParamsDC == true)
            {
                ClearGlobalParamsDC = false;
                if (_pssession.Host != null)
                {
                    _pssession.Host.ClearGlobalParametersCache();
                }
            }


            if (ValidateBrokenDCFlag)
            {
                PolicyManagerWindowsService.GetLog().Trace("ValidateBrokenDCFlag>>");
                // Cleared before the work, so a failure below is traced and not retried until
                // ResetCache sets the flag again.
                ValidateBrokenDCFlag = false;

                if (_pssession.DbManager != null)
                {
                    try
                    {
                        // Reads the last stored AD check result as XML and collects each primary
                        // or alternate DC or GC name that has a non-empty error, then hands that
                        // list to the host's RemoveFixedADDomainControllersGlobalParameter.
                        var allData = _pssession.DbManager.GetSACacheTable(int.MaxValue, SharedGuids.ADCheckSettingsLastData);
                        if (allData.Value != null && !string.IsNullOrWhiteSpace(allData.Value.Data1))
                        {
                            var data = allData.Value.Data1;
                            if (!String.IsNullOrWhiteSpace(data))
                            {
                                var statusInfo = ManagedDomainsTestInfo.FromXml(data);
                                // Case is ignored, so a domain reporting "DC1" with an error and a
                                // forest reporting "dc1" with an error give one entry.
                                var dcListWithErrors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                if (statusInfo != null && statusInfo.Domains != null && statusInfo.Domains.Count > 0)
                                {
                                    foreach (var domainErrorInfo in statusInfo.Domains)
                                    {
                                        if (!string.IsNullOrWhiteSpace(domainErrorInfo.DcOrGCError) && !string.IsNullOrWhiteSpace(domainErrorInfo.DcOrGC))
                                        {
                                            dcListWithErrors.Add(domainErrorInfo.DcOrGC);
                                        }
                                        if (!string.IsNullOrWhiteSpace(domainErrorInfo.AltDcOrGCError) && !string.IsNullOrWhiteSpace(domainErrorInfo.AltDcOrGC))
                                        {
                                            dcListWithErrors.Add(domainErrorInfo.AltDcOrGC);
                                        }
                                    }
                                }
                                if (statusInfo != null && statusInfo.Forests != null && statusInfo.Forests.Count > 0)
                                {
                                    foreach (var domainErrorInfo in statusInfo.Forests)
                                    {
                                        if (!string.IsNullOrWhiteSpace(domainErrorInfo.DcOrGCError) && !string.IsNullOrWhiteSpace(domainErrorInfo.DcOrGC))
                                        {
                                            dcListWithErrors.Add(domainErrorInfo.DcOrGC);
                                        }
                                        if (!string.IsNullOrWhiteSpace(domainErrorInfo.AltDcOrGCError) && !string.IsNullOrWhiteSpace(domainErrorInfo.AltDcOrGC))
                                        {
                                            dcListWithErrors.Add(domainErrorInfo.AltDcOrGC);
                                        }
                                    }
                                }

                                if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("dcListWithErrors:");
                                    PolicyManagerWindowsService.GetLog().Trace(JsonConvert.SerializeObject(dcListWithErrors));
                                }

                                if (_pssession.Host != null)
                                {
                                    _pssession.Host.RemoveFixedADDomainControllersGlobalParameter(dcListWithErrors.ToList());
                                }
                            }
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "ValidateBrokenDCFlag>>");
                    }
                }

                PolicyManagerWindowsService.GetLog().Trace("ValidateBrokenDCFlag<<");

            }

            SessionAnwser ans = new SessionAnwser();
            WebCommandResults webResults;
            // Preview branches fill PreviewDataResults, RunWebCommand fills WebCommandResults, and
            // the two run branches return only flags or an error message.
            if (action == ActionCommandEnum.RunActionPreviewPowerShellScript)
            {
                try
                {
                    var res = GroupEngine.MakePreviewGroupOperation(_pssession, actionInfo);
                    ans.PreviewDataResults = new PreviewDataResults() { Data = res, JsonData = string.Empty };
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "GroupEngine.MakePreviewGroupOperation>>");
                    ans.ExceptionError = ex.Message;
                }
                finally
                {
                    _pssession.ClearInitialVaraibles();
                }
            }
            else if (action == ActionCommandEnum.RunPreviewPowerShellScript)
            {
                try
                {
                    ans.PreviewDataResults = RuleManager.MakePreviewOperation(_pssession, actionInfo);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "RuleManager.MakePreviewOperation>>");
                    ans.ExceptionError = ex.Message;
                }
                finally
                {
                    _pssession.ClearInitialVaraibles();
                }
            }
            else if (action == ActionCommandEnum.RunActionPowerShellScript)
            {
                // Only the run branches record the caller's instance id on the session; the
                // preview branches leave it as it was.
                _pssession.CurrentActionInstanceId = InstanceId;
                try
                {
                    GroupEngine.GroupMainExecutionProcessOperation(_pssession, actionInfo);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "GroupEngine.GroupMainExecutionProcessOperation>>");
                    ans.ExceptionError = ex.Message;
                }
                finally
                {
                    _pssession.ClearInitialVaraibles();
                }
            }
            else if (action == ActionCommandEnum.RunPowerShellScript)
            {
                _pssession.CurrentActionInstanceId = InstanceId;
                try
                {
                    RuleManager.MainExecutionProcessOperation(_pssession, actionInfo);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "RuleManager.MainExecutionProcessOperation>>");
                    ans.ExceptionError = ex.Message;
                }
                finally
                {
                    _pssession.ClearInitialVaraibles();                    
                }
            }
            else if (action == ActionCommandEnum.RunWebCommand)
            {
                _pssession.CurrentActionInstanceId = InstanceId;
                WebCommandResults ret = new WebCommandResults()
                {
                    Message = string.Empty,
                    JsonResultData = "[]",
                    OperationStatus = OperationStatusEnum.Success
                };

                var ruleName                    = actionInfo.Rule.ToString();
                try
                {
                    // The default result above is replaced by the rule manager's answer; trace
                    // output passes its JSON through CutPwdFromJson so the listed keys are masked.
                    ret = RuleManager.MainWebCommandExecutionProcessOperation(_pssession, actionInfo);

                    if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
                    {                        
                        PolicyManagerWindowsService.GetLog().Trace("Web Response:\r\nStatus:{0}\r\nMessage:{1}\r\nAsyncId:{2}\r\nData:{3}", ret.OperationStatus, ret.Message, ret.AsyncId, CutPwdFromJson(ret.JsonResultData));
                    }

                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "RuleManager.MainWebCommandExecutionProcessOperation>>");
                    throw;
                }
                finally
                {
                    // Unlike the other run branches, this one resets the instance id to Guid.Empty
                    // once the command finishes.
                    _pssession.CurrentActionInstanceId = Guid.Empty;
                    _pssession.ClearInitialVaraibles();
                }

                webResults = ret;
                ans.WebCommandResults = webResults;
            }
            else
            {
                throw new NotImplementedException();
            }

            // When the session's MarkToDelete is set, NeedToRemove is added to the returned flags
            // for the caller.
            if (_pssession.MarkToDelete)
            {
                ans.Flags = ans.Flags | SessionReturnFlagsEnum.NeedToRemove;
            }

            PolicyManagerWindowsService.GetLog().Trace("DoAction<<:{0}", ans.Flags);
            return ans;
        }

        /// <summary>
        /// Masks the value of every match of each key in CPSHost.ExcludeFromLog, matched
        /// without regard to case as "key":". For example "pwd":"abc", becomes "pwd":"***",. A
        /// value is found by the next `",` or, failing that, the next quote.
        /// </summary>
        public static string CutPwdFromJson(string strIn)
        {
            var tokensToHide = CPSHost.ExcludeFromLog;

            var str = strIn;
            if (!string.IsNullOrWhiteSpace(str))
            {
                foreach (var s1 in tokensToHide)
                {
                    var part1 = @"""" + s1 + @""":""";
                    var posPwd = str.IndexOf(part1, StringComparison.OrdinalIgnoreCase);
                    while (posPwd != -1)
                    {
                        // secondquotes is the index just after the value's opening quote. Example:
                        // for {"pwd":"abc","x":1} with key pwd, the next ", sits three characters
                        // on, so cnt is 3 and abc becomes ***.
                        var secondquotes = posPwd + part1.Length;
                        var lastquotes = str.IndexOf(@""",", secondquotes, StringComparison.Ordinal);
                        if (lastquotes != -1)
                        {
                            var cnt = lastquotes - (posPwd + part1.Length);
                            // An empty value gives cnt 0 and is left alone; replacing with the
                            // same number of stars keeps the string length, so positions already
                            // found stay valid.
                            if (cnt > 0)
                            {
                                var sre = new string('*', cnt);
                                var sb = new System.Text.StringBuilder(str);
                                sb.Remove(posPwd + part1.Length, cnt);
                                sb.Insert(posPwd + part1.Length, sre);
                                str = sb.ToString();
                            }
                        }
                        else
                        {
                            // Used when no ", follows, as for a last value before the closing
                            // brace: {"pwd":"abc"} still becomes {"pwd":"***"}.
                            lastquotes = str.IndexOf(@"""", secondquotes, StringComparison.Ordinal);
                            if (lastquotes != -1)
                            {
                                var cnt = lastquotes - (posPwd + part1.Length);
                                if (cnt > 0)
                                {
                                    var sre = new string('*', cnt);
                                    var sb = new System.Text.StringBuilder(str);
                                    sb.Remove(posPwd + part1.Length, cnt);
                                    sb.Insert(posPwd + part1.Length, sre);
                                    str = sb.ToString();
                                }
                            }
                        }
                        // Each search starts just past the current match, so the loop moves
                        // forward and ends once no later match exists.
                        posPwd = str.IndexOf(part1, secondquotes, StringComparison.OrdinalIgnoreCase);
                    }
                }

            }
            return str;
        }

        public void DoLongAction(ActionCommandEnum action, PolicyTaskInfo actionInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Static flags set by ResetCache and consumed, then cleared, by the next DoAction.
        /// </summary>
        public static bool ValidateBrokenDCFlag = false;
        public static bool ClearGlobalParamsDC = false;

        /// <summary>
        /// Each cache type needs a prepared session with a DbManager, except LogParams and
        /// KeepAlive, which need only the session; with no session the call only traces. Rules,
        /// Groups, AssignedUsers and LicenseInfo act at once, while ClearADCheckCache and
        /// ClearGlobalParams only set flags that the next DoAction handles.
        /// </summary>
        public void ResetCache(ResetCacheEnum type)
        {
            PolicyManagerWindowsService.GetLog().Trace("ResetCache:{0}", type);
            if (type == ResetCacheEnum.Rules && _pssession != null && _pssession.DbManager != null)
            {
                _pssession.DbManager.ClearRuleCache();
            }

            if (type == ResetCacheEnum.Groups && _pssession != null && _pssession.DbManager != null)
            {
                _pssession.DbManager.ClearGroupCache();
            }

            if (type == ResetCacheEnum.AssignedUsers && _pssession != null && _pssession.DbManager != null)
            {
                _pssession.DbManager.ClearAUCache();
            }

            if (type == ResetCacheEnum.ClearADCheckCache && _pssession != null && _pssession.DbManager != null)
            {
                ValidateBrokenDCFlag = true;
            }

            if (type == ResetCacheEnum.ClearGlobalParams && _pssession != null && _pssession.DbManager != null)
            {
                ClearGlobalParamsDC = true;
            }


            if (type == ResetCacheEnum.LicenseInfo && _pssession != null && _pssession.DbManager != null)
            {
                _pssession.UpdateLicenseInfo();
            }

            if (type == ResetCacheEnum.LogParams && _pssession != null)
            {
                // Reapplies logging with the per-process file name chosen at startup.
                PolicyManagerWindowsService.EnableDisableLog(PSSessionModule.DebugFileName);
            }

            if (type == ResetCacheEnum.KeepAlive && _pssession != null)
            {
                _pssession.KeepAlive();
            }
        }

        /// <summary>
        /// Disposes and drops the session if there is one and returns true in every case; a second
        /// call finds null and only traces. Exit and Dispose both end up here.
        /// </summary>
        public bool FreeSession()
        {

            PolicyManagerWindowsService.GetLog().Trace("FreeSession");

            if (_pssession != null)
            {
                _pssession.Dispose();
                _pssession = null;
            }
            return true;
        }
    }
}
