using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The console window's view of the signed-in user and the service: the user's roles and the extensions they
    /// may use, the connection, the extensions' licences and warnings, the debug log state, and the commands that
    /// refresh the tree from the service.
    /// </summary>
    public partial class ConfigWindowViewModel
    {
        private UserResourcesAccessList _resourcesAccessList;
        private List<LicenseExtensionInfo> _extLicenses;
        private bool _debugLogEnabled;

        /// <summary>
        /// The tree is filled on the calling thread (true) instead of through the UI dispatcher.
        /// </summary>
        public bool SyncMode { get; set; }

        /// <summary>What the signed-in user may reach (roles, extensions, rules), read once from the service.</summary>
        public UserResourcesAccessList ResourcesAccessList
        {
            get
            {
                if (_resourcesAccessList == null)
                {
                    _resourcesAccessList = CommunicationManager.GetResourcesAccessList() ?? new UserResourcesAccessList
                    {
                        RoleType = RoleTypeEnum.NoRoles,
                        AllowedExtensions = new List<string>(),
                        AllowedRules = new List<Guid>()
                    };
                }
                return _resourcesAccessList;
            }
        }

        private bool HasRole(RoleTypeEnum role)
        {
            return (ResourcesAccessList.RoleType & role) != 0;
        }

        public bool IsGlobalAdmin()
        {
            return HasRole(RoleTypeEnum.GlobalAdmin | RoleTypeEnum.GlobalAdminInstall);
        }

        /// <summary>Global administrators and administrators: every extension is theirs.</summary>
        public bool IsAdminstratorsRole()
        {
            return IsGlobalAdmin() || HasRole(RoleTypeEnum.Administrator);
        }

        private bool IsConsoleAdminstrator()
        {
            return IsAdminstratorsRole();
        }

        private bool IsDGAdminstrator()
        {
            return HasRole(RoleTypeEnum.DGAdministrator);
        }

        /// <summary>The console talks to the service on this machine.</summary>
        public static bool IsLocalServiceConnection()
        {
            CommunicationMgr cm = CommunicationMgr.GetCommunicationManager();
            if (cm.ConnectionType == EndpointType.NetPipe)
            {
                return true;
            }
            string server = (cm.ServerName ?? string.Empty).Trim();
            return server.Length == 0 || server == "." || server == "127.0.0.1" || server == "::1"
                || string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When the user last opened the execution history (round-trip time, empty if never): the service counts
        /// the rule errors since then.
        /// </summary>
        public static string GetLastExecutionHistoryVisit()
        {
            return Properties.Settings.Default.LastExecutionHistoryVisit ?? string.Empty;
        }

        /// <summary>The selected rule is a web query of the Microsoft 365 extension.</summary>
        public bool IsOfficeWebQuery
        {
            get
            {
                return SelItem is PSQueryPolicy policy && policy.BaseRule != null
                    && string.Equals(policy.BaseRule.SourceExtId, AllExts.Microsoft365, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>The service's debug log is on (shown by the window).</summary>
        public bool DebugLogEnabled
        {
            get { return _debugLogEnabled; }
        }

        public void UpdateDebugLogEnabledInformation()
        {
            DebugLogResult result = CommunicationManager.IsDebugLogEnabled();
            _debugLogEnabled = result != null && result.IsEnabled;
            Notify(nameof(DebugLogEnabled));
        }

        /// <summary>Reads the service's configuration warnings into the warning banner.</summary>
        public void CheckWarrnings()
        {
            WarningString = CommunicationManager.CheckWarrnings();
            Notify(nameof(WarningString), nameof(ShowWarrning));
        }

        /// <summary>Reads the rules, groups and admin units again into the console's caches.</summary>
        public void UpdateNodeCache()
        {
            RootNode.GetAllRulesCache(CommunicationManager);
            RootNode.GetAllGroupsCache(CommunicationManager);
            RootNode.GetAllAdminUnitsCache(CommunicationManager);
        }

        private List<LicenseExtensionInfo> GetExtLicenses(bool reload)
        {
            if (reload || _extLicenses == null)
            {
                _extLicenses = CommunicationManager.GetExtLicensesInfo() ?? new List<LicenseExtensionInfo>();
            }
            return _extLicenses;
        }

        private static bool IsPaidLicense(LicenseExtensionInfo info)
        {
            return info.Valid && !info.FreeWareMode
                && !string.Equals(info.LicenseType, Cyverex.License.LicenseType.Trial.ToString(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(info.LicenseType, Cyverex.License.LicenseType.Freeware.ToString(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(info.LicenseType, Cyverex.License.LicenseType.Unknown.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Some extension holds a valid licence that is neither a trial nor the free edition (reload reads the licences again).</summary>
        public bool HasLicensedModules(bool reload = true)
        {
            return GetExtLicenses(reload).Any(IsPaidLicense);
        }

        /// <summary>The extension (any extension when extId is empty) holds a valid licence other than a trial.</summary>
        public bool HasNotOnlyTrialModules(string extId)
        {
            return GetExtLicenses(false).Any(l => (string.IsNullOrWhiteSpace(extId) || string.Equals(l.ExtId, extId, StringComparison.OrdinalIgnoreCase))
                && l.Valid && !string.Equals(l.LicenseType, Cyverex.License.LicenseType.Trial.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The service runs as the free edition.</summary>
        public bool FreeWareModeGoes()
        {
            return CommunicationManager.IsFreewareMode();
        }

        /// <summary>Creates the rule the new rule wizard describes (from its template) and selects it in the tree.</summary>
        public void CreateBRule(NewRuleWizardViewModel nvm, PSQueryPolicy source)
        {
            List<PSQueryPolicyRule> rules = RootNode.GetAllRulesCache(CommunicationManager);
            PSQueryPolicyRule template = rules.Find(r => r.RuleId == nvm.SelectedRuleId);
            PSQueryPolicyRule afterTemplate = nvm.IsAfterTemplateEnabled && !nvm.IgnoreAfterTemplate ? rules.Find(r => r.RuleId == nvm.AfterRuleId) : null;
            var labels = new List<string>();
            if (!string.IsNullOrWhiteSpace(nvm.ResultLabel))
            {
                labels.Add(nvm.ResultLabel);
            }
            Guid ruleId;
            bool created = template == null || nvm.CreateEmptyRule
                ? CommunicationManager.AddPolicyRule(nvm.ResultLabel, out ruleId)
                : CommunicationManager.AddPolicyRule(template, afterTemplate, nvm.RuleName, nvm.RuleDescription, labels, nvm.RelatedRulesToRun, out ruleId);
            if (created)
            {
                RootNode.ClearRulesCache();
                FillBuissnessRules(ruleId);
            }
        }

        /// <summary>The rules of an admin unit (or of all admin units under the rules node) may be changed together.</summary>
        private bool CaShowCopyFolderCommand()
        {
            return (SelItem is WQAdminUnit || SelItem is BusinessRules) && !IsBusyEx();
        }

        /// <summary>A new rule may be added from the top menu while the window is idle.</summary>
        private bool CanNewReportFilesCommanddTopMenu()
        {
            return !IsBusyEx();
        }

        /// <summary>
        /// The top menu's new alert. Nothing in the sources says what an alert rule holds (no rule type, template,
        /// resource or dialog names one) and no window binds the command, so it adds nothing; the log says so.
        /// </summary>
        private void NewAlertAction()
        {
            PM.GetLog().Trace("NewAlertAction>> no alert rule kind is defined; nothing added");
        }

        /// <summary>Has the service load its extensions again, then rebuilds the tree's caches and rule nodes.</summary>
        public ICommand ReloadExtensionsCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    CommunicationManager.EnforceReloadExtensions();
                    RootNode.ClearCaches();
                    UpdateNodeCache();
                    FillBuissnessRules(Guid.Empty);
                }, () => !IsBusyEx());
            }
        }

        public ICommand RefreshRulesRuleCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    RootNode.ClearRulesCache();
                    FillBuissnessRules(Guid.Empty);
                }, () => !IsBusyEx());
            }
        }

        public ICommand RefreshGroupsRuleCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    foreach (GroupsRules groups in LeftTreeItems[0].Children.OfType<GroupsRules>())
                    {
                        groups.FillItems(Guid.Empty);
                    }
                }, () => !IsBusyEx());
            }
        }

        /// <summary>Checks the settings of the selected extension (its Check Settings button).</summary>
        public ICommand CheckSettingsCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (SelItem is ExtSettingsItem ext)
                    {
                        ext.TestCommand.Execute(null);
                    }
                }, () => SelItem is ExtSettingsItem && !IsBusyEx());
            }
        }
    }
}
