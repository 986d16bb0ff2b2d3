/*
 * Three WCF client proxies, for the settings, groups and rules manager services, each built on
 * ClientBase over its service contract. Every operation method hands its arguments unchanged to
 * the Channel that ClientBase provides and returns the service's reply as it comes back, with no
 * checks, caching or retries. The endpoint comes from application configuration, from an explicit
 * binding and address, or from BindingFactory for a given endpoint type, server and port.
 * ClientBase opens the channel on the first call if it is not already open, and faults from the
 * service reach the caller as exceptions. Apart from that channel, the only state each client
 * holds is the AdminPrincipal property.
 */
namespace Cyverex.PolicyManager.Common.Proxies
{
    /// <summary>
    /// Settings manager proxy: each method is a one-line pass-through to ISettingsManager, so its
    /// behaviour, its validation and the meaning of every returned bool are set by the service.
    /// Arguments are serialized into the outgoing message, and results are deserialized into new
    /// objects on each call.
    /// </summary>
    public class SettingsManagerClient : System.ServiceModel.ClientBase<ISettingsManager>, ISettingsManager, Cyverex.PolicyManager.Common.Proxies.IAdminPrincipalClient
    {
        
        /// <summary>
        /// Takes the ISettingsManager endpoint from the application configuration file, so the call
        /// fails there, not here, if no matching endpoint is configured.
        /// </summary>
        public SettingsManagerClient()
        {
        }

        /// <summary>
        /// Selects a named endpoint element from configuration; the name must match an endpoint
        /// declared for the ISettingsManager contract.
        /// </summary>
        public SettingsManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        /// <summary>
        /// Uses the configured binding and behaviours of the named endpoint but replaces its
        /// address with the given string, which must parse as a URI.
        /// </summary>
        public SettingsManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SettingsManagerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        /// <summary>
        /// Needs no configuration file: the caller supplies both the binding and the address, and
        /// they must agree on transport and scheme.
        /// </summary>
        public SettingsManagerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        /// <summary>
        /// Binding and address both come from BindingFactory, keyed by the same endpoint type, so
        /// the two match; the server and port are used only to build the address.
        /// </summary>
        public SettingsManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        {
        }
        
        /// <summary>
        /// Plain auto-property that satisfies IAdminPrincipalClient; none of the forwarding methods
        /// here read it, so whoever sets it decides its value and lifetime.
        /// </summary>
        public Cyverex.PolicyManager.Common.Security.AdminPrincipal AdminPrincipal
        {
            get;
            set;
        }

        /// <summary>
        /// Each call fetches a fresh copy from the service; changing the returned object has no
        /// effect on the server until it is passed back through SaveSettings.
        /// </summary>
        public Cyverex.PolicyManager.Common.PolicyManagerSettings GetSettings()
        {
            return Channel.GetSettings();
        }
        
        public Cyverex.PolicyManager.Common.PolicyWebUiSettings GetWebSettings()
        {
            return Channel.GetWebSettings();
        }
        
        public Cyverex.PolicyManager.Common.ReplicationSettings GetReplicationSettings()
        {
            return Channel.GetReplicationSettings();
        }
        
        public Cyverex.PolicyManager.Common.PublicApiSettings GetPublicApiSettings()
        {
            return Channel.GetPublicApiSettings();
        }
        
        public Cyverex.PolicyManager.Common.TenantInfo GetTenantInfo()
        {
            return Channel.GetTenantInfo();
        }

        /// <summary>
        /// The bool is the service's own answer, passed through as is; a communication failure
        /// throws instead of returning false.
        /// </summary>
        public bool SaveReplicationSettings(Cyverex.PolicyManager.Common.ReplicationSettings settings)
        {
            return Channel.SaveReplicationSettings(settings);
        }

        public bool SaveSettings(Cyverex.PolicyManager.Common.PolicyManagerSettings settings)
        {
            return Channel.SaveSettings(settings);
        }

        public bool SaveWebSettings(Cyverex.PolicyManager.Common.PolicyWebUiSettings settings)
        {
            return Channel.SaveWebSettings(settings);
        }

        public bool SavePublicApiSettings(Cyverex.PolicyManager.Common.PublicApiSettings settings)
        {
            return Channel.SavePublicApiSettings(settings);
        }
        
