/*
 * Part of a WPF view model for the policy configuration window, supplying the commands, enabled
 * checks and visibility flags that follow the tree item currently held in _selItem. Most commands
 * run in the same order: an optional modal dialog, work on a thread-pool task through
 * CommunicationManager, then RootNode.ClearCaches, UpdateNodeCache and often FillBuissnessRules to
 * rebuild the tree. A continuation on the UI thread then clears IsBusy. The can-execute checks
 * mostly test both the selected item's own IsBusy and this view model's IsBusy, so nothing can
 * start while work is running. The file also builds the license banner text and tooltip and shows
 * the replication role.
 */
using ICSharpCode.AvalonEdit.Document;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.CommonUI.Validation;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Dialogs.AddQueryVM;
using Cyverex.PolicyManagerUI.Dialogs.AssignConsumerPlans;
using Cyverex.PolicyManagerUI.Dialogs.ChangePerRule;
using Cyverex.PolicyManagerUI.Dialogs.DynamicFilter;
using Cyverex.PolicyManagerUI.Dialogs.EdisovoveryExport;
using Cyverex.PolicyManagerUI.Dialogs.GroupAddSingleMember;
using Cyverex.PolicyManagerUI.Dialogs.GroupRenewMembership;
using Cyverex.PolicyManagerUI.Dialogs.GroupSyncExclusion;
using Cyverex.PolicyManagerUI.Dialogs.ModifyRules;
using Cyverex.PolicyManagerUI.Dialogs.NotifyUsers;
using Cyverex.PolicyManagerUI.Dialogs.ScheduleNow;
using Cyverex.PolicyManagerUI.Dialogs.Validation;
using Cyverex.PolicyManagerUI.MVVM.ViewModels;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.RestrictedGroups;
using Cyverex.PolicyManagerUI.ToolsView.EdisovoverySettings;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManagerUI.View.Preview;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Cyverex.PolicyManagerUI
{
    public partial class ConfigWindowViewModel : VMBase
    {
        #region Properties
        /// <summary>
        /// Each read of the property builds a new RCommand. Its action lets the user edit query
        /// variable values across several rules at once. The rules come from the selected admin
        /// unit, or from every admin unit under a selected BusinessRules node.
        /// </summary>
        public ICommand ModifyFolderCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    ModifyRulesView dlg = new ModifyRulesView
                    {
                        Owner = this.Hwnd,
                    };

                    // auId stays Guid.Empty when an admin unit itself is selected. Under
                    // BusinessRules it ends as the id of the last WQAdminUnit child visited. It is
                    // then passed to FillBuissnessRules when the tree is refilled.
                    Guid auId = Guid.Empty;
                    List<LeftTreeItem> items = new List<LeftTreeItem>();
                    // These two type checks are independent. Any other selection leaves the list
                    // empty, and the dialog opens with no rules.
                    if (_selItem is WQAdminUnit)
                    {
                        items.AddRange((_selItem as WQAdminUnit).Children);
                    }
                    if (_selItem is BusinessRules)
                    {
                        foreach (var child in (_selItem as BusinessRules).Children)
                        {
                            if (child is WQAdminUnit)
                            {
                                auId = (child as WQAdminUnit).AuWQ.AdminUnitId;
                                items.AddRange((child as WQAdminUnit).Children);
                            }
                        }
                    }

                    // Rules that belong to a default admin unit flagged IsSpecial are removed
                    // before the dialog sees the list. For example, if a special default unit has
                    // Id X, every item whose BaseRule.AdminUnitId equals X is dropped.
                    foreach (var item in RootNode.GetDefaultAU(RootNode.GetRootNode().CommunicationManager))
                    {
                        if (item.IsSpecial)
                        {
                            items.RemoveAll(r => (r as PSQueryPolicy).BaseRule.AdminUnitId == item.Id);
                        }
                    }

                    ModifyRulesVM dv = new ModifyRulesVM(this, items)
                    {
                        Hwnd = dlg
                    };
                    dlg.DataContext = dv;

                    // ShowDialog blocks until the dialog closes. Only an explicit true result goes
                    // on, so Cancel or closing the window (false or null) leaves every rule
                    // unchanged.
                    bool? dlRes = dlg.ShowDialog();

                    if (dlRes == true)
                    {
                        Guid? firstRuleId = null;
                        // The updates run on a worker task. The continuation is scheduled with the
                        // synchronization context captured here, on the UI thread, so IsBusy is
                        // cleared on that thread.
                        Task.Factory.StartNew(() =>
                        {
                            IsBusy = true;
                            Notify("");

                            // The DbEmergencyBackup parameter is requested before any rule is
                            // touched. Its returned content is not kept.
                            RootNode.GetRootNode().CommunicationManager.GetParameterContent("DbEmergencyBackup");
                            // Only the rows ticked in the dialog are processed. Each rule is
                            // fetched again from the server by RuleID rather than taken from the
                            // tree item.
                            foreach (var item in dv.RulesItems.Where(z => z.IsSelected).ToList())
                            {
                                PSQueryPolicyRule rule = RootNode.GetRootNode().CommunicationManager.GetRule(item.RuleID) as PSQueryPolicyRule;
                                // Rules without QueryVarVals are skipped entirely, since there are
                                // no variables to match.
                                if (rule.QueryVarVals != null)
                                {
                                    bool bSave = false;
                                    // Variables are matched by Id. Only differing values are
                                    // copied, and parameters the rule lacks are ignored. Example:
                                    // the rule has variable 7 = "a" and the dialog has 7 = "b" and
                                    // 9 = "c", so variable 7 becomes "b", 9 is ignored, and the
                                    // rule is marked for saving.
                                    foreach (var allvars in dv.NewRuleParams)
                                    {
                                        var ruleItemVar = rule.QueryVarVals.Find(w => w.Id == allvars.Id);
                                        if (ruleItemVar != null && ruleItemVar.Val != allvars.Val)
                                        {
                                            ruleItemVar.Val = allvars.Val;
                                            bSave = true;
                                        }
                                    }

                                    // UpdateRule is called only when at least one value changed.
                                    // The first failed update ends the loop, so rules already
                                    // saved keep their new values and later ones keep their old
                                    // values.
                                    if (bSave)
                                    {
                                        if (firstRuleId == null)
                                        {
                                            firstRuleId = rule.RuleId;
                                        }

                                        if (!RootNode.GetRootNode().CommunicationManager.UpdateRule(rule))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            // The caches are rebuilt after the loop even when it stopped early, so
                            // the tree shows whatever was actually saved.
                            RootNode.ClearCaches();
                            UpdateNodeCache();

                            this.FillBuissnessRules(auId);
                        })
                        .ContinueWith(delegate (Task t)
                        {
                            // This runs whether or not the worker task faulted, because the
                            // continuation is registered without continuation options.
                            IsBusy = false;
                        },
                        TaskScheduler.FromCurrentSynchronizationContext()
                        );
                    }
                }
                ,
                CaShowCopyFolderCommand
                );
            }
        }

        /// <summary>
        /// The command opens the add-query dialog for the selected admin unit and, on success,
        /// rebuilds the tree around the first rule created.
        /// </summary>
        public ICommand AddWebQueryCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    // Any selection other than an admin unit makes the action do nothing.
                    if (!(this.SelItem is WQAdminUnit))
                        return;

                    WQAdminUnit parentItem = (WQAdminUnit)this.SelItem;

                    AddQueryView dlg = new AddQueryView();
                    AddQueryVM dv = new AddQueryVM(this, parentItem)
                    {
                        Hwnd = dlg
                    };
                    dlg.DataContext = dv;

                    bool? dlRes = dlg.ShowDialog();

                    // FillBuissnessRules receives CreatedRules[0], so the dialog must record at
                    // least one created rule when it returns true. If it does not, the indexer
                    // throws inside the task, and the continuation still clears IsBusy.
                    if (dlRes == true)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            this.IsBusy = true;

                            RootNode.ClearCaches();
                            UpdateNodeCache();
                            this.FillBuissnessRules(dv.CreatedRules[0]);
                        })
                        .ContinueWith(delegate (Task t)
                        {
                            this.IsBusy = false;
                        },
                        TaskScheduler.FromCurrentSynchronizationContext()
                        );
                    }
                }
                ,
                CaShowCopyFolderCommand
                );
            }
        }

        /// <summary>
        /// The command asks for confirmation, then handles either a label container (strip the
        /// label or delete rules) or an admin unit (delete it and its rules).
        /// DeleteFolderCommandShow gates when it is enabled.
        /// </summary>
        public ICommand DeleteFolderCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    MessageBoxResult mbres = FlatMessageBoxViewModel.ShowQuestion(this.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDelete);

                    // Any answer other than Yes aborts before any server call.
                    if (mbres != MessageBoxResult.Yes)
                        return;

                    if (_selItem is BusinessRulesLabelContrainer)
                    {
                        var btItem = _selItem as BusinessRulesLabelContrainer;
                        Task.Factory.StartNew(() =>
                        {
                            IsBusy = true;
                            try
                            {
                                foreach (var item in btItem.Children)
                                {
                                    var ruleItem = item as PSQueryPolicy;
                                    // A rule with more than one label that includes this
                                    // container's name only loses that label and is saved. Any
                                    // other rule is deleted. Example: with container "A", a rule
                                    // labelled {"A","B"} becomes {"B"}, while a rule labelled only
                                    // {"A"} is deleted.
                                    if (ruleItem.BaseRule.Labels != null && ruleItem.BaseRule.Labels.Any() && ruleItem.BaseRule.Labels.Count > 1 && ruleItem.BaseRule.Labels.Contains(btItem.ItemName))
                                    {
                                        ruleItem.BaseRule.Labels.Remove(btItem.ItemName);

                                        // The first failed update or delete ends the loop. Rules
                                        // handled before it stay changed.
                                        if (CommunicationManager.UpdateRule(ruleItem.BaseRule))
                                            continue;
                                        else
                                            break;
                                    }
                                    else if (ruleItem != null && !CommunicationManager.DeletePolicyRule(ruleItem.BaseRule.RuleId))
                                        break;
                                }

                                // Guid.Empty is passed because the container may no longer exist
                                // after its rules are removed or relabelled.
                                RootNode.ClearCaches();
                                UpdateNodeCache();
                                this.FillBuissnessRules(Guid.Empty);

                            }
                            catch (Exception e)
                            {
                                // An exception is logged and skips the cache rebuild. The
                                // continuation still resets IsBusy.
                                PM.GetLog().Trace(e, "DeleteFolderCommand>>");
                            }
                        })
                        .ContinueWith(delegate (Task t)
                        {
                            IsBusy = false;
                            Notify("");
                        },
                        TaskScheduler.FromCurrentSynchronizationContext()
                        );

                    }
                    else if (_selItem is WQAdminUnit)
                    {
                        var btItem = _selItem as WQAdminUnit;
                        Task.Factory.StartNew(() =>
                        {
                            IsBusy = true;
                            try
                            {
                                // The admin unit is deleted first, and its child rules are deleted
                                // only if that succeeds. Each rule delete result is ignored, so
                                // one failure does not stop the rest.
                                if (CommunicationManager.DeleteAdminUnit(btItem.AuWQ.AdminUnitId))
                                {
                                    foreach (var item in btItem.Children)
                                    {
                                        var ruleItem = item as PSQueryPolicy;
                                        if (ruleItem != null)
                                        {
                                            CommunicationManager.DeletePolicyRule(ruleItem.BaseRule.RuleId);
                                        }
                                    }

                                    RootNode.ClearCaches();
                                    UpdateNodeCache();
                                    this.FillBuissnessRules(Guid.Empty);
                                }

                            }
                            catch (Exception e)
                            {
                                PM.GetLog().Trace(e, "DeleteFolderCommand>>");
                            }
                        })
                        .ContinueWith(delegate (Task t)
                        {
                            IsBusy = false;
                            Notify("");
                        },
                        TaskScheduler.FromCurrentSynchronizationContext()
                        );
                    }
                }
                ,
                new Func<bool>(DeleteFolderCommandShow)
                );
            }
        }
        /// <summary>
        /// The delete action is enabled for label containers, and for admin units that are not
        /// among the default units, only while this view model is idle. Example: a WQAdminUnit
        /// whose AdminUnitId matches a default unit returns false even when idle.
        /// </summary>
        public bool DeleteFolderCommandShow()
        {
            bool b_disAu = false;
            if (_selItem is WQAdminUnit)
            {
                WQAdminUnit btItem = _selItem as WQAdminUnit;
                var defAus = RootNode.GetDefaultAU(RootNode.GetRootNode().CommunicationManager);
                b_disAu = !defAus.Any(m => m.Id == btItem.AuWQ.AdminUnitId);
            }

            return ((_selItem is BusinessRulesLabelContrainer) || b_disAu) && !IsBusy;
        }

        /// <summary>
        /// Despite its name, this is a visibility flag rather than a command. It shows the rules
        /// refresh control for a rule, the rules root or a rules label container.
        /// </summary>
        public Visibility RefreshRulesCommand
        {
            get
            {
                if ((_selItem is PSQueryPolicy) || (_selItem is BusinessRules) || (_selItem is BusinessRulesLabelContrainer))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// This is the group-side counterpart of RefreshRulesCommand: it is visible for a group
        /// policy, the groups root or a groups label container.
        /// </summary>
        public Visibility RefreshGroupsCommand
        {
            get
            {
                if ((_selItem is PSGroupPolicy) || (_selItem is GroupsRules) || (_selItem is GroupsLabelContrainer))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility UpdateLicenseCommandVisibility
        {
            get
            {
                // Shown under the same condition as NotifyDaltatorVisibility.
                if (_selItem is ExtSettingsItem && (_selItem as ExtSettingsItem).ExtensionID == "Office365Ext")
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility ClearADCacheCommandVisibility
        {
            get
            {
                // ExtensionID is compared with ==, which is an ordinal, case-sensitive match.
                if ((_selItem is ExtSettingsItem) && ((_selItem as ExtSettingsItem).ExtensionID == "PM.Ext.AD"))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility NotifyDaltatorVisibility
        {
            get
            {
                if (_selItem is ExtSettingsItem && (_selItem as ExtSettingsItem).ExtensionID == "Office365Ext")
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The rule statistics action is offered only on the BusinessRules root node.
        /// </summary>
        public Visibility NotifyDaltatorRuleVisibility
        {
            get
            {
                if (_selItem is BusinessRules)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Import is offered on the rules root and on rules label containers.
        /// </summary>
        public Visibility ImportCommandVisiblilty
        {
            get
            {
                if ((_selItem is BusinessRules) || (_selItem is BusinessRulesLabelContrainer))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public Visibility ReloadExtensionsVisibCommand
        {
            get
            {
                if (_selItem is ExtensionsContrainer || _selItem is SettingsContrainer)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// All three conditions must hold: an extensions container, a non-null ParentVM, and that
        /// ParentVM in DesignMode.
        /// </summary>
        public Visibility CreateNewExtensionsVisibCommand
        {
            get
            {
                if (_selItem is ExtensionsContrainer && (_selItem as ExtensionsContrainer).ParentVM != null && (_selItem as ExtensionsContrainer).ParentVM.DesignMode)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// In DesignMode any PSQueryPolicy shows delete. Otherwise only custom, Skype and SMB rule
        /// types do.
        /// </summary>
        public Visibility ShowDeleteRuleCommand
        {
            get
            {
                PSQueryPolicy selItem = _selItem as PSQueryPolicy;
                if ((selItem != null) &&
                     (selItem.BaseRule.Type == RuleTypeHandleEnum.RuleCustom ||
                     selItem.BaseRule.Type == RuleTypeHandleEnum.RuleSkype ||
                     selItem.BaseRule.Type == RuleTypeHandleEnum.RuleSmb ||
                     this.DesignMode == true)
                    )
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This returns true for an idle PSQueryPolicy that is not in freeware mode, or for a
        /// RetentionPolicy while this view model is idle. Every other selection returns false.
        /// </summary>
        public bool CanShowRunRuleNowCommand()
        {
            if (_selItem is PSQueryPolicy)
            {
                PSQueryPolicy psSelItem = _selItem as PSQueryPolicy;
                if (psSelItem.IsBusy || psSelItem.RuleInFreeWareMode || IsBusy)
                    return false;
            }
            else if (_selItem is RetentionPolicy)
            {
                if (IsBusy)
                    return false;
            }
            else
                return false;

            return true;
        }
        public ICommand RunRuleNowCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    // The action calls RunRuleNow only when the selection is a RetentionPolicy.
                    if (_selItem is RetentionPolicy)
                    {
                        RetentionPolicy selItem = _selItem as RetentionPolicy;
                        selItem.RunRuleNow();
                    }
                }
                ,
                new Func<bool>(CanShowRunRuleNowCommand)
                );
            }
        }

        /// <summary>
        /// This uses the same test as CanShowRunRuleNowCommand.
        /// </summary>
        public bool CanShowRenameRuleCommand()
        {
            if (_selItem is PSQueryPolicy)
            {
                PSQueryPolicy psSelItem = _selItem as PSQueryPolicy;
                if (psSelItem.IsBusy || psSelItem.RuleInFreeWareMode || IsBusy)
                    return false;
            }
            else if (_selItem is RetentionPolicy)
            {
                if (IsBusy)
                    return false;
            }
            else
                return false;

            return true;
        }

        public ICommand RenameRuleCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    // The as-cast gives null for any other type, so nothing happens.
                    RetentionPolicy selItem = _selItem as RetentionPolicy;
                    if (selItem != null)
                    {
                        selItem.RenameRule();
                    }
                }
                ,
                new Func<bool>(CanShowRenameRuleCommand)
                );
            }
        }

        /// <summary>
        /// For an admin unit, renaming needs that unit and this view model to be idle, and the unit
        /// must not be a special default unit. Any other selection only needs this view model to be
        /// idle.
        /// </summary>
        public bool CanShowRenameAUCommand()
        {
            if (_selItem is WQAdminUnit)
            {
                bool bRes = true;
                var item = _selItem as WQAdminUnit;
                var defAus = RootNode.GetDefaultAU(RootNode.GetRootNode().CommunicationManager);

                if (defAus.Any(m => m.Id == item.AuWQ.AdminUnitId && m.IsSpecial == true))
                {
                    bRes = false;
                }

                return ((_selItem as WQAdminUnit).IsBusy == false) && (IsBusy == false) && bRes == true;
            }
            else
                return !IsBusy;
        }

        public ICommand RenameAUCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    if (_selItem is WQAdminUnit)
                    {
                        var item = _selItem as WQAdminUnit;
                        // RenameAU runs synchronously on the UI thread. The caches are rebuilt
                        // afterwards whatever the outcome.
                        item.RenameAU();

                        RootNode.ClearCaches();
                        UpdateNodeCache();
                    }
                }
                ,
                new Func<bool>(CanShowRenameAUCommand)
                );
            }
        }
        /// <summary>
        /// This uses the same test as CanShowRunRuleNowCommand.
        /// </summary>
        public bool CanShowMoveRuleCommand()
        {
            if (_selItem is PSQueryPolicy)
            {
                PSQueryPolicy psSelItem = _selItem as PSQueryPolicy;
                if (psSelItem.IsBusy || psSelItem.RuleInFreeWareMode || IsBusy)
                    return false;
            }
            else if (_selItem is RetentionPolicy)
            {
                if (IsBusy)
                    return false;
            }
            else
                return false;

            return true;
        }

        public ICommand MoveRuleCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    if (_selItem is RetentionPolicy)
                    {
                        RetentionPolicy selItem = _selItem as RetentionPolicy;
                        // Refreshing happens only when MoveRule reports success.
                        if (selItem.MoveRule())
                        {
                            // A group policy refreshes through the groups refresh command. Any
                            // other rule rebuilds the caches when its admin unit id is non-empty.
                            if (_selItem is PSGroupPolicy)
                            {
                                RefreshGroupsRuleCommand.Execute(null);
                            }
                            else
                            {
                                var auId = selItem.BaseRule.AdminUnitId;

                                if (auId != null && (auId != Guid.Empty && auId != null))
                                {
                                    RootNode.ClearCaches();
                                    UpdateNodeCache();
                                }
                            }

                            // This runs after either branch, so a moved group also triggers the
                            // rules refresh.
                            RefreshRulesRuleCommand.Execute(null);
                        }
                    }
                }
                ,
                new Func<bool>(CanShowMoveRuleCommand)
                );
            }
        }
        /// <summary>
        /// Also used as the can-execute check of NotifyDaltatorCommand.
        /// </summary>
        public bool CanUpdateLicenseCommand()
        {
            // Both the selected extension item and this view model must be idle.
            return (_selItem is ExtSettingsItem) && (_selItem as ExtSettingsItem).IsBusy == false && (IsBusy == false);
        }

        public ICommand UpdateLicenseCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    // The action is forwarded to the selected extension item under the action name
                    // "UpdateLicense".
                    if (_selItem is ExtSettingsItem)
                    {
                        (_selItem as ExtSettingsItem).CheckSettings("UpdateLicense", false);
                    }
                }
                ,
                new Func<bool>(CanUpdateLicenseCommand)
                );
            }
        }

        /// <summary>
        /// The check does not test the extension ID. ClearADCacheCommandVisibility is what limits
        /// this command to the matching extension.
        /// </summary>
        public bool CanClearADCacheCommand()
        {
            return (_selItem is ExtSettingsItem) && (_selItem as ExtSettingsItem).IsBusy == false && (IsBusy == false);
        }

        public ICommand ClearADCacheCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    if (_selItem is ExtSettingsItem)
                    {
                        (_selItem as ExtSettingsItem).ClearADCacheCommand();
                    }
                }
                ,
                new Func<bool>(CanClearADCacheCommand)
                );
            }
        }

        /// <summary>
        /// This shares its can-execute check with the license command and differs only in the
        /// action name passed to CheckSettings.
        /// </summary>
        public ICommand NotifyDaltatorCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    if (_selItem is ExtSettingsItem)
                    {
                        (_selItem as ExtSettingsItem).CheckSettings("NotifyDaltatorCommand", false);
                    }
                }
                ,
                new Func<bool>(CanUpdateLicenseCommand)
                );
            }
        }

        public bool CanUpdateNotifyDaltatorRuleCommand()
        {
            return (_selItem is BusinessRules) && (_selItem as BusinessRules).IsBusy == false && (IsBusy == false);
        }

        /// <summary>
        /// This is run from the custom "Preview statistics" button of the question box that
        /// NotifyDaltatorRuleCommand opens. It writes the server's statistics preview to a text
        /// file and opens it.
        /// </summary>
        public void ShowStatisitcs()
        {
            if (CommunicationManager != null)
            {
                try
                {
                    // A null, empty or whitespace preview does nothing and shows no message.
                    string preview = CommunicationManager.GetParameterContent("ShareStatisticsPreview");

                    if (string.IsNullOrWhiteSpace(preview) == false)
                    {

                        // GetTempFileName creates an empty .tmp file. ChangeExtension only
                        // produces a sibling path ending in .txt, and that path is the file
                        // actually written.
                        string strFN = Path.GetTempFileName();
                        strFN = Path.ChangeExtension(strFN, "txt");

                        // false overwrites any existing file, and UTF8Encoding(true) writes a byte
                        // order mark.
                        using (StreamWriter tw = new StreamWriter(strFN, false, new UTF8Encoding(true)))
                        {
                            tw.Write(preview);
                            tw.Close();
                        }

                        // Passing a file path makes the shell open it with the program associated
                        // with .txt.
                        System.Diagnostics.Process.Start(strFN);

                    }
                }
                catch (Exception ex)
                {
                    // The error box is owned by _messageBoxShareStatistics. That is the question
                    // box open while this handler runs, so NotifyDaltatorRuleCommand must set it
                    // before ShowDialog.
                    FlatMessageBoxViewModel.Show(_messageBoxShareStatistics, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
                }
            }
        }

        /// <summary>
        /// The command asks whether to send anonymous rule statistics, offering a preview button.
        /// On Yes it asks the server's utilities extension to send them, and reports success or the
        /// returned details.
        /// </summary>
        public ICommand NotifyDaltatorRuleCommand
        {
            get
            {
                return new RCommand(delegate ()
                {
                    // The blurer is disposed in finally, so the main window is restored on every
                    // path, including the early return when the user declines.
                    ParentBlurer parBlur = new ParentBlurer(this.Hwnd);
                    try
                    {
                        FlatMessageBox mbView = new FlatMessageBox() { Owner = this.Hwnd };
                        // The box is stored so ShowStatisitcs can parent its error message to this
                        // dialog.
                        _messageBoxShareStatistics = mbView;
                        FlatMessageBoxViewModel mbVM = new FlatMessageBoxViewModel()
                        {
                            Hwnd = mbView,
                            WindowType = MessageBoxType.Question,
                            ParentHwnd = this.Hwnd,
                            Title = Resources.MessageBoxCaption,
                            Message = Resources.SendanonymousrulestatisticstoDaltator,
                            ShowCheckbox = false,
                            MbButton = MessageBoxButton.YesNo,
                            CustomDelegateText = "Preview statistics"
                        };

                        // The preview handler is attached only for this dialog's lifetime and
                        // detached after ShowDialog returns, so repeated runs do not stack
                        // handlers.
                        mbVM.RunCustomMessageBoxCommand += ShowStatisitcs;

                        mbVM.WindowType = MessageBoxType.Question;
                        mbView.DataContext = mbVM;
                        mbView.ShowDialog();
                        MessageBoxResult? ret = mbVM.Result;
                        mbVM.RunCustomMessageBoxCommand -= ShowStatisitcs;


                        // Any answer other than Yes returns here, and the finally block still
                        // runs.
                        if (ret != MessageBoxResult.Yes)
                            return;
                        // Show, Focus and Activate, plus setting Topmost true then false, bring
                        // the main window back to the front after the modal box closes without
                        // leaving it pinned on top.
                        if (this.Hwnd != null)
                        {
                            this.Hwnd.Show();
                            this.Hwnd.Focus();
                            this.Hwnd.Activate();
                            this.Hwnd.Topmost = true;
                            this.Hwnd.Topmost = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        parBlur.Dispose();
                    }

                    try
                    {
                        // rslt is written by the worker and read by the continuation. The
                        // continuation starts only after the worker finishes, and it runs on the
                        // UI thread.
                        ExtResult rslt = null;

                        Task.Factory.StartNew(() =>
                        {
                            IsBusy = true;
                            rslt = CommunicationManager.CheckSettings("PM.Ext.Utils", "NotifyDaltatorRuleCommand");
                        })
                        .ContinueWith(delegate (Task t)
                        {
                            IsBusy = false;

                            // If the worker threw, rslt stays null and no message is shown. A
                            // false Result shows the returned Details text as an error.
                            if (rslt != null)
                            {
                                if (rslt.Result == true)
                                {
                                    FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Success, Resources.MessageBoxCaption, Resources.ShareStatistics_SuccessNotify);
                                }
                                else
                                {
                                    string Message = rslt.Details;
                                    FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, Message);
                                }
                            }
                        },
                        TaskScheduler.FromCurrentSynchronizationContext()
                        );
                    }
                    catch (Exception ex)
                    {
                        // This catch covers only failures in starting the task. Exceptions inside
                        // the worker fault the task and do not reach here.
                        string Message = ex.Message;
                        FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, Message);
                    }
                }
                ,
                new Func<bool>(CanUpdateNotifyDaltatorRuleCommand)
                );
            }
        }

        public Visibility ShowDeleteDynamicGroupCommand
        {
            get
            {
                if (_selItem is PSGroupPolicy)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public Visibility ShowRunDynamicGroupCommand
        {
            get
            {
                // && binds tighter than ||, so the button is collapsed when the selection is not a
                // group, or when it is a restricted group while the role is Secondary. Example: a
                // dynamic group on a Secondary stays visible, but a restricted group there is
                // collapsed.
                if (!(_selItem is PSGroupPolicy) || ((PSGroupPolicy)_selItem).IsRestrictedGroup() && this.ReplicationRole == ReplicationRoleEnum.Secondary)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        /// <summary>
        /// The create button appears when the root, a label container or a group of the matching
        /// kind is selected. The same pattern repeats for restricted and family groups.
        /// </summary>
        public Visibility ShowNewDynamicGroupCommand
        {
            get
            {
                if ((_selItem is GroupsRules && ((GroupsRules)_selItem).IsDynamicGroup) ||
                    (_selItem is GroupsLabelContrainer && ((GroupsLabelContrainer)_selItem).IsDynamicGroup) ||
                    (_selItem is PSGroupPolicy && ((PSGroupPolicy)_selItem).IsDynamicGroup())
                    )
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public Visibility ShowNewRestrictedGroupCommand
        {
            get
            {
                if ((_selItem is GroupsRules && ((GroupsRules)_selItem).IsRestrictedGroup) ||
                    (_selItem is GroupsLabelContrainer && ((GroupsLabelContrainer)_selItem).IsRestrictedGroup) ||
                    (_selItem is PSGroupPolicy && ((PSGroupPolicy)_selItem).IsRestrictedGroup())
                   )
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public Visibility ShowNewFamilyGroupCommand
        {
            get
            {
                if ((_selItem is GroupsRules && ((GroupsRules)_selItem).IsFamilyGroup) ||
                    (_selItem is GroupsLabelContrainer && ((GroupsLabelContrainer)_selItem).IsFamilyGroup) ||
                    (_selItem is PSGroupPolicy && ((PSGroupPolicy)_selItem).IsFamilyGroup())
                   )
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// A busy selected group blocks creation. Dynamic groups can still be created on a
        /// Secondary, unlike restricted and family groups below.
        /// </summary>
        public bool CanNewDynamicGroupCommand()
        {
            if (_selItem is PSGroupPolicy && ((PSGroupPolicy)_selItem).IsBusy)
                return false;

            return !IsBusyEx();
        }
        public bool CanNewRestrictedGroupCommand()
        {
            if (_selItem is PSGroupPolicy && ((PSGroupPolicy)_selItem).IsBusy)
                return false;

            return !IsBusyEx() && this.ReplicationRole != ReplicationRoleEnum.Secondary;
        }
        public bool CanNewFamilyGroupsCommand()
        {
            if (_selItem is PSGroupPolicy && ((PSGroupPolicy)_selItem).IsBusy)
                return false;

            return !IsBusyEx() && this.ReplicationRole != ReplicationRoleEnum.Secondary;
        }
        #endregion

        #region Replication
        /// <summary>
        /// The setter does not compare old and new values. It notifies the derived ServiceRole and
        /// ServiceRoleVisibility names rather than ReplicationRole itself.
        /// </summary>
        public ReplicationRoleEnum ReplicationRole
        {
            get { return _replicationRole; }
            set
            {
                _replicationRole = value;
                this.Notify("ServiceRole");
                this.Notify("ServiceRoleVisibility");
            }
        }
        #endregion

        #region FreeWare

        /// <summary>
        /// This returns "Renew Subscription" when FreeWareModeGoes is false, otherwise "Buy
        /// Subscription".
        /// </summary>
        public string LicenseWarnText
        {
            get
            {
                string Message = "Buy Subscription";
                if (FreeWareModeGoes() == false)
                {
                    Message = "Renew Subscription";
                }

                return (Message);
            }
        }
        /// <summary>
        /// An expired license takes priority. Next, the trial reminder flag gives a day count, and
        /// otherwise the Free Community Edition text is used.
        /// </summary>
        public string LicenseWarnTooltip
        {
            get
            {
                string Message = "Product runs in Free Community Edition mode. Click here to see what is available with the paid subscription.";
                RootNode rn = RootNode.GetRootNode();
                if (FreeWareModeGoes() == false)
                {
                    Message = "Your license expired. Click here to renew.";
                }
                else if (rn.LastAttentionRequiredDataMin != null && rn.LastAttentionRequiredDataMin.ActionRequiredFlags.HasFlag(ServiceActionRequiredEnum.ActionTrialTimeRemainder))
                {
                    int ExpiresInDays = rn.LastAttentionRequiredDataMin.ExpiresInDays;

                    // Example: ExpiresInDays 5 gives "Trial period expires in 5 days", while 0 or
                    // a negative value gives the generic expiry text.
                    if (ExpiresInDays <= 0)
                        Message = "License is going to expire.";
                    else
                        Message = $"Trial period expires in {ExpiresInDays} days";
                }

                return Message;
            }
        }

        /// <summary>
        /// The checks run in order: no root node collapses the banner; the trial reminder flag
        /// shows it even when licensed modules exist; licensed modules collapse it; freeware mode
        /// shows it.
        /// </summary>
        public Visibility LicenseWarnShow
        {
            get
            {
                RootNode rn = RootNode.GetRootNode();

                if (rn == null)
                    return Visibility.Collapsed;

                if (rn.LastAttentionRequiredDataMin != null && rn.LastAttentionRequiredDataMin.ActionRequiredFlags.HasFlag(ServiceActionRequiredEnum.ActionTrialTimeRemainder))
                    return Visibility.Visible;

                if (this.HasLicensedModules(false) == true)
                    return Visibility.Collapsed;

                if (FreeWareModeGoes() == true)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }
        #endregion

        /// <summary>
        /// This formats the enum member name, for example Secondary becomes "Secondary".
        /// </summary>
        public string ServiceRole { get { return string.Format("{0}", this.ReplicationRole); } }
        public Visibility ServiceRoleVisibility { get { return Visibility.Visible; } }

        /// <summary>
        /// The command navigates the tree to the replication item. It is enabled only for a global
        /// admin while nothing is busy.
        /// </summary>
        public ICommand GotoReplication
        {
            get
            {
                return new RCommand
                    (delegate ()
                    {
                        // The first top-level tree item is cast to RootNode, so the tree must
                        // contain at least one item and that item must be the root node.
                        RootNode rn = (RootNode)_leftTreeItems[0];
                        rn.Go(typeof(ReplicationItem));

                    },
                    () => this.IsGlobalAdmin() && !IsBusyEx()
                    );
            }
        }
    }
}
