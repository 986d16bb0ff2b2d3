/*
 * Declares the WCF service contracts and shared enumerations that a client and the
 * policy-management service exchange: rule management and execution, run and change history,
 * service status, session control and callbacks, settings, and web theme images. The seven
 * interfaces hold no code. Each is a service contract in one shared contract namespace, so
 * operation and parameter names become the message XML, and renaming any of them breaks clients
 * built against the old names. All operations are request-reply, where the caller waits and
 * service exceptions come back as faults, except NextRuleRun and DoLongAction, which are one-way.
 * Every enum except RemoteSessionSnifferSystems is a data contract whose members travel by name,
 * and the two static classes hold string constants that are compiled into the code that uses them.
 */
namespace Cyverex.PolicyManager.Common {
    using System;
    using System.Collections.Generic;
    
    
    /// <summary>
    /// Covers listing, creating, changing, deleting, running and previewing rules, import and
    /// export, admin units, license profiles, usage and error counters, and migration. Many
    /// operations report success only as a bool, so a false result carries no reason; a service
    /// exception instead reaches the client as a fault. The attribute sets no SessionMode or
    /// ProtectionLevel, so sessions and message protection depend on the binding and its defaults.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public interface IRulesManager {
        
        /// <summary>
        /// The whole rule list comes back in one reply message. Its size is therefore bounded by
        /// the binding's message-size and reader quotas rather than by this contract, and a large
        /// rule set can exceed them.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<PolicyRule> ListRules();
        
        /// <summary>
        /// The contract marks no argument as required, so a reference-type argument such as rule
        /// can arrive as null. The bool is the only success signal the caller gets back.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool AddRule(PolicyRule rule);
        
        /// <summary>
        /// The rule is named only by its Guid. The contract does not rule out Guid.Empty or an id
        /// that matches no rule, and either way the caller learns only true or false.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool DeleteRule(System.Guid ruleId);
        
        /// <summary>
        /// The return is a reference type, so the contract allows a null reply as well as a fault.
        /// Callers that look up an unknown id should be ready for both.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        PolicyRule GetRule(System.Guid ruleId);
        
        /// <summary>
        /// Unlike DeleteRule and GetRule, this call does not name the rule to change with a
        /// separate Guid. Whatever identifies it must travel inside the PolicyRule argument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool UpdateRule(PolicyRule rule);
        
        /// <summary>
        /// RunRuleNow and PreviewRuleNow take the same rule id and execution context. The run
        /// reports only a bool, while the preview returns a PreviewDataResults object. Both are
        /// request-reply, so the caller blocks until the service answers or the binding's send
        /// timeout expires.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool RunRuleNow(System.Guid ruleId, RuleExecutionContext context);
        
        [System.ServiceModel.OperationContractAttribute()]
        PreviewDataResults PreviewRuleNow(System.Guid ruleId, RuleExecutionContext context);
        
        /// <summary>
        /// The rules to export are named by a list of Guids, and the result comes back as one
        /// string. The contract does not reject an empty or null list, and the whole string is
        /// subject to the binding's string-length reader quota.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string ExportRules(string extName, System.Collections.Generic.List<System.Guid> rulesId);
        
        /// <summary>
        /// The import arrives as one string together with a confirm flag. The answer is an
        /// ExtReturnData object rather than a bool, so the reply can carry more than success or
        /// failure.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        ExtReturnData ImportRules(string xmlData, bool confirm);
        
        /// <summary>
        /// PreviewQueryRule, RunReusableActionRule and RunReusableActionRuleSS all take a list of
        /// ExtSetVal parameters plus a RuleExecutionContext. The list may be empty or null on the
        /// wire, and the serializer keeps its entries in the order sent.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        PreviewDataResults PreviewQueryRule(System.Guid ruleId, System.Collections.Generic.List<ExtSetVal> parameters, RuleExecutionContext context);
        
        [System.ServiceModel.OperationContractAttribute()]
        WebCommandResults RunReusableActionRule(System.Guid ruleId, System.Collections.Generic.List<ExtSetVal> parameters, RuleExecutionContext context);
        
        /// <summary>
        /// Unlike RunReusableActionRule, this variant takes no rule id. Everything the service acts
        /// on must come through the parameters list and the context.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        WebCommandResults RunReusableActionRuleSS(System.Collections.Generic.List<ExtSetVal> parameters, RuleExecutionContext context);
        
        /// <summary>
        /// The ids arrive as one string, while the answer is a list of WebCommandResults. The
        /// contract defines neither how several ids are packed into that string nor how the result
        /// entries line up with them.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<WebCommandResults> CheckAsyncOps(string asyncIds);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool IsSelfServiceEnable();
        
        /// <summary>
        /// The user is passed as a plain string, so the contract applies no format check before the
        /// service sees it.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool IsSelfServiceUserEnrolled(string sourceUserDN);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<RuleRestrcitionsInfo> GetRulesRestrictions();
        
        /// <summary>
        /// Besides the rule id, both other arguments are free strings. The contract gives
        /// strPickerConfig and tag no structure, so any format inside them must be agreed between
        /// caller and service.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<string> GetPropertiesList(System.Guid ruleId, string strPickerConfig, string tag);
        
        /// <summary>
        /// The request is a list of rule Guids and the reply a list of RuleScopeValue. The contract
        /// promises neither one entry per id nor the same order as the request.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<RuleScopeValue> GetRulesScopes(System.Collections.Generic.List<System.Guid> rulesList);
        
