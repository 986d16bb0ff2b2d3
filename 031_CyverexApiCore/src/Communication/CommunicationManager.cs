/*
 * Gives callers one object with a method for each remote operation of the policy service. Each
 * public method builds a fresh proxy client for the matching service area and passes it, with the
 * caller's AuthenticationInfo, to the Using extension. Using receives a lambda that stores the
 * channel's answer in a captured local, which the method then returns. Every client is built from
 * the same three properties, ServerName, TcpPort and ConnectionType: the constructor fills them
 * from defaults and configuration, and they are read again each time a client is made. One shared
 * instance is kept by GetCommunicationManager, separate instances can also be made, and exceptions
 * from any call are rethrown unchanged.
 */
using Cyverex.Api.Core.Extensions;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManager.Common.Proxies;
using System;
using System.Collections.Generic;
using System.Configuration;
using Cyverex.Api.Core.Contracts;
using System.Linq;
using Cyverex.Api.Core.Contracts.Security;
using System.Runtime.CompilerServices;
using DbType = Cyverex.PolicyManager.Common.DbType;

namespace Cyverex.Api.Core.Communication
{
    /// <summary>
    ///     This class wraps all calls made from clients to the server.
    /// </summary>
    internal sealed class CommunicationManager : ICommunicationManager
    {
        #region Static Members

        /// <summary>
        /// Shared instance, null until GetCommunicationManager is first called with global true; it
        /// is assigned only there and then kept for the life of the AppDomain.
        /// </summary>
        private static CommunicationManager _current;

        /// <summary>
        /// With global true (the default) the first call creates and stores the instance, and later
        /// calls return that same object, so a ServerName or TcpPort change made on it is seen by
        /// all its users. With global false a new instance is built on every call and never stored,
        /// so its settings stay with that caller.
        /// </summary>
        public static CommunicationManager GetCommunicationManager(bool global = true)
        {
            if (!global)
                return new CommunicationManager();
            // The right side of ?? runs only while _current is null, so construction and the
            // configuration read happen once for the shared instance.
            return _current ?? (_current = new CommunicationManager());
        }

        #endregion
        #region Instance Members
        /// <summary>
        /// Works out the port before setting the properties. Traced: a missing or blank
        /// ServiceTcpPort gives 7800; "8800" gives 8800; "0" or "-5" parse but are not positive, so
        /// they give 7800; "abc" or a number too big for int makes Convert.ToInt32 throw, and the
        /// catch gives 7800.
        /// </summary>
        public CommunicationManager()
        {
            var port = 7800;
            // The try covers both the AppSettings read and the conversion, so a configuration
            // error or a bad value leaves the default port and never stops construction.
            try
            {
                var portStr = ConfigurationManager.AppSettings["ServiceTcpPort"];
                if (!string.IsNullOrWhiteSpace(portStr))
                {
                    port = Convert.ToInt32(portStr);
                    if (port <= 0)
                        port = 7800;
                }
            }
            catch
            {
                port = 7800;
            }

            // The host is fixed to localhost and not read from configuration; another host can
            // only come from setting ServerName after construction.
            var server = "localhost";
            ServerName = server;
            TcpPort = port;
            // NetTcp is the default endpoint type, paired with the TCP port above; it can be
            // changed through the property before clients are made.
            ConnectionType =  EndpointType.NetTcp;
        }

        /// <summary>
        /// These three properties are read by each Get...Client helper at the moment it builds a
        /// client, so a change affects only calls made after it, including calls already under way
        /// on other threads that have not yet built their client.
        /// </summary>
        public string ServerName { get; set; }
        public int TcpPort { get; set; }
        public EndpointType ConnectionType { get; set; }
        #endregion
        
        #region Private methods to return an instance of each client
        /// <summary>
        /// Each helper in this region builds a new client from the current ConnectionType,
        /// ServerName and TcpPort; nothing is cached, so every public call works with its own
        /// client instance. The rules client also serves optimization models, admin units, license
        /// profiles, preview, reusable actions, self service and async checks.
        /// </summary>
        private RulesManagerClient GetRulesManagerClient()
        {
            return new RulesManagerClient(ConnectionType, ServerName, TcpPort);
        }

