/*
 * Backs the group suspend dialog. InitFromPolicyConfigs sets scheduling defaults and then copies
 * the group policy configs from Context.Configuration into bindable properties. The commands let
 * the user edit the attribute-update list and pick a target OU through child dialogs.
 * GetPolicyConfigs turns the current state back into a fixed set of policy configs, and
 * ExportConfig merges those with the report settings and saves them to an XML file. DisplaySpec,
 * loaded during InitFromPolicyConfigs, labels every attribute entry, and ADMgr resolves stored OU
 * GUIDs to distinguished names. AddCommand and EditCommand add to or index UpdateAttrsList, which
 * only InitFromPolicyConfigs creates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Cyverex.CommonUI;
using Cyverex.CommonUI.CommonDialogs;
using Cyverex.SuspendTool.Extension.AD;
using Microsoft.Win32;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    public class GroupSuspendDialogViewModel : VMBaseWithAbout
    {
        /// <summary>
        /// Maps LDAP attribute names of the "group" class to display names. When it is null or
        /// empty, GetAttrDisplay falls back to the raw LDAP name.
        /// </summary>
        public IDictionary<string, string> DisplaySpec;

        #region Properties

        /// <summary>
        /// This property and the next five scheduling properties get defaults in
        /// InitFromPolicyConfigs. No policy config here reads or writes them. GroupSuspendDlg
        /// checks them against the current time before it closes with a true result.
        /// </summary>
        public SuspendOptionsEnum SuspendOptions { get; set; }

        public DateTime SuspendAtDate { get; set; }

        public bool ScheduleUndo { get; set; }

        public UndoSuspendOptionsEnum UndoSuspendOptions { get; set; }

        public int UndoSuspendAfterXDays { get; set; }

        public DateTime UndoSuspendAtDate { get; set; }

        /// <summary>
        /// Resolves stored OU GUIDs to distinguished names in BrowseOUCommand and GetMoveOUDisplay,
        /// and is handed on to every SpecifyAttrValueDlg view model this class creates.
        /// </summary>
        public ADOperationsMgr ADMgr { get; set; }

        /// <summary>
        /// Builds the list label "Display (ldap)". For example, if DisplaySpec maps "l" to "City",
        /// the label is "City (l)". Unmapped names, and all names when DisplaySpec is empty, come
        /// back unchanged.
        /// </summary>
        private string GetAttrDisplay(string ldapAttrName)
        {
            if (DisplaySpec == null || DisplaySpec.Count == 0)
            {
                return ldapAttrName;
            }

            if (DisplaySpec.ContainsKey(ldapAttrName))
            {
                return $"{DisplaySpec[ldapAttrName]} ({ldapAttrName})";
            }

            return ldapAttrName;
        }

        /// <summary>
        /// Dates are relative to the moment of the call: suspend at now + 7 days, undo at now + 8
        /// days, or undo after 30 days. Policy-backed properties whose config type is absent keep
        /// whatever value they already had.
        /// </summary>
        public void InitFromPolicyConfigs()
        {
            ScheduleUndo = false;
            SuspendOptions = SuspendOptionsEnum.Immediately;
            UndoSuspendOptions = UndoSuspendOptionsEnum.UndoSuspendAtDate;
            SuspendAtDate = DateTime.Now.AddDays(7);
            UndoSuspendAtDate = DateTime.Now.AddDays(8);
            UndoSuspendAfterXDays = 30;

            InitLicInfo();

            // Loaded before the policy loop because GetAttrDisplay, called in the
            // AttributesUpdatePolicy branch, reads DisplaySpec.
            DisplaySpec =
                Context.GetConnectionManager().GetSchemaHelper().GetDisplaySpec("group");

            ADUCMenuExtension.GetLogger().Trace("InitFromPolicyConfigs");

            // On a missing configuration, only the defaults set above stay in effect and every
            // policy-backed property is left as it was.
            if (this.Context == null ||
                this.Context.Configuration == null ||
                this.Context.Configuration.GroupPolicyConfigs == null)
            {
                ADUCMenuExtension.GetLogger().Error("[InitFromPolicyConfigs]Context == null || Context.Configuration == null || Context.Configuration.GroupPolicyConfigs == null");
                return;
            }

            // The string from GetConfigType picks the concrete cast. RetentionPolicy is tested in
            // a separate if, so a retention config also runs through the else-if chain, where
            // nothing matches. If two configs share a type, the later one wins.
            foreach (PolicyConfig i in this.Context.Configuration.GroupPolicyConfigs)
            {
                if (i.GetConfigType() == "RetentionPolicy")
                {
                    RetentionPolicyConfig policy = (RetentionPolicyConfig) i;
                    this.RetentionOptions = policy.RetentionOptions;
                    this.DeleteAfterXDays = policy.DeleteAfterXDays;
                    this.DeleteAtDate = policy.DeleteAtDate.Value;
                }

                if (i.GetConfigType() == "AttributesUpdatePolicy")
                {
                    AttributesUpdatePolicyConfig policy = (AttributesUpdatePolicyConfig) i;
                    // Replaced rather than appended to, so each AttributesUpdatePolicy rebuilds
                    // the list from scratch. Without such a policy, UpdateAttrsList keeps its
                    // previous value, which may be null.
                    UpdateAttrsList = new ObservableCollection<UpdateAttrDisplValue>();
                    foreach (UpdateAttrRule rule in policy.ListAttrsAndRules)
                    {
                        UpdateAttrsList.Add(new UpdateAttrDisplValue()
                        {
                            LdapAttrName = rule.LdapAttrName,
                            Rule = rule.Rule,
                            DisplayAttribute = GetAttrDisplay(rule.LdapAttrName)
                        });
                    }
                }
                else if (i.GetConfigType() == "MoveObjectPolicy")
                {
                    MoveObjectPolicyConfig policy = (MoveObjectPolicyConfig) i;
                    MoveToOUOption = policy.MoveToOUOption;
                    SpecifiedMoveOUObjectGuid = policy.SpecifiedMoveOUObjectGuid;
                    // Resolved straight after the GUID is copied. An empty GUID shows as an empty
                    // string, and an unresolvable one shows as the GUID text.
                    SpecifiedMoveOUDisplay = GetMoveOUDisplay(SpecifiedMoveOUObjectGuid);
                }
                else if (i.GetConfigType() == "GroupMembershipPolicy")
                {
                    RemoveFromGroupsPolicyConfig policy = (RemoveFromGroupsPolicyConfig) i;
                    this.RemoveFromGroups = policy.RemoveFromGroups;
                }
                else if (i.GetConfigType() == "GeneralGroupSuspendPolicy")
                {
                    GeneralGroupSuspendPolicyConfig policy = (GeneralGroupSuspendPolicyConfig) i;
                    this.ChangeGroupType = policy.ChangeGroupType;
                    this.HideFromGAL = policy.HideFromGAL;
                }
                else if (i.GetConfigType() == "CleanupGroupMembershipPolicy")
                {
                    CleanupGroupMembershipPolicyConfig policy = (CleanupGroupMembershipPolicyConfig) i;
                    this.CleanupMembership = policy.CleanupMembership;
                }
            }
        }

        /// <summary>
        /// Returns the same six configs in a fixed order whichever ones were loaded. Attribute
        /// rules are copied into fresh UpdateAttrRule objects, and the rule list is empty when
        /// UpdateAttrsList is null or has no entries.
        /// </summary>
        public PolicyConfig[] GetPolicyConfigs()
        {
            List<UpdateAttrRule> attrs = new List<UpdateAttrRule>();

            if (UpdateAttrsList != null && UpdateAttrsList.Count > 0)
            {
                attrs.AddRange(UpdateAttrsList.Select(v => new UpdateAttrRule
                {
                    Rule = v.Rule,
                    LdapAttrName = v.LdapAttrName
                }));
            }

            return new PolicyConfig[]
            {
                new AttributesUpdatePolicyConfig()
                {
                    ListAttrsAndRules = attrs
                },
                new MoveObjectPolicyConfig()
                {
                    MoveToOUOption = MoveToOUOption,
                    SpecifiedMoveOUObjectGuid = SpecifiedMoveOUObjectGuid
                },
                new RemoveFromGroupsPolicyConfig()
                {
                    RemoveFromGroups = this.RemoveFromGroups
                },
                new GeneralGroupSuspendPolicyConfig()
                {
                    ChangeGroupType = this.ChangeGroupType,
                    HideFromGAL = this.HideFromGAL
                },
                
                new CleanupGroupMembershipPolicyConfig()
                {
                    CleanupMembership = this.CleanupMembership
                },
                new RetentionPolicyConfig()
                {
                    RetentionOptions = this.RetentionOptions,
                    DeleteAtDate = new Core.DataTimeWraper(this.DeleteAtDate),
                    DeleteAfterXDays =
                        this.DeleteAfterXDays
                }
            };
        }

        
        #region LogConfig

        /// <summary>
        /// The retention fields round-trip through RetentionPolicyConfig: InitFromPolicyConfigs
        /// loads them and GetPolicyConfigs writes them back.
        /// </summary>
        public RetentionPolicyEnum RetentionOptions { get; set; }

        public int DeleteAfterXDays { get; set; }

        public DateTime DeleteAtDate { get; set; }

        /// <summary>
        /// The report settings are never loaded here, only copied into the exported configuration
        /// by ExportConfig. SaveReports and SaveReportsData also enable the two folder-browse
        /// commands.
        /// </summary>
        public bool SaveReportToAd { get; set; }

        public bool SaveReports { get; set; }

        public bool SaveReportsData { get; set; }

        public string ReportsFolder { get; set; }

        public string ReportsDataFolder { get; set; }

        #endregion

        /// <summary>
        /// ChangeGroupType and HideFromGAL round-trip through GeneralGroupSuspendPolicyConfig, and
        /// CleanupMembership through CleanupGroupMembershipPolicyConfig.
        /// </summary>
        public bool ChangeGroupType { get; set; }

        public bool HideFromGAL { get; set; }
        public bool CleanupMembership { get; set; }

        #region Attributes To Update

        /// <summary>
        /// The current list selection. Remove and Edit are enabled only while it is non-null, and
        /// Edit finds it in the list by reference identity.
        /// </summary>
        public UpdateAttrDisplValue selectedAttrItem { get; set; }
        public ObservableCollection<UpdateAttrDisplValue> UpdateAttrsList { get; set; }

        public bool CanShowAddCommand()
        {
            return true;
        }

        /// <summary>
        /// Each read of the property builds a new command. The action opens SpecifyAttrValueDlg in
        /// Clear mode and, on a true result, appends the chosen attribute with a null rule stored
        /// as an empty string.
        /// </summary>
        public ICommand AddCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    SpecifyAttrValueDlg dlg = new SpecifyAttrValueDlg();
                    // Owner ties the child dialog to this window, so ShowDialog blocks input to
                    // this window until the child closes.
                    dlg.Owner = this.Hwnd;

                    SpecifyAttrValueDlgViewModel context = new SpecifyAttrValueDlgViewModel();
                    context.AttrAction = AttributeAction.Clear;
                    context.Hwnd = dlg;
                    context.ADMgr = this.ADMgr;
                    context.Context = this.Context;
                    dlg.DataContext = context;
                    if (dlg.ShowDialog() == true)
                    {
                        this.UpdateAttrsList.Add(new UpdateAttrDisplValue()
                        {
                            DisplayAttribute = GetAttrDisplay(context.LdapAttrName),
                            LdapAttrName = context.LdapAttrName,
                            Rule = context.Rule == null ? string.Empty : context.Rule
                        });
                        // Raises a property change for UpdateAttrsList in addition to the
                        // collection's own change notification.
                        Notify("UpdateAttrsList");
                    }
                }, () => CanShowAddCommand());
            }
        }

        public bool CanShowRemoveCommand()
        {
            return this.selectedAttrItem != null;
        }

        public ICommand RemoveCommand
        {
            get
            {
                // Removes the selected entry. The notification is raised even when nothing was
                // selected or removed.
                return new RCommand(() =>
                {
                    if (this.selectedAttrItem != null)
                    {
                        this.UpdateAttrsList.Remove(this.selectedAttrItem);
                    }
                    Notify("UpdateAttrsList");
                }, () => CanShowRemoveCommand());
            }
        }

        public bool CanShowEditCommand()
        {
            return this.selectedAttrItem != null;
        }

        public ICommand EditCommand
        {
            get
            {
                // Preloads the child dialog with the selected entry. A blank rule opens it in
                // Clear mode and any other rule in Set mode.
                return new RCommand(() =>
                {
                    if (this.selectedAttrItem != null)
                    {
                        SpecifyAttrValueDlg dlg = new SpecifyAttrValueDlg();
                        dlg.Owner = this.Hwnd;

                        SpecifyAttrValueDlgViewModel context = new SpecifyAttrValueDlgViewModel();
                        context.AttrAction =
                            string.IsNullOrWhiteSpace(this.selectedAttrItem.Rule)
                                ? AttributeAction.Clear
                                : AttributeAction.Set;
                        context.Rule = this.selectedAttrItem.Rule;
                        context.LdapAttrName = this.selectedAttrItem.LdapAttrName;
                        context.Hwnd = dlg;
                        context.ADMgr = this.ADMgr;
                        context.Context = this.Context;
                        dlg.DataContext = context;
                        if (dlg.ShowDialog() == true)
                        {
                            // Matches by reference, so a separate entry with the same values is
                            // left alone. Replacing the slot with a new object, rather than
                            // editing the old one, makes the collection report a replace.
                            for (int i = 0; i < this.UpdateAttrsList.Count; i++)
                            {
                                if (ReferenceEquals(this.UpdateAttrsList[i], this.selectedAttrItem))
                                {
                                    this.UpdateAttrsList[i] = new UpdateAttrDisplValue()
                                    {
                                        DisplayAttribute = GetAttrDisplay(context.LdapAttrName),
                                        LdapAttrName = context.LdapAttrName,
                                        Rule = context.Rule == null ? string.Empty : context.Rule
                                    };
                                }
                            }
                            Notify("UpdateAttrsList");
                        }
                    }
                }, () => CanShowEditCommand());
            }
        }

        #endregion

        #region Allow Move

        /// <summary>
        /// MoveToOUOption and the specified OU GUID round-trip through MoveObjectPolicyConfig. The
        /// GUID is only browsable when the option is MoveToSpecified.
        /// </summary>
        public MoveToOUOptions MoveToOUOption { get; set; }
        public Guid SpecifiedMoveOUObjectGuid { get; set; }
        public string SpecifiedMoveOUDisplay { get; set; }

        public bool CanShowBrowseMoveOUCommand()
        {
            return MoveToOUOption == MoveToOUOptions.MoveToSpecified;
        }

        /// <summary>
        /// Builds an LDAP root from the selected object's server and domain, preselects the stored
        /// OU if it can be resolved, shows the container picker, then stores the chosen container's
        /// GUID and refreshes its display text.
        /// </summary>
        public ICommand BrowseOUCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    string startRoot = null;

                    string serverDNS, domain;
                    if (this.Context.GetSelectedObjectServerDomainInfo(out serverDNS, out domain))
                    {
                        startRoot = $"LDAP://{serverDNS}/{domain}";
                    }

                    ADUCMenuExtension.GetLogger().Trace($"startRoot={startRoot}");

                    string selectedContainer = string.Empty;

                    // Preselection needs both a stored GUID and a root. Any lookup failure is
                    // swallowed and leaves selectedContainer empty, so the picker opens with
                    // nothing preselected.
                    if (this.SpecifiedMoveOUObjectGuid != Guid.Empty && startRoot != null)
                    {
                        try
                        {
                            string selectedOUDN = this.ADMgr.GetDNFromGUID(this.SpecifiedMoveOUObjectGuid);
                            ADUCMenuExtension.GetLogger().Trace($"selDN={selectedOUDN}");

                            // The scheme is stripped so the server name can be inserted. Forward
                            // slashes inside the DN are quoted because an ADsPath uses "/" as its
                            // separator.
                            if (selectedOUDN.StartsWith("LDAP://")) selectedOUDN = selectedOUDN.Substring("LDAP://".Length);

                            selectedContainer = $"LDAP://{serverDNS}/{DNPathHelpers.QuoteForwardSlashes(selectedOUDN)}";
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // The picker is a native dialog, so it is parented with the Win32 handle of
                    // this WPF window.
                    WindowInteropHelper ihelper = new WindowInteropHelper(this.Hwnd);
                    IntPtr parent = ihelper.Handle;

                    // The ref argument carries the preselection in and the chosen ADsPath out. A
                    // blank result is ignored.
                    if (DsBrowseForContainer.ShowSelectContainer(Resources.Select_Container, Resources.SelectContainerToMove, startRoot, true, ref selectedContainer, parent) && !string.IsNullOrWhiteSpace(selectedContainer))
                    {
                        try
                        {
                            ADUCMenuExtension.GetLogger().Trace($"selectedContainer={selectedContainer}");

                            // Reading Guid binds to the directory. If that throws, the error is
                            // logged and the previous GUID and display text are kept.
                            DirectoryEntry selectedOU = new DirectoryEntry(selectedContainer);

                            this.SpecifiedMoveOUObjectGuid = selectedOU.Guid;
                            this.SpecifiedMoveOUDisplay = GetMoveOUDisplay(this.SpecifiedMoveOUObjectGuid);

                            Notify("SpecifiedMoveOUDisplay");
                        }
                        catch (Exception exc)
                        {
                            ADUCMenuExtension.GetLogger().ErrorException("[Can't Show Select Container dialog]", exc);
                        }
                    }
                }, () => CanShowBrowseMoveOUCommand());
            }
        }

        #endregion

        /// <summary>
        /// Round-trips through RemoveFromGroupsPolicyConfig, whose type string here is
        /// "GroupMembershipPolicy".
        /// </summary>
        public bool RemoveFromGroups { get; set; }

        /// <summary>
        /// The data-folder browse is available only while SaveReportsData is set.
        /// </summary>
        public bool CanShowBrowseReportsDataFolder()
        {
            return SaveReportsData;
        }

        public ICommand BrowseReportsDataFolder
        {
            get
            {
                return new RCommand(() =>
                {
                    try
                    {
                        // Shows the WinForms folder picker over Hwnd. Cancelling leaves
                        // ReportsDataFolder unchanged, and exceptions are logged instead of
                        // propagated.
                        System.Windows.Forms.FolderBrowserDialog ofd = new System.Windows.Forms.FolderBrowserDialog();
                        if (ofd.ShowDialog(new Wpf32Window(Hwnd)) ==
                            System.Windows.Forms.DialogResult.OK)
                        {
                            ReportsDataFolder = ofd.SelectedPath;
                            this.Notify("ReportsDataFolder");
                        }
                    }
                    catch (Exception exc)
                    {
                        ADUCMenuExtension.GetLogger().ErrorException("[Can't Show BrowseReportsDataFolder dialog]", exc);
                    }
                }, () => CanShowBrowseReportsDataFolder());
            }
        }

        /// <summary>
        /// The reports-folder browse is available only while SaveReports is set. It behaves like
        /// the data-folder browse but writes ReportsFolder.
        /// </summary>
        public bool CanShowBrowseReportsFolder()
        {
            return SaveReports;
        }

        public ICommand BrowseReportsFolder
        {
            get
            {
                return new RCommand(() =>
                {
                    try
                    {
                        System.Windows.Forms.FolderBrowserDialog ofd = new System.Windows.Forms.FolderBrowserDialog();
                        if (ofd.ShowDialog(new Wpf32Window(Hwnd)) ==
                            System.Windows.Forms.DialogResult.OK)
                        {
                            ReportsFolder = ofd.SelectedPath;
                            this.Notify("ReportsFolder");
                        }
                    }
                    catch (Exception exc)
                    {
                        ADUCMenuExtension.GetLogger().ErrorException("[Can't Show BrowseReportsDataFolder dialog]", exc);
                    }
                }, () => CanShowBrowseReportsFolder());
            }
        }

        /// <summary>
        /// Starts from the configuration returned by LoadConfiguration(null), overwrites its report
        /// settings and all policies from GetPolicyConfigs, and saves the result to the chosen
        /// file. If the load returns null, nothing is written. Save errors are only traced.
        /// </summary>
        protected override void ExportConfig(Window hwnd)
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                FileName = Resources.DefaultConfigFileName_CyverexSuspendToolConfiguration,
                DefaultExt = ".xml",
                Filter = Resources.DefaultConfigFileName_Format
            };

            if (dlg.ShowDialog(hwnd) == true)
            {
                string filename = dlg.FileName;

                if (!string.IsNullOrWhiteSpace(filename))
                {
                    try
                    {
                        ToolConfiguration config = ConfigManager.LoadConfiguration(null);

                        if (config != null)
                        {
                            config.SaveReportsData = this.SaveReportsData;
                            config.SaveReports = this.SaveReports;
                            config.SaveReportToAd = this.SaveReportToAd;
                            config.ReportsFolder = this.ReportsFolder;
                            config.ReportsDataFolder = this.ReportsDataFolder;

                            PolicyConfig[] policies = this.GetPolicyConfigs();

                            if (policies != null)
                            {
                                foreach (PolicyConfig policy in policies)
                                {
                                    config.UpdateSetPolicyConfig(policy, false);
                                }
                            }

                            ConfigManager.SaveConfiguration(config, filename);
                        }
                    }
                    catch (Exception exc)
                    {
                        ADUCMenuExtension.GetLogger().TraceException("SaveConfiguration", exc);
                    }
                }
            }
        }

        #endregion

        #region Workers

        /// <summary>
        /// An empty GUID gives an empty string. A GUID that resolves to a valid DN gives its
        /// canonical name. Lookup failures and invalid DNs fall back to the GUID's string form.
        /// </summary>
        private string GetMoveOUDisplay(Guid guid)
        {
            if (guid == Guid.Empty)
            {
                return string.Empty;
            }
            try
            {
                string dn = ADMgr.GetDNFromGUID(guid);

                if (DistinguishedName.IsValid(dn))
                    return DNPathHelpers.GetCanonicalNameForDnS(dn);
            }
            catch (Exception)
            {
            }

            return guid.ToString();
        }

        /// <summary>
        /// Follows the same fallback pattern as GetMoveOUDisplay, keyed by SID: null gives an empty
        /// string, a valid DN gives a canonical name, and anything else gives the SID's string
        /// value.
        /// </summary>
        private string GetPrimaryDisplay(SecurityIdentifier sid)
        {
            if (null == sid)
            {
                return string.Empty;
            }
            try
            {
                string domainNCDN = ADMgr.GetDNFromSID(sid);

                if (DistinguishedName.IsValid(domainNCDN)) return Utility.GetCanonicalNameFromDN(domainNCDN);
            }
            catch (Exception)
            {
            }

            return sid.Value;
        }

        #endregion
    }
}
