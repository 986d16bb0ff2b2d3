/*
 * Runs the service's start-up sequence. First it applies a long series of configuration database
 * upgrades, each gated by a flag on the db manager. It then builds a shared PowerShell session,
 * loads working data, hooks the planner to rule execution, warms caches, initializes the public
 * API and telemetry, and starts the planning thread. Alongside this it keeps a lazily built helper
 * session, reloads extensions and fixes predefined rules. It also recomputes per-extension license
 * status into _licensesStatus under SyncObj, which the HasValid helpers read. RefreshExtensions
 * runs partway through the upgrades, so the later steps see fresh module, rule and license data.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;
using System.Data;
using System.ServiceProcess;
using System.Threading;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Schedule;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.ServiceModel;
using System.Data.SQLite;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Cyverex.Api.OAuth;
using Cyverex.Api.OAuth.Tokens;
using Cyverex.License;
using Cyverex.PolicyManager.Common.Data;
using Cyverex.PolicyManager.Common.LicenceAttachement;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Exchange;
using Cyverex.PolicyManager.Telemetry;
using log4net.Filter;
using Resource = Cyverex.PolicyManager.Resource;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Runs configuration DB upgrades and prepares sessions, caches, planner and services
        /// </summary>
        private void RunServicePreparation()
        {
            // Each upgrade step is gated by a flag read through the null-conditional operator, so
            // a null _dbManager compares unequal to true and the step is skipped. When the flag is
            // true the manager is known to be non-null, which is why the call uses plain member
            // access. Steps run once each, in the order written.
            if (_dbManager?.MigrateRHDB == true)
                _dbManager.MigrateRHtoNewDB();

            if (_dbManager?.MigratePasswords == true)
                _dbManager.MigratePasswordDb();

            // Runs on every start, with no flag; a null manager makes it a no-op.
            _dbManager?.CheckIsDBMoved();

            if (_dbManager?.UpdateSSRoleName == true)
                _dbManager.DoUpdateSsRoleName();

            if (_dbManager?.UpgradeToNewWebRolesFormat == true)
                _dbManager.DoUpgradeToNewWebRolesFormat();

            if (_dbManager?.UpgradeOtherPropertiestoAttrPolicy == true)
                _dbManager.DoMigrationOtherProptoAttrPolicy();

            if (_dbManager?.UpgradeNotificationLimit == true)
                _dbManager.DoUpgradeNotificationLimit();

            if (_dbManager?.UpgradeTicketSettings == true)
                _dbManager.DoUpgradeTicket();

            if (_dbManager?.UpgradeComputerColumnsSettings == true)
                _dbManager.DoUpgradeComputerColumnsSettings();

            if (_dbManager?.UpgradeOffice365Rules == true)
                _dbManager.DoUpgradeOffice365Rules();

            if (_dbManager?.UpgradeChHistIndex == true)
            {
                // The index upgrade always runs when its flag is set; the extra change-history
                // flag is added only when this database's replication role is Publisher.
                _dbManager.DoUpgradeChHistIndexes();
                if (_dbManager.GetReplicationRole() == ReplicationRoleEnum.Publisher)
                    _dbManager.DoAddChangeHistoryUpgradeFlag();
            }

            if (_dbManager?.UpgradeTeamsWebQuery == true)
                _dbManager.DoUpgradeTeamsWebQuery();

            if (_dbManager?.UpgradeSuspendDefaultOptions == true)
                _dbManager.DoUpgradeSuspendDefaultOptions();

            if (_dbManager?.UpgradeADUsersLicenseRules == true)
                _dbManager.DoUpgradeADUsersWithO365License();

            if (_dbManager?.UpgradeExcludeSharedMbxLicenseRules == true)
                _dbManager.DoUpgradeExcludeSharedMbxO365License();

            if (_dbManager?.UpgradeCertifyRule == true)
                _dbManager.DoUpgradeCertify();

            if (_dbManager?.UpgradeNewDistributionGroupRule == true)
                _dbManager.DoUpgradeNewDistributionGroup();

            if (_dbManager?.UpgradeOffice365MailboxSharedRule == true)
                _dbManager.DoUpgradeOffice365MailboxShared();

            if (_dbManager?.UpgradeClearEmptySetting == true)
                _dbManager.DoUpgradeClearEmptySetting();

            if (_dbManager?.UpgradeOffice365RulesAddAlternateEmail == true)
                _dbManager.DoUpgradeOffice365RulesAddAlternateEmail();

            if (_dbManager?.UpgradeRulesMaxNumMembers == true)
                _dbManager.DoUpgradeRulesMaxNumMembers();

            if (_dbManager?.UpgradeRulesClutter == true)
                _dbManager.DoUpgradeRulesClutter();

            if (_dbManager?.UpgradeRuleNewSharedMailbox == true)
                _dbManager.DoUpgradeRuleNewSharedMailbox();

            if (_dbManager?.UpgradeRemoveOffice365Usage == true)
                _dbManager.DoUpgradeOffice365Usage();

            if (_dbManager?.UpgradeOffice365LicensingChangeDetection == true)
                _dbManager.DoUpgradeOffice365LicensingChangeDetection();

            if (_dbManager?.UpgradeO365EnableModernAuthentication == true)
                _dbManager.DoUpgradeO365EnableModernAuthentication();

            if (_dbManager?.UpgradeO365Usage == true)
                _dbManager.DoUpgradeO365AnalyticsCollection();

            if (_dbManager?.UpgradeADGroupsCertificationReview == true)
                _dbManager.DoUpgradeADGroupsCertificationReview();

            if (_dbManager?.UpgradeLimitNumberEmailsSentPerMinute == true)
                _dbManager.DoUpgradeLimitNumberEmailsSentPerMinute();

            if (_dbManager?.UpgradeArchivedTeams == true)
                _dbManager.DoUpgradeArchivedTeams();

            if (_dbManager?.UpgradeLastPostingActivityCalculation == true)
                _dbManager.DoUpgradeLastPostingActivityCalculation();

            if (_dbManager?.UpgradeRulesSuspendOperationStatus == true)
                _dbManager.DoUpgradeRulesSuspendOperationStatus();

            if (_dbManager?.UpgradeMaintainPrivateChannelOwnership == true)
                _dbManager.DoUpgradeMaintainPrivateChannelOwnership();

            if (_dbManager?.UpgradeTeamsCertificationReview == true)
                _dbManager.DoUpgradeTeamsCertificationReview();

            if (_dbManager?.UpgradeMicrosoftTeamsChannels == true)
                _dbManager.DoUpgradeMicrosoftTeamsChannels();

            if (_dbManager?.UpgradeADGroupsCertificationReview2 == true)
                _dbManager.DoUpgradeADGroupsCertificationReview2();

            if (_dbManager?.UpgradeRoles == true)
                _dbManager.DoUpgradeRoles();

            if (_dbManager?.UpgradeGetFormatDataWorkaround == true)
                _dbManager.DoUpgradeGetFormatDataWorkaround();

            if (_dbManager?.UpgradeOneDrivePostCreationTasks == true)
                _dbManager.DoUpgradeOneDrivePostCreationTasks();

            if (_dbManager?.UpgradeNewDistributionGroup731 == true)
                _dbManager.DoUpgradeNewDistributionGroup731();

            // The value returned here is passed to DoUpgradeAdminUnits and ValidateAdminUnits
            // below, so both receive the same list even though RefreshExtensions reloads modules
            // between those two calls.
            var modules = GetModules();

            if (_dbManager?.UpgradeADUsersSetProxyAddresses731 == true)
                _dbManager.DoUpgradeADUsersSetProxyAddresses731();

            if (_dbManager?.UpgradeUpgradeO365RecycleBinWebQuery731 == true)
                _dbManager.DoUpgradeO365RecycleBinWebQuery731();

            if (_dbManager?.UpgradeMailboxPostCreationBodyText == true)
                _dbManager.DoUpgradeMailBodyMailboxPostCreation();

            if (_dbManager?.UpgradeGroupColumnsSettings800 == true)
                _dbManager.DoUpgradeGroupColumnsSettings800();

            if (_dbManager?.UpgradeJoinGroups800 == true)
                _dbManager.DoUpgradeJoinGroups800();

            if (_dbManager?.UpgradeApproveReject800 == true)
                _dbManager.DoUpgradeApproveReject800();

            if (_dbManager?.UpgradeRestrictedGroups800 == true)
                _dbManager.DoUpgradeRestrictedGroups800();

            if (_dbManager?.UpgradeAdminUnits == true)
                _dbManager.DoUpgradeAdminUnits(modules);

            if (_dbManager?.UpgradeADUsersHybridInactive == true)
                _dbManager.DoUpgradeADUsersHybridInactive();

            if (_dbManager?.UpgradeOffice365UsersandGuestsInactive == true)
                _dbManager.DoUpgradeOffice365UsersandGuestsInactive();

            if (_dbManager?.UpgradePropertiesToDisplayLicenses == true)
                _dbManager.DoUpgradePropertiesToDisplayLicenses();

            if (_dbManager?.UpgradeLegacyMFA820 == true)
                _dbManager.DoUpgradeLegacyMFA();

            if (_dbManager?.UpgradeADUsersTeamsDirectRoutingAssignment == true)
                _dbManager.DoUpgradeADUsersTeamsDirectRoutingAssignment();

            if (_dbManager?.UpgradeRulesRemoveFormServerFormCredentials == true)
                _dbManager.DoUpgradeRulesRemoveFormServerFormCredentials();

            if (_dbManager?.UpgradeSelfServicePasswordSelfServiceEnrollmentDetails840 == true)
                _dbManager.DoUpgradeSelfServicePasswordSelfServiceEnrollmentDetails840();

            if (_dbManager?.UpgradeEnableCloneUserCloudGroup923 == true)
                _dbManager.DoUpgradeEnableCloneUserCloudGroup923();

            // Reloads extensions, repairs predefined rules, deletes listed deprecated rules and
            // recomputes license status. Upgrades placed after this call therefore run against
            // that refreshed state.
            RefreshExtensions();

            // The second argument is passed as false; the result is not used here.
            _dbManager?.ValidateAdminUnits(modules, false);

            if (_dbManager?.UpgradeDoSSRename == true)
                _dbManager.DoSSRename();

            if (_dbManager?.UpgradeDoLicenseGraphRule == true)
                _dbManager.DoUpgradeDoLicenseGraphRule();

            LogMainInfo();

            if (_dbManager?.EnableLicenseCheckRule == true)
                _dbManager.EnableLicenseCheckRuleAction();

            // The stored configuration version is updated after the upgrades above and before the
            // ones that follow.
            _dbManager?.UpdateConfigDBVesionIfItOld();

            if (_dbManager?.UpgradePrepareMultiForestData == true)
                _dbManager.DoUpgradePrepareMultiForestData();

            if (_dbManager?.UpgradeDefaultLicenseOptimization923 == true)
                _dbManager.DoUpgradeDefaultLicenseOptimization923();

            if (_dbManager?.UpgradeRemoveParamsFromWebQuery840 == true)
                _dbManager.DoUpgradeRemoveParamsFromWebQuery840();

            if (_dbManager?.UpgradeGuestUsers930 == true)
                _dbManager.DoUpgradeGuestUsers930();

            if (_dbManager?.UpgradeValidateOffice365UsersValidateLicense930 == true)
                _dbManager.DoUpgradeValidateOffice365UsersValidateLicense930();

            if (_dbManager?.UpgradeSkypeUsersOnline930 == true)
                _dbManager.DoUpgradeSkypeUsersOnline930();

            if (_dbManager?.UpgradeUseLegacyEXOCommands940 == true)
                _dbManager.DoUpgradeUseLegacyEXOXommands940();

            if (_dbManager?.UpgradMsolRulesInplaceupgrade940 == true)
                _dbManager.DoUpgradMsolRulesInplaceupgrade940();

            if (_dbManager?.UpgradEmailSettings1010 == true)
                _dbManager.DoUpgradeEmailSettings1010();

            // The generic session loads only the utilities extension. It is assigned to
            // _scopegenSession before PrepareSession, so the object stays in place even when
            // preparation throws.
            PolicyManagerWindowsService.GetLog().Trace("Init Generic PS Session");

            _scopegenSession = new PSGenericSession()
            {
                DbManager = DbManager,
                RuleManagerInstance = this
            };

            try
            {
                var si = new InitSessionInfo
                {
                    ListOfExtension = new List<string>(new[] { "PM.Ext.Utils" }),
                    SessionFlags = SessionFlagsEnum.None
                };

                // Exceptions from preparing the session or running the cleanup script fall to the
                // catch below, and start-up continues without the cleanup.
                _scopegenSession.PrepareSession(si);

                PolicyManagerWindowsService.GetLog().Trace("Clear All Office 365 sessions if opened");
                // Runs the cleanup command once on the shared PowerShell instance. Clearing
                // Commands afterwards stops the next caller of GetPowerShell from running the same
                // script again.
                _scopegenSession.GetPowerShell().AddScript("CloseAllOpenedOffice365Sessions").Invoke();
                _scopegenSession.GetPowerShell().Commands.Clear();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "Generic PS Session");
            }
            // Logged on both paths, including after a caught failure.
            PolicyManagerWindowsService.GetLog().Trace("Generic PS Session was created.");

            // Loads working data before the PowerShell version check and the planner hook-up that
            // follow.
            PrepareWorkingData(true);

            // A null major version, or one below RequirePSVersion, marks the host as wrong. For
            // example, if the requirement were 5, a host reporting 4 sets PsWrongVersion to true.
            // Start-up is not stopped; only the flag is set.
            var psVersion = CPSHost.GetPSMajorVersion();
            if (psVersion == null || psVersion < RequirePSVersion)
                PsWrongVersion = true;

            // Subscribed before UpdatePlanner and before the planning thread starts, so schedule
            // events fired from then on reach ExecutePolicyRule.
            _planner.ExecutionScheduleEvent += ExecutePolicyRule;

            // The rule list is read once here. It is used later only to look up the archive rule.
            var rules = GetRulesList(true);
            if (_dbManager != null)
            {
                // The returned dictionary maps extension names to booleans. If any value is true,
                // the flag below is set and the loop stops at the first hit. An empty dictionary
                // leaves the flag false, so no sessions are started and the archive rule is not
                // run.
                var moduleStatus = _dbManager.GetExtDisabledStatus();

                bool isNeedSessInit = false;
                foreach (var ext in moduleStatus)
                {
                    if (ext.Value)
                    {
                        isNeedSessInit = true;
                        break;
                    }
                }

                if (isNeedSessInit)
                {
                    // Called at most once per start-up, only when the check above found a true
                    // entry.
                    _psSessionManager.PrepareStartSessions();
                }

                try
                {
                    // The indexer throws when the key is absent; that exception is caught by the
                    // outer handler and logged under the cache tag. The inner catch handles
                    // failures of the browse call itself.
                    if(moduleStatus["PM.Ext.AD"])
                    {
                        try
                        {
                            // Browses from an empty root in the all-objects-with-domains mode. The
                            // result is discarded, so the call is made for its side effects.
                            BrowseADContainers(String.Empty, OUBroserModeEnum.AllObjectWithDomains);
                        }
                        catch (Exception xe)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(xe, "Generic PS Session");
                        }
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[Init DC-MAP cache]");
                }

                try
                {
                    if (moduleStatus["Office365Ext"])
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[Grant Consent cache]>>");
                        // Init cache of CanPMToBeGivenConsent 
                        bool canbeconsent;
                        // The out value is ignored; only the call matters here. An absent
                        // dictionary key throws before the call and is logged by the catch below.
                        GetAdminConsentInfo(this,out canbeconsent);
                        PolicyManagerWindowsService.GetLog().Trace("[Grant Consent cache]<<");

                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[Grant Consent cache]");
                }

                try
                {
                    // Initialized before telemetry because TelemetryManager reads
                    // PublicApiManager.TelemetryGraphPort. A failure here is logged and telemetry
                    // initialization is still attempted.
                    PublicApiManager.Initialize(DbManager, this);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[Public API initialize]");
                }

                try
                {
                    // The token service gets authority and issuer through null-conditional access.
                    // If LocalhostServer.Configuration is null, both are passed as null rather
                    // than throwing here.
                    TelemetryManager.Initialize(PublicApiManager.TelemetryGraphPort,
                        new AuthTokenService(LocalhostServer.Configuration?.Authority,
                            LocalhostServer.Configuration?.Issuer,
                            LocalhostServer.SigningKey));
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[Telemetry initialize]");
                }
                
                // Set under SyncObj so other code that reads the flag under the same lock sees it.
                // It is set only inside this block, so it stays unset when _dbManager is null.
                lock(SyncObj)
                    _serviesInitialized = true;

                // The planner is refreshed only after the service flag is set and the
                // ExecutePolicyRule handler is attached.
                UpdatePlanner();

                //  Execute Archive rule (if exists) on start of service
                if (isNeedSessInit)
                {
                    // Looks up the archive rule by its shared id. When the list has no such rule,
                    // sr is null and nothing runs.
                    var sr = rules.Find(o => { return o.RuleId == SharedGuids.ArchiveRule; });

                    // The operation context is read before the null check, so it is fetched even
                    // when no archive rule exists.
                    var executionOperationContext = ExecutionOperationContext.GetExecutionOperationContext();

                    if (sr != null)
                    {
                        // The task carries the Archive flag and a fixed tag so its run can be told
                        // apart from scheduled runs. It is handed straight to ExecutePolicyRule
                        // rather than to the planner.
                        var special_task = new PolicyTask(sr, true, Resource.Initiator_PolicyService)
                        {
                            ExecutionContext = new RuleExecutionContext()
                            {
                                Flags = ExecutionFlagsEnum.Archive,
                                Tag = "ArchiveRuleOnStart"
                            },
                            ExecutionOpContext = executionOperationContext
                        };
                        ExecutePolicyRule(special_task);
                    }
                }
            }

            // Reached whether or not _dbManager was null; in the null case every block above was
            // skipped.
            PolicyManagerWindowsService.GetLog().Trace("[Init Complete]");

            // The planning thread starts last and receives this instance, so planned execution
            // begins only after upgrades, sessions and caches are in place.
            _executionPlanningManagerThread.Start(this);
        }

        /// <summary>
        /// Close ADHelperSession
        /// </summary>
        public void ClearADHelperSession()
        {
            // Uses the same lock as GetADHelperSession, so clearing cannot interleave with lazy
            // creation. After the session is disposed and nulled, the next Get call builds a new
            // one. The OU browser cache info is dropped even when no session existed.
            lock (this)
            {
                if (_adHelperSession != null)
                {
                    _adHelperSession.Dispose();
                    _adHelperSession = null;
                }
                _ouBrowserCacheInfo = null;
            }
        }


        /// <summary>
        /// Get/Create ADHelperSession 
        /// </summary>
        /// <returns></returns>
        private PSGenericSession GetADHelperSession()
        {
            // Lazily creates one helper session and caches it in _adHelperSession, which every
            // later caller shares until ClearADHelperSession is called.
            PolicyManagerWindowsService.GetLog().Trace("GetADHelperSession>>");
            lock (this)
            {
                if (_adHelperSession != null)
                    return _adHelperSession;

                // The session is stored before PrepareSession runs. If preparation throws, the
                // exception is logged and the same partly prepared object is returned now and on
                // later calls until it is cleared.
                _adHelperSession = new PSGenericSession()
                {
                    DbManager = DbManager,
                    RuleManagerInstance = this
                };

                try
                {
                    // Unlike the generic session, this one loads the AD extension together with
                    // the utilities extension.
                    var si = new InitSessionInfo
                    {
                        ListOfExtension = new List<string>(new string[] { "PM.Ext.AD" , "PM.Ext.Utils" }),
                        SessionFlags = SessionFlagsEnum.None
                    };

                    _adHelperSession.PrepareSession(si);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "GetADHelperSession | Generic PS Session");
                }
               
                return _adHelperSession;
            }
        }

        // Sometimes mixed rules dubled e.g. user rules from two templates
        private void FixUserPredefinedRules()
        {
            // For each predefined user rule id found among the stored rules, only a rule with an
            // empty SourceTemplateRuleId is changed. It gets the template id mapped to its id, has
            // UpgradeCode zeroed when it has a web form, and is saved back as XML. Rules that
            // already carry a template id are left alone, so repeated runs write nothing. A null
            // or empty rule list does nothing.
            var rules = _dbManager.GetRulesObj();
            if (rules != null && rules.Count > 0)
            {
                foreach (var id in SharedGuids.PredefinedUserRules.Keys)
                {
                    var rule = rules.Find(z => z.RuleId == id);
                    if (rule != null)
                    {
                        if (rule.SourceTemplateRuleId == Guid.Empty)
                        {
                            // The cast throws if the stored rule is not a PSQueryPolicyRule.
                            // Inside RefreshExtensions that exception is caught and also skips
                            // branch creation and the deprecated-rule cleanup.
                            var psr = (PSQueryPolicyRule)rule;
                            psr.SourceTemplateRuleId = SharedGuids.PredefinedUserRules[id];
                            // clean up not important secret...
                            if (psr.WebFormDefinition != null)
                            {
                                psr.WebFormDefinition.UpgradeCode = 0;
                            }
                            _dbManager.UpdateRule(psr.RuleId.ToString(), psr.ToXml(false));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reload Extensions from modules and update policies with extensions branches. 
        /// </summary>
        public void RefreshExtensions()
        {
            lock (SyncObj)
            {
                // The loader's flag is cleared before GetModules, and the extension list is then
                // read from _dicModules rather than from the call's return value.
                _modulesLoader.ClearLoadedFlag();
                GetModules();
                var extensions = _dicModules.Values.ToList();
                // Extension settings and disabled status are initialized from the same list. The
                // disabled-status map is the one RunServicePreparation later reads through
                // GetExtDisabledStatus.
                _dbManager.InitExtSettings(extensions);
                _dbManager.InitExtDisabledStatus(extensions);

                // Holds the db manager's monitor while rules are rewritten and deleted. Locks are
                // taken in the order SyncObj, then _dbManager, then LockCacheSqlPicker.
                lock (_dbManager)
                {
                    try
                    {
                        FixUserPredefinedRules();
                        CreateBrFromExtensions();

                        // The event log entry is written once. The flag is then cleared, so later
                        // refreshes do not repeat it.
                        if (_dbManager.IsFirstUpgrade)
                        {
                            PolicyManagerWindowsService.WriteEventLog(
                                "Configuration DB upgrade finished.",
                                6224, EventLogEntryType.Information);
                            _dbManager.IsFirstUpgrade = false;
                        }
                        
                        
                        // Rules are read again here so the deprecated-rule check sees the changes
                        // made by the two steps above. Each listed id is deleted only if it is
                        // present.
                        var rules = _dbManager.GetRulesObj();
                        
                        foreach (var todel in DepricatedRulesToDelete.RulesList)
                        {
                            if (rules.Find(x => x.RuleId == todel) != null)
                                _dbManager.DeleteRule(todel.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception aborts the rest of this block, but license info and the
                        // SQL picker cache are still processed below.
                        PolicyManagerWindowsService.GetLog().Trace(ex, "RefreshExtensions-CreateBrFromExtensions:");
                    }
                }

                try
                {
                    // Runs under SyncObj, which UpdateLicenseInfo takes again. Monitor locks are
                    // reentrant, so the same thread does not block itself.
                    UpdateLicenseInfo();
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "RefreshExtensions-CreateBrFromExtensions:");
                }

                lock (LockCacheSqlPicker)
                {
                    // The picker cache is cleared after every refresh, so later lookups rebuild it
                    // against the reloaded extensions.
                    LockCacheSqlPickerCache.Clear();
                }
            }
        }

        private bool HasValidLicense(string name)
        {
            // A name with no status entry returns false, as does an entry whose Valid is false.
            // The lookup happens under SyncObj so it never reads the map while UpdateLicenseInfo
            // is rebuilding it.
            lock (SyncObj)
            {
                if (LicensesStatus.ContainsKey(name) && LicensesStatus[name].Valid)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Enterprise counts as valid when either of the two suite license names has a valid
        /// status.
        /// </summary>
        public bool HasValidEnterpriseLicense() => HasValidLicense("Cyverex Software | Administrator | Enterprise") || HasValidLicense("Daltator | Manage Protect Suite");
        public bool HasValidEssentialsLicense() => HasValidLicense("Daltator Administrator | On-Prem Essentials");
        /// <summary>
        /// The remaining helpers look up a single extension id, which must match the id
        /// UpdateLicenseInfo stores for that extension.
        /// </summary>
        public bool HasValidOffice365License() => HasValidLicense("Office365Ext");
        public bool HasValidExchangeLicense() => HasValidLicense("PM.Ext.ExchangeOnPrem");
        public bool HasValidHybridLicense() => HasValidLicense("PM.Ext.MSHybrid");
        public bool HasValidADLicense() => HasValidLicense("PM.Ext.AD");
        public bool HasValidUtilsLicense() => HasValidLicense("PM.Ext.Utils");
        public bool HasValidDataAccessLicense(PolicyRule pr) => HasValidLicense("Cyverex Software | Administrator | DataAccess");

        public void UpdateLicenseInfo()
        {
            lock (SyncObj)
            {
                // The map is cleared first, so licenses that are no longer present do not survive.
                // Readers are held off by SyncObj until the rebuild ends.
                _licensesStatus.Clear();

                var licenses = _dbManager.GetLicensesData();
                // If modules still cannot be loaded, the method returns with the map empty, and
                // every HasValid check then returns false.
                if (_dicModules == null)
                    _dicModules = _modulesLoader.GetModules();
                if (_dicModules == null)
                    return;

                // Special licenses are checked against the product major version of the running
                // assembly, while extension licenses use the adaptive version parsed below.
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                int? version = fileVersionInfo.ProductMajorPart;

                //  special logic for special licenses
                bool hasBoth = false;
                // A special license is checked only when one is stored. hasBoth becomes true when
                // either of the two suite licenses verifies as valid; it does not need both.
                foreach (var sl in SpecialLicenses)
                {
                    if (licenses.ContainsKey(sl))
                    {
                        LicenseData ld = licenses[sl];
                        if (ld != null)
                        {
                            try
                            {
                                var checkresult = (new LicenseValidator()).VerifyLicense(ld, version.Value, sl);
                                var checkmessages = LicenseValidator.GetMessages(checkresult);
                                var resmsg = (checkmessages is { } && checkresult.Expired) ? Resource.Error_LicenseExpired : checkmessages.Title;
                                // An expiration equal to this fixed sentinel string clears the
                                // message, while validity still comes from the check result.
                                if (string.Compare(ld.Expiration, "1600-01-01", StringComparison.Ordinal) == 0)
                                {
                                    resmsg = string.Empty;
                                }
                                // Valid requires the check to pass, freeware mode to be off and
                                // the license not to be expired. A failure in the validator is
                                // logged and leaves no entry for that name.
                                _licensesStatus[sl] = new LicenseStatus { LicenseDatas = ld, Valid = checkresult.IsValid && !checkresult.IsFreeWareMode && !checkresult.Expired, LicenseMessage = resmsg, FreeWareMode = checkresult.IsFreeWareMode };

                                if (_licensesStatus[sl].Valid)
                                {
                                    if (sl == "Cyverex Software | Administrator | Enterprise" || sl == "Daltator | Manage Protect Suite")
                                    {
                                        hasBoth = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateLicenseInfo");
                            }
                        }
                    }
                }

                foreach (var extension in _dicModules.Values)
                {
                    string name = extension.Id;
                    // A second license id is built for group settings by appending a suffix, for
                    // example "PM.Ext.AD" becomes "PM.Ext.AD-DG".
                    string dgname = $"{extension.Id}-DG";
                    // extension version (extention number/version) is related to Cyverex Software | Administrator | Adaptive license version 
                    int adptivever = 1;

                    // The adaptive version comes from the part before the first dot. "3.2" gives
                    // 3, and "7" with no dot gives 7. Text that does not parse, or ".5" whose
                    // first part is empty, throws; the exception is logged and the value stays 1,
                    // as it does for a blank version.
                    if (!string.IsNullOrWhiteSpace(extension.Version))
                    {
                        try
                        {
                            if (extension.Version.Contains('.'))
                            {
                                var parts = extension.Version.Split('.');
                                if (parts.Any())
                                {
                                    adptivever = Convert.ToInt32(parts[0]);
                                }
                            }
                            else
                            {
                                adptivever = Convert.ToInt32(extension.Version);
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateLicenseInfo");
                        }
                    }

                    // Only extensions whose licensing mode equals "enforce", ignoring case, get a
                    // status entry. All others get none, so HasValidLicense returns false for
                    // them.
                    if(extension.Licensing != null && !string.IsNullOrWhiteSpace(extension.Licensing.Mode) && 
                       string.Compare(extension.Licensing.Mode, "enforce", StringComparison.OrdinalIgnoreCase) == 0 )
                    {
                        LicenseData ld = null;
                        if (licenses.ContainsKey(name))
                        {
                            ld = licenses[name];
                        }
                        else
                        {
                            // With no stored license, a trial or no-trial license is generated for
                            // this id. It is stamped with an MD5 hash of its source string's ASCII
                            // bytes and its Key is cleared. It is then saved, so the next call
                            // finds it among the stored licenses instead of generating another.
                            ld = extension.NoTrial ? LicenseValidator.GetNoTLicense(null, name, adptivever) : LicenseValidator.GetTLicense(null, name, adptivever);
                            
                            var hsource = ld.GetSrcHashCode();
                            var md5 = new MD5CryptoServiceProvider();
                            var bytes = new ASCIIEncoding().GetBytes(hsource);
                            var hash = md5.ComputeHash(bytes, 0, bytes.Length);
                            ld.TrialHash = hash;
                            ld.Key = null;
                            _dbManager.SaveLicense(name, ld);
                        }

                        try
                        {
                            var checkresult = (new LicenseValidator()).VerifyLicense(ld, adptivever, name);
                            var checkmessages = LicenseValidator.GetMessages(checkresult);
                            var resmsg = (checkmessages is { } && checkresult.Expired) ? Resource.Error_LicenseExpired : checkmessages.Title;
                            if (string.Compare(ld.Expiration, "1600-01-01", StringComparison.Ordinal) == 0)
                            {
                                resmsg = string.Empty;
                            }

                            // When a suite license is valid, the message is blanked for
                            // non-special extensions that allow trials; the Valid result is
                            // unchanged.
                            if (!SpecialLicenses.Contains(name) && hasBoth && !extension.NoTrial)
                            {
                                resmsg = string.Empty;
                            }

                            _licensesStatus[name] = new LicenseStatus {
                                LicenseDatas = ld,
                                Valid = checkresult.IsValid && !checkresult.IsFreeWareMode && !checkresult.Expired,
                                LicenseMessage = resmsg, FreeWareMode = checkresult.IsFreeWareMode
                            };
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateLicenseInfo");
                            // Skips the group license for this extension when its own check threw.
                            continue;
                        }

                        // The group license follows the same path as the extension license: a
                        // stored or generated license, then verification and a status entry under
                        // the suffixed id.
                        if (extension.GroupSettingsDefinition != null)
                        {
                            LicenseData groupld = null;
                            if (licenses.ContainsKey(dgname))
                            {
                                groupld = licenses[dgname];
                            }
                            else
                            {
                                groupld = extension.NoTrial
                                    ? LicenseValidator.GetNoTLicense(null, dgname, adptivever)
                                    : LicenseValidator.GetTLicense(null, dgname, adptivever);

                                var hsource = groupld.GetSrcHashCode();
                                var md5 = new MD5CryptoServiceProvider();
                                var bytes = new ASCIIEncoding().GetBytes(hsource);
                                var hash = md5.ComputeHash(bytes, 0, bytes.Length);
                                groupld.TrialHash = hash;
                                groupld.Key = null;
                                _dbManager.SaveLicense(dgname, groupld);
                            }

                            try
                            {
                                var groupcheckresult = (new LicenseValidator()).VerifyLicense(groupld, adptivever, dgname);
                                var groupcheckmessages = LicenseValidator.GetMessages(groupcheckresult);
                                var resmsg = (groupcheckmessages is { } && groupcheckresult.Expired) ? Resource.Error_LicenseExpired : groupcheckmessages.Title;
                                if (string.Compare(ld.Expiration, "1600-01-01", StringComparison.Ordinal) == 0)
                                {
                                    resmsg = string.Empty;
                                }

                                if (!SpecialLicenses.Contains(name) && hasBoth && !extension.NoTrial)
                                {
                                    resmsg = string.Empty;
                                }

                                _licensesStatus[dgname] = new LicenseStatus
                                {
                                    LicenseDatas = groupld,
                                    Valid = groupcheckresult.IsValid && !groupcheckresult.IsFreeWareMode && !groupcheckresult.Expired,
                                    LicenseMessage = resmsg,
                                    FreeWareMode = groupcheckresult.IsFreeWareMode
                                };
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateLicenseInfo");
                            }
                        }
                    }
                }
                
                // much proper to check licenses when "accepting" but this change is not covert more restrictions for 
                // extensions already existing for same checks (so just one check seems covers all)! 
                foreach (var kvp in _licensesStatus)
                {
                    // After every status is built, any entry whose key bytes equal a prohibited
                    // key element for element is forced invalid, marked freeware and given a fixed
                    // message. Entries with a null Key, such as generated trial licenses, never
                    // match. Only entry values change, so the loop over the dictionary stays
                    // valid.
                    foreach (var prohibited in ProhibitedKeys)
                    {
                        if (kvp.Value != null && kvp.Value.LicenseDatas != null && kvp.Value.LicenseDatas.Key != null
                            && prohibited.SequenceEqual(kvp.Value.LicenseDatas.Key))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Prohibited license was found.");
                            kvp.Value.Valid = false;
                            kvp.Value.LicenseMessage = "Invalid license";
                            kvp.Value.FreeWareMode = true;
                        }
                    }
                }
            }
        }
    }
}