        /// <summary>
        /// Extension settings are addressed by an extension id string; the proxy passes the id
        /// through without checking it for null or empty.
        /// </summary>
        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.ExtSetVal> GetExtSetting(string extID)
        {
            return Channel.GetExtSetting(extID);
        }

        /// <summary>
        /// Sends the whole list for one extension id in a single call; the list is serialized as it
        /// stands, so duplicates or nulls in it reach the service.
        /// </summary>
        public bool SaveExtSetting(string extID, System.Collections.Generic.List<Cyverex.PolicyManager.Common.ExtSetVal> vals)
        {
            return Channel.SaveExtSetting(extID, vals);
        }

        /// <summary>
        /// The options string goes to the service as given, and the result comes back as an
        /// ExtResult object, not as a bool.
        /// </summary>
        public Cyverex.PolicyManager.Common.ExtResult CheckSettings(string extID, string options)
        {
            return Channel.CheckSettings(extID, options);
        }

        public string GetSmtpPSettings()
        {
            return Channel.GetSmtpPSettings();
        }

        public string GetSmtpASettings()
        {
            return Channel.GetSmtpASettings();
        }

        public bool GetExtStatus(string extID)
        {
            return Channel.GetExtStatus(extID);
        }
        
        /// <summary>
        /// Batch form of GetExtStatus: one round trip for many ids, with the reply keyed by the id
        /// strings.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, bool> GetExtStatuses(System.Collections.Generic.List<string> extIDs)
        {
            return Channel.GetExtStatuses(extIDs);
        }
        
        public bool SetExtStatus(string extID, bool enabled)
        {
            return Channel.SetExtStatus(extID, enabled);
        }

        /// <summary>
        /// The mode argument picks which first-run check the service performs; the proxy only
        /// forwards it.
        /// </summary>
        public bool IsFirstRun(Cyverex.PolicyManager.Common.FirstRunEnum mode)
        {
            return Channel.IsFirstRun(mode);
        }

        public bool Vacuum()
        {
            return Channel.Vacuum();
        }

        /// <summary>
        /// Returns a long, so sizes beyond the Int32 range come through intact.
        /// </summary>
        public long GetCurrentDbSize()
        {
            return Channel.GetCurrentDbSize();
        }

        public string GetParameterContent(string parameterName)
        {
            return Channel.GetParameterContent(parameterName);
        }

        /// <summary>
        /// The raw flag is sent along with the request; how it changes the holder that comes back
        /// is up to the service.
        /// </summary>
        public Cyverex.PolicyManager.Common.AttributePolicyHolder GetAttributePolicyInfo(bool raw)
        {
            return Channel.GetAttributePolicyInfo(raw);
        }
        
        public bool SaveAttributePolicyInfo(Cyverex.PolicyManager.Common.AttributePolicyHolder settings)
        {
            return Channel.SaveAttributePolicyInfo(settings);
        }

        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.AttrPolicyHelper.ScopeActionInfo> GetScopesLimitInfo()
        {
            return Channel.GetScopesLimitInfo();
        }
        
        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.VirtualAttribute> GetVirtualAttributes()
        {
            return Channel.GetVirtualAttributes();
        }
        
        public bool AddVirtualAttribute(Cyverex.PolicyManager.Common.VirtualAttribute va)
        {
            return Channel.AddVirtualAttribute(va);
        }
        
        public bool UpdateVirtualAttribute(Cyverex.PolicyManager.Common.VirtualAttribute va)
        {
            return Channel.UpdateVirtualAttribute(va);
        }
        
        /// <summary>
        /// Deletes by a list of object ids in one call, and a single bool is returned for the whole
        /// batch.
        /// </summary>
        public bool DeleteVirtualAttributes(System.Collections.Generic.List<System.Guid> objectIds)
        {
            return Channel.DeleteVirtualAttributes(objectIds);
        }

        /// <summary>
        /// Both the search path and the flags value go through unchanged; no path format is checked
        /// on the client side.
        /// </summary>
        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.EnumeratedADObject> BrowseADContainers(string searchPath, Cyverex.PolicyManager.Common.OUBroserModeEnum flags)
        {
            return Channel.BrowseADContainers(searchPath, flags);
        }

        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.DCGridRecord> GetDCsbyDomain(string domain, Cyverex.PolicyManager.Common.DcFlagsEnum flags)
        {
            return Channel.GetDCsbyDomain(domain, flags);
        }

