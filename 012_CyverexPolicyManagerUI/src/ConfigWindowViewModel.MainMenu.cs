/*
 * Handles the configuration window's main menu: commands that open pages, create group rules and
 * runbooks, delete or run groups, and their enable and visibility checks. Each command property
 * builds a new RCommand on every get, pairing an action with a can-execute test that mostly checks
 * IsBusy, the selected tree item (_selItem) and admin-role checks. The creation commands show a
 * modal dialog, turn its view model into a settings object, send it through CommunicationManager,
 * and on success ask the matching node under the first left-tree item to refill with the new id.
 * Deleting a group and creating a runbook call the server on a task-pool task and reset IsBusy in
 * a continuation scheduled on the UI synchronization context.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Controls;
using Cyverex.CommonUI.Dialogs;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Graph;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.Framework.O365Ext;
using Cyverex.PolicyManagerUI.Controls;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManager.Common.Utilities;
using static Cyverex.PolicyManager.Common.AllSystems;

#pragma warning disable 4014

namespace Cyverex.PolicyManagerUI
{
    public partial class ConfigWindowViewModel : VMBase
    {
        #region MainMenu

        /// <summary>
        /// Opens the web admin quick-search page in the default browser, based on the server name
        /// from the web settings or a localhost base when that name is blank.
        /// </summary>
        public ICommand GotoWebPortal
        {
            get
            {
                return new RCommand(() =>
                {
                    try
                    {
                        var ws = CommunicationManager.GetWebSettings();
                        // With no web settings returned, nothing is opened and no message is
                        // shown.
                        if (ws != null)
                        {
                            string baseUrl = !String.IsNullOrWhiteSpace(ws.IisServerName) ? ws.IisServerName : "https://localhost/";
                            // The trailing-slash test leaves exactly one separator between the
                            // base and the fixed page path: a base without a final slash gets one
                            // added, and a base that already ends in a slash is used as is.
                            System.Diagnostics.Process.Start($"{baseUrl}{(baseUrl.EndsWith("/") ? "" : "/")}CayosoftWebAdmin/QuickSearch");
                        }
                    }
                    catch(Exception ex)
                    {
                        // Failures, such as Process.Start being unable to launch the browser, are
                        // only traced to the log; the user sees nothing.
                        PM.GetLog().Trace(ex, "GotoWebPortal>>");
                    }
                },
                () => { return true; });
            }
        }

        /// <summary>
        /// Masthead text naming the signed-in user, chosen in this order: user name from explicit
        /// credentials, then the admin principal's identity, then the current Windows user's UPN,
        /// then the Windows identity name or Environment.UserName.
        /// </summary>
        public string CurrentUser
        {
            get
            {
                string name = String.Empty;
                if (CommunicationManager.UserCredentials != null && !String.IsNullOrWhiteSpace(CommunicationManager.UserCredentials.UserName))
                {
                    name = CommunicationManager.UserCredentials.UserName;
                }
                else if (CommunicationManager.AdminPrincipal != null)
                {
                    AdminIdentity ai = CommunicationManager.AdminPrincipal?.AdminIdentity;
                    // For an Ms365Identity the UPN is preferred, and a null UPN falls back to
                    // DisplayName; any other identity type always uses DisplayName.
                    name = (ai as Ms365Identity)?.UserPrincipalName ?? ai?.DisplayName;
                }
                else
                {
                    // _upnName is looked up only once; an empty string is cached when the
                    // directory has no UPN, so later gets skip the UserPrincipal query.
                    if (_upnName == null)
                    {
                        UserPrincipal up = UserPrincipal.Current;
                        _upnName = !String.IsNullOrWhiteSpace(up.UserPrincipalName) ? up.UserPrincipalName : String.Empty;
                    }

                    if (String.IsNullOrWhiteSpace(_upnName))
                    {
                        WindowsIdentity wi = WindowsIdentity.GetCurrent();
                        name = wi != null ? wi.Name : Environment.UserName;
                    }                    
                    else
                    {
                        name = _upnName;
                    }
                }

                // The chosen name is placed into the User_masthead resource format string.
                return string.Format(PolicyManagerUI.Properties.Resources.User_masthead, name);
            }
        }

        /// <summary>
        /// Delegates to the ConfigureSetting command of the first left-tree item, which must be a
        /// RootNode or the cast throws; disabled while IsBusyEx reports work in progress.
        /// </summary>
        public ICommand GoConfigurationCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    ((RootNode)_leftTreeItems[0]).ConfigureSetting.Execute(null);
                },
                () => { return !IsBusyEx(); });
            }
        }

        /// <summary>
        /// Delegates to the root node's own GoExecutionHistory command, under the same RootNode
        /// cast and busy rule as GoConfigurationCommand.
        /// </summary>
        public ICommand GoExecutionHistory
        {
            get
            {
                return new RCommand(() =>
                {
                    ((RootNode)_leftTreeItems[0]).GoExecutionHistory.Execute(null);
                },
                () => { return !IsBusyEx(); });
            }
        }

        
        /// <summary>
        /// Runs on the UI thread through NewDynamicGroupCommand; any exception raised synchronously
        /// here is reported in an error message box showing its message.
        /// </summary>
        public void __NewDynamicGroupCommand()
        {
            string error = string.Empty;
            try
            {

                List<PmExtension> listExtension = new List<PmExtension>();
                List<ComInfo> listAllCmdLets = new List<ComInfo>();

                Task.Factory.StartNew(() =>
                    {
                    }).ContinueWith(task =>
                    {
                    },
                    TaskScheduler.FromCurrentSynchronizationContext());

            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, PolicyManagerUI.Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }


        /// <summary>
        /// Creates a restricted group rule after the user picks a platform in SelectPlatformDlg;
        /// closing the dialog without a true result creates nothing.
        /// </summary>
        public void _NewGroupRestrictionCommand()
        {
            SelectPlatformDlg dlg = new SelectPlatformDlg();
            dlg.Owner = Hwnd;

            SelectPlatformVM vm = new SelectPlatformVM {HWnd = dlg};
            dlg.DataContext = vm;
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // The control-extension label defaults to Active Directory; only the selection
            // "Office365Ext" switches it to Microsoft 365, while the raw selection is passed as
            // the target extension.
            string controlExt = "Active Directory";
            if (vm.SelectedExtension == "Office365Ext")
            {
                controlExt = "Microsoft 365";
            }
            string targetExt = vm.SelectedExtension;
            // The new rule always starts with the fixed display name "Restricted Group Rule".
            ObjectIdentity oi = new ObjectIdentity() { DisplayName = "Restricted Group Rule" };
            Guid groupRuleId;
            // On success the out id is handed to the restricted-group node's FillItems so the tree
            // reloads with the new rule; if no such node exists the tree is left unchanged.
            if (CommunicationManager.AddNewGroup(oi, targetExt, controlExt, out groupRuleId, isRestrictedRule: true))
            {
                GroupsRules grcg = LeftTreeItems[0].Children.OfType<GroupsRules>().FirstOrDefault(x => x.IsRestrictedGroup);
                if (grcg != null)
                {
                    grcg.FillItems(groupRuleId);
                }
            }

        }

        /// <summary>
        /// Creates a family group rule from NewFamilyGroupsWizard: the wizard's picks plus fixed
        /// defaults form a FamilyGroupSettings object that is sent with AddNewGroupFamily.
        /// </summary>
        public void _NewFamilyGroupCommand()
        {
            NewFamilyGroupsWizard dlg = new NewFamilyGroupsWizard();
            dlg.Owner = Hwnd;


            NewFamilyGroupsWizardViewModel vm = new NewFamilyGroupsWizardViewModel(this, dlg);
            dlg.DataContext = vm;
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            // Three target values are derived here: targetExt is the target's display name
            // (ActiveDirectory when that is null), targExt its Name, and trgName its raw display
            // name; all feed different parameters below.
            string targetExt = vm.SelItemTarget.DisplayName ?? ActiveDirectory;
            string sourceExt = vm.SelItemSource.Name;
            string targExt = vm.SelItemTarget.Name;
            string srcName = vm.SelItemSource.DisplayName;
            string trgName = vm.SelItemTarget.DisplayName;
            string familyDesc = vm.FamilyDescription;
            string typeOfGroup = vm.SelTypeOfGroupItem.Name;
            string attrName = vm.SelGroupByPropertyItem.AttrName;
            string defConAcc;
            // Grouping by the Manager attribute (matched case-insensitively) makes the manager
            // account the group owner; every other attribute uses the default connection account.
            if (string.Equals(attrName, FGDefaultValues.Manager, StringComparison.OrdinalIgnoreCase))
            {
                defConAcc = FGDefaultValues.ManagerAccount;
            }
            else
            {
                defConAcc = FGDefaultValues.DefaultConnectionAccount;
            }

            string createGrIn;
            string acrrInId;
            string defGroupNameTemplate;
            // The same Manager test picks the manager-specific group name template instead of the
            // default AD template.
            if (string.Equals(attrName, FGDefaultValues.Manager, StringComparison.OrdinalIgnoreCase))
            {
                defGroupNameTemplate = FGDefaultValues.DefaultADGroupNameManagerTemplate;
            }
            else
            {
                defGroupNameTemplate = FGDefaultValues.DefaultADGroupNameTemplate;
            }
                
            // For a Microsoft365 target (by Name) the location comes from the CreateGroupsInAU
            // pair, Key becoming CreateGroupsInId and Value CreateGroupsIn; other targets use the
            // plain CreateGroupsIn text with no id.
            if (targExt == AllExts.Microsoft365)
            {
                acrrInId = vm.CreateGroupsInAU.Key;
                createGrIn = vm.CreateGroupsInAU.Value;
            }
            else
            {
                createGrIn = vm.CreateGroupsIn;
                acrrInId = null;
            }


            // A wizard with no family name falls back to "Family Group Rule", which is also used
            // as the new rule's display name.
            string famName = vm.FamilyName ?? "Family Group Rule";
            // The family name is embedded in the text written as both the description and the
            // notes of every group the rule creates.
            string desForAllGroups = $"This group is controlled by Cayosoft Family Group '{famName}'. Direct modification of this group’s members list will be overwritten.";
            string desCompatibleAD = $"This group is controlled by Cayosoft Family Group '{famName}'. Direct modification of this group’s members list will be overwritten.";

            // Defaults: empty groups are cleaned up, existing groups are deleted, no group is made
            // for a null value, scope is Global and all group settings are updated; exclusions,
            // transformations and the initialization script start empty.
            FamilyGroupSettings familyGroupSettings = new FamilyGroupSettings()
            {
                TypeOfGroup = typeOfGroup,
                FamilyGroupTemplate = new FamilyGroupTemplate()
                {
                    AttributeName = attrName
                },
                DescriptionOfFamily = familyDesc,
                CreateGroupsIn = createGrIn,
                CreateGroupsInId = acrrInId,
                SourceSystem = srcName,
                TargetSystem = trgName,
                CleanupEmptyGroups = YesOrNoEnum.Yes,//this value is 1 here  by default
                ExistingGroupsProcessing = ExistingGroupsProcessing.Delete,
                CreateGroupForNullValue = YesOrNoEnum.No,
                NestHierarchicalProperties = YesOrNoEnum.No,
                GroupNameTemplate = defGroupNameTemplate,
                GroupName2000Template = FGDefaultValues.SetToGroupName,
                GroupDisplayNameTemplate = FGDefaultValues.SetToGroupName,
                GroupScope = GroupScopes.Global,
                GroupsDescription = desForAllGroups,
                GroupsNotes = desCompatibleAD,
                GroupsOwner = defConAcc,
                ValuesToExclude = @"",
                ValuesTransformation = @"",
                InitializationScript = "",
                UpdateGroupsSettings = UpdateGroupsSettings.UpdateAll
            };

            // This check compares the target's display name (trgName) with AllExts.Microsoft365,
            // whereas the location choice above compared its Name; a match turns on nesting of
            // hierarchical properties.
            if (trgName == AllExts.Microsoft365)
            {
                familyGroupSettings.NestHierarchicalProperties = YesOrNoEnum.Yes;
            }

            // The two AD group types listed here get mail settings built from the group name,
            // hiding from the GAL, open join and leave, and external senders allowed.
            if (typeOfGroup == AllGroupTypes.ADDistributionGroups || typeOfGroup == AllGroupTypes.ADMeSecurityGroups)
            {
                familyGroupSettings.GroupEmailPrefixTemplate = FGDefaultValues.SetToGroupName;
                familyGroupSettings.GroupEmailSuffix = FGDefaultValues.DefaultADDomain;
                familyGroupSettings.GroupAliasTemplate = FGDefaultValues.SetToGroupName;
                familyGroupSettings.HideFromGAL = YesOrNoEnum.Yes;
                familyGroupSettings.JoinGroup = MemberJoinRestriction.Open;
                familyGroupSettings.LeaveGroup = MemberDepartRestriction.Open;
                familyGroupSettings.AllowExternalSenders = YesOrNoEnum.Yes;
            }


            // The three Microsoft 365 group types get the same name-based email prefix, suffix and
            // alias and hiding from the GAL, but their join, leave and external-sender settings
            // stay unset.
            if (typeOfGroup == AllGroupTypes.MS365GroupsTeams || typeOfGroup == AllGroupTypes.MS365MeSecurityGroups ||
                typeOfGroup == AllGroupTypes.MS365DLs)
            {
                familyGroupSettings.GroupEmailPrefixTemplate = FGDefaultValues.SetToGroupName;
                familyGroupSettings.GroupEmailSuffix = FGDefaultValues.DefaultADDomain;
                familyGroupSettings.GroupAliasTemplate = FGDefaultValues.SetToGroupName;
                familyGroupSettings.HideFromGAL = YesOrNoEnum.Yes;
            }


            ObjectIdentity oi = new ObjectIdentity() { DisplayName = famName };
            // sourceExt and targExt are the wizard items' Names and targetExt the derived display
            // name; on success the new id refills the family-group node.
            if (CommunicationManager.AddNewGroupFamily(oi, familyGroupSettings, sourceExt,
                targExt, targetExt, out Guid groupFamilyRuleId))
            {
                GroupsRules grcg = LeftTreeItems[0].Children.OfType<GroupsRules>().FirstOrDefault(x => x.IsFamilyGroup);
                if (grcg != null)
                {
                    grcg.FillItems(groupFamilyRuleId);
                }
            }
        }


        /// <summary>
        /// Creates a runbook rule after NewRunBookDlg returns true; the rule is built and saved on
        /// a task-pool task so the dialog's thread is not held during the server call.
        /// </summary>
        public void __NewRunBookCommand()
        {
            NewRunBookDlg dlg = new NewRunBookDlg();
            NewRunbookViewModel vm = new NewRunbookViewModel() { Hwnd = dlg };
            dlg.Owner = Hwnd;
            dlg.DataContext = vm;
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            Task.Factory.StartNew(() =>
            {
                // IsBusy is raised inside the worker task and cleared in the UI-context
                // continuation, which runs even if the task throws.
                IsBusy = true;
                // The schedule starts yesterday at 02:00 local time, stored as UTC: run on day D
                // at 15:00 and the start is day D-1 02:00 local, repeating every day.
                DateTime dt = DateTime.Now.AddDays(-1);
                DateTime startTime = new DateTime(dt.Year, dt.Month, dt.Day, 02, 00, 00);
                PmSchedule schedule = new PmSchedule
                {
                    StartDateTime = startTime.ToUniversalTime(),
                    IsDisabled = false,
                    ScheduleType = "Daily",
                    Daily = new PmDailySchedule()
                    {
                        EveryDays = 1
                    }
                };
                // The rule is saved disabled, with notifications off and empty recipients, so it
                // does nothing until it is edited.
                PSQueryPolicyRule qpr = new PSQueryPolicyRule
                {
                    RuleType = RuleTypeEnum.Global,
                    RuleId = Guid.NewGuid(),
                    Name = vm.RuleName,
                    Description = vm.RuleDescription,
                    Enabled = false,
                    Schedule = schedule,
                    Notification = new NotificationSettings
                    {
                        Enabled = false,
                        Subject = "",
                        To = "",
                        Cc = "",
                        BCc = ""
                    },
                    ActionCommands = new List<CmdLetCommand>(),
                    QueryCommands = new List<CmdLetCommand>()
                    {
                        new CmdLetCommand()
                        {
                            // The single placeholder query command calls Write-Output with
                            // InputObject "Execute Runbook", giving the runbook one object to act
                            // on.
                            DisplayName = "Empty",
                            Module = "Microsoft.PowerShell.Utility",
                            ExtModuleVersion = "4.1.3.0",
                            ExtModuleID = "PM.Ext.Utils",
                            ExtCommandID = "Utils.WriteOutput",
                            Command = "Write-Output",
                            PropertySetName = "_Default",
                            Parameters = new List<CmdLetParamsInfo>()
                            {
                                new CmdLetParamsInfo()
                                {
                                    ParamName = "InputObject",
                                    Value = "Execute Runbook"
                                }
                            },
                        }
                    },
                    PreCommands = new List<CmdLetCommand>(),
                    PostCommands = new List<CmdLetCommand>(),
                    RelatedRulesToRun = new List<CmdLetCommand>(),
                    Labels = new List<string>(){vm.ResultLabel},
                    Type = RuleTypeHandleEnum.Runbook,
                    EnabledInFreeWareMode = false,
                    SourceExtId = "",
                    Categories = new List<Category>()
                    {
                        new Category(){ Name = "Platforms", Value = "Custom"},
                        new Category(){ Name = "Objects", Value = "Custom"},
                        new Category(){ Name = "Runbook",Value = ""}
                    },
                    ReusableActions = new List<Guid>(),
                    PreviewColumns = string.Empty,
                    IdField = string.Empty,
                    FormId = "PM.Ext.Utils.blankform"
                };
                // The id is captured before saving so the business-rule nodes can be refilled with
                // that rule.
                var ruleId = qpr.RuleId;
                if (CommunicationManager.AddPolicyRule(qpr))
                {
                    // Refills every business-rule node with the new id; this runs on the worker
                    // thread, not the UI thread.
                    FillBuissnessRules(ruleId);
                }
            }).ContinueWith(x =>
            {
                IsBusy = false;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Shown to console administrators or to holders of the DG administrator check, collapsed
        /// for everyone else.
        /// </summary>
        public Visibility NewDynamicGroupCommandVisibility => IsConsoleAdminstrator() || IsDGAdminstrator() ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The action is marshalled to the UI thread with Execute.OnUIThread; enabling follows
        /// CanNewDynamicGroupCommand.
        /// </summary>
        public ICommand NewDynamicGroupCommand 
        {
            get
            {
                return new RCommand(() =>
                    {
                        Execute.OnUIThread(__NewDynamicGroupCommand);
                    },
                    CanNewDynamicGroupCommand);
            }
        }

        /// <summary>
        /// Hidden for non-console administrators and on a ReplicaOfReplica replication role.
        /// </summary>
        public Visibility NewGroupRestrictionCommandVisibility => (!IsConsoleAdminstrator() || ReplicationRole == ReplicationRoleEnum.ReplicaOfReplica ? Visibility.Collapsed : Visibility.Visible);
        public ICommand NewGroupRestrictionCommand 
        {
            get
            {
                return new RCommand(() =>
                    {
                        Execute.OnUIThread(_NewGroupRestrictionCommand);
                    },
                    CanNewRestrictedGroupCommand);
            }
        }

        /// <summary>
        /// Same visibility rule as the restricted-group command: console administrators only, never
        /// on a ReplicaOfReplica role.
        /// </summary>
        public Visibility NewFamilyGroupCommandVisibility => (!IsConsoleAdminstrator() || ReplicationRole == ReplicationRoleEnum.ReplicaOfReplica ? Visibility.Collapsed : Visibility.Visible);
        public ICommand NewFamilyGroupCommand
        {
            get
            {
                return new RCommand(() =>
                    {
                       Execute.OnUIThread(_NewFamilyGroupCommand);
                    },
                    CanNewFamilyGroupsCommand);
            }
        }

        /// <summary>
        /// Only console administrators see the new-runbook entry.
        /// </summary>
        public Visibility NewRunBookCommandVisibility => IsConsoleAdminstrator() ? Visibility.Visible : Visibility.Collapsed;
        public ICommand NewRunBookCommand 
        {
            get
            {
                return new RCommand(() =>
                    {
                        Execute.OnUIThread(__NewRunBookCommand);
                    },
                    CanNewRunBookCommand);
            }
        }

        /// <summary>
        /// Enabled only when the window is idle and the user is a console administrator.
        /// </summary>
        public bool CanNewRunBookCommand()
        {
            return !IsBusy && IsConsoleAdminstrator();
        }
        /// <summary>
        /// Decides whether the selected group can be run now: a busy PSGroupPolicy is refused
        /// first, a family group targeting Active Directory also needs a non-blank CreateGroupsIn,
        /// and any other PSGroupPolicy only needs an idle window.
        /// </summary>
        public bool CanRunDynamicGroupCommand()
        {
            if (_selItem is PSGroupPolicy && ((PSGroupPolicy)_selItem).IsBusy == true)
            {
                return false;
            }

            // Example: a family group targeting Active Directory whose CreateGroupsIn is blank
            // stays disabled even when nothing is busy.
            if (_selItem is PSFamilyGroupPolicy && (_selItem as PSFamilyGroupPolicy).GetTargetExtension() == AllExts.ActiveDirectory)
            {
                bool ok = !String.IsNullOrWhiteSpace((_selItem as PSFamilyGroupPolicy).CreateGroupsIn);
                return !IsBusy && ok;
            }

            return _selItem is PSGroupPolicy && !IsBusy;
        }
        /// <summary>
        /// Starts an immediate run of the selected group through RunGroupNow; selections that are
        /// not group policies are ignored.
        /// </summary>
        public ICommand RunDynamicGroupCommand
        {
            get
            {
                return new RCommand(() =>
                    {
                        if (_selItem is PSGroupPolicy)
                        {
                            ((PSGroupPolicy)_selItem).RunGroupNow();
                        }
                    },
                    CanRunDynamicGroupCommand);
            }
        }

        /// <summary>
        /// A busy group cannot be deleted, and neither can a restricted group whose rule is still
        /// active; otherwise any PSGroupPolicy can be deleted while the window is idle.
        /// </summary>
        public bool CanDeleteDynamicGroupCommand()
        {
            if (_selItem is PSGroupPolicy && ((PSGroupPolicy)_selItem).IsBusy == true)
            {
                return false;
            }

            if (_selItem is PSGroupPolicy && ((PSGroupPolicy)_selItem).IsRestrictedGroup() == true)
            {
                // A null GroupPolicyRule makes the comparison null == false, which is false, so
                // such a restricted group is not blocked by this check.
                if (((PSGroupPolicy)_selItem).GroupPolicyRule?.Deactivated == false)
                {
                    return false;
                }
            }

            return _selItem is PSGroupPolicy && !IsBusy;
        }

        /// <summary>
        /// Asks for confirmation, then deletes the selected group on a worker task and refills the
        /// tree node of the same kind; anything but Yes cancels.
        /// </summary>
        public ICommand DeleteDynamicGroupCommand 
        {
            get
            {
                return new RCommand(() =>
                    {
                        if (FlatMessageBoxViewModel.ShowQuestion(Hwnd, PolicyManagerUI.Properties.Resources.MessageBoxCaption,
                                PolicyManagerUI.Properties.Resources.ConfirmDelete) != MessageBoxResult.Yes)
                                return;
                        Task.Factory.StartNew(() =>
                        {
                            IsBusy = true;
                            if (CommunicationManager.DeleteGroup(((PSGroupPolicy)_selItem).ID))
                            {
                                // The node chosen is the one whose kind flag (restricted, dynamic
                                // or family) matches the kind of the deleted group.
                                GroupsRules cg = LeftTreeItems[0].Children.OfType<GroupsRules>().FirstOrDefault(
                                    y => (y.IsRestrictedGroup && ((PSGroupPolicy)_selItem).IsRestrictedGroup()) ||
                                         (y.IsDynamicGroup && ((PSGroupPolicy)_selItem).IsDynamicGroup()) ||
                                         (y.IsFamilyGroup && ((PSGroupPolicy)_selItem).IsFamilyGroup()));
                                if (cg != null)
                                {
                                    // Guid.Empty is passed because no rule id is left to point at
                                    // after the delete.
                                    cg.FillItems(Guid.Empty);
                                }
                            }
                            // The group cache is cleared whether or not the delete succeeded.
                            RootNode.ClearGroupsCache();
                        }).ContinueWith(x =>
                        {
                            IsBusy = false;
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    },
                    CanDeleteDynamicGroupCommand );
            }
        }

        /// <summary>
        /// Enabled only for an ExecutionHistory selection that has a current object and when
        /// neither that node nor the window is busy.
        /// </summary>
        public bool CanViewDetailsCommand()
        {
            return _selItem is ExecutionHistory && (_selItem as ExecutionHistory)?.CurrentSelObject != null && !(_selItem as ExecutionHistory).IsBusy && !IsBusy;
        }

        /// <summary>
        /// Forwards to the selected ExecutionHistory node's own ViewDetailsCommand.
        /// </summary>
        public ICommand ViewDetailsCommand
        {
            get
            {
                return new RCommand(() =>
                    {
                        if (_selItem is ExecutionHistory)
                        {
                            ((ExecutionHistory)_selItem).ViewDetailsCommand.Execute(null);
                        }
                    },
                    CanViewDetailsCommand);
            }
        }



        /// <summary>
        /// Opens the contact-sales link from the resources; a launch failure is shown to the user
        /// in an error message box.
        /// </summary>
        public ICommand GoSalesCmd
        {
            get
            {
                return new RCommand(() =>
                {
                    try
                    {
                        if (FreeWareModeGoes())
                        {
                            System.Diagnostics.Process.Start(PolicyManagerUI.Properties.Resources.ContactSalesLinkURL);
                        }
                        else
                        {
                            System.Diagnostics.Process.Start(PolicyManagerUI.Properties.Resources.ContactSalesLinkURL);
                        }
                    }
                    catch (Exception ex)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, PolicyManagerUI.Properties.Resources.MessageBoxCaption, ex.Message);
                    }
                },
                () => { return true; });
            }
        }

        /// <summary>
        /// Static, so it has no Hwnd of its own; error boxes use the root node's window as owner,
        /// and the sales site name from the shared resources gets an http scheme prefix.
        /// </summary>
        public static void GoSales()
        {
            
            try
            {
                System.Diagnostics.Process.Start(
                    string.Format("http://{0}", Cyverex.CommonUI.Resources.About_WebSiteSales));
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(RootNode.GetRootNode().Hwnd, MessageBoxType.Error,
                    PolicyManagerUI.Properties.Resources.MessageBoxCaption, ex.Message);
            }
        }

        /// <summary>
        /// Shows the about view through the root node when the first tree item is a RootNode;
        /// otherwise the command does nothing.
        /// </summary>
        public ICommand AboutLink
        {
            get
            {
                return new RCommand(() =>
                    {
                        if (_leftTreeItems[0] is RootNode root)
                        {
                            root.ShowAbout(true);
                        }
                    },
                    () => { return !IsBusyEx(); });
            }
        }

        /// <summary>
        /// Picks the support page by license state: licensed or non-trial modules lead to the
        /// subscription pages and other states to the trial or community pages, while a visible
        /// license warning selects the expired or trial variant.
        /// </summary>
        public ICommand AboutContextMenuSupport
        {
            get
            {
                return new RCommand(() =>
                {
                    if (HasLicensedModules() || HasNotOnlyTrialModules(""))
                    {
                        RootNode.GoToUrl(LicenseWarnShow == Visibility.Visible ? 
                            @"https://www.vendor.example/support-subscriptionexpired/" : @"https://www.vendor.example/support-subscription/");
                    }
                    else
                    {
                        RootNode.GoToUrl(LicenseWarnShow == Visibility.Visible ? 
                            @"https://www.vendor.example/support-trial/" : @"https://www.vendor.example/support-communityedition/");
                    }
                },
                () => { return !IsBusyEx(); });
            }
        }

        /// <summary>
        /// Opens the online documentation category page; disabled while IsBusyEx reports work.
        /// </summary>
        public ICommand AboutContextDocumentation
        {
            get
            {
                return new RCommand(() =>
                {
                    RootNode.GoToUrl(@"https://support.vendor.example/hc/en-us/categories/360000152532");
                },
                () => { return !IsBusyEx(); });
            }
        }

        /// <summary>
        /// For a query rule, business-rule list or label container, only that item's busy flag and
        /// the window's count; any other selection uses the broader IsBusyEx check.
        /// </summary>
        public bool CanAddRuleCommand()
        {
            if (_selItem is PSQueryPolicy)
            {
                return !((PSQueryPolicy)_selItem).IsBusy && !IsBusy;
            }
            if (_selItem is BusinessRules)
            {
                return !((BusinessRules)_selItem).IsBusy && !IsBusy;
            }
            if (_selItem is BusinessRulesLabelContrainer)
            {
                return !((BusinessRulesLabelContrainer)_selItem).IsBusy && !IsBusy;
            }

            return !IsBusyEx();
        }
        #endregion

        #region Private Help Methods

        /// <summary>
        /// True when the window is busy or the selection is one of the listed types and reports
        /// busy; a null selection or any other type adds nothing, since the null-conditional chains
        /// fall back to false.
        /// </summary>
        private bool IsBusyEx()
        {
            if (!IsBusy && !((_selItem as LeftTreeItem)?.IsBusy ?? false) 
                && !((_selItem as ConfigWindowViewModel)?.IsBusy ?? false) && !((_selItem as PSQueryPolicy)?.IsBusy ?? false)
                && !((_selItem as BusinessRules)?.IsBusy ?? false) && !((_selItem as BusinessRulesLabelContrainer)?.IsBusy ?? false))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Clears the rules cache, then refills every BusinessRules node directly under the root
        /// with the given id; for global admins it also refills the BusinessRules nodes nested
        /// under web rule containers inside settings containers.
        /// </summary>
        public void FillBuissnessRules(Guid ruleId)
        {
            RootNode.ClearRulesCache();
            var isGlobAdm = IsGlobalAdmin();
            RootNode rn = RootNode.GetRootNode();
            for (int i = 0; i < rn.Children.Count; i++)
            {
                var item = rn.Children[i];
                if (item is BusinessRules)
                {
                    ((BusinessRules)item).FillItems(ruleId);
                }

                // The nested walk only runs for global admins and skips settings containers with
                // no children.
                if (isGlobAdm && item is SettingsContrainer && item.Children != null &&
                    item.Children.Count > 0)
                {
                    for (int j = 0; j < item.Children.Count; j++)
                    {
                        var jitem = item.Children[j];
                        if (jitem is WebBusinessRulesContrainer && jitem.Children != null)
                        {
                            for (int k = 0; k < jitem.Children.Count; k++)
                            {
                                var kitem = jitem.Children[k];
                                if (kitem is BusinessRules)
                                {
                                    ((BusinessRules)kitem).FillItems(ruleId);
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
