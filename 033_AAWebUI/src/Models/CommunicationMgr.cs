/*
 * Gives the web UI one place to call the policy manager service. Each public method builds a fresh
 * typed proxy for one service area, makes one remote call inside Using, and hands the result back.
 * All proxies are built from the shared ServerName, TcpPort and ConnectionType values. The
 * constructor sets those from the ServiceTcpPort app setting, with localhost and NetTcp fixed.
 * Failures are not swallowed: every catch block passes the exception to ShowException, which
 * throws it again. Only the module list is cached, per instance, under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Proxies;
using AttrPolicyHelper = Cyverex.PolicyManager.Common.AttrPolicyHelper;

namespace AAWebUI.Models
{
    /// <summary>
    /// An instance from GetCommunicationManager with the default argument is shared process-wide,
    /// so its connection properties and module cache are seen by every caller that uses it.
    /// </summary>
    public class CommunicationMgr  
    {
        /// <summary>
        /// The shared instance, created on the first global request and kept in a static field for
        /// the life of the AppDomain.
        /// </summary>
        private static CommunicationMgr _current = null;
        /// <summary>
        /// Module list cached by GetModulesInformation and guarded by lock(this). Null means
        /// nothing is cached, either because no fetch has happened or because the service returned
        /// null, so the next call fetches again.
        /// </summary>
        private List<PmExtension> _cachedModulesInformation = null;

        // singleton access  
        public static CommunicationMgr GetCommunicationManager(bool global = true)
        {
            // With global false, a new independent instance is returned and not stored. It has its
            // own module cache and its own connection properties, and changes to it never reach
            // the shared instance.
            if (!global)
                return new CommunicationMgr();
            // The null-coalescing assignment creates the shared instance on first use and returns
            // that same object on every later call. No lock surrounds this step.
            return _current ?? (_current = new CommunicationMgr());
        }

        /// <summary>
        /// Every proxy creator reads these three properties when the proxy is built. Setting them
        /// affects the next remote call, not a proxy already handed out.
        /// </summary>
        public string ServerName { get; set; }
        public int TcpPort { get; set; }
        public EndpointType ConnectionType { get; set; }

        public CommunicationMgr()
        {
            // 7800 is the fallback port whenever the setting is absent, blank, not a number,
            // outside the Int32 range, or not positive.
            int port = 7800;
            try
            {
                var p = ConfigurationManager.AppSettings["ServiceTcpPort"];
                if (!string.IsNullOrWhiteSpace(p))
                {
                    // Convert.ToInt32 throws on text such as "abc" or on values beyond Int32, and
                    // the catch below turns that into 7800. A parsed "0" or "-5" is replaced by
                    // the check that follows, while "9000" is kept as 9000.
                    port = Convert.ToInt32(p);
                    if (port <= 0)
                        port = 7800;
                }
            }
            catch (Exception e)
            {
                // The message is read into a local and not used. The exception is not rethrown, so
                // a bad port setting never stops construction.
                var t = e.Message;
                port = 7800;
            }
            // Server name and connection type are fixed here, not read from configuration; only
            // the port comes from app settings.
            ServerName = "localhost";
            TcpPort = port;
            ConnectionType = EndpointType.NetTcp;
        }
        #region Proxy Creators  
        #region private ClientCreators
        
        /// <summary>
        /// Each creator builds a new proxy from the current connection properties. Nothing is
        /// pooled, and the calling methods wrap each proxy in Using for exactly one call.
        /// </summary>
        private ModulesManagerClient GetModulesManagerClient()
        {
            return new ModulesManagerClient(ConnectionType, ServerName, TcpPort);
        }

        /// <summary>
        /// This creator is public, unlike its neighbours. Outside callers can take a settings proxy
        /// directly and then do not get the catch-and-rethrow handling the wrapper methods add.
        /// </summary>
        public SettingsManagerClient GetSettingsManagerClient()
        {
            return new SettingsManagerClient(ConnectionType, ServerName, TcpPort);
        }

        private RulesManagerClient GetRulesManagerClient()
        {
            return new RulesManagerClient(ConnectionType, ServerName, TcpPort);

        }

        private GroupsManagerClient GetGroupsManagerClient()
        {
            return new GroupsManagerClient(ConnectionType, ServerName, TcpPort);
        }

        private ExtensionsManagerClient GetExtensionsManagerClient()
        {
            return new ExtensionsManagerClient(ConnectionType, ServerName, TcpPort);
        }

        private LicensesInfoClient GetLicensesInfoClient()
        {
            return new LicensesInfoClient(ConnectionType, ServerName, TcpPort);
        }

        private RunHistoryManagerClient GetRunHistoryManagerClient()
        {
            return new RunHistoryManagerClient(ConnectionType, ServerName, TcpPort);
        }

        private IdentityProviderClient GetIdentityProviderClient()
        {
            return new IdentityProviderClient(ConnectionType, ServerName, TcpPort);
        }

        private OktaIntegrationProviderClient GetOktaIntegrationProviderClient()
        {
            return new OktaIntegrationProviderClient(ConnectionType, ServerName, TcpPort);
        }

        #endregion 
        #endregion
        #region Licencing
        /// <summary>
        /// Asks the licenses service for its freeware flag. false is only the preset: a failed call
        /// reaches the caller as the rethrown exception, not as false.
        /// </summary>
        public bool IsFreewareMode()
        {
            bool ret = false;
            try
            {
                // The lambda assigns the captured local. This is how every method in this class
                // carries the remote result out of the Using call, so the preset matters only if
                // the lambda never assigns.
                GetLicensesInfoClient().Using((client) =>
                {
                    ret = client.IsFreewareMode();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }
        #endregion
        #region WebLogin
        /// <summary>
        /// Records a web login on the run history service. Nothing is returned, so a caller learns
        /// of a failure only through the rethrown exception.
        /// </summary>
        public void AddWebLoginRecord()
        {
            try
            {
                GetRunHistoryManagerClient().Using((client) =>
                {
                    client.AddWebLoginRecord();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
        }
        #endregion 
        /// <summary>
        /// Every catch block in this class funnels into this method, which throws the same
        /// exception object again. The return after each try block is therefore reached only when
        /// the remote call did not throw.
        /// </summary>
        private void ShowException(Exception ex)
        {
            throw ex;
        }

        public LicenseProfilesGeneralSettings GetLicenseProfilesGeneralSettings()
        {
            // The preset carries an empty DisabledSkuIds list. Once the lambda runs, whatever the
            // service returns replaces it, including null.
            var ret = new LicenseProfilesGeneralSettings { DisabledSkuIds = new List<string>() };
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    ret = client.GetLicenseProfilesGeneralSettings();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;

        }

        /// <summary>
        /// Returns the settings service's own success flag for the save. The settings object is
        /// sent as given, without local checks.
        /// </summary>
        public bool SaveLicenseProfilesGeneralSettings(LicenseProfilesGeneralSettings settings)
        {
            var ret = false;
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    ret = client.SaveLicenseProfilesGeneralSettings(settings);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Fetches the stored content of one named parameter; the name goes to the settings service
        /// unchanged, and an empty string is the preset.
        /// </summary>
        public string GetParameterContent(string parameterName)
        {
            var ret = string.Empty;
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    ret = client.GetParameterContent(parameterName);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Lists policy rules through the rules service. The service result replaces the preset
        /// empty list, so null reaches the caller if the service returns null.
        /// </summary>
        public List<PolicyRule> GetPolicyRules()
        {
            var res = new List<PolicyRule>();
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.ListRules();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// Optimization models come from the rules service, not the settings service, and are
        /// returned as extension setting values.
        /// </summary>
        public List<ExtSetVal> ListOptimizationModels()
        {
            var res = new List<ExtSetVal>();
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.ListOptimizationModels();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// Add, update and delete of admin units all go through the rules service and return its
        /// boolean result directly. No local state changes, so nothing here needs refreshing
        /// afterwards.
        /// </summary>
        public bool AddAdminUnit(AdminUnitWebQuery auWq)
        {
            bool res = false;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.AddAdminUnit(auWq);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        public bool UpdateAdminUnit(AdminUnitWebQuery auWq)
        {
            bool res = false;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.UpdateAdminUnit(auWq);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        public bool DeleteAdminUnit(Guid auId)
        {
            bool res = false;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.DeleteAdminUnit(auId);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;

        }

        /// <summary>
        /// The preset is null, so null reaches the caller when the service returns none for the id.
        /// </summary>
        public AdminUnitWebQuery GetAdminUnit(Guid auId)
        {
            AdminUnitWebQuery res = null;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.GetAdminUnit(auId);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;

        }

        /// <summary>
        /// Returns every admin unit the rules service lists; the empty preset list is replaced by
        /// the service result.
        /// </summary>
        public List<AdminUnitWebQuery> GetAdminUnits()
        {
            var res = new List<AdminUnitWebQuery>();
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.GetAdminUnits();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// Forwards the list of rule ids as given. An empty or null list goes to the service
        /// without checks here.
        /// </summary>
        public List<RuleScopeValue> GetRulesScopes(List<Guid> rulesList)
        {
            var res = new List<RuleScopeValue>();
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.GetRulesScopes(rulesList);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// Restriction information for rules comes from the rules service in a single call.
        /// </summary>
        public List<RuleRestrcitionsInfo> GetRulesRestrictions()
        {
            var res = new List<RuleRestrcitionsInfo>();
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.GetRulesRestrictions();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// tag defaults to null and goes with the report type to the run history service unchanged.
        /// </summary>
        public List<TimeSavingRecord> GetTimeSaveRecordsRange(DashboardReportTypeEnum type, string tag = null)
        {
            var res = new List<TimeSavingRecord>();
            try
            {
                GetRunHistoryManagerClient().Using((client) =>
                {
                    res = client.GetTimeSaveRecordsRange(type, tag);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// License profiles come from the rules service and then have creator and modify
        /// information cleared before they are returned.
        /// </summary>
        public List<Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData> GetLicenseProfiles()
        {
            var res = new List<Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData>();
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    res = client.GetLicenseProfiles();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            // The guard skips the loop for a null or empty result, and null is passed back to the
            // caller as is.
            if (res != null && res.Count > 0)
            {
                // we don't need any creator or modify info now here - there are no deep levels 
                // now only CreatorInfo object can has links to groups. And that groups has links to 
                // other objects...
                foreach (var x in res)
                {
                    // Both fields are cleared on every profile in the list. A caller can never
                    // read them from this method's result, and saving a profile obtained here
                    // sends them as null.
                    x.CreatorInfo = null;
                    x.ModifyInfo = null;
                }
            }
            return res;
        }

        #region ExtensionsConfiguration
        /// <summary>
        /// Returns the settings service's boolean status for one extension id.
        /// </summary>
        public bool GetExtStatus(string extId)
        {
            var ret = false;
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    ret = client.GetExtStatus(extId);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Batch form of GetExtStatus: one remote call covers many ids and returns the dictionary
        /// the service builds, keyed by string.
        /// </summary>
        public Dictionary<string, bool> GetExtStatuses(List<string> extIDs)
        {
            var ret = new Dictionary<string, bool>();
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    ret = client.GetExtStatuses(extIDs);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }


        /// <summary>
        /// The user id and the type string both go to the settings service unchanged; the empty
        /// preset list is replaced by its result.
        /// </summary>
        public List<WebUserPerference> GetUserPreferences(string userId, string type)
        {
            var ret = new List<WebUserPerference>();
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    ret = client.GetUserPreferences(userId, type);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Sends one preference record to the settings service and returns its boolean result.
        /// </summary>
        public bool UpdateUserPreferences(WebUserPerference userPref)
        {
            var ret = false;
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    ret = client.UpdateUserPreferences(userPref);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Unlike most readers here, the preset is null rather than an empty list, so callers can
        /// receive null.
        /// </summary>
        public List<ExtSetVal> GetExtSettings(string extID)
        {
            List<ExtSetVal> currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    currentSettings = client.GetExtSetting(extID);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return currentSettings;
        }

        #endregion
        #region Service section

        /// <summary>
        /// Public, and it returns the proxy to the caller without Using, so the caller is
        /// responsible for its lifetime. GetResourcesAccessList below wraps the same creator in
        /// Using.
        /// </summary>
        public ServiceInfoClient GetServiceInfoClient()
        {
            var proxy = new ServiceInfoClient(ConnectionType, ServerName, TcpPort);
            return proxy;
        }

        /// <summary>
        /// Reads the access list from the service info endpoint, with a null preset.
        /// </summary>
        public UserResourcesAccessList GetResourcesAccessList()
        {
            UserResourcesAccessList ret = null;
            try
            {
                GetServiceInfoClient().Using(client =>
                {
                    ret = client.GetResourcesAccessList();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }
        #endregion 
        #region Modules information

        /// <summary>
        /// Returns the module list and contacts the modules service only while nothing is cached on
        /// this instance.
        /// </summary>
        public List<PmExtension> GetModulesInformation()
        {
            lock (this)
            {
                // A copy of the cached list is returned, so callers that add or remove items do
                // not change the cache. The PmExtension objects inside are still shared.
                if (_cachedModulesInformation != null)
                    return new List<PmExtension>(_cachedModulesInformation);
            }

            // The lock is released during the remote call. Two callers arriving before the cache
            // is filled may both fetch, and the later assignment is the one kept.
            var ret = new List<PmExtension>();
            try
            {
                GetModulesManagerClient().Using((client) =>
                {
                    ret = client.GetModules();
                });
                lock (this)
                {
                    // The caller that fills the cache receives this same list object, while later
                    // callers receive copies. If the service returned null, null is stored and the
                    // next call fetches again.
                    _cachedModulesInformation = ret;
                }
            }
            catch (Exception x)
            {
                // A failed fetch is rethrown before the cache is touched, so the cache still holds
                // its earlier value.
                ShowException(x);
            }
            return ret;
        }
        #endregion
        #region Change history

        /// <summary>
        /// count goes to the run history service as given; this method does not limit or check it.
        /// </summary>
        public List<ChangesRecord> GetChangeHistoryRecords(int count)
        {
            var ret = new List<ChangesRecord>();
            try
            {
                GetRunHistoryManagerClient().Using((client) =>
                {
                    ret = client.GetChangeHistoryRecords(count);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        #endregion
        #region reports

        /// <summary>
        /// The request is passed through unchanged and the service's answer is returned as is, or
        /// null if the lambda never assigns.
        /// </summary>
        public Cyverex.PolicyManager.Common.Misc.DownloadReportAnswer DownloadReport(Cyverex.PolicyManager.Common.Misc.DownloadReportQuery request)
        {
            Cyverex.PolicyManager.Common.Misc.DownloadReportAnswer ret = null;
            try
            {
                GetRunHistoryManagerClient().Using((client) =>
                {
                    ret = client.DownloadReport(request);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;

        }

        #endregion

        #region History Manager
        #region ObjectHistory
        /// <summary>
        /// Returns HTML text produced by the run history service for one object id, with
        /// userActivity forwarded unchanged.
        /// </summary>
        public string GetObjectHistoryHTML(string objectId, bool userActivity)
        {
            string ret = String.Empty;
            try
            {
                GetRunHistoryManagerClient().Using((client) =>
                {
                    ret = client.GetObjectHistoryHTML(objectId, userActivity);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Fetches XSLT text from the run history service. The empty string is the preset.
        /// </summary>
        public string GetChangeHistoryXSLT()
        {
            string ret = String.Empty;
            try
            {
                GetRunHistoryManagerClient().Using((client) =>
                {
                    ret = client.GetChangeHistoryXSLT();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        #endregion 
        #endregion

        #region others
        /// <summary>
        /// Asks the rules service to preview a query rule with the given parameters and context.
        /// Nothing is cached, so each call is a fresh remote request.
        /// </summary>
        public PreviewDataResults PreviewQueryRule(Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context)
        {
            PreviewDataResults ret = null;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    ret = client.PreviewQueryRule(ruleId, parameters, context);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;

        }

        /// <summary>
        /// Reads tenant information from the settings service, with a null preset.
        /// </summary>
        public Cyverex.PolicyManager.Common.TenantInfo GetTenantInfo()
        {
            Cyverex.PolicyManager.Common.TenantInfo currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    currentSettings = client.GetTenantInfo();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return currentSettings;
        }

        /// <summary>
        /// Runs a reusable action rule on the rules service and returns its result object as is.
        /// </summary>
        public WebCommandResults RunReusableActionRule(Guid ruleId, List<ExtSetVal> parameters,
            RuleExecutionContext context)
        {
            WebCommandResults ret = null;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    ret = client.RunReusableActionRule(ruleId, parameters, context);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// The async id string is passed through unchanged, and the rules service's list of results
        /// is returned, with null as the preset.
        /// </summary>
        public List<WebCommandResults> CheckAsyncOps(string asyncIds)
        {
            List<WebCommandResults> ret = null;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    ret = client.CheckAsyncOps(asyncIds);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        

        /// <summary>
        /// Follows the same call shape as RunReusableActionRule but sends no rule id, only
        /// parameters and context, to a separate service operation.
        /// </summary>
        public WebCommandResults RunReusableActionRuleSS(List<ExtSetVal> parameters, RuleExecutionContext context)
        {
            WebCommandResults ret = null;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    ret = client.RunReusableActionRuleSS(parameters, context);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Returns the rules service's flag; false is the preset.
        /// </summary>
        public bool IsSelfServiceEnable()
        {
            bool ret = false;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    ret = client.IsSelfServiceEnable();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// The distinguished name is forwarded as given, and the rules service decides enrolment.
        /// </summary>
        public bool IsSelfServiceUserEnrolled(string sourceUserDN)
        {
            bool ret = false;
            try
            {
                GetRulesManagerClient().Using((client) =>
                {
                    ret = client.IsSelfServiceUserEnrolled(sourceUserDN);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        
        /// <summary>
        /// Replication settings come from the settings service, with a null preset.
        /// </summary>
        public ReplicationSettings GetReplicationSettings()
        {
            ReplicationSettings currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    currentSettings = client.GetReplicationSettings();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return currentSettings;
        }

        /// <summary>
        /// Web UI settings come from the settings service, with a null preset.
        /// </summary>
        public PolicyWebUiSettings GetWebSettings()
        {
            PolicyWebUiSettings currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    currentSettings = client.GetWebSettings();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return currentSettings;
        }

        #region Attribute Policies

        /// <summary>
        /// The preset holder has an empty AttributePolies list. raw goes to the settings service
        /// unchanged, and the service's holder replaces the preset.
        /// </summary>
        public AttributePolicyHolder GetAttributePolicyInfo(bool raw)
        {
            var currentSettings = new AttributePolicyHolder { AttributePolies = new List<AttributePolicySectionData>() };
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    currentSettings = client.GetAttributePolicyInfo(raw);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return currentSettings;
        }

        /// <summary>
        /// Scope limit information is read from the settings service as a list of
        /// AttrPolicyHelper.ScopeActionInfo.
        /// </summary>
        public List<AttrPolicyHelper.ScopeActionInfo> GetScopesLimitInfo()
        {
            var ret = new List<AttrPolicyHelper.ScopeActionInfo>();
            try
            {
                GetSettingsManagerClient().Using((client) =>
                {
                    ret = client.GetScopesLimitInfo();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        #endregion 

        /// <summary>
        /// Sends the serialized identity string to the identity provider service and returns the
        /// string it resolves to, with a null preset.
        /// </summary>
        public string ResolveIdentity(string serializedIdentity)
        {
            string ret = null;
            try
            {
                GetIdentityProviderClient().Using((client) =>
                {
                    ret = client.ResolveIdentity(serializedIdentity);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            return ret;
        }

        /// <summary>
        /// The access token goes to the identity provider service unchanged; nothing here reads or
        /// checks it.
        /// </summary>
        public string ResolveM365Identity(string accessToken)
        {
            string ret = null;
            try
            {
                GetIdentityProviderClient().Using((client) =>
                {
                    ret = client.ResolveM365Identity(accessToken);
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            return ret;
        }

        /// <summary>
        /// Internal, so only code in this assembly can call it. It reads settings through the Okta
        /// integration proxy, with a null preset.
        /// </summary>
        internal OktaSettings GetOktaSettings()
        {
            OktaSettings ret = null;
            try
            {
                GetOktaIntegrationProviderClient().Using((client) =>
                {
                    ret = client.GetSettings();
                });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            return ret;
        }


        #endregion
    }
}
