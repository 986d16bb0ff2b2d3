/*
 * Declares the service contract for managing and running policy rules and groups, admin units,
 * reusable web actions, background requests, extensions, database queries, time-saving records and
 * admin information. Every method takes an AuthenticationInfo as its first argument, so each call
 * carries the caller's authentication data along with its own inputs. The interface fixes only
 * names, argument order and result shapes.
 */
using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts
{
    public interface ICommunicationManager
    {
        #region Rules/Actions

        List<PolicyRule> ListRules(AuthenticationInfo authInfo);

        PolicyRule GetRule(AuthenticationInfo authInfo, Guid ruleId);

        /// <summary>
        /// Adding and deleting report the outcome as a bool rather than returning the stored rule.
        /// </summary>
        bool AddRule(AuthenticationInfo authInfo, PolicyRule rule);

        bool DeleteRule(AuthenticationInfo authInfo, Guid ruleId);

        bool RunRule(AuthenticationInfo authInfo, Guid ruleId, RuleExecutionContext context);

        /// <summary>
        /// These four statistics methods take no rule id and return maps from rule Guid to a long
        /// value, so any per-rule lookup is done on the returned map.
        /// </summary>
        Dictionary<Guid, long> GetLastRuleUsagePeriodInfo(AuthenticationInfo authInfo);

        Dictionary<Guid, long> GetTotalRunsInfo(AuthenticationInfo authInfo);

        Dictionary<Guid, long> GetLastRuleErrorsPeriodInfo(AuthenticationInfo authInfo);

        Dictionary<Guid, long> GetTotalErrorsInfo(AuthenticationInfo authInfo);

        #endregion

        #region Dynamic Group and Restricted Group Methods

        /// <summary>
        /// Group methods reuse PolicyRule as their element type and mirror the rule methods;
        /// GetGroup and DeleteGroup name their id parameter ruleId.
        /// </summary>
        List<PolicyRule> ListGroups(AuthenticationInfo authInfo);

        PolicyRule GetGroup(AuthenticationInfo authInfo, Guid ruleId);

        bool AddGroup(AuthenticationInfo authInfo, PolicyRule rule);

        bool DeleteGroup(AuthenticationInfo authInfo, Guid ruleId);

        bool RunGroup(AuthenticationInfo authInfo, Guid groupId, RuleExecutionContext context);

        #endregion

        #region WebQuery

        List<AdminUnitWebQuery> GetAdminUnits(AuthenticationInfo authInfo);

        AdminUnitWebQuery GetAdminUnit(AuthenticationInfo authInfo, Guid auId);

        bool AddAdminUnit(AuthenticationInfo authInfo, AdminUnitWebQuery auWq);

        bool DeleteAdminUnit(AuthenticationInfo authInfo, Guid auId);

        /// <summary>
        /// Preview here and RunReusableActionRule below both take parameters as a list of ExtSetVal
        /// together with a RuleExecutionContext.
        /// </summary>
        PreviewDataResults PreviewQueryRule(AuthenticationInfo authInfo, Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context);

        #endregion

        #region WebAction

        WebCommandResults RunReusableActionRule(AuthenticationInfo authInfo, Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context);

        /// <summary>
        /// asyncIds is a single string while the result is a list, so the string may carry more
        /// than one operation id.
        /// </summary>
        List<WebCommandResults> CheckAsyncOps(AuthenticationInfo authInfo, string asyncIds);

        #endregion

        #region Requests

        /// <summary>
        /// The background requests the caller posted, and one of them by id.
        /// </summary>
        List<RequestData> GetMyRequests(AuthenticationInfo authInfo);

        RequestData GetRequest(AuthenticationInfo authInfo, Guid requestId);

        #endregion

        #region Database

        /// <summary>
        /// Both the target DbType and the SQL text are passed in, and the answer comes back as a
        /// list of PpObjVals lists.
        /// </summary>
        List<List<PpObjVals>> QuerySql(AuthenticationInfo authInfo, DbType dbType, string sql);

        #endregion

        #region Extensions

        List<PmExtension> GetModules(AuthenticationInfo authInfo);

        /// <summary>
        /// Answers with a map from extension id strings to bools.
        /// </summary>
        Dictionary<string, bool> GetExtStatuses(AuthenticationInfo authInfo, List<string> extIDs);

        List<LicenseExtensionInfo> GetLicensesInfo(AuthenticationInfo authInfo);

        List<InstallHistoryItem> GetInstallHistory(AuthenticationInfo authInfo);

        #endregion Extensions

        #region Cost Savings

        /// <summary>
        /// The report type and the tag string together select which records come back.
        /// </summary>
        List<TimeSavingRecord> GetTimeSaveRecordsRange(AuthenticationInfo authInfo, DashboardReportTypeEnum type, string tag);

        #endregion

        #region Admin

        ServiceVersionInfo GetServiceVersion(AuthenticationInfo authInfo);

        ServiceInfo GetServiceInfo(AuthenticationInfo authInfo);

        List<PpObjVals> GetModulesInfo(AuthenticationInfo authInfo);

        List<SubscriberInfo> GetSubscribersInfo(AuthenticationInfo authInfo);

        ReplicationSettings GetReplicationSettings(AuthenticationInfo authInfo);

        List<ExtSetVal> GetExtSetting(AuthenticationInfo authInfo, string extID);

        PolicyManagerSettings GetPolicyManagerSettings(AuthenticationInfo authInfo);

        UserResourcesAccessList GetResourcesAccessList(AuthenticationInfo authInfo);

        List<PolicyManager.Common.AttrPolicyHelper.ScopeActionInfo> GetScopesLimitInfo(AuthenticationInfo authInfo);

        /// <summary>
        /// The raw flag picks between two forms of the attribute policy data.
        /// </summary>
        AttributePolicyHolder GetAttributePolicyInfo(AuthenticationInfo authInfo, bool raw);

        /// <summary>
        /// The history comes back as an HTML string rather than as structured data, and
        /// userActivity switches what that history covers.
        /// </summary>
        string GetObjectHistoryHTML(AuthenticationInfo authInfo, string objectId, bool userActivity);

        PolicyManager.Common.Misc.DownloadReportAnswer DownloadReport(AuthenticationInfo authInfo, PolicyManager.Common.Misc.DownloadReportQuery query);

        #endregion Admin
    }
}