        public bool UpdateUserPreferences(Cyverex.PolicyManager.Common.WebUserPerference userPref)
        {
            return Channel.UpdateUserPreferences(userPref);
        }

        /// <summary>
        /// Both filters are plain strings passed straight through, and the reply is a list,
        /// possibly empty.
        /// </summary>
        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.WebUserPerference> GetUserPreferences(string userId, string type)
        {
            return Channel.GetUserPreferences(userId, type);
        }

        public Cyverex.PolicyManager.Common.LicenseProfilesGeneralSettings GetLicenseProfilesGeneralSettings()
        {
            return Channel.GetLicenseProfilesGeneralSettings();
        }

        /// <summary>
        /// Saves the whole settings object in one message; fields that are left unset are still
        /// sent with their default values.
        /// </summary>
        public bool SaveLicenseProfilesGeneralSettings(Cyverex.PolicyManager.Common.LicenseProfilesGeneralSettings settings)
        {
            return Channel.SaveLicenseProfilesGeneralSettings(settings);
        }

        /// <summary>
        /// Same shape as GetCurrentDbSize, with the database chosen by the DbType argument.
        /// </summary>
        public long GetDbSize(DbType dbType)
        {
            return Channel.GetDbSize(dbType);
        }
    }
    /// <summary>
    /// Groups manager proxy built the same way as the settings client; groups travel as PolicyRule
    /// objects in both directions.
    /// </summary>
    public class GroupsManagerClient : System.ServiceModel.ClientBase<IGroupsManager>, IGroupsManager, Cyverex.PolicyManager.Common.Proxies.IAdminPrincipalClient
    {
        
        public GroupsManagerClient()
        {
        }

        public GroupsManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public GroupsManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public GroupsManagerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public GroupsManagerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        /// <summary>
        /// Same BindingFactory path as the other clients, so one endpoint type, server and port can
        /// reach any of the three services.
        /// </summary>
        public GroupsManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        {
        }
        
        /// <summary>
        /// Auto-property that satisfies IAdminPrincipalClient; the group calls below do not use it.
        /// </summary>
        public Cyverex.PolicyManager.Common.Security.AdminPrincipal AdminPrincipal
        {
            get;
            set;
        }

        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.PolicyRule> ListGroups()
        {
            return Channel.ListGroups();
        }

        public bool AddGroup(Cyverex.PolicyManager.Common.PolicyRule rule)
        {
            return Channel.AddGroup(rule);
        }

        public bool DeleteGroup(System.Guid ruleId)
        {
            return Channel.DeleteGroup(ruleId);
        }

        public Cyverex.PolicyManager.Common.PolicyRule GetGroup(System.Guid ruleId)
        {
            return Channel.GetGroup(ruleId);
        }

        /// <summary>
        /// The whole PolicyRule is serialized and sent, so a caller editing a group should start
        /// from a GetGroup result to avoid sending stale or default fields.
        /// </summary>
        public bool UpdateGroup(Cyverex.PolicyManager.Common.PolicyRule rule)
        {
            return Channel.UpdateGroup(rule);
        }
        
        /// <summary>
        /// The execution context is serialized along with the rule id; the bool is the service's
        /// own result.
        /// </summary>
        public bool RunGroupNow(System.Guid ruleId, Cyverex.PolicyManager.Common.RuleExecutionContext context)
        {
            return Channel.RunGroupNow(ruleId, context);
        }

        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.PpObj> PreviewGroup(System.Guid ruleId, Cyverex.PolicyManager.Common.RuleExecutionContext context)
        {
            return Channel.PreviewGroup(ruleId, context);
        }

        /// <summary>
        /// Previews a list of commands that need not belong to a saved group, which is why no group
        /// id is passed.
        /// </summary>
        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.PpObj> PreviewGroupRules(System.Collections.Generic.List<Cyverex.PolicyManager.Common.CmdLetCommand> commands, Cyverex.PolicyManager.Common.RuleExecutionContext context)
        {
            return Channel.PreviewGroupRules(commands, context);
        }
    }
    /// <summary>
    /// Rules manager proxy; besides rules it also forwards admin unit, license profile and usage
    /// statistics operations, all as direct channel calls.
    /// </summary>
    public class RulesManagerClient : System.ServiceModel.ClientBase<IRulesManager>, IRulesManager, Cyverex.PolicyManager.Common.Proxies.IAdminPrincipalClient
    {
        
