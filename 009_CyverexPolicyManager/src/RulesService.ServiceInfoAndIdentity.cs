/*
 * Serves the service's status, notification, activation, cache-sharing and identity calls.
 * GetModulesInfo and GetVersion report the versions of the service, PowerShell and installed
 * dependencies. Subscribe and Unsubscribe add or remove each client callback channel on two static
 * delegates, which the static SendMessage, SendStatus and NotifyServiceStop then fire per
 * subscriber. The AD and self-service cache methods read and write static tables on RuleManager
 * under RuleManager.AdCacheLock, and AdCacheUSN counts each AD cache write. ResolveIdentity and
 * ResolveM365Identity pass a principal through HybridIdentityProvider and write a Windows event
 * log entry for each success or failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Security.Principal;
using System.Xml.Serialization;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.Security;
using Cyverex.PolicyManager.Serialize;
using Cyverex.PolicyManager.Utils;
using Cyverex.PolicyManager.SystemTasks;
using System.Collections;
using System.ServiceModel.Description;
using Cyverex.PolicyManager.AppRequest;
using Cyverex.PolicyManager.Common.Utils;
using Cyverex.Plugins.Common;
using Cyverex.Plugins.Loader;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager
{
    internal partial class RulesService : IWebThemeManager,
        IRulesManager,
        ISettingsManager,
        IRunHistoryManager,
        IModulesManager,
        IExtensionsManager,
        ILicensesInfo,
        IGroupsManager,
        IRolesManager,
        IServiceInfo,
        IReplication,
        IActivationManager,
        IEventSystem,
        ISessionCallbackControl,
        IDbManager,
        IIdentityProvider,
        IOktaIntegrationProvider,
        IM365ConfigurationProvider,
        IDisposable
    {
        /// <summary>
        /// Builds a name/version list: the service's own product version, then the PowerShell
        /// version if known, then one entry per MSI requirement. PowerShell module and package
        /// requirements are then inserted near the top. Any exception is traced and the entries
        /// gathered so far are returned, so a caller may get a partial list but never an exception.
        /// </summary>
        public List<PpObjVals> GetModulesInfo()
        {
            List<PpObjVals> ret = new List<PpObjVals>();
            try
            {
                // Reads the product version from the file resource of the running assembly.
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                ret.Add(new PpObjVals()
                {
                    Pn = "Daltator Administrator Service",
                    Pv = fileVersionInfo.ProductVersion
                });

                // An empty or whitespace version means no PowerShell entry is added.
                var psVersion = CPSHost.GetPSVersion();
                if (!string.IsNullOrWhiteSpace(psVersion))
                {
                    ret.Add(new PpObjVals()
                    {
                        Pn = "PowerShell",
                        Pv = psVersion
                    });
                }

                var modules = this._ruleManager.GetModules();
                // Keyed by ModuleName, so a module or package that several modules require is
                // queried and reported once; the last requirement seen for a name supplies its
                // DisplayName.
                Dictionary<string, SystemRequirement> psCheckedModules = new Dictionary<string, SystemRequirement>();
                Dictionary<string, SystemRequirement> psCheckedPackages = new Dictionary<string, SystemRequirement>();
                foreach (var module in modules)
                {
                    if (module.SystemRequirements != null)
                    {
                        if (module.SystemRequirements.Count > 0)
                        {
                            foreach (SystemRequirement systemRequirement in module.SystemRequirements)
                            {
                                // .NET requirements are not reported at all.
                                if (systemRequirement.RequirementType == RequirementTypeEnum.Dotnet) continue;

                                // MSI requirements are appended as they are met, without
                                // de-duplication, so two modules that name the same MSI give two
                                // entries.
                                if (systemRequirement.RequirementType == RequirementTypeEnum.Msi)
                                {
                                    string productVersion;
                                    string productName;
                                    // Falls back to the requirement's DisplayName when the product
                                    // lookup gives no name, and shows "<Not Installed>" when the
                                    // lookup fails.
                                    if (ModulesVersion.GetProductInfo(systemRequirement.MsiId, out productVersion,
                                        out productName))
                                    {
                                        ret.Add(new PpObjVals()
                                        {
                                            Pn = productName ?? systemRequirement.DisplayName,
                                            Pv = productVersion
                                        });
                                    }
                                    else
                                    {
                                        ret.Add(new PpObjVals()
                                        {
                                            Pn = systemRequirement.DisplayName,
                                            Pv = "<Not Installed>"
                                        });
                                    }

                                }

                                if (systemRequirement.RequirementType == RequirementTypeEnum.PoSh)
                                {
                                    psCheckedModules[systemRequirement.ModuleName] = systemRequirement;
                                }

                                if (systemRequirement.RequirementType == RequirementTypeEnum.PoShPkg)
                                {
                                    psCheckedPackages[systemRequirement.ModuleName] = systemRequirement;
                                }

                            }
                        }
                    }
                }

                // Counts the rows inserted so far, across both the module and the package loops;
                // it sets where the next inserted row goes.
                int insertedItems = 0;
                if (psCheckedModules.Count > 0)
                {
                    // All required module names are queried in one call; names missing from the
                    // returned map, or mapped to an empty list, are reported as "<Not Installed>".
                    var psModulesVersion = CPSHost.GetRequiredModulesVersion(psCheckedModules.Values
                        .Select(t => t.ModuleName).ToList());

                    foreach (var module in psCheckedModules.Values)
                    {
                        string moduleVersion = "<Not Installed>";

                        if (psModulesVersion.ContainsKey(module.ModuleName))
                        {
                            var versions = psModulesVersion[module.ModuleName];
                            if (versions.Count > 0)
                            {
                                // Keeps the highest of the installed versions. System.Version
                                // compares each part as a number, so "1.10.0" beats "1.2.0", which
                                // plain string order would get wrong. A string that Version cannot
                                // parse throws and ends the method through the outer catch.
                                var v = new Version(versions.First());
                                foreach (var sv in versions)
                                {
                                    var sver = new Version(sv);
                                    if (sver.CompareTo(v) > 0) v = sver;
                                }

                                moduleVersion = v.ToString();
                            }
                        }

                        // Modules go in after the first two entries (the service entry and,
                        // normally, the PowerShell entry), in the order the dictionary yields
                        // them.
                        ret.Insert(2 + insertedItems, new PpObjVals()
                        {
                            Pn = module.DisplayName,
                            Pv = moduleVersion
                        });

                        ++insertedItems;
                    }

                }

                if (psCheckedPackages.Count > 0)
                {
                    // Packages follow the same path as modules: one batch query, then the highest
                    // version of each name, or "<Not Installed>".
                    var psPackagesVersion = CPSHost.GetRequiredPackagesVersion(psCheckedPackages.Values
                        .Select(t => t.ModuleName).ToList());

                    foreach (var module in psCheckedPackages.Values)
                    {
                        string moduleVersion = "<Not Installed>";

                        if (psPackagesVersion.ContainsKey(module.ModuleName))
                        {
                            var versions = psPackagesVersion[module.ModuleName];
                            if (versions.Count > 0)
                            {
                                var v = new Version(versions.First());
                                foreach (var sv in versions)
                                {
                                    var sver = new Version(sv);
                                    if (sver.CompareTo(v) > 0) v = sver;
                                }

                                moduleVersion = v.ToString();
                            }
                        }

                        // The insert position is taken from insertedItems, which still holds the
                        // module count, so packages land among the rows inserted above.
                        ret.Insert(insertedItems + 1, new PpObjVals()
                        {
                            Pn = module.DisplayName,
                            Pv = moduleVersion
                        });

                        ++insertedItems;
                    }
                }

            }
            catch (Exception ex)
            {
                // The failure is traced and swallowed; the partial list is still returned.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetModulesInfo");
            }


            return ret;
        }
        /// <summary>
        /// Returns the service version both as its string form and as each separate component, so a
        /// client can compare parts without parsing the string.
        /// </summary>
        public ServiceVersionInfo GetVersion()
        {
            string initiator = ExecutionOperationContext.GetExecutionOperationContext().InitiatorName;

            PolicyManagerWindowsService.GetLog().Trace("ListRoles>>GetVersion:{0}", initiator);
            var ver = ServiceVersion.GetServiceVersion();

            var serviceVersion = new ServiceVersionInfo();
            serviceVersion.Version = ver.ToString();
            serviceVersion.Build = ver.Build;
            serviceVersion.Major = ver.Major;
            serviceVersion.MajorRevision = ver.MajorRevision;
            serviceVersion.Minor = ver.Minor;
            serviceVersion.MinorRevision = ver.MinorRevision;
            serviceVersion.Revision = ver.Revision;

            PolicyManagerWindowsService.GetLog().Trace("GetVersion<<");

            return serviceVersion;
        }

        /// <summary>
        /// Gathers the service information from the rule manager's database manager through
        /// ServiceInfoHelper; only the initiator's name is traced.
        /// </summary>
        public ServiceInfo GetServiceInfo()
        {
            string initiator = ExecutionOperationContext.GetExecutionOperationContext().InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("ListRoles>>GetServiceInfo:{0}", initiator);
            var info = ServiceInfoHelper.GetServiceInfo(this._ruleManager.DbManager);
            PolicyManagerWindowsService.GetLog().Trace("GetServiceInfo<<");
            return info;
        }

        /// <summary>
        /// Asks the PowerShell session manager to broadcast the current running state. It does
        /// nothing while the rule manager or its session manager is not yet set.
        /// </summary>
        public void SendStateUpdates()
        {
            if (_ruleManager != null)
            {
                if (_ruleManager.PsSessionManager != null)
                {
                    _ruleManager.PsSessionManager.SendRunningState();
                }
            }
        }

        #region IEventSystem implementation

        /// <summary>
        /// Registers the calling client's duplex callback channel for messages and status updates.
        /// CheckInitialization must pass first.
        /// </summary>
        public void Subscribe()
        {
            CheckInitialization();

            // The callback proxy is taken from the current operation context, so this works only
            // inside a service call on a duplex channel.
            IEventSystemCallback callback = OperationContext.Current.GetCallbackChannel<IEventSystemCallback>();
            _messageReceived += callback.OnMessageReceived;
            _updateServiceStatus += callback.OnUpdateStatus;
            // The callback proxy is also a communication object; Closed and Closing handlers are
            // hooked so the service learns when the channel goes away.
            var comm = (ICommunicationObject)callback;
            comm.Closed += EventService_Closed;
            comm.Closing += EventService_Closing;

            // Pushes the current running state right away, so a new subscriber does not wait for
            // the next change to see it.
            SendStateUpdates();
        }

        private void EventService_Closing(object sender, EventArgs e)
        {
            PolicyManagerWindowsService.GetLog().Trace("EventService_Closing>>");
        }

        /// <summary>
        /// Removes the caller's callback handlers from both static delegates. Each removal has its
        /// own try, so a failure on one still lets the other run.
        /// </summary>
        public void Unsubscribe()
        {
            CheckInitialization();

            IEventSystemCallback callback = OperationContext.Current.GetCallbackChannel<IEventSystemCallback>();
            if (callback != null)
            {
                try
                {
                    // Removing a handler that was never added leaves the delegate unchanged, so a
                    // second Unsubscribe does no harm.
                    if (_messageReceived != null)
                        _messageReceived -= callback.OnMessageReceived;
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "EventService_Closed>>");
                }
                try
                {
                    if (_updateServiceStatus != null)
                        _updateServiceStatus -= callback.OnUpdateStatus;
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "EventService_Closed>>");
                }
            }
        }

        /// <summary>
        /// Broadcasts a text message to every subscribed client. Errors are traced, never thrown,
        /// so the caller's own work goes on.
        /// </summary>
        public static void SendMessage(string Message)
        {
            try
            {
                // Reads the delegate once into a local, so an Unsubscribe that empties the field
                // between the null check and the call cannot make the call hit null.
                var messageReceived = _messageReceived;
                if (messageReceived != null)
                {
                    InvokeEachSubscriber(messageReceived, Message);
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SendMessage>>");
            }
        }

        /// <summary>
        /// Broadcasts an execution status to every subscriber under _syncStateChanged, so two
        /// status updates never interleave and each client sees them in the order they were sent.
        /// </summary>
        public static void SendStatus(ServiceExecutionStatusInfo status)
        {
            try
            {
                lock (_syncStateChanged)
                {
                    if (_updateServiceStatus != null)
                    {
                        InvokeEachSubscriber(_updateServiceStatus, status);
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SendMessage>>");
            }
        }

        // Each subscriber is called on its own, so one closed or faulted channel does not keep the others from the call.
        private static void InvokeEachSubscriber(Delegate subscribers, object arg)
        {
            foreach (var handler in subscribers.GetInvocationList())
            {
                try
                {
                    // DynamicInvoke wraps any exception thrown by the handler in a
                    // TargetInvocationException, which the catch below traces.
                    handler.DynamicInvoke(arg);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "SendMessage>>");
                }
            }
        }

        /// <summary>
        /// Tells every subscriber that the service has stopped, with no executing rule (Guid.Empty)
        /// and no queue.
        /// </summary>
        public static void NotifyServiceStop()
        {
            SendStatus(new ServiceExecutionStatusInfo()
            {
                Status = ServiceExecutionStatusEnum.Stoped,
                ExecutingRule = Guid.Empty,
                QueueToExecute = null
            });
        }
        #endregion

        /// <summary>
        /// Accepts the activation code for a trial license. The caller must hold the Readonly or
        /// Administrator role, or a FaultException is thrown. The code matches when, trimmed and
        /// upper-cased, it equals the server id with hyphens removed and the characters reversed;
        /// only then is the trial marked accepted.
        /// </summary>
        public bool ApplyCode(string code)
        {
            CheckInitialization();

            ExecutionOperationContext context = ExecutionOperationContext.GetExecutionOperationContext();
            if (!context.AccessList.RoleType.HasFlag(RoleTypeEnum.Readonly) &&
                !context.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }
            // Worked example: a server id "ab-12" becomes "ab12", then "21ba", then "21BA"; an
            // entered code " 21ba " trims and upper-cases to "21BA" and matches.
            string serverId = FromId(this._ruleManager.DbManager.GetServerId()).Trim().ToUpper();
            // Ordinal comparison, so the match does not depend on the server's culture settings.
            if (String.CompareOrdinal(code.Trim().ToUpper(), serverId) == 0)
            {
                this._ruleManager.DbManager.SetTrialAccepted();
                return true;
            }
            return false;
        }

        /// <summary>
        /// True while the database reports a trial license that has not been activated.
        /// </summary>
        public bool ShowActivate()
        {
            CheckInitialization();
            return _ruleManager.DbManager.IsTrialLicenseNotActivated();
        }

        /// <summary>
        /// Reverses the string char by char; a null string throws.
        /// </summary>
        public static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Removes every hyphen before reversing, so "12-ab" gives "ba21".
        /// </summary>
        public static string FromId(string id)
        {
            return Reverse(id.Replace("-", ""));
        }

        /// <summary>
        /// Handles a status report from a PowerShell session. Started marks the session as started;
        /// RequestReplicationData runs the replication process and returns its output; any other
        /// status returns an empty string.
        /// </summary>
        public string Notify(Guid sessionId, SessionStatusNotificationEnum status, string tag)
        {
            PolicyManagerWindowsService.GetLog()
                .Trace("Notify>>:{0}-{1}", sessionId, status);

            if (status == SessionStatusNotificationEnum.Started)
            {
                _ruleManager.PsSessionManager.SessionStarted(sessionId);
            }
            else if (status == SessionStatusNotificationEnum.RequestReplicationData)
            {
                return CPSHost.RunReplicationProcessStatic(_ruleManager);
            }
            return String.Empty;
        }

        /// <summary>
        /// The lock orders this read with the increment in UpdateAdCache; a 64-bit read is also not
        /// guaranteed atomic in a 32-bit process.
        /// </summary>
        public long GetAdCacheUsn()
        {
            lock (RuleManager.AdCacheLock)
            {
                return RuleManager.AdCacheUSN;
            }
        }

        /// <summary>
        /// Records which rule a session is now running, then broadcasts that state to subscribers.
        /// Both steps are skipped until the rule manager and its session manager exist.
        /// </summary>
        public void NextRuleRun(Guid sessionId, Guid ruleId, string ruleName)
        {
            if (_ruleManager != null)
            {
                if (_ruleManager.PsSessionManager != null)
                {
                    _ruleManager.UpdateCurrentRunInformation(sessionId, ruleId);
                    _ruleManager.PsSessionManager.SendRunningState(sessionId, ruleId, ruleName);
                }
            }
        }

        /// <summary>
        /// Returns null instead of an empty dictionary when there are no entries; otherwise it
        /// returns the shared static dictionary itself.
        /// </summary>
        public Dictionary<Guid, SelfServiceItemCache> GetSSCache()
        {
            lock (RuleManager.AdCacheLock)
            {
                if (RuleManager.SSRecordsCashe.Count == 0)
                {
                    return null;
                }
                return RuleManager.SSRecordsCashe;
            }
        }

        /// <summary>
        /// Merges the given self-service entries into the shared cache, replacing any entry with
        /// the same key, then drops every entry whose Date is more than 30 minutes before now. A
        /// null argument leaves the cache untouched, pruning included.
        /// </summary>
        public void UpdateSSCache(Dictionary<Guid, SelfServiceItemCache> info)
        {
            lock (RuleManager.AdCacheLock)
            {
                // Local time is used, so the entries' Date values must be local time too. Example:
                // at 10:00 the cutoff is 9:30; an entry dated 9:29 is removed and one dated 9:31
                // is kept.
                var conf_time = DateTime.Now.AddMinutes(-30);
                if (info != null)
                {
                    foreach (var item in info)
                    {
                        if (!RuleManager.SSRecordsCashe.ContainsKey(item.Key))
                        {
                            RuleManager.SSRecordsCashe.Add(item.Key, item.Value);
                        }
                        else
                        {
                            RuleManager.SSRecordsCashe[item.Key] = item.Value;
                        }
                    }
                    // Stale keys are collected first and removed afterwards, because removing from
                    // a Dictionary while it is enumerated throws InvalidOperationException.
                    var old_items = new List<Guid>();
                    foreach (var item in RuleManager.SSRecordsCashe)
                    {
                        if (item.Value.Date < conf_time)
                        {
                            old_items.Add(item.Key);
                        }
                    }

                    foreach (var item in old_items)
                    {
                        RuleManager.SSRecordsCashe.Remove(item);
                    }
                }
            }
        }


        /// <summary>
        /// Copies the AD object cache, a Hashtable of Hashtables keyed by DN, into typed
        /// dictionaries under the cache lock. Cast&lt;string&gt; and the (string) cast throw if any
        /// key or value is not a string.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetAdCache()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetAdCache>>");

            var ret = new Dictionary<string, Dictionary<string, string>>();
            lock (RuleManager.AdCacheLock)
            {
                // The outer key is the object's DN and each inner table maps an attribute name to
                // its value; both are copied, so the caller gets no live reference to the shared
                // tables.
                foreach (var item in RuleManager.AdObjectsCashe.Keys.Cast<string>())
                {
                    var t = new Dictionary<string, string>();
                    foreach (var v in ((Hashtable)RuleManager.AdObjectsCashe[item]).Keys.Cast<string>())
                    {
                        t.Add(v, (string)((Hashtable)RuleManager.AdObjectsCashe[item])[v]);
                    }

                    ret.Add(item, t);
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("GetAdCache<<:{0}", ret.Count);

            return ret;
        }

        /// <summary>
        /// Adds attribute values for a DN only when the DN is not yet cached; an existing DN keeps
        /// its old values. AdCacheUSN is raised on every call, added or not, so readers of
        /// GetAdCacheUsn see a change.
        /// </summary>
        public void UpdateAdCache(string dn, Dictionary<string, string> info)
        {
            lock (RuleManager.AdCacheLock)
            {
                // A null info throws at the foreach, and a duplicate attribute key cannot occur
                // because it comes from a Dictionary.
                if (!RuleManager.AdObjectsCashe.ContainsKey(dn))
                {
                    var d = new Hashtable();
                    foreach (var item in info)
                    {
                        d.Add(item.Key, item.Value);
                    }
                    RuleManager.AdObjectsCashe.Add(dn, d);
                }

                RuleManager.AdCacheUSN++;
            }
        }

        /// <summary>
        /// Checks which of the given member ids may belong to the group of the given rule by
        /// running a result-returning policy task; the ids travel to it as a JSON array. Any
        /// exception reaches the client as a FaultException that carries only the message.
        /// </summary>
        public Dictionary<string, bool> ValidateRgMembership(Guid ruleId, List<string> memberIds)
        {
            ExecutionOperationContext context = ExecutionOperationContext.GetExecutionOperationContext();
            try
            {
                string initiator = context.InitiatorName;
                PolicyManagerWindowsService.GetLog()
                    .Trace("ValidateRgMembership>>Initiator:{0}", initiator);


                // The task has no owner object, is not flagged as scheduled by the second
                // argument's value, and carries the initiator's name for logging and auditing
                // downstream.
                var policyTask = new PolicyTask(null, false, initiator)
                {
                    Param = ruleId,
                    ExecutionContext = new RuleExecutionContext()
                    {
                        Flags =
                            ExecutionFlagsEnum.ReturnResults
                    },
                    Parameters = new List<ExtSetVal>()
                    {
                        new ExtSetVal()
                        {
                            // The parameter id "MemberIds" is the key the task reads the list back
                            // by; the list is sent as JSON, e.g. ["id1","id2"].
                            Id = "MemberIds",
                            Val = JsonConvert.SerializeObject(memberIds)
                        }
                    }
                };

                var ret = _ruleManager.RgValidateMembersEligibility(policyTask);

                PolicyManagerWindowsService.GetLog()
                    .Trace("ValidateRgMembership<<");
                
                return ret;
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Runs a SQL query against the chosen database and returns each row as a list of
        /// name/value pairs. Callers without the Readonly or Administrator role get null and no
        /// exception; null is also returned when the rule manager is not set.
        /// </summary>
        public List<List<PpObjVals>> QuerySql(Cyverex.PolicyManager.Common.DbType dbType, string sql)
        {
            PolicyManagerWindowsService.GetLog().Trace("QuerySql<<");
            PolicyManagerWindowsService.GetLog().Trace("[QuerySql] DbType: {0} Sql: '{1}'", dbType, sql);

            // Execute query
            List<List<PpObjVals>> result = null;
            ExecutionOperationContext context = ExecutionOperationContext.GetExecutionOperationContext();
            if (context.AccessList.RoleType.HasFlag(RoleTypeEnum.Readonly) ||
                context.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                result = this._ruleManager?.QuerySql(dbType, sql);
            }
            if (result != null)
            {
                PolicyManagerWindowsService.GetLog().Trace("Rows count: {0}", result.Count());
            }
            
            PolicyManagerWindowsService.GetLog().Trace("QuerySql>>");

            return result;
        }

        /// <summary>
        /// Deserializes an incoming principal, resolves it to a hybrid identity and returns it as
        /// JSON. For O365 and Okta sign-ins a Windows event log entry records success or failure. A
        /// resolution failure of any kind is swallowed and gives a null result; deserialization
        /// sits outside the try, so its errors reach the caller.
        /// </summary>
        public string ResolveIdentity(string serializedIdentityInfo)
        {
            PolicyManagerWindowsService.GetLog().Trace("ResolveIdentity>>");

            AdminPrincipal inPrincipal = serializedIdentityInfo.ToAdminPrincipal();
            HybridIdentityProvider identityResolver = new HybridIdentityProvider(this._ruleManager.DbManager);
            AdminPrincipal outPrincipal = null;
            try
            {
                // Reports are chosen by the authentication type of the incoming principal, not of
                // the resolved one.
                outPrincipal = identityResolver.ResolveIdentity(inPrincipal);

                if (inPrincipal.AuthenticationType == IdentityType.O365.ToString())
                {
                    ReportMs365HybridSign(inPrincipal, outPrincipal);
                }
                else if (inPrincipal.AuthenticationType == IdentityType.Okta.ToString())
                {
                    ReportOktaHybridSignin(inPrincipal, outPrincipal);
                }
            }
            catch (Exception ex)
            {
                if (inPrincipal.AuthenticationType == IdentityType.O365.ToString())
                {
                    ReportMs365HybridSigninFailed(inPrincipal, ex);
                }
                else if (inPrincipal.AuthenticationType == IdentityType.Okta.ToString())
                {
                    ReportOktaHybridSigninFailed(inPrincipal, ex);
                }
            }
            
            // Null when resolution failed, so callers must treat a null string as "not resolved".
            var result = outPrincipal?.ToSecureJson();
            PolicyManagerWindowsService.GetLog().Trace("ResolveIdentity<< Identity: " + result);
            return result;
        }

        /// <summary>
        /// Writes an Information entry (event id 1009) that links the 365 identity's id and UPN to
        /// the resolved Windows SID and group list. Nothing is written, only traced, if either side
        /// is missing.
        /// </summary>
        private static void ReportMs365HybridSign(AdminPrincipal inPrincipal, AdminPrincipal outPrincipal)
        {
            Ms365Identity ms365Identity = inPrincipal?.GetMs365Identity();
            WinIdentity winIdentity = outPrincipal?.GetWinIdentity();
            if (ms365Identity == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ReportMs365HybridSign<< ms365Identity == null");
                return;
            }

            if (winIdentity == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ReportMs365HybridSign<< winIdentity == null");
                return;
            }

            var ms365Sid = ms365Identity.Id;
            var upn = ms365Identity.UserPrincipalName;
            // "<EMPTY>" stands in for a missing SID or group list so the message format always
            // gets all four arguments.
            var sid = winIdentity.Sid == null ? "<EMPTY>" : winIdentity.Sid.ToString();
            var memberOfGroups = winIdentity.MemberOfGroups == null ? "<EMPTY>" : string.Join(",", winIdentity.MemberOfGroups);
            string result = string.Format(Resource.EventResolveMs365IdentitySuccess, ms365Sid, upn, sid, memberOfGroups);
            // Caps the message at 16000 characters before it goes into the event log.
            if (result != null && result.Length > 16000) 
            {
                result = result.Substring(0, 16000); 
            }
            EventLog.WriteEntry(Resource.ServiceDisplayName, result, EventLogEntryType.Information, 1009);
        }

        /// <summary>
        /// Writes a Warning entry (event id 1010) with the 365 id, UPN, on-premises DN and the
        /// exception message; nothing is written without a 365 identity on the principal.
        /// </summary>
        private static void ReportMs365HybridSigninFailed(AdminPrincipal inPrincipal, Exception ex)
        {
            Ms365Identity ms365Identity = inPrincipal?.GetMs365Identity();
            if (ms365Identity == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ReportMs365HybridSigninFailed<< ms365Identity == null");
                return;
            }

            var ms365Sid = ms365Identity.Id;
            var upn = ms365Identity.UserPrincipalName;
            var adSid = ms365Identity.OnPremDn;
            string result = string.Format(Resource.EventResolveMs365IdentityError, ms365Sid, upn, adSid, ex.Message);
            if (result != null && result.Length > 16000)
            {
                result = result.Substring(0, 16000); 
            }
            EventLog.WriteEntry(Resource.ServiceDisplayName, result, EventLogEntryType.Warning, 1010);
        }

        /// <summary>
        /// Writes an Information entry (event id 1009) for an Okta sign-in, choosing the message by
        /// what resolved: both AD and 365, AD only, 365 only, or neither. Only a missing Okta
        /// identity skips the entry.
        /// </summary>
        private static void ReportOktaHybridSignin(AdminPrincipal inPrincipal, AdminPrincipal outPrincipal)
        {
            OktaIdentity oktaIdentity = inPrincipal?.GetOktaIdentity();
            Ms365Identity saml = inPrincipal?.GetMs365Identity();
            WinIdentity winIdentity = outPrincipal?.GetWinIdentity();
            if (oktaIdentity == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ReportOktaHybridSignin<< oktaIdentity == null");
                return;
            }

            string subject = oktaIdentity.Subject;
            string sid = null;
            string groups = null;
            // The SID may still be null here if the Windows identity has none; the group list
            // falls back to "<EMPTY>".
            if (winIdentity != null)
            {
                sid = winIdentity.Sid?.ToString();
                groups = winIdentity.MemberOfGroups == null ? "<EMPTY>" : string.Join(",", winIdentity.MemberOfGroups);
            }
            
            string result = null;
            // The 365 identity is read from the incoming principal, while the Windows identity
            // comes from the resolved one.
            if (winIdentity != null && saml != null)
            {
                result = string.Format(
                    Resource.EventResolveOktaIdentityToAdAndMs365Success, subject, saml.UserPrincipalName, saml.Id,
                    sid, groups);
            }
            else if (winIdentity != null)
            {
               result = string.Format(Resource.EventResolveOktaIdentityToAdSuccess, subject, sid, groups);
            }
            else if (saml != null)
            {
                result = string.Format(Resource.EventResolveOktaIdentityToMs365Success, subject, saml.UserPrincipalName, saml.Id);
            }
            else
            {
                // With neither identity resolved, the AD-and-365 message is still used, with its
                // four trailing arguments null.
                result = string.Format(Resource.EventResolveOktaIdentityToAdAndMs365Success, subject, null, null, null, null);
            }

            if (result != null && result.Length > 16000)
            {
                result = result.Substring(0, 16000);
            }
            EventLog.WriteEntry(Resource.ServiceDisplayName, result, EventLogEntryType.Information, 1009);
        }

        /// <summary>
        /// Writes a Warning entry (event id 1010) with the Okta subject and the exception message;
        /// nothing is written without an Okta identity.
        /// </summary>
        private static void ReportOktaHybridSigninFailed(AdminPrincipal inPrincipal, Exception ex)
        {
            OktaIdentity oktaIdentity = inPrincipal?.GetOktaIdentity();
            if (oktaIdentity == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ReportOktaHybridSigninFailed<< oktaIdentity == null");
                return;
            }

            string subject = oktaIdentity.Subject;
            string result = string.Format(Resource.EventResolveOktaIdentityError, subject, ex.Message);
            if (result != null && result.Length > 16000)
            {
                result = result.Substring(0, 16000);
            }
            EventLog.WriteEntry(Resource.ServiceDisplayName, result, EventLogEntryType.Warning, 1010);
        }

        /// <summary>
        /// Builds a principal from a 365 access token, resolves it to a hybrid identity and returns
        /// the JSON, or null on failure. Token validation runs outside the try, so its errors reach
        /// the caller; only O365-typed principals get an event log entry.
        /// </summary>
        public string ResolveM365Identity(string accessToken)
        {
            PolicyManagerWindowsService.GetLog().Trace("ResolveM365Identity>>");

            var resolver = new Ms365IdentityResolver(this._ruleManager.DbManager);
            var inPrincipal = resolver.ResolveMs365IdentityByAccessToken(accessToken);
            HybridIdentityProvider identityResolver = new HybridIdentityProvider(this._ruleManager.DbManager);
            AdminPrincipal outPrincipal = null;
            try
            {
                outPrincipal = identityResolver.ResolveIdentity(inPrincipal);

                if (inPrincipal.AuthenticationType == IdentityType.O365.ToString())
                {
                    ReportMs365HybridSign(inPrincipal, outPrincipal);
                }
            }
            catch (Exception ex)
            {
                // The null-conditional here keeps a null principal from throwing inside the catch.
                if (inPrincipal?.AuthenticationType == IdentityType.O365.ToString())
                {
                    ReportMs365HybridSigninFailed(inPrincipal, ex);
                }
            }

            var result = outPrincipal?.ToSecureJson();
            PolicyManagerWindowsService.GetLog().Trace("ResolveM365Identity<< Identity: " + result);
            return result;
        }

        public OktaSettings GetSettings()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetSettings>>");
            // Okta settings are read from the extension settings stored under "OktaExt".
            var settings = OktaSettingsBuilder.BuildFromSettings(this._ruleManager.DbManager.GetExtSettings("OktaExt"));
            PolicyManagerWindowsService.GetLog().Trace("GetSettings<<");
            return settings;
        }

        /// <summary>
        /// Passes the configuration step straight to the rule manager, which does the work and
        /// returns its result.
        /// </summary>
        public string ConfigureM365(M365ConfigureStep step, string accessToken, string upn, string password)
        {
            return _ruleManager.ConfigureM365(step, accessToken, upn, password);
        }

        /// <summary>
        /// Gives an execution context with no AdminPrincipal one built from its initiator fields; a
        /// context that already has one, or a null context, is left alone.
        /// </summary>
        private void FixApprovalExecOpContextOfPrevVersions(ExecutionOperationContext context)
        {
            if (context == null || context.AdminPrincipal != null)
            {
                return;
            }

            WinIdentity winIdentity = null;
            // A Windows identity is built only when a SID is present, with the SID and initiator
            // name as claims.
            if (context.InitiatorSid != null)
            {
                List<Claim> claims = new List<Claim>
                {
                    new Claim("urn:win:sid", context.InitiatorSid.ToString(), "http://www.w3.org/2001/XMLSchema#string", "Win"),
                    new Claim(ClaimTypes.Name, context.InitiatorName, "http://www.w3.org/2001/XMLSchema#string", "Win")
                };
                winIdentity = new WinIdentity(claims);
            }

            Ms365Identity ms365Identity = null;
            // A 365 identity is built only when the object id is not Guid.Empty; the initiator
            // name is used as its display name.
            if (context.InitiatorObjectId != Guid.Empty)
            {
                List<Claim> claims = new List<Claim>
                {
                    new Claim("urn:ms365:id", context.InitiatorObjectId.ToString(), "http://www.w3.org/2001/XMLSchema#string", "MS365"),
                    new Claim("urn:ms365:displayName", context.InitiatorName, "http://www.w3.org/2001/XMLSchema#string", "MS365")
                };
                ms365Identity = new Ms365Identity(claims);
            }

            // Both identities go into the principal, but the Windows identity is the primary one
            // when both exist.
            List<ClaimsIdentity> claimsIdentities = new List<ClaimsIdentity>();
            ClaimsIdentity identity = null;
            if (winIdentity != null)
            {
                identity = winIdentity;
                claimsIdentities.Add(winIdentity);
            }

            if (ms365Identity != null)
            {
                if (identity == null)
                {
                    identity = ms365Identity;
                }

                claimsIdentities.Add(ms365Identity);
            }

            // With neither a SID nor an object id there is nothing to build, and AdminPrincipal
            // stays null.
            if (identity == null)
            {
                return;
            }

            // The principal takes the authentication type of the primary identity.
            AdminPrincipal principal = new AdminPrincipal(identity.AuthenticationType, claimsIdentities);
            context.AdminPrincipal = principal;
        }
    }
}