        /// <summary>
        /// Used by IsFreewareMode and GetLicensesInfo.
        /// </summary>
        private LicensesInfoClient GetLicensesInfoClient()
        {
            return new LicensesInfoClient(ConnectionType, ServerName, TcpPort);
        }
        
        /// <summary>
        /// Used by the group calls: list, get, add, delete and run.
        /// </summary>
        private GroupsManagerClient GetGroupsManagerClient()
        {
            return new GroupsManagerClient(ConnectionType, ServerName, TcpPort);
        }
        /// <summary>
        /// Used only by QuerySql.
        /// </summary>
        private DbManagerClient GetDbManagerClient()
        {
            
            return new DbManagerClient(ConnectionType, ServerName, TcpPort);
        }
        /// <summary>
        /// Used by the version, service info, modules info, install history and resource access
        /// calls.
        /// </summary>
        private ServiceInfoClient GetServiceInfoClient()
        {
            return new ServiceInfoClient(ConnectionType, ServerName, TcpPort);
        }
        /// <summary>
        /// Used by the time-saving records, object history HTML and report download calls.
        /// </summary>
        private RunHistoryManagerClient GetRunHistoryManagerClient()
        {
            return new RunHistoryManagerClient(ConnectionType, ServerName, TcpPort);
        }
        /// <summary>
        /// Used only by GetModules; GetModulesInfo goes through the service info client instead.
        /// </summary>
        private ModulesManagerClient GetModulesManagerClient()
        {
            return new ModulesManagerClient(ConnectionType, ServerName, TcpPort);
        }
        /// <summary>
        /// Used by the replication and policy manager settings calls, the ext status and setting
        /// calls, and the scope and attribute policy calls.
        /// </summary>
        private SettingsManagerClient GetSettingsManagerClient()
        {
            return new SettingsManagerClient(ConnectionType, ServerName, TcpPort);
        }
        /// <summary>
        /// Used only by GetSubscribersInfo.
        /// </summary>
        private ReplicationClient GetReplicationClient()
        {
            return new ReplicationClient(ConnectionType, ServerName, TcpPort);
        }
        /// <summary>
        /// Used by GetMyRequests and GetRequest.
        /// </summary>
        private OperationsProviderClient GetOperationsProviderClient()
        {
            return new OperationsProviderClient(ConnectionType, ServerName, TcpPort);
        }
        #endregion
        #region Sync Services
        public List<SubscriberInfo> GetSubscribersInfo(AuthenticationInfo authInfo)
       {
           // Seeded with an empty list, so if Using never runs the lambda the caller gets an empty
           // list rather than null; if the lambda runs, ret takes whatever the channel returned.
           List<SubscriberInfo> ret = new List<SubscriberInfo>();
            // The bare throw rethrows the same exception object with its stack trace intact, so
            // this try/catch behaves as if it were absent; every method below repeats this shape.
            try
            {
                // The lambda writes to the captured local ret; the value is set only if Using
                // invokes the lambda, and it is read once Using has returned.
                GetReplicationClient().Using(authInfo, channel => ret = channel.GetSubscribersInfo());
            }
            catch
            {
                throw;
            }
            return ret;
        }

        #endregion
        
        #region Policies (Rules) External Services

        public List<PolicyRule> ListRules(AuthenticationInfo authInfo)
        {
            // Starts at null, unlike the methods that seed an empty list, so a caller must handle
            // a null list here.
            List<PolicyRule> result = null;
            try
            {
                // The client is held in a local only to hand it to Using; it is not kept after the
                // method returns.
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => result = channel.ListRules());
            }
            catch
            {
                throw;
            }
            return result;
        }