        public RulesManagerClient()
        {
        }

        public RulesManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public RulesManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public RulesManagerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public RulesManagerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public RulesManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        {
        }
        
        /// <summary>
        /// Auto-property that satisfies IAdminPrincipalClient; none of the rule operations below
        /// read it.
        /// </summary>
        public Cyverex.PolicyManager.Common.Security.AdminPrincipal AdminPrincipal
        {
            get;
            set;
        }

        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.PolicyRule> ListRules()
        {
            return Channel.ListRules();
        }
        
        /// <summary>
        /// Takes a list of rule ids and returns scope values for them in one round trip.
        /// </summary>
        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.RuleScopeValue> GetRulesScopes(System.Collections.Generic.List<System.Guid> rulesList)
        {
            return Channel.GetRulesScopes(rulesList);
        }

        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.RuleRestrcitionsInfo> GetRulesRestrictions()
        {
            return Channel.GetRulesRestrictions();
        }

        /// <summary>
        /// The picker configuration and tag strings are sent as they are; the proxy does not parse
        /// them.
        /// </summary>
        public System.Collections.Generic.List<string> GetPropertiesList(System.Guid ruleId, string strPickerConfig, string tag)
        {
            return Channel.GetPropertiesList(ruleId, strPickerConfig, tag);
        }

        public bool IsConfiguredDirectRoutingAssignmentRule()
        {
            return Channel.IsConfiguredDirectRoutingAssignmentRule();
        }
        
        public bool AddRule(Cyverex.PolicyManager.Common.PolicyRule rule)
        {
            return Channel.AddRule(rule);
        }

        public bool DeleteRule(System.Guid ruleId)
        {
            return Channel.DeleteRule(ruleId);
        }

        public Cyverex.PolicyManager.Common.PolicyRule GetRule(System.Guid ruleId)
        {
            return Channel.GetRule(ruleId);
        }

        /// <summary>
        /// Like UpdateGroup, sends the full rule object, so start from a GetRule result to keep
        /// fields the caller did not mean to change.
        /// </summary>
        public bool UpdateRule(Cyverex.PolicyManager.Common.PolicyRule rule)
        {
            return Channel.UpdateRule(rule);
        }
        
        public bool RunRuleNow(System.Guid ruleId, Cyverex.PolicyManager.Common.RuleExecutionContext context)
        {
            return Channel.RunRuleNow(ruleId, context);
        }

        public Cyverex.PolicyManager.Common.PreviewDataResults PreviewRuleNow(System.Guid ruleId, Cyverex.PolicyManager.Common.RuleExecutionContext context)
        {
            return Channel.PreviewRuleNow(ruleId, context);
        }

        /// <summary>
        /// The exported rules come back as a single string, which ImportRules later takes back as
        /// its xmlData argument.
        /// </summary>
        public string ExportRules(string extName, System.Collections.Generic.List<System.Guid> rulesId)
        {
            return Channel.ExportRules(extName, rulesId);
        }
        
        /// <summary>
        /// The confirm flag is forwarded with the XML; what the service does with an unconfirmed
        /// import is defined there, not here.
        /// </summary>
        public Cyverex.PolicyManager.Common.ExtReturnData ImportRules(string xmlData, bool confirm)
        {
            return Channel.ImportRules(xmlData, confirm);
        }

        public Cyverex.PolicyManager.Common.PreviewDataResults PreviewQueryRule(System.Guid ruleId, System.Collections.Generic.List<Cyverex.PolicyManager.Common.ExtSetVal> parameters, Cyverex.PolicyManager.Common.RuleExecutionContext context)
        {
            return Channel.PreviewQueryRule(ruleId, parameters, context);
        }

        public Cyverex.PolicyManager.Common.WebCommandResults RunReusableActionRule(System.Guid ruleId, System.Collections.Generic.List<Cyverex.PolicyManager.Common.ExtSetVal> parameters, Cyverex.PolicyManager.Common.RuleExecutionContext context)
        {
            return Channel.RunReusableActionRule(ruleId, parameters, context);
        }