        /// <summary>
        /// The reply uses ExtSetVal, the same element type used for rule parameters and extension
        /// settings elsewhere in these contracts.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<ExtSetVal> ListOptimizationModels();
        
        /// <summary>
        /// The admin-unit calls follow the rule calls' shape. Add and update send a whole
        /// AdminUnitWebQuery, delete and get name the unit by Guid, and GetAdminUnits returns the
        /// full list in one message.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool AddAdminUnit(AdminUnitWebQuery auWq);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool UpdateAdminUnit(AdminUnitWebQuery auWq);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool DeleteAdminUnit(System.Guid auId);
        
        [System.ServiceModel.OperationContractAttribute()]
        AdminUnitWebQuery GetAdminUnit(System.Guid auId);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<AdminUnitWebQuery> GetAdminUnits();
        
        /// <summary>
        /// Update sends a whole LicenseProfileData, while delete and get name the profile by Guid.
        /// All four calls use the type from the nested LicenseProfiles namespace, written out in
        /// full.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData> GetLicenseProfiles();
        
        [System.ServiceModel.OperationContractAttribute()]
        bool UpdateLicenseProfile(Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData profileData);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool DeleteLicenseProfile(System.Guid profileId);
        
        [System.ServiceModel.OperationContractAttribute()]
        Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData GetLicenseProfile(System.Guid profileId);
        
        /// <summary>
        /// These four counters share one shape, a dictionary from a Guid to a long. The
        /// data-contract serializer sends a Dictionary as a sequence of key and value entries, so a
        /// generated client may see it as a dictionary or as an array of pairs. A Guid with no
        /// entry simply does not appear.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.Dictionary<System.Guid, long> GetLastRuleUsagePeriodInfo();
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.Dictionary<System.Guid, long> GetTotalRunsInfo();
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.Dictionary<System.Guid, long> GetLastRuleErrorsPeriodInfo();
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.Dictionary<System.Guid, long> GetTotalErrorsInfo();
        