        public PolicyRule GetRule(AuthenticationInfo authInfo,Guid ruleId)
        {
            // The rule is looked up by ruleId on the service side; if the lambda never assigns,
            // the caller gets null.
            PolicyRule result = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => result = channel.GetRule(ruleId));
            }
            catch
            {
                throw;
            }
            return result;
        }

        public bool AddRule(AuthenticationInfo authInfo,PolicyRule rule)
        {
            // false is returned both when the service answers false and when the lambda never
            // assigns, so a caller cannot tell those cases apart from the value alone.
            var result = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => result = channel.AddRule(rule));
            }
            catch
            {
                throw;
            }
            return result;
        }

        public bool DeleteRule(AuthenticationInfo authInfo,Guid ruleId)
        {
            // Same false default as AddRule; the id is forwarded unchanged.
            var result = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => result = channel.DeleteRule(ruleId));
            }
            catch
            {
                throw;
            }
            return result;
        }

        public bool RunRule(AuthenticationInfo authInfo,Guid ruleId, RuleExecutionContext context)
        {
            // The public name RunRule maps to the channel's RunRuleNow, with ruleId and context
            // passed through as given.
            bool ret = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => ret =  channel.RunRuleNow(ruleId,context));
            }
            catch
            {
                throw;
            }
            return ret;
        }

        public Dictionary<Guid, long> GetLastRuleUsagePeriodInfo(AuthenticationInfo authInfo)
        {
            // The dictionary, a long for each Guid key, is returned exactly as the channel gives
            // it, with no merging or filtering; the three methods that follow have the same shape
            // and a null default.
            Dictionary<Guid, long> result = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => result = channel.GetLastRuleUsagePeriodInfo());
            }
            catch
            {
                throw;
            }

            return result;
        }

        public Dictionary<Guid, long> GetTotalRunsInfo(AuthenticationInfo authInfo)
        {
            // Same shape as GetLastRuleUsagePeriodInfo, backed by the channel's GetTotalRunsInfo.
            Dictionary<Guid, long> result = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => result = channel.GetTotalRunsInfo());
            }
            catch
            {
                throw;
            }
            return result;
        }

        public Dictionary<Guid, long> GetLastRuleErrorsPeriodInfo(AuthenticationInfo authInfo)
        {
            // Same shape again, backed by GetLastRuleErrorsPeriodInfo.
            Dictionary<Guid, long> result = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => result = channel.GetLastRuleErrorsPeriodInfo());
            }
            catch
            {
                throw;
            }

            return result;
        }

        public Dictionary<Guid, long> GetTotalErrorsInfo(AuthenticationInfo authInfo)
        {
            // Same shape again, backed by GetTotalErrorsInfo.
            Dictionary<Guid, long> result = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => result = channel.GetTotalErrorsInfo());
            }
            catch
            {
                throw;
            }
            return result;
        }

        #endregion

        #region Groups External Services

        public List<PolicyRule> ListGroups(AuthenticationInfo authInfo)
        {
            // Group calls go to the groups client but return PolicyRule values, the same type the
            // rule calls use.
            List<PolicyRule> result = null;
            try
            {
                var client = GetGroupsManagerClient();
                client.Using(authInfo, channel => result = channel.ListGroups());
            }
            catch
            {
                throw;
            }
            return result;
        }

        public PolicyRule GetGroup(AuthenticationInfo authInfo,Guid ruleId)
        {
            // The parameter is named ruleId but is forwarded to the channel's GetGroup unchanged.
            PolicyRule result = null;
            try
            {
                var client = GetGroupsManagerClient();
                client.Using(authInfo, channel => result = channel.GetGroup(ruleId));
            }
            catch
            {
                throw;
            }
            return result;
        }

        public bool AddGroup(AuthenticationInfo authInfo, PolicyRule rule)
        {
            // A group is sent as a PolicyRule; a false result also covers the case where the
            // lambda never assigned.
            var result = false;
            try
            {
                var client = GetGroupsManagerClient();
                client.Using(authInfo, channel => result = channel.AddGroup(rule));
            }
            catch
            {
                throw;
            }
            return result;
        }

        public bool DeleteGroup(AuthenticationInfo authInfo,Guid ruleId)
        {
            // The id is forwarded to DeleteGroup; false is the default.
            var result = false;
            try
            {
                var client = GetGroupsManagerClient();
                client.Using(authInfo, channel => result = channel.DeleteGroup(ruleId));
            }
            catch
            {
                throw;
            }
            return result;
        }

        public bool RunGroup(AuthenticationInfo authInfo,Guid groupId, RuleExecutionContext context)
        {
            // Maps to the channel's RunGroupNow, with groupId and context passed through
            // unchanged.
            var result = false;
            try
            {
                var client = GetGroupsManagerClient();
                client.Using(authInfo, channel => result = channel.RunGroupNow(groupId, context));
            }
            catch
            {
                throw;
            }
            return result;
        }

        public List<List<PpObjVals>> QuerySql(AuthenticationInfo authInfo,DbType dbType,string sql)
        {
            // Though listed with the group calls, this goes to the database manager client; dbType
            // and the sql text are forwarded exactly as given, and the nested lists are returned
            // as the channel built them.
            List<List<PpObjVals>> result = null;
            try
            {
                var client = GetDbManagerClient();
                client.Using(authInfo, channel => result = channel.QuerySql(dbType, sql));
            }
            catch
            {
                throw;
            }
            return result;

        }

        #endregion

        #region Service External Services
        public ServiceVersionInfo GetServiceVersion(AuthenticationInfo authInfo)
        {
            // Backed by the channel's GetVersion; null if the lambda never assigns.
            ServiceVersionInfo result = null;
            try
            {
                var client = GetServiceInfoClient();
                client.Using(authInfo, channel => result = channel.GetVersion());
            }
            catch
            {
                throw;
            }
            return result;
        }

        public ServiceInfo GetServiceInfo(AuthenticationInfo authInfo)
        {
            // Same service info client as the version call, backed by GetServiceInfo.
            ServiceInfo result = null;
            try
            {
                var client = GetServiceInfoClient();
                client.Using(authInfo, channel => result = channel.GetServiceInfo());
            }
            catch
            {
                throw;
            }
            return result;
        }

        public List<PpObjVals> GetModulesInfo(AuthenticationInfo authInfo)
        {
            // Module data here comes from the service info client as a flat list of PpObjVals, not
            // from the modules client that GetModules uses.
            List<PpObjVals> ret = null;
            try
            {
                var client = GetServiceInfoClient();
                client.Using(authInfo, channel => ret = channel.GetModulesInfo());
            }
            catch
            {
                throw;
            }
            return ret;
        }
 #endregion

        #region Modules External Services

        public List<PmExtension> GetModules(AuthenticationInfo authInfo)
        {
            // The only call on the modules client; returns the channel's list of PmExtension, or
            // null.
            List<PmExtension> result = null;
            try
            {
                var client = GetModulesManagerClient();
                client.Using(authInfo, channel => result = channel.GetModules());
            }
            catch
            {
                throw;
            }
            return result;
        }
        #endregion

        #region Settings External Services

        public ReplicationSettings GetReplicationSettings(AuthenticationInfo authInfo)
        {
            // Uses the settings client; null if the lambda never assigns.
            ReplicationSettings ret = null;
            try
            {
                var client = GetSettingsManagerClient();
                client.Using(authInfo, channel => ret = channel.GetReplicationSettings());              
            }
            catch
            {
                throw;
            }
            return ret;
        }

        public PolicyManagerSettings GetPolicyManagerSettings(AuthenticationInfo authInfo)
        {
            // The public name differs from the channel's GetSettings, which it forwards to
            // directly.
            PolicyManagerSettings ret = null;
            try
            {
                var client = GetSettingsManagerClient();
                client.Using(authInfo, channel => ret = channel.GetSettings());                
            }
            catch
            {
                throw;
            }
            return ret;
        }
