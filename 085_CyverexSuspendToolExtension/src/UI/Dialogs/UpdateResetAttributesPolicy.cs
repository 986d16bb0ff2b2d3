/*
 * Backs the user-suspend policy dialog with a view model whose properties mirror each suspend
 * policy section: retention, attribute updates, OU move, group removal, password and disable
 * options, primary group and reports. InitFromPolicyConfigs fills these properties from the
 * configured UserPolicyConfigs and resolves stored GUIDs and SIDs into readable names through
 * ADMgr. GetPolicyConfigs turns the properties back into six policy config objects. Commands open
 * child dialogs to edit the attribute rule list, choose a target container or primary group, and
 * pick report folders, and ExportConfig merges the current values into the loaded configuration
 * and writes it to a file. Context and ADMgr must be set before InitFromPolicyConfigs or any
 * browse command runs, and Add, Remove and both directory browse commands are disabled while
 * _freeWareMode is set.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.Windows.Input;
using System.ComponentModel;
using Cyverex.CommonUI;
using Cyverex.SuspendTool.Extension.AD;
using System.Linq;
using Cyverex.SuspendTool.Extension.UI.Dialogs;
using Cyverex.CommonUI.CommonDialogs;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    /// <summary>
    /// Attribute rule row shown in the list. LdapAttrName and Rule come from UpdateAttrRule, and
    /// the extra display-only members are marked XmlIgnore so XmlSerializer leaves them out.
    /// </summary>
    public class UpdateAttrDisplValue: UpdateAttrRule
    {
        /// <summary>
        /// List label built by GetAttrDisplay, for example "Description (description)" when a
        /// display name is known.
        /// </summary>
        [XmlIgnore]
        public string DisplayAttribute { get; set; }

        /// <summary>
        /// Text for the rule column. A blank or whitespace Rule means the attribute is cleared, so
        /// the Display_Clear_Rule resource text is shown instead of an empty cell.
        /// </summary>
        [XmlIgnore]
        public string DisplayRule
        {
            get { return (String.IsNullOrWhiteSpace(Rule) ? Resources.Display_Clear_Rule : Rule); }
        }
    }

    /// <summary>
    /// These auto-properties raise no change events on their own, so each command that changes a
    /// bound value afterwards calls Notify with that property's name.
    /// </summary>
    public class UserSuspendDialogViewModel : VMBaseWithAbout
    {
        /// <summary>
        /// Maps an LDAP attribute name to its display name for the user class and is loaded in
        /// InitFromPolicyConfigs; when null or empty, GetAttrDisplay falls back to the raw name.
        /// </summary>
        public IDictionary<string, string> DisplaySpec = null;

        // Suspend account
        public SuspendOptionsEnum SuspendOptions { get; set; }
        /// <summary>
        /// InitFromPolicyConfigs sets the scheduling values only to fixed defaults, and
        /// GetPolicyConfigs does not include them in its output.
        /// </summary>
        public DateTime SuspendAtDate { get; set; }
        public bool ScheduleUndo { get; set; }
        public UndoSuspendOptionsEnum UndoSuspendOptions { get; set; }
        public int UndoSuspendAfterXDays { get; set; }
        public DateTime UndoSuspendAtDate { get; set; }
        /// <summary>
        /// Directory helper that turns stored GUIDs and SIDs into distinguished names; the display
        /// helpers and the browse commands depend on it.
        /// </summary>
        public ADOperationsMgr ADMgr { get; set; }

        /// <summary>
        /// Builds the list label for an attribute: "display (ldap)" when DisplaySpec has the name,
        /// otherwise the LDAP name alone. For example, with description mapped to Description the
        /// result is "Description (description)".
        /// </summary>
        private string GetAttrDisplay(string ldapAttrName)
        {
            if (DisplaySpec == null || DisplaySpec.Count == 0)
                return ldapAttrName;
            return (DisplaySpec.ContainsKey(ldapAttrName) ? String.Format("{0} ({1})", DisplaySpec[ldapAttrName], ldapAttrName) : ldapAttrName);
        }

        /// <summary>
        /// Bound enable state for the editing controls; it is false while in freeware mode.
        /// </summary>
        public bool IsEnabledControl
        {
            get { return !_freeWareMode; }
        }

        /// <summary>
        /// Schedule fields get fixed defaults: suspend in 7 days, undo on day 8 or after 30 days.
        /// The license mode and the display map are then set up before the policy loop, because
        /// attribute rows are labelled through GetAttrDisplay. Each config is matched by its
        /// GetConfigType string and cast to the matching class. Configs of other types are ignored,
        /// and a section with no config keeps its previous values.
        /// </summary>
        public void InitFromPolicyConfigs()
        {
            ScheduleUndo = false;
            SuspendOptions = SuspendOptionsEnum.Immediately;
            UndoSuspendOptions = UndoSuspendOptionsEnum.UndoSuspendAtDate;
            SuspendAtDate = DateTime.Now.AddDays(7);
            UndoSuspendAtDate = DateTime.Now.AddDays(8);
            UndoSuspendAfterXDays = 30;

            // Must run before the loops below, because they branch on this flag.
            _freeWareMode = InitLicInfo();

            // Loaded before the attribute rows are built so their labels can use display names.
            DisplaySpec = Context.GetConnectionManager().GetSchemaHelper().GetDisplaySpec("user");

            ADUCMenuExtension.GetLogger().Trace("InitFromPolicyConfigs");
            // Without a configuration, the defaults set above stay in place and nothing else is
            // loaded.
            if (Context == null || Context.Configuration == null || Context.Configuration.UserPolicyConfigs == null)
            {
                ADUCMenuExtension.GetLogger().Error("[InitFromPolicyConfigs]Context == null || Context.Configuration == null || Context.Configuration.UserPolicyConfigs == null");
                return;
            }

            // Freeware path: retention, attribute flags and general suspend settings come from the
            // configuration, but the move, group removal and primary group options are forced to
            // their off values.
            if (_freeWareMode)
            {
                foreach (var config in Context.Configuration.UserPolicyConfigs)
                {
                    if (config.GetConfigType() == "RetentionPolicy")
                    {
                        var rpConfig = (RetentionPolicyConfig)config;
                        RetentionOptions = rpConfig.RetentionOptions;
                        DeleteAfterXDays = rpConfig.DeleteAfterXDays;
                        // The stored date is wrapped, and its Value is what the DateTime property
                        // holds.
                        DeleteAtDate = rpConfig.DeleteAtDate.Value;
                    }
                    if (config.GetConfigType() == "AttributesUpdatePolicy")
                    {
                        var aupConfig = (AttributesUpdatePolicyConfig)config;
                        HideFromGAL = aupConfig.HideFromGAL;
                        ReplaceManager = aupConfig.ReplaceManager;

                        // A fresh collection replaces any earlier one, so rows from a previous
                        // load are not kept.
                        UpdateAttrsList = new ObservableCollection<UpdateAttrDisplValue>();
                        // Configured rules are kept only when there is exactly one. With zero or
                        // several, the list becomes a single description rule that uses the
                        // default text resource.
                        if (aupConfig.ListAttrsAndRules.Count == 1)
                            foreach (var item in aupConfig.ListAttrsAndRules)
                            {
                                UpdateAttrsList.Add
                                (
                                    new UpdateAttrDisplValue
                                    () {
                                    LdapAttrName=item.LdapAttrName,
                                    Rule = item.Rule,
                                    DisplayAttribute = GetAttrDisplay(item.LdapAttrName)
                                    }
                                    );
                            }
                        else
                        {
                            UpdateAttrsList.Add
                                (
                                    new UpdateAttrDisplValue
                                    {
                                        LdapAttrName = "description",
                                        Rule = Resources.UpdatePolicy_decription_default,
                                        DisplayAttribute = GetAttrDisplay("description")
                                    }
                                    );
                        }
                    }
                    if (config.GetConfigType() == "MoveObjectPolicy")
                    {
                        // Configured move settings are ignored here: the user stays in the
                        // original OU and no target GUID is stored.
                        MoveToOUOption = MoveToOUOptions.KeepInOriginal;
                        SpecifiedMoveOUObjectGuid = Guid.Empty;
                        SpecifiedMoveOUDisplay = "";
                    }
                    // Group removal is turned off regardless of configuration, and so is the
                    // primary group change below.
                    if (config.GetConfigType() == "GroupMembershipPolicy")
                    {
                        RemoveFromGroups = false;
                    }
                    if (config.GetConfigType() == "GeneralUserSuspendPolicy")
                    {
                        var mpConfig = (GeneralUserSuspendPolicyConfig)config;
                        SpecifiedPassword = mpConfig.SpecifiedPassword;
                        ResetPasswordOption = mpConfig.ResetPasswordOption;
                        DisableAccount = mpConfig.DisableAccount;
                        GrantManagerShareAccess = mpConfig.GrantManagerShareAccess;
                    }
                    if (config.GetConfigType() == "SetPrimaryGroupPolicy")
                    {
                        PrimaryGroupSid = null;
                        SetPrimaryGroup = false;
                        PrimaryGroupDisplay = "";
                    }
                }
                return;
            }

            // Full path: every recognised section is copied from the configuration, and stored
            // GUID and SID values are turned into readable names.
            foreach (var config in Context.Configuration.UserPolicyConfigs)
            {
                if (config.GetConfigType() == "RetentionPolicy")
                {
                    var rpConfig = (RetentionPolicyConfig)config;
                    RetentionOptions = rpConfig.RetentionOptions;
                    DeleteAfterXDays = rpConfig.DeleteAfterXDays;
                    DeleteAtDate = rpConfig.DeleteAtDate.Value;
                }
                if (config.GetConfigType() == "AttributesUpdatePolicy")
                {
                    var aupConfig = (AttributesUpdatePolicyConfig)config;
                    HideFromGAL = aupConfig.HideFromGAL;
                    ReplaceManager = aupConfig.ReplaceManager;

                    UpdateAttrsList = new ObservableCollection<UpdateAttrDisplValue>();
                    // All configured rules are copied in their original order, each labelled
                    // through GetAttrDisplay.
                    foreach (var item in aupConfig.ListAttrsAndRules)
                    {
                        UpdateAttrsList.Add
                            (
                                new UpdateAttrDisplValue
                                () {
                                    LdapAttrName=item.LdapAttrName, 
                                    Rule = item.Rule, 
                                    DisplayAttribute = GetAttrDisplay(item.LdapAttrName)
                                }
                                );
                    }
                }
                if (config.GetConfigType() == "MoveObjectPolicy")
                {
                    var mpConfig = (MoveObjectPolicyConfig)config;
                    MoveToOUOption = mpConfig.MoveToOUOption;
                    SpecifiedMoveOUObjectGuid = mpConfig.SpecifiedMoveOUObjectGuid;
                    // Resolves the stored GUID to a canonical path for display; GetMoveOUDisplay
                    // handles the empty and failure cases.
                    SpecifiedMoveOUDisplay = GetMoveOUDisplay(SpecifiedMoveOUObjectGuid);
                }
                if (config.GetConfigType() == "GroupMembershipPolicy")
                {
                    // GroupMembershipPolicy configs are read as RemoveFromGroupsPolicyConfig, the
                    // same class that GetPolicyConfigs writes for this section.
                    var mpConfig = (RemoveFromGroupsPolicyConfig)config;
                    RemoveFromGroups = mpConfig.RemoveFromGroups;
                }
                if (config.GetConfigType() == "GeneralUserSuspendPolicy")
                {
                    var mpConfig = (GeneralUserSuspendPolicyConfig)config;
                    SpecifiedPassword = mpConfig.SpecifiedPassword;
                    ResetPasswordOption = mpConfig.ResetPasswordOption;
                    DisableAccount = mpConfig.DisableAccount;
                    GrantManagerShareAccess = mpConfig.GrantManagerShareAccess;
                }
                if (config.GetConfigType() == "SetPrimaryGroupPolicy")
                {
                    var mpConfig = (SetPrimaryGroupPolicyConfig)config;
                    PrimaryGroupSid = mpConfig.PrimaryGroupSid;
                    SetPrimaryGroup = mpConfig.SetPrimaryGroup;
                    // Resolves the stored SID to a readable group name, or to the SID string when
                    // the lookup fails.
                    PrimaryGroupDisplay = GetPrimaryDisplay(PrimaryGroupSid);
                }
            }
        }

        /// <summary>
        /// Converts the current state into six configs in a fixed order: attribute update, move,
        /// group removal, general suspend, primary group and retention. Display rows become plain
        /// UpdateAttrRule objects, so DisplayAttribute is not carried over, and a null or empty
        /// list yields an empty rule list rather than null. The retention date is wrapped back into
        /// Core.DataTimeWraper. Report settings are not included here; ExportConfig copies them
        /// separately.
        /// </summary>
        public PolicyConfig [] GetPolicyConfigs()
        {
            List<UpdateAttrRule> res_list = new List<UpdateAttrRule>();

            if (UpdateAttrsList != null && UpdateAttrsList.Count > 0)
                res_list.AddRange(
                    from v in UpdateAttrsList
                    select new UpdateAttrRule { Rule = v.Rule, LdapAttrName = v.LdapAttrName });
                    
            return new PolicyConfig [] 
            {
                new AttributesUpdatePolicyConfig
                    {
                    ListAttrsAndRules=res_list, 
                    HideFromGAL=HideFromGAL, 
                    ReplaceManager=ReplaceManager
                    },
                new MoveObjectPolicyConfig
                {
                    MoveToOUOption=MoveToOUOption,
                    SpecifiedMoveOUObjectGuid=SpecifiedMoveOUObjectGuid
                },
                new RemoveFromGroupsPolicyConfig
                {
                    RemoveFromGroups = RemoveFromGroups
                },
                new GeneralUserSuspendPolicyConfig
                {
                   DisableAccount=DisableAccount,
                   ResetPasswordOption=ResetPasswordOption,
                   SpecifiedPassword=SpecifiedPassword,
                   GrantManagerShareAccess=GrantManagerShareAccess
                },
                new SetPrimaryGroupPolicyConfig
                {
                    SetPrimaryGroup = SetPrimaryGroup,
                    PrimaryGroupSid=PrimaryGroupSid
                },
                new RetentionPolicyConfig
                {
                    RetentionOptions=RetentionOptions,
                    DeleteAtDate=new Core.DataTimeWraper(DeleteAtDate),
                    DeleteAfterXDays=DeleteAfterXDays
                }
            };
        }

        /// <summary>
        /// Turns a container GUID into a label. An empty GUID gives an empty string. Otherwise the
        /// GUID is resolved to a DN, and a valid DN yields its canonical name. An invalid DN or any
        /// lookup exception falls back to the GUID's string form, so the dialog still shows a
        /// value.
        /// </summary>
        private string GetMoveOUDisplay(Guid guid)
        {
            if (guid == Guid.Empty)
                return String.Empty;
            // Exceptions from the lookup are caught and dropped so that the GUID fallback below is
            // used.
            try
            {
                var o_dn = ADMgr.GetDNFromGUID(guid);
                if (DistinguishedName.IsValid(o_dn))
                    return DNPathHelpers.GetCanonicalNameForDnS(o_dn);
            }
            catch (Exception)
            {
            }
            return guid.ToString();
        }

        /// <summary>
        /// Same pattern for a group SID: null gives an empty string, and a valid DN gives its
        /// canonical name through Utility. An invalid DN or any exception returns the SID in string
        /// form from sid.Value.
        /// </summary>
        private string GetPrimaryDisplay(SecurityIdentifier sid)
        {
            if (sid == null)
                return String.Empty;
            try
            {
                var g_dn = ADMgr.GetDNFromSID(sid);
                if (DistinguishedName.IsValid(g_dn))
                    return Utility.GetCanonicalNameFromDN(g_dn);
            }
            catch (Exception)
            {
            }
            return sid.Value;
        }

        // Retention
        public RetentionPolicyEnum RetentionOptions { get; set; }
        public int DeleteAfterXDays { get; set; }
        public DateTime DeleteAtDate { get; set; }

        // Report
        public bool SaveReportToAd { get; set; }
        /// <summary>
        /// InitFromPolicyConfigs does not load the report settings; ExportConfig copies them onto
        /// the saved configuration.
        /// </summary>
        public bool SaveReports { get; set; }
        public bool SaveReportsData { get; set; }
        public string ReportsFolder { get; set; }
        public string ReportsDataFolder { get; set; }

        // Attributes
        public bool HideFromGAL { get; set; }
        public bool ReplaceManager { get; set; }

        // General user suspend
        public bool DisableAccount { get; set; }
        public bool GrantManagerShareAccess { get; set; }
        public ResetPasswordOptionsEnum ResetPasswordOption { get; set; }
        public string SpecifiedPassword { get; set; }

        // Update attributes policy
        public UpdateAttrDisplValue selectedAttrItem { get; set; }
        /// <summary>
        /// InitFromPolicyConfigs creates this list when an AttributesUpdatePolicy config is
        /// present. selectedAttrItem is the row picked in the list, and it drives Remove and Edit.
        /// </summary>
        public ObservableCollection<UpdateAttrDisplValue> UpdateAttrsList { get; set; }

        /// <summary>
        /// Add is enabled only outside freeware mode.
        /// </summary>
        public bool CanShowAddCommand()
        {
            return !_freeWareMode;
        }
        /// <summary>
        /// Each access returns a new RCommand. The command opens the attribute dialog preset to
        /// Clear. On OK it appends a row with the chosen attribute and rule, storing a null rule as
        /// empty so the row displays as a clear action.
        /// </summary>
        public ICommand AddCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    SpecifyAttrValueDlg dlg = new SpecifyAttrValueDlg();
                    // Setting Owner keeps the child dialog modal over this dialog's window.
                    dlg.Owner = Hwnd;
                    SpecifyAttrValueDlgViewModel vm = new SpecifyAttrValueDlgViewModel() 
                        { AttrAction = AttributeAction.Clear, Hwnd = dlg, ADMgr = ADMgr, Context=Context };
                    dlg.DataContext = vm;
                    // ShowDialog returns a nullable bool, and only an explicit true adds the row.
                    if (dlg.ShowDialog() == true)
                    {
                        UpdateAttrsList.Add(
                            new UpdateAttrDisplValue() { DisplayAttribute = GetAttrDisplay(vm.LdapAttrName),
                                LdapAttrName = vm.LdapAttrName, Rule = vm.Rule??String.Empty 
                            });
                        Notify("UpdateAttrsList");
                    }
                },
                    () => { return (CanShowAddCommand()); });
            }
        }
        /// <summary>
        /// Remove needs a selected row and must not be in freeware mode.
        /// </summary>
        public bool CanShowRemoveCommand()
        {
            return (selectedAttrItem != null) && !_freeWareMode;
        }
        /// <summary>
        /// Removes the selected row by reference. Notify is raised even when nothing was selected.
        /// </summary>
        public ICommand RemoveCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (selectedAttrItem != null)
                    {
                        UpdateAttrsList.Remove(selectedAttrItem);
                    }
                    Notify("UpdateAttrsList");
                },
                    () => { return (CanShowRemoveCommand()); });
            }
        }

        /// <summary>
        /// Edit needs only a selected row; the freeware flag is not checked here.
        /// </summary>
        public bool CanShowEditCommand()
        {
            return (selectedAttrItem != null);
        }
        /// <summary>
        /// Opens the attribute dialog prefilled from the selected row. The action is Set when the
        /// row has a non-blank rule and Clear otherwise.
        /// </summary>
        public ICommand EditCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (selectedAttrItem == null)
                        return;
                    SpecifyAttrValueDlg dlg = new SpecifyAttrValueDlg();
                    dlg.Owner = Hwnd;
                    SpecifyAttrValueDlgViewModel vm = new SpecifyAttrValueDlgViewModel() 
                    { 
                        AttrAction = (String.IsNullOrWhiteSpace(selectedAttrItem.Rule) ? 
                            AttributeAction.Clear : AttributeAction.Set), 

                        Rule = selectedAttrItem.Rule,
                        LdapAttrName = selectedAttrItem.LdapAttrName,
                        Hwnd = dlg, ADMgr = ADMgr, Context = Context 
                    }; 
                    dlg.DataContext = vm;
                    if (dlg.ShowDialog() == true)
                    {
                        // The row is matched by reference and replaced with a new object rather
                        // than modified, so ObservableCollection raises a replace change for that
                        // index. Afterwards selectedAttrItem still refers to the old object.
                        for (int i = 0; i < UpdateAttrsList.Count; i++)
                            if (UpdateAttrsList[i] == selectedAttrItem)
                            {
                                UpdateAttrsList[i] = new UpdateAttrDisplValue()
                                {
                                    DisplayAttribute = GetAttrDisplay(vm.LdapAttrName),
                                    LdapAttrName = vm.LdapAttrName,
                                    Rule = vm.Rule??String.Empty
                                };
                            }
                        Notify("UpdateAttrsList");
                    }
                },
                    () => { return (CanShowEditCommand()); });
            }
        }

        // Move suspended user
        public MoveToOUOptions MoveToOUOption { get; set; }
        public Guid SpecifiedMoveOUObjectGuid { get; set; }
        public string SpecifiedMoveOUDisplay { get; set; }

        /// <summary>
        /// Browsing for a target container is allowed only when the move option is MoveToSpecified
        /// and not in freeware mode.
        /// </summary>
        public bool CanShowBrowseMoveOUCommand()
        {
            return (MoveToOUOption == MoveToOUOptions.MoveToSpecified) && !_freeWareMode;
        }
        /// <summary>
        /// Shows the container picker rooted at the selected object's server and domain,
        /// preselecting the current target when it is known. The picked container's GUID becomes
        /// the new target, and its label is refreshed.
        /// </summary>
        public ICommand BrowseOUCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    string startRoot = null;
                    string server; string domain;
                    // When server and domain are not available, startRoot stays null, and that
                    // also skips the preselection below.
                    if (Context.GetSelectedObjectServerDomainInfo(out server, out domain))
                    {
                        startRoot = String.Format("LDAP://{0}/{1}", server, domain);
                    }
                    ADUCMenuExtension.GetLogger().Trace(String.Format("startRoot={0}", startRoot));
                    string selectedContainer = String.Empty;
                    if (SpecifiedMoveOUObjectGuid != Guid.Empty && startRoot != null)
                    {
                        try
                        {
                            var o_dn = ADMgr.GetDNFromGUID(SpecifiedMoveOUObjectGuid);
                            ADUCMenuExtension.GetLogger().Trace(String.Format("selDN={0}", o_dn));
                            // GetDNFromGUID may return a full LDAP path; the prefix is cut so the
                            // DN can be rebuilt against the same server.
                            if (o_dn.StartsWith("LDAP://"))
                                o_dn = o_dn.Substring("LDAP://".Length);
                            selectedContainer = String.Format("LDAP://{0}/{1}", server, DNPathHelpers.QuoteForwardSlashes(o_dn));
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // The native picker needs a Win32 handle, so it is taken from the WPF owner
                    // window.
                    WindowInteropHelper parent = new WindowInteropHelper(Hwnd);
                    IntPtr value = parent.Handle;
                    // selectedContainer is passed by ref, so the picker can replace the
                    // preselected path. The code continues only on success with a non-blank
                    // result.
                    if (CommonUI.CommonDialogs.DsBrowseForContainer.ShowSelectContainer(
                        Resources.Select_Container, Resources.SelectContainerToMove, startRoot, true,
                        ref selectedContainer, value) && !String.IsNullOrWhiteSpace(selectedContainer))
                    {
                        try
                        {
                            ADUCMenuExtension.GetLogger().Trace(String.Format("selectedContainer={0}", selectedContainer));
                            // Binding the chosen path gives access to its Guid. Only the GUID is
                            // stored, and the label is rebuilt from it.
                            DirectoryEntry selectedDirEntry = new DirectoryEntry(selectedContainer);
                            SpecifiedMoveOUObjectGuid = selectedDirEntry.Guid;
                            SpecifiedMoveOUDisplay = GetMoveOUDisplay(SpecifiedMoveOUObjectGuid);
                            Notify("SpecifiedMoveOUDisplay");
                        }
                        catch (Exception ex)
                        {
                            ADUCMenuExtension.GetLogger().ErrorException("[Can't Show Select Container dialog]", ex);
                        }
                    }
                },
                    () => { return (CanShowBrowseMoveOUCommand()); });
            }
        }

        // Remove from groups
        public bool RemoveFromGroups { get; set; }

        // Set primary group
        public bool SetPrimaryGroup { get; set; }
        [XmlIgnore]
        public SecurityIdentifier PrimaryGroupSid { get; set; }
        public string PrimaryGroupDisplay { get; set; }

        /// <summary>
        /// Primary group browsing requires the SetPrimaryGroup option and must not be in freeware
        /// mode.
        /// </summary>
        public bool CanShowBrowsePrimaryGroup()
        {
            return SetPrimaryGroup && !_freeWareMode;
        }
        public ICommand BrowsePrimaryGroupCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    try
                    {
                        // Single-select object picker aimed at the connection's server; the scope
                        // below limits it to security groups in the directory.
                        Cyverex.CommonUI.CommonDialogs.DirectoryObjectDialog dlg = new Cyverex.CommonUI.CommonDialogs.DirectoryObjectDialog()
                        {
                            MultiSelect = false,
                            TargetComputer = Context.GetConnectionManager().ServerName
                        };
                        dlg.AddScope(
                            CommonUI.CommonDialogs.DirectoryScope.Directory, false, true, true, false, false, false,
                            CommonUI.CommonDialogs.DirectoryObjectDialog.SelGroupType.Security);
                        if (dlg.ShowDialog(new Wpf32Window(Hwnd)) == System.Windows.Forms.DialogResult.OK)
                        {
                            // Only the first selection is read, which matches MultiSelect = false.
                            DirectoryObjectSelection sel = dlg.Selections[0];
                            if (sel == null)
                                return;
                            PrimaryGroupSid = sel.SID;
                            // When the selection carries no SID, PrimaryGroupSid becomes null and
                            // the display text is left as it was.
                            if (PrimaryGroupSid != null)
                            {
                                PrimaryGroupDisplay = GetPrimaryDisplay(PrimaryGroupSid);
                                Notify("PrimaryGroupDisplay");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ADUCMenuExtension.GetLogger().ErrorException("[Can't Show Browse object dialog]", ex);
                    }
                }, () => { return CanShowBrowsePrimaryGroup(); });
            }
        }

        // Save report
        public bool CanShowBrowseReportsDataFolder()
        {
            // Data folder browsing follows the SaveReportsData option only.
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
                        // FolderBrowserDialog is a WinForms dialog, so the WPF window is wrapped
                        // in Wpf32Window to act as its owner.
                        var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                        if (folderBrowserDialog.ShowDialog(new Wpf32Window(Hwnd)) == System.Windows.Forms.DialogResult.OK)
                        {
                            ReportsDataFolder = folderBrowserDialog.SelectedPath;
                            Notify("ReportsDataFolder");
                        }
                    }
                    catch (Exception ex)
                    {
                        ADUCMenuExtension.GetLogger().ErrorException("[Can't Show BrowseReportsDataFolder dialog]", ex);
                    }
                }, () => { return CanShowBrowseReportsDataFolder(); });
            }
        }

        public bool CanShowBrowseReportsFolder()
        {
            // Reports folder browsing follows the SaveReports option only.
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
                        var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                        if (folderBrowserDialog.ShowDialog(new Wpf32Window(Hwnd)) == System.Windows.Forms.DialogResult.OK)
                        {
                            ReportsFolder = folderBrowserDialog.SelectedPath;
                            Notify("ReportsFolder");
                        }
                    }
                    catch (Exception ex)
                    {
                        ADUCMenuExtension.GetLogger().ErrorException("[Can't Show BrowseReportsDataFolder dialog]", ex);
                    }
                }, () => { return CanShowBrowseReportsFolder(); });
            }
        }

        /// <summary>
        /// After the user picks a path, loads the stored configuration, applies the report settings
        /// and all six policy configs from GetPolicyConfigs, and saves the result to the chosen
        /// file. Nothing is written when the dialog is cancelled, the file name is blank or loading
        /// returns null. Exceptions are only traced.
        /// </summary>
        protected override void ExportConfig(Window hwnd)
        {
            var dlg = new SaveFileDialog
            {
                FileName = Resources.DefaultConfigFileName_CyverexSuspendToolConfiguration,
                DefaultExt = ".xml",
                Filter = Resources.DefaultConfigFileName_Format
            };
            bool? result = dlg.ShowDialog(hwnd);
            if (result == true)
            {
                var file_nm = dlg.FileName;
                if (!String.IsNullOrWhiteSpace(file_nm))
                {
                    try
                    {
                        // Starting from the loaded configuration keeps settings that this dialog
                        // does not edit.
                        var res = ConfigManager.LoadConfiguration(null);
                        if (res != null)
                        {
                            res.SaveReportsData = SaveReportsData;
                            res.SaveReports = SaveReports;
                            res.SaveReportToAd = SaveReportToAd;
                            res.ReportsFolder = ReportsFolder;
                            res.ReportsDataFolder = ReportsDataFolder;
                            var uscp = GetPolicyConfigs();
                            if (uscp != null)
                                foreach(var config in uscp)
                                {
                                    // Policies are applied one at a time, in the order
                                    // GetPolicyConfigs returns them.
                                    res.UpdateSetPolicyConfig(config, true);
                                }
                            ConfigManager.SaveConfiguration(res, file_nm);
                        }
                    }
                    catch (Exception ex)
                    {
                        ADUCMenuExtension.GetLogger().TraceException("SaveConfiguration", ex);
                    }
                }
            }
        }
    }
}