        /// <summary>
        /// Unlike RunReusableActionRule, this variant takes no rule id, only the parameter list and
        /// the context.
        /// </summary>
        public Cyverex.PolicyManager.Common.WebCommandResults RunReusableActionRuleSS(System.Collections.Generic.List<Cyverex.PolicyManager.Common.ExtSetVal> parameters, Cyverex.PolicyManager.Common.RuleExecutionContext context)
        {
            return Channel.RunReusableActionRuleSS(parameters, context);
        }

        public bool IsSelfServiceEnable()
        {
            return Channel.IsSelfServiceEnable();
        }

        public bool IsSelfServiceUserEnrolled(string sourceUserDN)
        {
            return Channel.IsSelfServiceUserEnrolled(sourceUserDN);
        }

        /// <summary>
        /// Takes every async id in one string and returns a list of results; any splitting of the
        /// string happens on the service side.
        /// </summary>
        public System.Collections.Generic.List<WebCommandResults> CheckAsyncOps(string asyncIds)
        {
            return Channel.CheckAsyncOps(asyncIds);
        }

        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.ExtSetVal> ListOptimizationModels()
        {
            return Channel.ListOptimizationModels();
        }

        /// <summary>
        /// The admin unit query object is sent whole; Update uses the same type, and Delete and Get
        /// address units by Guid.
        /// </summary>
        public bool AddAdminUnit(Cyverex.PolicyManager.Common.AdminUnitWebQuery auWq)
        {
            return Channel.AddAdminUnit(auWq);
        }

        public bool UpdateAdminUnit(Cyverex.PolicyManager.Common.AdminUnitWebQuery auWq)
        {
            return Channel.UpdateAdminUnit(auWq);
        }

        public bool DeleteAdminUnit(System.Guid auId)
        {
            return Channel.DeleteAdminUnit(auId);
        }

        public Cyverex.PolicyManager.Common.AdminUnitWebQuery GetAdminUnit(System.Guid auId)
        {
            return Channel.GetAdminUnit(auId);
        }

        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.AdminUnitWebQuery> GetAdminUnits()
        {
            return Channel.GetAdminUnits();
        }

        /// <summary>
        /// Sends the migration settings and returns the service's MigratResults object unchanged.
        /// </summary>
        public Cyverex.PolicyManager.Common.Migrate.MigratResults MigrateRules(Cyverex.PolicyManager.Common.Migrate.MigrateSettings settings)
        {
            return Channel.MigrateRules(settings);
        }

        /// <summary>
        /// Each LicenseProfileData that comes back is a new deserialized instance, and its Scope
        /// travels through the data contract, not through its ToXml form.
        /// </summary>
        public System.Collections.Generic.List<Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData> GetLicenseProfiles()
        {
            return Channel.GetLicenseProfiles();
        }

        /// <summary>
        /// Sends the complete profile, including its definitions list and creator information, as
        /// one serialized object.
        /// </summary>
        public bool UpdateLicenseProfile(Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData profileData)
        {
            return Channel.UpdateLicenseProfile(profileData);
        }

        public bool DeleteLicenseProfile(System.Guid profileId)
        {
            return Channel.DeleteLicenseProfile(profileId);
        }

        public Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData GetLicenseProfile(System.Guid profileId)
        {
            return Channel.GetLicenseProfile(profileId);
        }

        /// <summary>
        /// This and the three statistics methods that follow each return a dictionary keyed by Guid
        /// with long values, built by the service.
        /// </summary>
        public System.Collections.Generic.Dictionary<System.Guid, long> GetLastRuleUsagePeriodInfo()
        {
            return Channel.GetLastRuleUsagePeriodInfo();
        }

        public System.Collections.Generic.Dictionary<System.Guid, long> GetTotalRunsInfo()
        {
            return Channel.GetTotalRunsInfo();
        }

        public System.Collections.Generic.Dictionary<System.Guid, long> GetLastRuleErrorsPeriodInfo()
        {
            return Channel.GetLastRuleErrorsPeriodInfo();
        }

        public System.Collections.Generic.Dictionary<System.Guid, long> GetTotalErrorsInfo()
        {
            return Channel.GetTotalErrorsInfo();
        }
    }
}
