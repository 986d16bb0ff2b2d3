/*
 * Provides the configuration window's group, report-file, web-action and alert commands, along
 * with the visibility and tooltip flags that go with them. Each command getter returns a new
 * RCommand that pairs an action with a can-execute predicate, and most of these predicates test
 * the current tree selection `_selItem`. The restricted-group commands also require that
 * ReplicationRole is not Secondary. Server work runs on Task.Factory.StartNew with IsBusy set to
 * true, and a continuation on the caller's synchronization context sets it back to false. The
 * dynamic-group picker first loads extensions and cmdlets in the background, then shows a picker
 * dialog, checks the chosen target against per-extension exclusions, and creates the group.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.View;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Cyverex.PolicyManagerUI.TreeItems;
using Cyverex.PolicyManagerUI.Dialogs.ModifyRules;

namespace Cyverex.PolicyManagerUI
{
    public partial class ConfigWindowViewModel : VMBase
    {
        /// <summary>
        /// Builds a new RCommand on every read and shares its can-execute predicate with the custom
        /// web action command.
        /// </summary>
        public ICommand NewAlertCommandTopMenu
        {
            get
            {
                return new RCommand(NewAlertAction, CanNewReportFilesCommanddTopMenu);
            }
        }

        /// <summary>
        /// Creates a PowerShell web-action rule from a resource XML template after the user fills
        /// in the dialog, then adds the rule on the server in the background.
        /// </summary>
        public ICommand NewPSCustomWebActionCommandTopMenu
        {
            get
            {
                return new RCommand(() =>
                {
                    var dlg = new PolicyManagerUI.Dialogs.NewCustomWebAction.NewCustomWebActionDialog();
                    var vmDlg = new PolicyManagerUI.Dialogs.NewCustomWebAction.NewCustomWebActionVM(dlg);
                    dlg.DataContext = vmDlg;
                    dlg.Owner = this.Hwnd;
                    // Only an explicit true result continues, so a cancelled or closed dialog
                    // (false or null) does nothing.
                    if (dlg.ShowDialog() == true)
                    {
                        string src = PolicyManagerUI.Properties.Resources.CustomPSWebRuleSrc;
                        // The name is spliced into XML text before parsing, so double quotes
                        // become single quotes and &, < and > become entities. The & is replaced
                        // first so the entities added afterwards are not escaped again; for
                        // example, A&B "x" becomes A&amp;B 'x'.
                        src = src.Replace("%WebRuleName%", vmDlg.WebActionName.Replace("\"", "\'").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));

                        var newrule = Cyverex.PolicyManager.Common.PolicyRule.FromXml(src) as PSQueryPolicyRule;
                        newrule.RuleId = Guid.NewGuid();
                        // Name and description are assigned as plain properties after parsing, so
                        // they keep the user's unescaped text.
                        newrule.Name = vmDlg.WebActionName;
                        newrule.Description = vmDlg.WebActionDescription;
                        newrule.WhenCreated = DateTime.Now;
                        newrule.WhenUpdated = DateTime.Now;
                        // The expression text is stored on the rule and refers to
                        // selectedItemsCount. It stays "return true" for any enable mode other
                        // than the two checked below.
                        var canExecute = "return true";
                        if (vmDlg.EnableMode == Dialogs.NewCustomWebAction.CommandEnabledEnum.EnableOnlyForOne)
                        {
                            canExecute = "return (selectedItemsCount == 1)";
                        }
                        if (vmDlg.EnableMode == Dialogs.NewCustomWebAction.CommandEnabledEnum.EnableOnrOrMore)
                        {
                            canExecute = "return (selectedItemsCount >= 1)";                            
                        }
                        newrule.CommandEnabledExpression = canExecute;
                        // The rule is added before caches are cleared and the business-rule list
                        // is refilled, so the refill can select the new RuleId.
                        Task.Factory.StartNew(() =>
                        {
                            this.IsBusy = true;
                            var root = RootNode.GetRootNode();
                            root.CommunicationManager.AddPolicyRule(newrule);
                            RootNode.ClearCaches();
                            this.UpdateNodeCache();
                            this.FillBuissnessRules(newrule.RuleId);
                        }).ContinueWith(x => this.IsBusy = false, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }, CanNewReportFilesCommanddTopMenu);
            }
        }
        public string WarningString { get; set; }
        /// <summary>
        /// Visible only when WarningString holds non-whitespace text. Null, empty or spaces
        /// collapse it.
        /// </summary>
        public Visibility ShowWarrning
        {
            get
            {
                if (string.IsNullOrWhiteSpace(this.WarningString))
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Shown only when the selection is a ReportsFiles node whose ContainerMode is Reports.
        /// Other container modes collapse it.
        /// </summary>
        public Visibility NewReportCommandVisibility
        {
            get
            {
                if (!(this._selItem is ReportsFiles containerInfo) || containerInfo.ContainerMode != ContainerType.Reports)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// All four must hold: the selection is a ReportsFiles node, that node is not busy, it has
        /// a current selected object, and the window view model is not busy.
        /// </summary>
        public bool CanDeleteFilesCommand()
        {
            return this._selItem is ReportsFiles reportsFiles
                && !reportsFiles.IsBusy
                && reportsFiles.CurrentSelObject != null
                && !this.IsBusy;
        }
        public ICommand DeleteFilesCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (this._selItem is ReportsFiles reportsFiles)
                    {
                        // Forwards to the selected node's own DeleteFilesCommand with a null
                        // parameter, so that node does the deletion.
                        reportsFiles.DeleteFilesCommand.Execute(null);
                    }
                }, CanDeleteFilesCommand);
            }
        }
        public string DeleteRestrictedGroupToolTip
        {
            get
            {
                // Returns the tooltip text only for a restricted-group selection and an empty
                // string for anything else.
                if (this._selItem is PSGroupPolicyRestriction restricted)
                {
                    return Properties.Resources.DeleteRestrictedGroupTooltip;
                }

                return string.Empty;
            }
        }
        public Visibility DisableAndCleanupRestrictedGroupCommandVisibility
        {
            get
            {
                // Collapsed unless a restricted group is selected and this instance's replication
                // role is not Secondary. The enable button below uses the same test.
                if (!(this._selItem is PSGroupPolicyRestriction restricted) || this.ReplicationRole == ReplicationRoleEnum.Secondary)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Enabled only for an active rule. If GroupPolicyRule is null, the null-conditional yields
        /// null, null == false is false, and the method returns false.
        /// </summary>
        public bool CanDisableAndCleanupRestrictedGroup()
        {
            if (this._selItem is PSGroupPolicyRestriction restricted)
            {
                if (restricted.GroupPolicyRule?.Deactivated == false)
                {
                    return this.ReplicationRole != ReplicationRoleEnum.Secondary;
                }
            }
            return false;
        }
        public ICommand DisableAndCleanupRestrictedGroupCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Any answer other than Yes aborts before anything changes.
                    if (FlatMessageBoxViewModel.ShowQuestion(this.Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDisbaleRestrictedGroup) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    // The rule is read from the selection when the command runs, not when the
                    // command was created.
                    var rule = (this._selItem as PSGroupPolicyRestriction)?.GroupPolicyRule;
                    if (rule != null)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            this.IsBusy = true;
                            // The local rule is marked deactivated before it is sent, and the
                            // cleanup run is requested only when UpdateGroup reports success.
                            rule.Deactivated = true;
                            if (this.CommunicationManager.UpdateGroup(rule))
                            {
                                this.CommunicationManager.RunGroup(rule.RuleId, new RuleExecutionContext()
                                {
                                    Flags = ExecutionFlagsEnum.Cleanup

                                });
                            }

                            // Every restricted GroupsRules child of the first left-tree root is
                            // refilled with the rule id, whatever the update result was.
                            foreach (var item in this.LeftTreeItems[0].Children)
                            {
                                if (item is GroupsRules groupsRules && groupsRules.IsRestrictedGroup)
                                {
                                    groupsRules.FillItems(rule.RuleId);
                                }
                            }
                        }).ContinueWith(x => this.IsBusy = false, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }, CanDisableAndCleanupRestrictedGroup);
            }
        }
        public Visibility EnableRestrictedGroupCommandVisibility
        {
            get
            {
                // Same visibility rule as the disable-and-cleanup button.
                if (!(this._selItem is PSGroupPolicyRestriction restricted) || this.ReplicationRole == ReplicationRoleEnum.Secondary)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }
        public bool CanEnableRestrictedGroup()
        {
            if (this._selItem is PSGroupPolicyRestriction restricted)
            {
                // Mirrors the disable check: only a deactivated rule (Deactivated == true) on a
                // non-Secondary instance can be enabled, and a null rule gives false.
                if (restricted.GroupPolicyRule?.Deactivated == true)
                {
                    return this.ReplicationRole != ReplicationRoleEnum.Secondary;
                }
            }

            return false;
        }
        public ICommand EnableRestrictedGroupCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (FlatMessageBoxViewModel.ShowQuestion(this.Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmEnableRestrictedGroup) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    var rule = (this._selItem as PSGroupPolicyRestriction)?.GroupPolicyRule;
                    if (rule != null)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            this.IsBusy = true;
                            // Enabling only clears the flag and updates the group. No cleanup run
                            // is requested and the UpdateGroup result is not checked.
                            rule.Deactivated = false;
                            this.CommunicationManager.UpdateGroup(rule);

                            foreach (var item in this.LeftTreeItems[0].Children)
                            {
                                if (item is GroupsRules groupsRules && groupsRules.IsRestrictedGroup)
                                {
                                    groupsRules.FillItems(rule.RuleId);
                                }
                            }
                        }).ContinueWith(x => this.IsBusy = false, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }, CanEnableRestrictedGroup);
            }
        }

        public Visibility ShowRenameGroupCommand
        {
            get
            {
                // Both rename and move are shown only when the selection is a PSGroupPolicy, and
                // they use identical tests.
                if (!(this._selItem is PSGroupPolicy))
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }
        public Visibility ShowMoveGroupCommand
        {
            get
            {
                if (!(this._selItem is PSGroupPolicy))
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Static table of tree-node types, built once and shared by all instances of the view
        /// model.
        /// </summary>
        private static readonly Type[] WithoutPane = new[] { typeof(ExtensionItem),
            typeof(RootNode), typeof(LicensesItem), typeof(ConfirmationMessagesSettings),
            typeof(RolesContainerItem),
            typeof(RoleItem),
            typeof(ReplicationItem),
            typeof(WebAttributePolicyContrainer),
            typeof(Office365LicenseQuotas),
            typeof(PublicApiSettingsTreeItem),
            typeof(VaContainerItem),
            typeof(ExtensionsConfigContrainer),
            typeof(ChangeHistorySettings),
            typeof(ConfigurationDatabaseSettings),
            typeof(VersionInformationSettings),
            typeof(ReportingSettings),
            typeof(SettingsItemContrainer),
            typeof(SupportContrainer),
            typeof(SupportServiceLogging),
            typeof(SessionManagement),
            typeof(SupportDesignMode),
            typeof(SupportDesignMode),
            typeof(LicenseProfiles),
            typeof(DeprecatedRulesContrainer),
            typeof(Microsoft365Licensing),
            typeof (WebSettingsItem)};

        /// <summary>
        /// Static table of the five tree-node types named here, shared by all instances.
        /// </summary>
        private static readonly Type[] WithHistory = new[] { typeof(PSQueryPolicy), typeof(PSGroupPolicy), typeof(PSGroupPolicyRestriction), typeof(WQAdminUnit), typeof(PSFamilyGroupPolicy) };

        /// <summary>
        /// Runs in two stages, each a background task followed by a UI continuation: first load the
        /// extensions and cmdlets and show the picker, then check the chosen target for exclusion
        /// and create the group.
        /// </summary>
        private void ShowObjectPickerViewForDynamicGroups()
        {
            // These locals are written by the background tasks and read in their continuations,
            // which start only after the writing task has finished.
            string? error = null;
            List<PmExtension>? listExtension = null;
            List<ComInfo>? listAllCmdLets = null;
            Task.Factory.StartNew(() =>
            {
                this.IsBusy = true;
                listExtension = RootNode.GetModulesInformation(this.CommunicationManager);

                // Case-insensitive set of extension ids that can be disabled and whose server
                // status is currently off.
                HashSet<string> disabledExt = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var pmExtension in listExtension)
                {
                    if (pmExtension.CanBeDisabled && !this.CommunicationManager.GetExtStatus(pmExtension.Id))
                    {
                        disabledExt.Add(pmExtension.Id);
                    }
                }

                // Non-administrators see only extensions whose id is in their allowed list,
                // compared without regard to case.
                if (!this.IsAdminstratorsRole())
                {
                    listExtension = listExtension.Where(ext => this.ResourcesAccessList.AllowedExtensions.Contains(ext.Id, StringComparer.InvariantCultureIgnoreCase)).ToList();
                }

                // Drops extensions that cannot back a dynamic group: null or empty Commands, no
                // ObjectPickerCommands, no GroupSettingsDefinition, or disabled. For example, an
                // extension with an empty Commands list is removed.
                listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 || p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null || disabledExt.Contains(p.Id));

                // A load failure is reported through the error out value rather than by throwing.
                // The extensions are then ordered with ActionListModel.Compare.
                listAllCmdLets = CmdLetsUI.CmdLetCache.GetAllCmdLets(this.CommunicationManager, false, out error);
                listExtension.Sort(CmdLetsUI.ActionListModel.Compare);
            }).ContinueWith(x =>
            {
                IsBusy = false;

                // The warning does not stop the picker from opening; the dialog below is shown
                // either way.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    var message = string.Format(Properties.Resources.Error_loadCommands, error);
                    // The warning is skipped once a stored "don't show" status for this message
                    // key holds OK. A status is stored only when the user ticks the box.
                    if (DoNotShowStatus.Get(Properties.Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                    {
                        // Falls back to the application's main window when Hwnd is null, and the
                        // message text is passed through LimitText first.
                        var mbResult = FlatMessageBoxViewModel.ShowChecked(this.Hwnd ?? Application.Current.MainWindow, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(message), out var isChecked);
                        if (isChecked)
                        {
                            DoNotShowStatus.Set(Properties.Resources.Error_loadCommands, new Status()
                            {
                                IsChecked = isChecked,
                                MbResult = mbResult,
                            });
                        }
                    }
                }

                var view = new CmdLetsUI.ObjectPickerView();
                CmdLetsUI.ObjectPickerViewModel extVm = new CmdLetsUI.ObjectPickerViewModel("", listAllCmdLets, listExtension, view, this.DesignMode, "QueriesForGroupsObjPicker");
                extVm.ParentVM = this;
                view.Owner = this.Hwnd;
                extVm.Hwnd = view;
                view.DataContext = extVm;
                // Continues only when the dialog returns true and an object identity was picked.
                if (view.ShowDialog() == true)
                {
                    if (extVm.SelectedObjectIdentity != null)
                    {
                        IsBusy = true;
                        // exclusion starts false, and error is cleared so a load error from the
                        // first stage is not shown again.
                        bool exclusion = false;
                        error = null;
                        Task.Factory.StartNew(() => 
                        {
                            try
                            {
                                var selObject = extVm.SelectedObject;
                                if (selObject?.Values != null)
                                {
                                    // Only the AD and Office365 extension ids are checked for
                                    // exclusions, and any other extension leaves exclusion false.
                                    var selectedExtId = extVm.SelectedExtension?.ID;
                                    var extSettings = this.CommunicationManager.GetExtSettings(selectedExtId);                                    
                                    if (selectedExtId == "PM.Ext.AD")
                                    {
                                        // IndexOf returns -1 when the column is missing, and the
                                        // bounds check then skips the exclusion test instead of
                                        // indexing out of range.
                                        var i = extVm.ColumnNames.IndexOf("Distinguished Name");
                                        if (i >= 0 && i < selObject.Values.Count)
                                        {
                                            var adTargetExclusions = extSettings?.FirstOrDefault(a => a.Id == "AD_DGTargetExclusions")?.Val;
                                            var id = selObject.Values[i];
                                            exclusion = Utils.DynamicGroupHelper.IsExclusion(id, adTargetExclusions);
                                        }
                                    }
                                    else if (selectedExtId == "Office365Ext")
                                    {
                                        // Office365 targets are matched by the Display Name column
                                        // against that extension's exclusion setting.
                                        var i = extVm.ColumnNames.IndexOf("Display Name");
                                        if (i >= 0 && i < selObject.Values.Count)
                                        {
                                            var office365TargetExclusions = extSettings?.FirstOrDefault(a => a.Id == "Office365_DGTargetExclusions")?.Val;
                                            var id = selObject.Values[i];
                                            exclusion = Utils.DynamicGroupHelper.IsExclusion(id, office365TargetExclusions);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) 
                            {
                                // Any exception is turned into text so the UI continuation can
                                // show it in a message box.
                                error = ex.ToString();
                            }                            
                        }).ContinueWith(t =>
                        {
                            IsBusy = false;
                            // An error takes precedence over an exclusion, and in both cases no
                            // group is created.
                            if (error != null)
                            {
                                var title = this.Hwnd ?? Application.Current.MainWindow;
                                FlatMessageBoxViewModel.Show(title, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(error));
                                Notify("TargetGroupBrush");
                                Notify("");
                            }
                            else if (exclusion)
                            {
                                var title = this.Hwnd ?? Application.Current.MainWindow;
                                FlatMessageBoxViewModel.Show(title, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(Properties.Resources.DynamicGroup_Target_Exclusion_Error));
                                Notify("TargetGroupBrush");
                                Notify("");
                            }
                            else
                            {
                                var objectIdentity = extVm.SelectedObjectIdentity;
                                // The group name defaults to the extension's name. It is replaced
                                // by the first label of a selected PSGroupPolicy, when there is
                                // one, or by the selected label container's ItemName.
                                string? name = extVm.SelectedExtension!.Name; //just any name of the target
                                if (this.SelItem is PSGroupPolicy rule)
                                {
                                    if (rule.LabelsList.LabelsLists.Count > 0)
                                    {
                                        name = rule.LabelsList.LabelsLists.First().Value;
                                    }
                                }
                                else if (this.SelItem is GroupsLabelContrainer glabel)
                                {
                                    name = glabel.ItemName;
                                }

                                // Only on success is the first non-restricted GroupsRules child
                                // refilled with the new rule id. The break stops after that one
                                // node.
                                if (this.CommunicationManager.AddNewGroup(objectIdentity, extVm.SelectedExtension!.ID, name, out Guid ruleId, false))
                                {
                                    foreach (var item in this.LeftTreeItems[0].Children.OfType<GroupsRules>())
                                    {
                                        if (!item.IsRestrictedGroup)
                                        {
                                            item.FillItems(ruleId);
                                            break;
                                        }
                                    }
                                }
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