#endregion
        #region Ext External Service

        public Dictionary<string, bool> GetExtStatuses(AuthenticationInfo authInfo, List<string> extIDs)
        {
            // Grouped as an ext call but served by the settings client; extIDs is passed through
            // as given and the map is returned unchanged.
            Dictionary<string, bool> result = null;
            try
            {
                var client = GetSettingsManagerClient();
                client.Using(authInfo, channel => result = channel.GetExtStatuses(extIDs));
            }
            catch
            {
                throw;
            }

            return result;
        }

        public List<ExtSetVal> GetExtSetting(AuthenticationInfo authInfo, string extID)
        {
            // Also on the settings client; a single extID is forwarded and its settings come back
            // as ExtSetVal entries.
            List<ExtSetVal> result = null;
            try
            {
                var client = GetSettingsManagerClient();
                client.Using(authInfo, channel => result = channel.GetExtSetting(extID));
            }
            catch
            {
                throw;
            }

            return result;
        }
#endregion

        #region License External Service

        public bool IsFreewareMode(AuthenticationInfo authInfo)
        {
            // false is both the default and a possible service answer.
            bool ret = false;
            try
            {
                var client = GetLicensesInfoClient();
                client.Using(authInfo, channel => ret = channel.IsFreewareMode());                             
            }
            catch
            {
                throw;
            }
            return ret;
        }