        /// <summary>
        /// The whole migration is a single request-reply call that takes one settings object and
        /// returns one results object, so it is bounded by the binding's send and receive timeouts.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        Cyverex.PolicyManager.Common.Migrate.MigratResults MigrateRules(Cyverex.PolicyManager.Common.Migrate.MigrateSettings settings);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool IsConfiguredDirectRoutingAssignmentRule();
    }
    
    /// <summary>
    /// Serves run-history records, time-saving records, change history, report stylesheets, report
    /// downloads and a login record. Run records are addressed by long ids, while rules use Guid
    /// ids. GetRecordsForRule bridges the two by taking a rule Guid and returning run records.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public interface IRunHistoryManager {
        
        /// <summary>
        /// The range is chosen by a DashboardReportTypeEnum and a free tag string. The contract
        /// does not check tag, so any value reaches the service.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<TimeSavingRecord> GetTimeSaveRecordsRange(DashboardReportTypeEnum type, string tag);
        
        /// <summary>
        /// The contract puts no range on limit, so zero and negative values reach the service as
        /// sent.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<RunHistoryRecord> GetRecords(int limit);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<RunHistoryRecord> GetRecordsForRule(System.Guid ruleId);
        
        /// <summary>
        /// The data-contract serializer writes each DateTime's Kind (UTC, local or unspecified)
        /// into the message, so bounds of different kinds arrive that way. The contract does not
        /// require from to come before to.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<RunHistoryRecord> GetRecordsRange(System.DateTime from, System.DateTime to, int limit);
        
        /// <summary>
        /// The result is a bare bool, so the caller cannot learn why a delete failed.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool DeleteRecord(long id);
        
        /// <summary>
        /// With a list of ids and a single bool, a partial delete cannot be told apart from full
        /// success or failure. The parameter keeps the singular name id, which is also its element
        /// name in the message, so renaming it changes the wire contract.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool DeleteRecords(System.Collections.Generic.List<long> id);
        
        /// <summary>
        /// Unlike DeleteRecord and DeleteRecords, this call takes no id or filter, and it still
        /// reports only a bool.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool DeleteAll();
        
        /// <summary>
        /// Both stylesheet calls return XSLT text as a string rather than a parsed document, so
        /// loading and applying it, for example with XslCompiledTransform, is left to the caller.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string GetReportXSLT();
        
        [System.ServiceModel.OperationContractAttribute()]
        string GetChangeHistoryXSLT();
        
        /// <summary>
        /// count is a plain int with no range fixed by the contract; zero or negative values are
        /// passed through as sent.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<ChangesRecord> GetChangeHistoryRecords(int count);
        
        /// <summary>
        /// GetObjectHistory and GetObjectHistoryHTML take the same objectId and userActivity pair.
        /// The first returns a list of ChangesRecord and the second a single string.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<ChangesRecord> GetObjectHistory(string objectId, bool userActivity);
        
        [System.ServiceModel.OperationContractAttribute()]
        string GetObjectHistoryHTML(string objectId, bool userActivity);
        
        /// <summary>
        /// Input and output are wrapped in query and answer objects from the Misc namespace. Data
        /// contracts tolerate added members, so fields can be added to those types without changing
        /// this operation's signature.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        Cyverex.PolicyManager.Common.Misc.DownloadReportAnswer DownloadReport(Cyverex.PolicyManager.Common.Misc.DownloadReportQuery query);
        
        /// <summary>
        /// The return type is void, but the call is not one-way. The caller still waits for the
        /// reply and sees any service fault, unlike NextRuleRun and DoLongAction.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void AddWebLoginRecord();
    }
    
    /// <summary>
    /// Reports version and service information, the resource access list, module information,
    /// warnings, queued and scheduled rules, action-required state and install history. It also
    /// exports and imports a key and stops a session's execution.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public interface IServiceInfo {
        
        [System.ServiceModel.OperationContractAttribute()]
        ServiceVersionInfo GetVersion();
        
        [System.ServiceModel.OperationContractAttribute()]
        ServiceInfo GetServiceInfo();
        
        [System.ServiceModel.OperationContractAttribute()]
        UserResourcesAccessList GetResourcesAccessList();
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<PpObjVals> GetModulesInfo();
        
        /// <summary>
        /// ExportKey and ImportKey pass the password as a plain string parameter. This contract
        /// sets no ProtectionLevel, so the binding's transport or message security is what keeps it
        /// private in transit.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string ExportKey(string password);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool ImportKey(string key, string password);
        
        /// <summary>
        /// The reply is a single string, and the contract gives it no structure.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string CheckWarrnings();
        
        /// <summary>
        /// GetQueue and GetScheduled return lists serialized into the reply. The caller holds a
        /// copy that later changes on the service do not update.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<QueueInfo> GetQueue();
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<ScheduledRulesInfo> GetScheduled();
        
        /// <summary>
        /// The request is a bool plus a free tag string, and the contract puts no limit on tag.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        ServiceActionRequiredInfo GetServiceActionRequiredInfo(bool includeHeavy, string tag);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<InstallHistoryItem> GetInstallHistory();
        
        /// <summary>
        /// The session is named by Guid and nothing is returned. As a request-reply operation, the
        /// caller still waits until the service handles the request and receives any fault it
        /// raises.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void TerminateSessionExecution(System.Guid sessionId);
    }
    
    /// <summary>
    /// Carries session status notifications, a string-keyed cache of string dictionaries, a
    /// Guid-keyed cache of SelfServiceItemCache entries, a long read by GetAdCacheUsn, a per-rule
    /// membership check, and a one-way rule-run notice. Despite its name, it is declared as an
    /// ordinary service contract, and none of the contracts here names it as a CallbackContract.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public interface ISessionCallbackControl {
        
        /// <summary>
        /// A session id, a status value and a free tag string go out, and the caller waits for a
        /// string reply. A slow receiver therefore holds up the sender until the binding's timeout.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string Notify(System.Guid sessionId, SessionStatusNotificationEnum status, string tag);
        
        /// <summary>
        /// The whole cache returns in one message: an outer dictionary keyed by string, each value
        /// an inner string-to-string dictionary. Its size grows with both the outer keys and their
        /// inner entries and is bounded by the binding quotas.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> GetAdCache();
        
        /// <summary>
        /// One entry is sent per call, a string key and its inner dictionary. UpdateSSCache instead
        /// sends a whole Guid-keyed dictionary at once.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void UpdateAdCache(string dn, System.Collections.Generic.Dictionary<string, string> info);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.Dictionary<System.Guid, SelfServiceItemCache> GetSSCache();
        
        [System.ServiceModel.OperationContractAttribute()]
        void UpdateSSCache(System.Collections.Generic.Dictionary<System.Guid, SelfServiceItemCache> info);
        
        /// <summary>
        /// This call returns one long apart from GetAdCache, so reading it costs a small reply
        /// rather than the whole cache.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        long GetAdCacheUsn();
        
        /// <summary>
        /// With IsOneWay, the call returns as soon as the message is sent: no reply, return value
        /// or service fault comes back, and WCF requires such an operation to return void. A
        /// failure while it is being handled is invisible to the sender.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true)]
        void NextRuleRun(System.Guid sessionId, System.Guid ruleId, string ruleName);
        
        /// <summary>
        /// A rule id and a list of strings go out, and a string-to-bool dictionary comes back.
        /// Duplicate strings in the list cannot yield duplicate keys, because a Dictionary holds
        /// each key once.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.Dictionary<string, bool> ValidateRgMembership(System.Guid ruleId, System.Collections.Generic.List<string> membership);
    }
    
    /// <summary>
    /// No message-level protection is asked for on this contract (the .NET client's contract attribute has no
    /// ProtectionLevel); any protection comes from the binding or transport.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public interface ISessionControl {
        
        /// <summary>
        /// The contract sets no SessionMode and no IsInitiating or IsTerminating flags. WCF
        /// therefore does not force PrepareSession to come first, or FreeSession and Exit to end
        /// the channel; any such order is a rule of the service, not of the contract.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        SessionSimpleAnwser PrepareSession(InitSessionInfo initInfo);
        
        /// <summary>
        /// The action is chosen by ActionCommandEnum, its data travels in PolicyTaskInfo, and an
        /// InstanceId Guid goes with it. The capitalised parameter name is also its element name on
        /// the wire.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        SessionAnwser DoAction(ActionCommandEnum action, PolicyTaskInfo actionInfo, System.Guid InstanceId);
        
        /// <summary>
        /// This call takes the same action and task info as DoAction but no InstanceId, and it is
        /// one-way. It returns once the message is sent, with no SessionAnwser and no fault, so its
        /// outcome must be learned some other way.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true)]
        void DoLongAction(ActionCommandEnum action, PolicyTaskInfo actionInfo);
        
        /// <summary>
        /// ResetCacheEnum is a flags enum, so one call can name several caches at once; for
        /// example, Rules | Groups is 3. None, which is 0, names no cache.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void ResetCache(ResetCacheEnum type);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool FreeSession();
        
        [System.ServiceModel.OperationContractAttribute()]
        bool Exit();
    }
    
    /// <summary>
    /// Handles general, tenant, web, replication and public-API settings, extension settings and
    /// status, SMTP settings, database upkeep, attribute policy, virtual attributes, directory
    /// browsing, user preferences, and license-profile general settings. Getters return whole
    /// settings objects, and the matching Save calls take whole objects back.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public interface ISettingsManager {
        
        [System.ServiceModel.OperationContractAttribute()]
        PolicyManagerSettings GetSettings();
        
        [System.ServiceModel.OperationContractAttribute()]
        TenantInfo GetTenantInfo();
        
        [System.ServiceModel.OperationContractAttribute()]
        PolicyWebUiSettings GetWebSettings();
        
        [System.ServiceModel.OperationContractAttribute()]
        ReplicationSettings GetReplicationSettings();
        
        [System.ServiceModel.OperationContractAttribute()]
        PublicApiSettings GetPublicApiSettings();
        
        /// <summary>
        /// Each Save call takes the same type its getter returns (PolicyManagerSettings,
        /// PolicyWebUiSettings, PublicApiSettings or ReplicationSettings) and reports only a bool.
        /// A failed save gives no reason unless the service raises a fault.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool SaveSettings(PolicyManagerSettings settings);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool SaveWebSettings(PolicyWebUiSettings settings);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool SavePublicApiSettings(PublicApiSettings settings);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool SaveReplicationSettings(ReplicationSettings settings);
        
        /// <summary>
        /// Both calls name the extension by a free extID string, so the contract does not reject an
        /// empty or unknown id. The settings travel as a list of ExtSetVal entries, whose order the
        /// serializer keeps.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<ExtSetVal> GetExtSetting(string extID);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool SaveExtSetting(string extID, System.Collections.Generic.List<ExtSetVal> vals);
        
        /// <summary>
        /// The options string travels alongside extID, and the reply is an ExtResult object rather
        /// than a bool, so a check can report more than pass or fail.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        ExtResult CheckSettings(string extID, string options);
        
        /// <summary>
        /// Both SMTP getters return plain strings, unlike the other getters, which return typed
        /// settings objects.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string GetSmtpPSettings();
        
        [System.ServiceModel.OperationContractAttribute()]
        string GetSmtpASettings();
        
        /// <summary>
        /// GetExtStatus answers for one extID. GetExtStatuses answers for a whole list in one round
        /// trip and returns a string-to-bool dictionary, whose keys appear once even if the request
        /// repeats an id.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool GetExtStatus(string extID);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.Dictionary<string, bool> GetExtStatuses(System.Collections.Generic.List<string> extIDs);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool SetExtStatus(string extID, bool enabled);
        
        /// <summary>
        /// First-run state is asked per FirstRunEnum value, so each mode gets its own answer.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool IsFirstRun(FirstRunEnum mode);
        
        /// <summary>
        /// The parameter is named by a free string, and the contract defines no list of valid
        /// names.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string GetParameterContent(string parameterName);
        
        /// <summary>
        /// Database sizes are returned as long, so files over 2 GB still fit; 4 GB is 4294967296,
        /// beyond int's maximum of 2147483647. GetCurrentDbSize takes no argument, while GetDbSize
        /// picks a database by DbType.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool Vacuum();
        
        [System.ServiceModel.OperationContractAttribute()]
        long GetCurrentDbSize();
        
        /// <summary>
        /// The raw bool lets the same AttributePolicyHolder type come back in two forms.
        /// SaveAttributePolicyInfo takes the holder without any such switch.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        AttributePolicyHolder GetAttributePolicyInfo(bool raw);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool SaveAttributePolicyInfo(AttributePolicyHolder settings);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<Cyverex.PolicyManager.Common.AttrPolicyHelper.ScopeActionInfo> GetScopesLimitInfo();
        
        /// <summary>
        /// Add and update each send one VirtualAttribute. DeleteVirtualAttributes takes a list of
        /// Guids, so several can be removed in one call with a single bool for the whole batch.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<VirtualAttribute> GetVirtualAttributes();
        
        [System.ServiceModel.OperationContractAttribute()]
        bool AddVirtualAttribute(VirtualAttribute va);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool UpdateVirtualAttribute(VirtualAttribute va);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool DeleteVirtualAttributes(System.Collections.Generic.List<System.Guid> objectIds);
        
        /// <summary>
        /// OUBroserModeEnum is a flags enum, so the domain selection combines with other options;
        /// for example, AllDomains | ContainersOnly is 3 + 32 = 35. searchPath is a free string
        /// that the contract does not check.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<EnumeratedADObject> BrowseADContainers(string searchPath, OUBroserModeEnum flags);
        
        /// <summary>
        /// The domain is a free string, the options come as a DcFlagsEnum value, and every matching
        /// DCGridRecord returns in one list.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<DCGridRecord> GetDCsbyDomain(string domain, DcFlagsEnum flags);
        
        /// <summary>
        /// UpdateUserPreferences sends one WebUserPerference, while GetUserPreferences filters by
        /// userId and type strings and can return several.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool UpdateUserPreferences(WebUserPerference userPref);
        
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<WebUserPerference> GetUserPreferences(string userId, string type);
        
        [System.ServiceModel.OperationContractAttribute()]
        LicenseProfilesGeneralSettings GetLicenseProfilesGeneralSettings();
        
        [System.ServiceModel.OperationContractAttribute()]
        bool SaveLicenseProfilesGeneralSettings(LicenseProfilesGeneralSettings settings);
        
        /// <summary>
        /// The file size of one of the service's databases, in bytes.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        long GetDbSize(DbType dbType);
    }
    
    /// <summary>
    /// Stores and reads image bytes by file name. Images travel as byte arrays inside the message,
    /// limited by the binding's maximum message size and array-length reader quota. With a text
    /// encoding, the bytes are base64-encoded and grow by about a third, so a 300 KB image takes
    /// about 400 KB.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public interface IWebThemeManager {
        
        /// <summary>
        /// GetImage takes only a fileName, so the name given here is the only handle for reading
        /// these bytes back.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool AddImage(string fileName, byte[] content);
        
        [System.ServiceModel.OperationContractAttribute()]
        byte[] GetImage(string fileName);
    }
    
    /// <summary>
    /// None is 3, not 0, so a field left at its default reads as ReportAssigned rather than None.
    /// There is no Flags attribute, so each field holds exactly one mode.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum LicenseEnforcementQuotaModeEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReportAssigned = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReportAndEnforce = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReportOveruse = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 3,
    }
    
    /// <summary>
    /// Values run 0 to 4 in declared order. As a data contract the members travel by name, so the
    /// wire depends on the names, while any numeric comparison of steps depends on the numbers.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum M365ConfigureStep {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CheckAccountExists = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CreateAccount = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AddAccountToRoles = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CheckApplication = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CreateApplication = 4,
    }
    
    /// <summary>
    /// Name sets the wire name to MailSendResult in the contract namespace, so the C# type can be
    /// renamed without changing messages, but renaming a member changes its serialized text.
    /// Unknown is 0 and is what an unset field holds.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://Cyverex.PolicyManager", Name="MailSendResult")]
    public enum MailSendResultEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Completed = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Failed = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotConfigured = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotApplicable = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotSent = 5,
    }
    
    /// <summary>
    /// Values run 0 to 18 without gaps and without a Flags attribute, so OR-ing two members gives
    /// another member rather than a set: Add (5) | Remove (13) is 13, which is Remove. A number
    /// that matches no member cannot be sent by the data-contract serializer.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum MembershipTypenum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IncludeQuery = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExcludeQuery = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IncludeObjects = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExcludeObjects = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Any = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Add = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CMDLets = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CMDLets_and_Ext = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Delegate = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LadpQuery = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Members = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OnlyTheseMembers = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QueryCommands = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Remove = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ScriptCmdlet = 14,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserSID = 15,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AdGroupMembership = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AllUsers = 17,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IsTrustee = 18,
    }
    
    /// <summary>
    /// Bits combine into one value; for example, NotifyManager | UseList is 6. Default is the bit
    /// 1, not the zero value, so default(NotificationAlertSettingsFlags) is NotSet, which has no
    /// bits set.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.FlagsAttribute()]
    public enum NotificationAlertSettingsFlags {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotSet = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Default = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotifyManager = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UseList = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Additional = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GroupManagedBy = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PolicyEmail = 32,
    }
    
    /// <summary>
    /// AllDomains (3) is the union of LocalForestDomains (1) and TrsutedDomains (2).
    /// HasFlag(AllDomains) is therefore true only when both bits are set, and a value of 3 prints
    /// as AllDomains. It is declared before its parts, which does not affect values. The remaining
    /// members are single bits from 4 to 256.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.FlagsAttribute()]
    public enum OUBroserModeEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AllDomains = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LocalForestDomains = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TrsutedDomains = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ADLDS = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AllObjectWithDomains = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MyDomain = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ContainersOnly = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OU = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Tree = 128,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UsedExcludedDomains = 256,
    }
    
    /// <summary>
    /// A status can carry several bits at once; for example, Success | SuccessAsync is 5. Checks
    /// should therefore test bits with HasFlag or &amp;, not compare with ==. NotSet (0) has no
    /// bits, and all nine bits together make 511.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.FlagsAttribute()]
    public enum OperationStatusEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotSet = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SuccessAsync = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Approval = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PartialApproval = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Running = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OPERATION_PENDING = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WEBUI_CONFIRMATION_REQUIRED = 128,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WEBUI_REVIEW_REQUIRED = 256,
    }
    
    /// <summary>
    /// Update is 0 and is the default; the other values are powers of two, but there is no Flags
    /// attribute. Create | Delete is 3, which matches no member, and the data-contract serializer
    /// does not send a value of a non-flags enum that matches no member.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum OperationTypeEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Update = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Create = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Delete = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Suspend = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UndoSuspend = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PriorityBooking = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Move = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ScheduledOperation = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MailEnable = 128,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ChangePassword = 256,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ResetPassword = 512,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnlockAccount = 1024,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UpdateProfile = 2048,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SelfServiceEnrollment = 4096,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MailboxEnable = 8192,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Certify = 16384,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Undelete = 32768,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PolicyRuleProcessor = 65536,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InfoUpdate = 131072,
    }
    
    /// <summary>
    /// The three values are mutually exclusive, and Undefined (0) is what an unset field holds.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public enum PmMonthDayType {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Undefined = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Number = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WeekDay = 2,
    }
    
    /// <summary>
    /// Month n, counting January as 1, maps to bit 1 &lt;&lt; (n - 1), so March is 4 and December
    /// is 2048; DateTime.Month is also 1-based, so 1 &lt;&lt; (date.Month - 1) gives the bit. All
    /// is 4095 (2^12 - 1), the twelve bits together. A set such as January | July is 65.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    [System.FlagsAttribute()]
    public enum PmMonthEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Undefined = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        January = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        February = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        March = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        April = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        May = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        June = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        July = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        August = 128,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        September = 256,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        October = 512,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        November = 1024,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        December = 2048,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 4095,
    }
    
    /// <summary>
    /// First to Fourth are 1 to 4, and Last is -1. Last therefore sorts below Undefined (0) in any
    /// numeric comparison, and a range check of 1 to 4 excludes it, so it needs its own case.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public enum PmMonthWeekNumberEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Undefined = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        First = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Second = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Third = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Fourth = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Last = -1,
    }
    
    /// <summary>
    /// Monday is the lowest bit, but System.DayOfWeek numbers Sunday 0 and Monday 1. A DayOfWeek d
    /// maps to 1 &lt;&lt; (((int)d + 6) % 7): Monday gives 1, Saturday (6) gives 32 and Sunday (0)
    /// gives 64. All is 127, the seven bits together.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    [System.FlagsAttribute()]
    public enum PmWeekDayEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Undefined = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Monday = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Tuesday = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Wednesday = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Thursday = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Friday = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Saturday = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Sunday = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 127,
    }
    
    /// <summary>
    /// Replace, Add, Remove and Set are distinct bits, but there is no Flags attribute. A
    /// combination such as Add | Remove (6) matches no member and cannot be sent through the
    /// data-contract serializer. None is 0.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum PropChangeTypeEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Replace = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Add = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Remove = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Set = 8,
    }
    
    /// <summary>
    /// Only Namespace is set, so the wire name is the type name itself, PsCommandTypeEnum, in the
    /// contract namespace. Unknown (0) is the default.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    public enum PsCommandTypeEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CmdLet = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CmdLetExt = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Get = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PSModule = 4,
    }
    
    /// <summary>
    /// No member is 0, so a field left at its default holds a value that matches no member, and it
    /// must be set before it is serialized. The members are distinct bits from 1 to 16, but without
    /// a Flags attribute each value names one recipient type.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum RecipientTypeEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Initiator = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Approver = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Certifier = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Reviewer = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SecondLevelApprover = 16,
    }

    /// <summary>
    /// Unlike the enums around it, this one has no DataContract, EnumMember or Serializable
    /// attribute. Its numbers run 0 to 4, with Unknown as the default.
    /// </summary>
    public enum RemoteSessionSnifferSystems {
        Unknown = 0,
        ExchangeOnPrem = 1,
        LyncOnPrem = 2,
        ExchangeOnline = 3,
        TeamsSkypeOnline = 4,
    }

    /// <summary>
    /// These are const fields, so their string values are copied into every assembly that uses them
    /// at compile time, and changing a value needs those callers rebuilt. Here each value equals
    /// its member name; for example, Logo holds "Logo".
    /// </summary>
    public static class ReplicationName {
        public const string WebBackground = "WebBackground";
        public const string WebBackgroundImage = "WebBackgroundImage";
        public const string Logo = "Logo";
        public const string LogoImage = "LogoImage";
        public const string AttrPolicyInfo = "AttrPolicyInfo";
        public const string WebStoreJsonAudit = "WebStoreJsonAudit";
        public const string WebCustomMessages = "WebCustomMessages";
    }
    
    /// <summary>
    /// Values run 0 to 18 without gaps and without a Flags attribute, so one field holds one role,
    /// and Standalone (0) is the default. Members travel by name, so renaming one such as
    /// SubcriberDetached changes the message text even though its number stays 18.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum ReplicationRoleEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Standalone = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Publisher = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Subscriber = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        HighAvailabilityPublisher = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        HighAvailabilitySubscriber = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Client = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Endpoint = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PublisherCenter = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PurePublisher = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Receiver = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Replica = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Replication = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Secondary = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Shared = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Source = 14,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ACTIVE = 15,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PublisherDetached = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReplicaOfReplica = 17,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SubcriberDetached = 18,
    }
    
    /// <summary>
    /// Besides None (0), the only bit is Delete (1). Because it is a flags enum, code should test
    /// that bit rather than compare the whole value.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.FlagsAttribute()]
    public enum ReplicationTagEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Delete = 1,
    }
    
    /// <summary>
    /// Bits combine; for example, Mandatory | RULE is 5, and NotSet (0) means no category bit.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.FlagsAttribute()]
    public enum RequirementCategoryEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotSet = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Mandatory = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Conditional = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RULE = 4,
    }
    
    /// <summary>
    /// PoSh is 0 in a flags enum, so it cannot be detected as a bit: value &amp; PoSh is always 0,
    /// and HasFlag(PoSh) is true for every value. Only value == PoSh identifies it. The other
    /// members are bits from 1 to 16; for example, Msi | Dotnet is 9.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.FlagsAttribute()]
    public enum RequirementTypeEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PoSh = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Msi = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ps = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PoShPkg = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Dotnet = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        O365SdkVersion = 16,
    }
    
    /// <summary>
    /// There are seventeen single bits, from Rules (1) to RuleActionPreRunCompleted (65536), which
    /// together make 131071 (2^17 - 1). None (0) sets no bit.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.FlagsAttribute()]
    public enum ResetCacheEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Rules = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Groups = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Licenses = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DebugLog = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KeepAlive = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ValidateBrokenDC = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearGlobalParamsDC = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebQueryAdminUnits = 128,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AU = 256,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AssignedUsers = 512,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearADCheckCache = 1024,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearGlobalParams = 2048,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExtSettings = 4096,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseInfo = 8192,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Licensing = 16384,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LogParams = 32768,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RuleActionPreRunCompleted = 65536,
    }
    
    /// <summary>
    /// The underlying type is long because the bits run past bit 31. Readonly is 0x80000000
    /// (2147483648), the sign bit of an int, and WebRole reaches bit 56. Casting a role value to
    /// int drops Readonly and every bit above it, so role values must stay long in storage and
    /// arithmetic.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.FlagsAttribute()]
    public enum RoleTypeEnum : long {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoRoles = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GlobalAdmin = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Administrator = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PlatformAdministrator = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebAdministrator = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SelfService = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GlobalAdminInstall = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DGAdministrator = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Active_Server = 128,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AdministratorRight = 256,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Auditor = 512,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DelegatedAttributeSecurity = 1024,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DelegatedGroups = 2048,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DesktopUser = 4096,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DiIncOper = 8192,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DiOper = 16384,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DomainAdmins = 32768,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExecuteRule = 65536,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Executor = 131072,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExtensionApiAccess = 262144,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GPARGOwner = 524288,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GPODelegationManager = 1048576,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        HelpDesk = 2097152,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LocalAdmins = 4194304,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MailClientsAdministrator = 8388608,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Operator = 16777216,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PMWeb = 33554432,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PSAgent = 67108864,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PolicyServer_Public_Api_Settings = 134217728,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RFAdministrator = 268435456,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RFPowerUser = 536870912,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReadOnlyAdministrator = 1073741824,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Readonly = 0x80000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReportWatcherRight = 0x100000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RulesManagers = 0x200000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SelfServiceRight = 0x400000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SelfServiceScopedUsers = 0x800000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SelfServiceUsers = 0x1000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Self_Service_User = 0x2000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ServiceDeskOperator = 0x4000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SysBuiltIn = 0x8000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UIAccess = 0x10000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        User = 0x20000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserManager = 0x40000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UsersScope = 0x80000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseAdmin = 0x100000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        adminManager = 0x200000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        generalAdmin = 0x400000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        lockoutManager = 0x800000000000,
        
        /// <summary>
        /// This is the OR of 34 named roles, not of every bit. PlatformAdministrator,
        /// WebAdministrator, SelfService, GlobalAdminInstall, DGAdministrator, Active_Server,
        /// Executor, PMWeb, PSAgent, PolicyServer_Public_Api_Settings, Self_Service_User,
        /// ServiceDeskOperator, SysBuiltIn, UsersScope and every member after it are left out.
        /// HasFlag(Super_Administrator) is true only when all 34 bits are set.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Super_Administrator = GlobalAdmin | Administrator | AdministratorRight | Auditor | DelegatedAttributeSecurity | DelegatedGroups | DesktopUser | DiIncOper | DiOper | DomainAdmins | ExecuteRule | ExtensionApiAccess | GPARGOwner | GPODelegationManager | HelpDesk | LocalAdmins | MailClientsAdministrator | Operator | RFAdministrator | RFPowerUser | ReadOnlyAdministrator | Readonly | ReportWatcherRight | RulesManagers | SelfServiceRight | SelfServiceScopedUsers | SelfServiceUsers | UIAccess | User | UserManager | LicenseAdmin | adminManager | generalAdmin | lockoutManager,
        
        /// <summary>
        /// From here the bit sequence continues at bit 48 (0x1000000000000), one above
        /// lockoutManager at bit 47. None of these later members is part of Super_Administrator.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AuMemberships = 0x1000000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Extension = 0x2000000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FullAdminRole = 0x4000000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GDG = 0x8000000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Other = 0x10000000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Restriction = 0x20000000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unassigned = 0x40000000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebQuery = 0x80000000000000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebRole = 0x100000000000000,
    }
    
    /// <summary>
    /// The wire name is RuleType in the contract namespace. Several names also exist in
    /// RuleTypeHandleEnum with other numbers: Query is 4 here and 36 there, PowerShell 5 and 71,
    /// WebAction 10 and 42, Normal 12 and 66. Casting one enum to the other by number therefore
    /// gives a different name; only a conversion by name keeps the same name.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://Cyverex.PolicyManager", Name="RuleType")]
    public enum RuleTypeEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SearchPolicy = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GroupPolicy = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Assignment = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Group = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Query = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PowerShell = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Process = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Validation = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ptPSRule = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Global = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebAction = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DataGathering = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Normal = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExecutionSeq = 13,
    }
    
    /// <summary>
    /// Values run 0 to 89 without gaps and without a Flags attribute. PSQuery (28) and PsQuery (35)
    /// differ only in letter case. The serializer and a case-sensitive Enum.Parse treat them as
    /// different, but a case-insensitive parse or lookup cannot tell them apart.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum RuleTypeHandleEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QueryTemplate = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        User = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostProcessing = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebQueryTemplate = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebQueryCommand = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        System = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SystemSingle = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ADTriggers = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Action = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Business = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CSVBasedRule = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CallAction = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CallTemplate = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Change = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Command = 14,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Compound = 15,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ControlQuery = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Custom = 17,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DialogOnly = 18,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Exclusion = 19,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExportActionToCsv = 20,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExportFromView = 21,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExtensionRegister = 22,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FindAD = 23,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ModifyObjectProperties = 24,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ModifyResultsFromQuery = 25,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MultyView = 26,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        P = 27,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PSQuery = 28,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PmWebForm = 29,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Popup = 30,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostAction = 31,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PowerShellQuery = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PowerShellRule = 33,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PreAction = 34,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PsQuery = 35,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Query = 36,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReadWrite = 37,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RuleQuery = 38,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RunRule = 39,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SecondaryDyn = 40,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Web = 41,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebAction = 42,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebForm = 43,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebPowerShellTask = 44,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebQuery = 45,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AD = 46,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BatchHandler = 47,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Form = 48,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MonitoredQueryParams = 49,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        POLICYRULE = 50,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PSReportQuery = 51,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Post = 52,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostWorkFlow = 53,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PsQueryRAOT = 54,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RetentionRule = 55,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Runbook = 56,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SimpleBatchHandler = 57,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebQueryService = 58,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CIMProvider = 59,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClassicUpload = 60,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CmdLet = 61,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Condition = 62,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Cyverex = 63,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ElementToValue = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Invisible = 65,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Normal = 66,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Output = 67,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OutputTask = 68,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PSReport = 69,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PSScript = 70,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PowerShell = 71,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Reusable = 72,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Rule = 73,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RuleCustom = 74,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RuleSkype = 75,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RuleSmb = 76,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RunAsAccount = 77,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SecurityRole = 78,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Source = 79,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Structural = 80,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UPDATE_PS_QUERY_WEB_FORM = 81,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Upload = 82,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserTask = 83,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebActionInternal = 84,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebActionPublished = 85,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebActionTemplate = 86,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebFormInternal = 87,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebFormPublished = 88,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebPage = 89,
    }
    
    /// <summary>
    /// There are twenty single bits, from Picker (1) to Reusable (524288), so a rule can carry
    /// several; for example, Hidden | ReadOnly is 262160. Picker and PickerMode are separate bits,
    /// 1 and 32. None (0) means no flags.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://Cyverex.PolicyManager")]
    [System.FlagsAttribute()]
    public enum RulesFlagsEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Picker = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ManualEdited = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExtendedFilter = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        HasCustomForm = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Hidden = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PickerMode = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ShowResultGrid = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UseCustomPoShCtrlType = 128,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DefaultForm = 256,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IdFieldOnly = 512,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        StateForm = 1024,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        isQueryable = 2048,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        isService = 4096,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DisableOnceUpgraded = 8192,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        HideAce = 16384,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IsVirtual = 32768,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MetaRule = 65536,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrivilegedQuery = 131072,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReadOnly = 262144,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Reusable = 524288,
    }
    
    /// <summary>
    /// Success is 0, so a field left at its default reads as Success rather than Error. The wire
    /// name is RunHistoryResult in the contract namespace.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://Cyverex.PolicyManager", Name="RunHistoryResult")]
    public enum RunHistoryResultEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 1,
    }

    /// <summary>
    /// These const strings are copied into callers at compile time. Several values differ from
    /// their member names; for example, MailboxUsage holds "MbxUsg" and M365AppUsg holds "AppUsg".
    /// Any data built from them contains the value, so searching data by member name will not find
    /// it.
    /// </summary>
    public static class SaJsonBlobNames {
        public const string DemoExclude = "DemoExclude";
        public const string MailboxInfo = "MbxInfo";
        public const string MailboxArchiveInfo = "MbxArchInfo";
        public const string MailboxUsage = "MbxUsg";
        public const string Model = "Model";
        public const string OneDriveUsage = "OneDriveUsg";
        public const string PhoneUsage = "PhoneUsg";
        public const string ProPlus = "ProPlus";
        public const string SkypeUsage = "SkypeUsg";
        public const string ServiceUsage = "SvcUsg";
        public const string UserInfo = "UserInfo";
        public const string M365AppUsg = "AppUsg";
        public const string OneDriveActivityUserUsg = "ODAUDUsg";
    }
    
    /// <summary>
    /// There are 24 single bits, from EmailNotificationNotConfigured (1) to
    /// ActionTrialTimeRemainder (8388608, bit 23), so several conditions can be reported in one
    /// value; for example, SslNotEnabled | AuditNotEnabled is 18. None (0) means no condition is
    /// set.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.FlagsAttribute()]
    public enum ServiceActionRequiredEnum {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmailNotificationNotConfigured = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SslNotEnabled = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseChangeDetection = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AdminConsentNotConfigured = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AuditNotEnabled = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseChangeDetectionNotEnabled = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ps51Required = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RunHistory4Gb = 128,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseProblem = 256,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseIsGoingToExpire = 512,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ComponentsNotInstalled = 1024,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IncorrectComponentsVersion = 2048,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AppPoolIsNotInIntegratedMode = 4096,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WinAuthEnabled = 8192,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PublisherChangeHistoryMigrateBanner = 16384,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LyncOnPremLicenseAbsentBanner = 32768,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MHDbNeedToArchiveBanner = 65536,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Reports4Gb = 131072,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ANGULAR_NO_WINA_AUTH = 262144,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FOLDER_ARCH_SIZE_BIG = 524288,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        INVALID_EXO_OR_0365_CREDENTIALS = 1048576,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        O365_API_PERMISSIONS_NOT_GRANTED = 2097152,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WEB_API_COMPONENT_SHOULD_UPDATED = 4194304,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ActionTrialTimeRemainder = 8388608,
    }
}
