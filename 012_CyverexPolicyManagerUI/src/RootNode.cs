using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Suspend;
using Newtonsoft.Json;
using LicenseProfileData = Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The product module the console works for; the console of these sources is the policy manager's own.
    /// </summary>
    public enum PMModuleType
    {
        PolicyManager,
        SystemModule,
        HrModule,
        DynamicsModule,
        TeamsModule
    }

    /// <summary>
    /// The root of the console's left tree (LeftTreeItems[0]): the rule, group and settings sections under it,
    /// navigation to a node, and the console-wide caches of what the service returns (rules, groups, admin units,
    /// modules, licence profiles, extension data), each read once through CommunicationMgr and kept until cleared.
    /// </summary>
    public class RootNode : LeftTreeItem
    {
        private static RootNode _root;
        private static readonly object _cacheLock = new object();
        private static List<PSQueryPolicyRule> _rulesCache;
        private static List<PolicyRule> _groupsCache;
        private static List<AdminUnitWebQuery> _adminUnitsCache;
        private static List<PmExtension> _modulesCache;
        private static List<LicenseProfileData> _profilesCache;
        private static List<ExtensionContentData> _extensionDataCache;
        private static readonly Dictionary<bool, AttributePolicyHelprer> _policyHelpers = new Dictionary<bool, AttributePolicyHelprer>();

        private SelectedRootTab _selectedRootPanel;
        private ServiceActionRequiredInfo _lastAttentionRequiredDataMin;

        /// <summary>Whether the service runs in design mode; null until read from it.</summary>
        public static bool? DesignModeActivated { get; set; }

        /// <summary>Whether the service may terminate running sessions; null until read from it.</summary>
        public static bool? TerminationEnabled { get; set; }

        /// <summary>Design mode is off (or not read yet): rules may be changed while they run.</summary>
        public static bool DesignModeDisabled
        {
            get { return DesignModeActivated != true; }
        }

        /// <summary>The load states of the AD and Office 365 extensions; cleared when their settings change.</summary>
        public static bool? ExtStateLoadedAD { get; set; }

        public static bool? ExtStateLoadedOffice { get; set; }

        /// <summary>Display names already resolved for SIDs, so each SID is translated once.</summary>
        public static Dictionary<string, string> SidToDisplayName { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The PowerShell modules of the enabled extensions.</summary>
        public static List<PoShModule> PowerShellModulesEnabledList
        {
            get
            {
                return GetModulesInformation().Where(m => m.IsEnabled && m.Modules != null).SelectMany(m => m.Modules).ToList();
            }
        }

        public RootNode(ConfigWindowViewModel parentVM, Window hwnd)
        {
            _root = this;
            ParentVM = parentVM;
            Hwnd = hwnd;
            CommunicationManager = parentVM.CommunicationManager;
            ItemName = Properties.Resources.MessageBoxCaption;
            IsExpanded = true;

            Children.Add(new BusinessRules(parentVM, hwnd, WebFilter.Generic));
            Children.Add(new GroupsRules(parentVM, hwnd, GroupsRulesType.DynamicGroups));
            Children.Add(new GroupsRules(parentVM, hwnd, GroupsRulesType.RestrictedGroups));
            Children.Add(new GroupsRules(parentVM, hwnd, GroupsRulesType.FamilyGroups));
            Children.Add(new SettingsContrainer(parentVM));
        }

        public Window Hwnd { get; set; }

        public CommunicationMgr CommunicationManager { get; set; }

        public PMModuleType ModuleType { get; set; }

        /// <summary>The tab the root's pane shows (configuration, automation, queue, attention items, …).</summary>
        public SelectedRootTab SelectedRootPanel
        {
            get { return _selectedRootPanel; }
            set
            {
                _selectedRootPanel = value;
                Notify(nameof(SelectedRootPanel));
            }
        }

        /// <summary>
        /// What the service reports as needing attention, without the heavy checks; read once.
        /// </summary>
        public ServiceActionRequiredInfo LastAttentionRequiredDataMin
        {
            get
            {
                if (_lastAttentionRequiredDataMin == null && CommunicationManager != null)
                {
                    _lastAttentionRequiredDataMin = CommunicationManager.GetServiceActionRequiredInfo(false, ConfigWindowViewModel.GetLastExecutionHistoryVisit());
                }
                return _lastAttentionRequiredDataMin;
            }
        }

        public static RootNode GetRootNode()
        {
            return _root;
        }

        public static RootNode GetTreeRoot()
        {
            return _root;
        }

        private static CommunicationMgr Manager(CommunicationMgr cm)
        {
            return cm ?? _root?.CommunicationManager ?? CommunicationMgr.GetCommunicationManager();
        }

        public static List<PSQueryPolicyRule> GetAllRulesCache(CommunicationMgr cm)
        {
            lock (_cacheLock)
            {
                if (_rulesCache == null)
                {
                    _rulesCache = Manager(cm).GetPolicyRules(false).OfType<PSQueryPolicyRule>().ToList();
                }
                return _rulesCache;
            }
        }

        public static List<PolicyRule> GetAllGroupsCache(CommunicationMgr cm)
        {
            lock (_cacheLock)
            {
                if (_groupsCache == null)
                {
                    _groupsCache = Manager(cm).GetGroups(false);
                }
                return _groupsCache;
            }
        }

        public static List<AdminUnitWebQuery> GetAllAdminUnitsCache(CommunicationMgr cm)
        {
            lock (_cacheLock)
            {
                if (_adminUnitsCache == null)
                {
                    _adminUnitsCache = Manager(cm).GetAdminUnits();
                }
                return _adminUnitsCache;
            }
        }

        public static List<PmExtension> GetModulesInformation(CommunicationMgr cm = null)
        {
            lock (_cacheLock)
            {
                if (_modulesCache == null)
                {
                    _modulesCache = Manager(cm).GetModulesInformation(false);
                }
                return _modulesCache;
            }
        }

        public static List<LicenseProfileData> GetLicenseProfiles(CommunicationMgr cm)
        {
            lock (_cacheLock)
            {
                if (_profilesCache == null)
                {
                    _profilesCache = Manager(cm).GetLicenseProfiles();
                }
                return _profilesCache;
            }
        }

        public static List<ExtensionContentData> GetExtensionContentData(CommunicationMgr cm)
        {
            lock (_cacheLock)
            {
                if (_extensionDataCache == null)
                {
                    _extensionDataCache = Manager(cm).GetExtensionsData();
                }
                return _extensionDataCache;
            }
        }

        /// <summary>The admin units the enabled extensions define in advance.</summary>
        public static List<PredefinedAdminUnit> GetDefaultAU(CommunicationMgr cm)
        {
            return GetModulesInformation(cm).Where(m => m.IsEnabled && m.PredefinedAdminUnits != null)
                .SelectMany(m => m.PredefinedAdminUnits).ToList();
        }

        /// <summary>The web rules grouped for the scope pickers, built over the rules cache.</summary>
        public static AttributePolicyHelprer GetPolicyHelper(bool scopeMode)
        {
            lock (_cacheLock)
            {
                if (!_policyHelpers.TryGetValue(scopeMode, out AttributePolicyHelprer helper))
                {
                    helper = new AttributePolicyHelprer(GetAllRulesCache(null), scopeMode);
                    _policyHelpers[scopeMode] = helper;
                }
                return helper;
            }
        }

        /// <summary>Names the first command of the module as the picker's source.</summary>
        public static void FillPSCommandProperties(PoShModule ps, PropertyPickerInfo pp)
        {
            PoShCommand command = GetModulesInformation().Where(m => m.Commands != null).SelectMany(m => m.Commands)
                .FirstOrDefault(c => string.Equals(c.ModuleName, ps.Name, StringComparison.OrdinalIgnoreCase));
            if (command != null)
            {
                pp.TypeNames = new List<string> { command.Command };
            }
        }

        public static void ClearRulesCache()
        {
            lock (_cacheLock)
            {
                _rulesCache = null;
                _policyHelpers.Clear();
            }
        }

        public static void ClearGroupsCache()
        {
            lock (_cacheLock)
            {
                _groupsCache = null;
            }
        }

        public static void ClearAdminUnitsCache()
        {
            lock (_cacheLock)
            {
                _adminUnitsCache = null;
            }
        }

        public static void ClearModulesCache()
        {
            lock (_cacheLock)
            {
                _modulesCache = null;
                _extensionDataCache = null;
            }
            CmdLetsUI.CmdLetCache.Clear();
        }

        public static void ClearProfileCache()
        {
            lock (_cacheLock)
            {
                _profilesCache = null;
            }
        }

        public static void ClearCaches()
        {
            ClearRulesCache();
            ClearGroupsCache();
            ClearAdminUnitsCache();
            ClearModulesCache();
            ClearProfileCache();
        }

        /// <summary>The first node of the given type in the items or anywhere below them.</summary>
        public static LeftTreeItem FindNode(IEnumerable<LeftTreeItem> items, Type type)
        {
            if (items == null)
            {
                return null;
            }
            foreach (LeftTreeItem item in items)
            {
                if (type.IsInstanceOfType(item))
                {
                    return item;
                }
                LeftTreeItem found = FindNode(item.Children, type);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The settings node of one extension, anywhere below the items.</summary>
        public static LeftTreeItem FindExtensionNode(IEnumerable<LeftTreeItem> items, string extId)
        {
            if (items == null)
            {
                return null;
            }
            foreach (LeftTreeItem item in items)
            {
                if (item is ExtSettingsItem ext && string.Equals(ext.ExtensionID, extId, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
                LeftTreeItem found = FindExtensionNode(item.Children, extId);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static void GoToUrl(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(_root?.Hwnd ?? Application.Current?.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }

        /// <summary>Selects the first node of the given type, expanding the nodes above it.</summary>
        public void Go(Type type)
        {
            Select(n => type.IsInstanceOfType(n));
        }

        /// <summary>Selects the node of the rule or group with this id.</summary>
        public void GotoRuleById(string ruleId)
        {
            if (!Guid.TryParse(ruleId, out Guid id))
            {
                return;
            }
            Select(n => (n is PSQueryPolicy q && q.RuleId == id) || (n is PSGroupPolicy g && g.ID == id));
        }

        private void Select(Func<LeftTreeItem, bool> match)
        {
            List<LeftTreeItem> path = new List<LeftTreeItem>();
            if (FindPath(this, match, path))
            {
                foreach (LeftTreeItem item in path.Take(path.Count - 1))
                {
                    item.IsExpanded = true;
                }
                LeftTreeItem node = path[path.Count - 1];
                node.IsSelected = true;
                ParentVM.SelItem = node;
            }
        }

        private static bool FindPath(LeftTreeItem item, Func<LeftTreeItem, bool> match, List<LeftTreeItem> path)
        {
            path.Add(item);
            if (match(item))
            {
                return true;
            }
            foreach (LeftTreeItem child in item.Children)
            {
                if (FindPath(child, match, path))
                {
                    return true;
                }
            }
            path.RemoveAt(path.Count - 1);
            return false;
        }

        public ICommand ConfigureSetting
        {
            get { return new RCommand(() => Go(typeof(SettingsContrainer)), () => true); }
        }

        public ICommand GoExecutionHistory
        {
            get
            {
                return new RCommand(() =>
                {
                    Properties.Settings.Default.LastExecutionHistoryVisit = DateTime.UtcNow.ToString("o");
                    Properties.Settings.Default.Save();
                    Go(typeof(ExecutionHistory));
                }, () => true);
            }
        }

        /// <summary>Shows the version information node; select names whether the tree moves to it.</summary>
        public void ShowAbout(bool select)
        {
            if (select)
            {
                Go(typeof(VersionInformationSettings));
            }
        }

        /// <summary>
        /// The link to the free edition's terms shows on a command that the free edition does not run, while the
        /// service runs as the free edition and the command's extension holds no licence.
        /// </summary>
        public Visibility ShowFreeWareModeLinkOnRule(string extId, bool enabledInFreeWareMode, PmExtension extension)
        {
            if (enabledInFreeWareMode || !CommunicationManager.IsFreewareMode())
            {
                return Visibility.Collapsed;
            }
            extension = extension ?? GetModulesInformation(CommunicationManager).Find(m => string.Equals(m.Id, extId, StringComparison.OrdinalIgnoreCase));
            bool licensed = CommunicationManager.GetExtLicensesInfo().Any(l => string.Equals(l.ExtId, extension?.Id ?? extId, StringComparison.OrdinalIgnoreCase) && l.Valid && !l.FreeWareMode);
            return licensed ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>The rules that the enabled extensions mark as deprecated.</summary>
        public List<DeprecatedRule> GetDeprecatedRules()
        {
            return GetModulesInformation(CommunicationManager).Where(m => m.DeprecatedRules != null).SelectMany(m => m.DeprecatedRules).ToList();
        }

        public List<Guid> GetDeprecatedGuids()
        {
            return GetDeprecatedRules().Select(r => r.RuleId).ToList();
        }

        /// <summary>The attributes the service's picker gives for the object type, by name.</summary>
        public IList<AttrInfo> GetAttributesWithDisplayNamesForType(CommunicationMgr cm, string mode, string objectType, string tag)
        {
            string pickerConfig = JsonConvert.SerializeObject(new PickerSelectorContextJson { Mode = mode, ObjectType = objectType, Tag = tag });
            return Manager(cm).GetPropertiesList(Guid.Empty, pickerConfig, tag)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => new AttrInfo { LDAPName = s, DisplayName = s }).ToList();
        }

        /// <summary>The custom (virtual) attributes, named by their descriptions where they have one.</summary>
        public IList<AttrInfo> GetVirtualAttributesWithDisplayNamesForType(CommunicationMgr cm, string mode, string objectType, string tag)
        {
            return Manager(cm).GetVirtualAttributes()
                .Select(va => new AttrInfo { LDAPName = va.Name, DisplayName = string.IsNullOrWhiteSpace(va.Description) ? va.Name : va.Description }).ToList();
        }

        public override string GetIconName()
        {
            return "Home";
        }
    }
}