#endregion

        #region Service External Service
        public List<InstallHistoryItem> GetInstallHistory(AuthenticationInfo authInfo)
        {
            // Served by the service info client, like the version and service info calls.
            List<InstallHistoryItem> ret = null;
            try
            {
                var client = GetServiceInfoClient();
                client.Using(authInfo, channel => ret = channel.GetInstallHistory());              
            }
            catch
            {
                throw;
            }
            return ret;
        }
#endregion

        #region Run History External Service

        public List<TimeSavingRecord> GetTimeSaveRecordsRange(AuthenticationInfo authInfo, DashboardReportTypeEnum type, string tag)
        {
            // Seeded with an empty list like GetSubscribersInfo; type and tag are forwarded
            // unchanged to the run history client.
            List<TimeSavingRecord> ret = new List<TimeSavingRecord>();
            try
            {
                var client = GetRunHistoryManagerClient();
                client.Using(authInfo, channel => ret = channel.GetTimeSaveRecordsRange(type, tag));                
            }
            catch
            {
                throw;
            }
            return ret;
        }
         #endregion

        #region License External Serivce
        public List<LicenseExtensionInfo> GetLicensesInfo(AuthenticationInfo authInfo)
        {
            // Second call on the licenses client; null default.
            List<LicenseExtensionInfo> ret = null;
            try
            {
                var client = GetLicensesInfoClient();
                client.Using(authInfo, channel => ret = channel.GetLicensesInfo());                
            }
            catch
            {
                throw;
            }
            return ret;
        }
        #endregion

        #region Optimization External Service
        public List<ExtSetVal> ListOptimizationModels(AuthenticationInfo authInfo)
        {
            // Optimization models are served by the rules client and returned as ExtSetVal
            // entries.
            List<ExtSetVal> result = null;
            
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => result = channel.ListOptimizationModels());
            }
            catch
            {
                throw;
            }
            return result;
        }
        #endregion

        #region Admin Units
        public bool AddAdminUnit(AuthenticationInfo authInfo, AdminUnitWebQuery auWq)
        {
            // Admin unit calls all go through the rules client; the AdminUnitWebQuery is forwarded
            // as given and false is the default.
            var res = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => res = channel.AddAdminUnit(auWq));
            }
            catch
            {
                throw;
            }
            return res;
        }

        public bool UpdateAdminUnit(AuthenticationInfo authInfo, AdminUnitWebQuery auWq)
        {
            // Same pattern as AddAdminUnit, backed by UpdateAdminUnit.
            var res = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => res = channel.UpdateAdminUnit(auWq));
            }
            catch
            {
                throw;
            }
            return res;
        }

        public bool DeleteAdminUnit(AuthenticationInfo authInfo, Guid auId)
        {
            // The id is forwarded to DeleteAdminUnit; false is the default.
            var res = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => res = channel.DeleteAdminUnit(auId));
            }
            catch
            {
                throw;
            }
            return res;
        }

        public AdminUnitWebQuery GetAdminUnit(AuthenticationInfo authInfo, Guid auId)
        {
            // Returns the single unit for auId, or null if the lambda never assigns.
            AdminUnitWebQuery res = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => res = channel.GetAdminUnit(auId));
            }
            catch
            {
                throw;
            }
            return res;
        }

        public List<AdminUnitWebQuery> GetAdminUnits(AuthenticationInfo authInfo)
        {
            // Seeded with an empty list, so the caller gets no null when the lambda never runs,
            // though the channel itself may still return null.
            var res = new List<AdminUnitWebQuery>();
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => res = channel.GetAdminUnits());
            }
            catch
            {
                throw;
            }
            return res;
        }
        #endregion

        #region Licensing Profile
        public List<LicenseProfileData> GetLicenseProfiles(AuthenticationInfo authInfo)
        {
            // Seeded with an empty list like GetAdminUnits; license profile calls use the rules
            // client, not the licenses client.
            var res = new List<LicenseProfileData>();
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => res = channel.GetLicenseProfiles());
            }
            catch 
            {
                throw;
            }
            return res;
        }
        public bool UpdateLicenseProfile(AuthenticationInfo authInfo, LicenseProfileData profileData)
        {
            // The profile data is forwarded unchanged; false is the default.
            var res = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => res = channel.UpdateLicenseProfile(profileData));
            }
            catch
            {
                throw;
            }
            return res;
        }
        public bool DeleteLicenseProfile(AuthenticationInfo authInfo, Guid profileId)
        {
            // The id is forwarded to DeleteLicenseProfile; false is the default.
            var res = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => res = channel.DeleteLicenseProfile(profileId));
            }
            catch
            {
                throw;
            }
            return res;
        }

        public LicenseProfileData GetLicenseProfile(AuthenticationInfo authInfo, Guid profileId)
        {
            // Returns the single profile for profileId, or null.
            LicenseProfileData res = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => res = channel.GetLicenseProfile(profileId));
            }
            catch
            {
                throw;
            }
            return res;
        }
        #endregion

        #region Preview
        public PreviewDataResults PreviewQueryRule(AuthenticationInfo authInfo,Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context)
        {
            // The rule id, parameter list and execution context are all passed through unchanged;
            // null if the lambda never assigns.
            PreviewDataResults ret = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => ret = channel.PreviewQueryRule(ruleId, parameters, context));
            }
            catch
            {
                throw;
            }
            return ret;
        }
        #endregion

        #region Reusable Actions
        public WebCommandResults RunReusableActionRule(AuthenticationInfo authInfo,Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context)
        {
            // Same argument shape as PreviewQueryRule but returns WebCommandResults from the
            // channel's RunReusableActionRule.
            WebCommandResults ret = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => ret = channel.RunReusableActionRule(ruleId, parameters, context));
            }
            catch
            {
                throw;
            }
            return ret;
        }

        #endregion

        #region Self Service
        public bool IsSelfServiceEnable(AuthenticationInfo authInfo)
        {
            // false covers both a service answer of false and a lambda that never ran.
            var ret = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => ret = channel.IsSelfServiceEnable());
            }
            catch
            {
                throw;
            }
            return ret;
        }

        public bool IsSelfServiceUserEnrolled(AuthenticationInfo authInfo,string sourceUserDN)
        {
            // sourceUserDN is forwarded as given; false is the default.
            var ret = false;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => ret = channel.IsSelfServiceUserEnrolled(sourceUserDN));
            }
            catch
            {
                throw;
            }
            return ret;
        }
        #endregion

        #region Async
        public List<WebCommandResults> CheckAsyncOps(AuthenticationInfo authInfo,string asyncIds)
        {
            // asyncIds is a single string forwarded unchanged, and the list of results comes back
            // as the channel built it.
            List<WebCommandResults> ret = null;
            try
            {
                var client = GetRulesManagerClient();
                client.Using(authInfo, channel => ret = channel.CheckAsyncOps(asyncIds));
            }
            catch
            {
                throw;
            }
            return ret;
        }
        #endregion

        #region Reports
        /// <summary>
        /// An object's change history, or with userActivity the user's activity, as the service renders it in HTML.
        /// </summary>
        public string GetObjectHistoryHTML(AuthenticationInfo authInfo, string objectId, bool userActivity)
        {
            // Served by the run history client; the HTML string is returned as received, or null.
            string ret = null;
            try
            {
                var client = GetRunHistoryManagerClient();
                client.Using(authInfo, channel => ret = channel.GetObjectHistoryHTML(objectId, userActivity));
            }
            catch
            {
                throw;
            }
            return ret;
        }

        public Cyverex.PolicyManager.Common.Misc.DownloadReportAnswer DownloadReport(AuthenticationInfo authInfo, Cyverex.PolicyManager.Common.Misc.DownloadReportQuery query)
        {
            // The query object is forwarded to the run history client and its answer returned
            // unchanged.
            Cyverex.PolicyManager.Common.Misc.DownloadReportAnswer ret = null;
            try
            {
                var client = GetRunHistoryManagerClient();
                client.Using(authInfo, channel => ret = channel.DownloadReport(query));
            }
            catch
            {
                throw;
            }
            return ret;
        }
        #endregion

        #region Requests
        /// <summary>
        /// The background requests the caller posted, as the service keeps them for the caller's identity.
        /// </summary>
        public List<RequestData> GetMyRequests(AuthenticationInfo authInfo)
        {
            // Takes no argument beyond authInfo; it is served by the operations client, and the
            // list is null if the lambda never assigns.
            List<RequestData> ret = null;
            try
            {
                var client = GetOperationsProviderClient();
                client.Using(authInfo, channel => ret = channel.GetMyRequests());
            }
            catch
            {
                throw;
            }
            return ret;
        }

        public RequestData GetRequest(AuthenticationInfo authInfo, Guid requestId)
        {
            // Looks up one request by requestId on the operations client; null default.
            RequestData ret = null;
            try
            {
                var client = GetOperationsProviderClient();
                client.Using(authInfo, channel => ret = channel.GetRequest(requestId));
            }
            catch
            {
                throw;
            }
            return ret;
        }
        #endregion

        #region Access
        /// <summary>
        /// The resources the caller may reach, as the service works them out for the caller's identity.
        /// </summary>
        public UserResourcesAccessList GetResourcesAccessList(AuthenticationInfo authInfo)
        {
            // Served by the service info client and returned unchanged.
            UserResourcesAccessList ret = null;
            try
            {
                var client = GetServiceInfoClient();
                client.Using(authInfo, channel => ret = channel.GetResourcesAccessList());
            }
            catch
            {
                throw;
            }
            return ret;
        }

        public List<Cyverex.PolicyManager.Common.AttrPolicyHelper.ScopeActionInfo> GetScopesLimitInfo(AuthenticationInfo authInfo)
        {
            // Served by the settings client; the list of ScopeActionInfo entries is returned as
            // received.
            List<Cyverex.PolicyManager.Common.AttrPolicyHelper.ScopeActionInfo> ret = null;
            try
            {
                var client = GetSettingsManagerClient();
                client.Using(authInfo, channel => ret = channel.GetScopesLimitInfo());
            }
            catch
            {
                throw;
            }
            return ret;
        }

        public AttributePolicyHolder GetAttributePolicyInfo(AuthenticationInfo authInfo, bool raw)
        {
            // The raw flag is forwarded to the settings client unchanged; null if the lambda never
            // assigns.
            AttributePolicyHolder ret = null;
            try
            {
                var client = GetSettingsManagerClient();
                client.Using(authInfo, channel => ret = channel.GetAttributePolicyInfo(raw));
            }
            catch
            {
                throw;
            }
            return ret;
        }
        #endregion
    }
}
