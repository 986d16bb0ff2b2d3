/*
 * Wraps one GroupMembershipRule as a bindable item whose Name and Type read and write straight
 * through to the rule, and hands its remove, copy and move commands to the parent by the rule's
 * Id. MembershipRuleStatusBrush checks attribute-policy parents first, then trustee items, then
 * falls back to a check based on the rule's type, and returns green or yellow. QueryCommandsList
 * and ObjectsIdentityList build their list models lazily on first read, depending on the rule
 * type, and copy Hwnd, ParentVM and the filter flag in at that moment. Those values must therefore
 * be set before the lists are first bound. PreviewRulesCommand runs the rule's queries on a worker
 * task, then shows the errors or a results dialog from a continuation on the calling
 * synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.ClipboardData;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.TreeItems;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Serves as the base for PSAttrPolicyItem and PSTrusteeMembershipItem, whose own fields the
    /// status brush reads after checking the runtime type of this.
    /// </summary>
    public class PSMembershipRuleItem : VMBase
    {
        /// <summary>
        /// Can be null: the commands check for that, but MembershipTypeItems, QueryCommandsList and
        /// the preview continuation dereference it directly.
        /// </summary>
        IMembershipTusteeParent _membershipTusteeParent = null;
        public Guid Id
        {
            get
            {
                // The constructor accepts a null rule without checking it, so this and every other
                // rule-backed member would then throw NullReferenceException.
                return _mebershipRule.Id;
            }
        }

        public string Name
        {
            get
            {
                return _mebershipRule.Name;
            }
            set
            {
                _mebershipRule.Name = value;
                // Notify gets an empty name rather than "Name", because the status brush also
                // depends on Name for trustee and attribute items.
                Notify("");
            }
        }
        public IMembershipTusteeParent MembershipTusteeParent
        {
            get
            {
                return _membershipTusteeParent;
            }
            set
            {
                _membershipTusteeParent = value;
            }
        }
        /// <summary>
        /// Copied into a list model when that model is built, so reassigning it afterwards does not
        /// reach a model that already exists.
        /// </summary>
        public System.Windows.Window Hwnd { get; set; }
        public ConfigWindowViewModel ParentVM { get; set; }
        /// <summary>
        /// Static, so all instances share this one collection of the four choices offered outside
        /// trustee mode.
        /// </summary>
        public static readonly IEnumerable<GroupMembershipTypeItem> _membershipTypeItems = new MTObservableCollection<GroupMembershipTypeItem>()
        {
            new GroupMembershipTypeItem("Include Query",  MembershipTypenum.IncludeQuery),
            new GroupMembershipTypeItem("Exclude Query",  MembershipTypenum.ExcludeQuery),
            new GroupMembershipTypeItem("Include Objects",  MembershipTypenum.IncludeObjects),
            new GroupMembershipTypeItem("Exclude Objects",  MembershipTypenum.ExcludeObjects)
        };

        public Cyverex.PolicyManager.Common.MembershipTypenum SelectedMembershipType
        {
            get
            {
                return _mebershipRule.Type;
            }
            set
            {
                _mebershipRule.Type = value;
                // Changing the type keeps the rule's RuleQueryCommands and Objects lists, as well
                // as any list model already cached here.
                Notify("");
            }

        }
        /// <summary>
        /// In trustee working mode, Include Objects is the only type that can be picked.
        /// </summary>
        public static readonly IEnumerable<GroupMembershipTypeItem> _membershipTypeItemsTrustee = new MTObservableCollection<GroupMembershipTypeItem>()
        {
            new GroupMembershipTypeItem("Include Objects", MembershipTypenum.IncludeObjects),
        };

        public IEnumerable<GroupMembershipTypeItem> MembershipTypeItems
        {
            get
            {
                // The mode is read on every get, so the offered list follows the parent's current
                // mode.
                if (MembershipTusteeParent.IsTrusteeWorkingMode)
                {
                    return _membershipTypeItemsTrustee;
                }
                else
                {
                    return _membershipTypeItems;
                }
            }
        }        
        private Cyverex.PolicyManager.Common.GroupMembershipRule _mebershipRule = null;
        /// <summary>
        /// Passed into the objects list model only when that model is first created in
        /// ObjectsIdentityList.
        /// </summary>
        public bool FilterForRuleRestrictionSet { get; set; }
        public bool FilterForRuleFamilyGroupsSet { get; set; }
        public Cyverex.PolicyManager.Common.GroupMembershipRule MebershipRule
        {
            get
            {
                return _mebershipRule;
            }
        }
        bool _isEligibleMembers = false;
        /// <summary>
        /// Stores the arguments without validating them; isEligibleMembers is fixed for the item's
        /// lifetime and lets the default status check show green for an incomplete rule.
        /// </summary>
        public PSMembershipRuleItem(Cyverex.PolicyManager.Common.GroupMembershipRule initRule, IMembershipTusteeParent parentGroupVm, bool isEligibleMembers = false)
        {
            _membershipTusteeParent = parentGroupVm;
            _mebershipRule = initRule;
            _isEligibleMembers = isEligibleMembers;
        }
        public bool IsEligibleMembers
        {
            get
            {
                return _isEligibleMembers;
            }
        }
        //Green = rule is complete or eligible members; Yellow = trustee with empty name / rule is incomplete and not eligibles / attribute policy rule incomplete
        static readonly SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromArgb(255, 0, 176, 80));
        static readonly SolidColorBrush YellowBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
        /// <summary>
        /// Each read of the property returns a new command that captures this rule's Id; the parent
        /// does the actual removal.
        /// </summary>
        public ICommand RemoveMembershipRuleCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (_membershipTusteeParent != null)
                    {
                        _membershipTusteeParent.RemoveMemberShipRule(_mebershipRule.Id);
                    }
                }
                );
            }
        }
        public ICommand CopyMembershipRuleCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (_membershipTusteeParent != null)
                    {
                        _membershipTusteeParent.CopyMemberShipRule(_mebershipRule.Id);
                    }
                }
                );
            }
        }
        /// <summary>
        /// Gives the CanExecute result for moving up: false without a parent, otherwise the parent
        /// decides from the rule's position, so the first rule, for example, could be refused.
        /// </summary>
        bool UpMembershipRuleCommandEnabled()
        {
            return _membershipTusteeParent != null && _membershipTusteeParent.CanMoveUpMemberShipRule(_mebershipRule.Id);
        }
        public ICommand UpMembershipRuleCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (_membershipTusteeParent != null)
                    {
                        _membershipTusteeParent.MoveUpMemberShipRule(_mebershipRule.Id);
                    }
                }
                , UpMembershipRuleCommandEnabled);
            }
        }
        /// <summary>
        /// Mirrors UpMembershipRuleCommandEnabled for moving down; the parent decides whether a
        /// rule below exists.
        /// </summary>
        bool DownMembershipRuleCommandEnabled()
        {
            return _membershipTusteeParent != null && _membershipTusteeParent.CanMoveDownMemberShipRule(_mebershipRule.Id);
        }
        public ICommand DownMembershipRuleCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (_membershipTusteeParent != null)
                    {
                        _membershipTusteeParent.MoveDownMemberShipRule(_mebershipRule.Id);
                    }
                }
                , DownMembershipRuleCommandEnabled);
            }
        }
        /// <summary>
        /// Checks run in order and the first match wins. Under an attribute-policy parent the
        /// result is never decided by the default type check.
        /// </summary>
        public Brush MembershipRuleStatusBrush
        {
            get
            {
                // For these two parent types, any item that is not a PSAttrPolicyItem is always
                // green.
                if (_membershipTusteeParent is WebAttributePolicyContrainer || _membershipTusteeParent is AttributeAdapterWQAdminUnit)
                {
                    if (this is PSAttrPolicyItem)
                    {
                        PSAttrPolicyItem attrPolicyItem = (PSAttrPolicyItem)this;

                        if (string.IsNullOrWhiteSpace(attrPolicyItem.Name))
                        {
                            return YellowBrush;
                        }
                        // A null list does not count as empty here; only an existing identity list
                        // with zero entries turns the item yellow.
                        if (attrPolicyItem.UseTrusteesRule && attrPolicyItem.ObjectsIdentityList != null && attrPolicyItem.ObjectsIdentityList.IdentityLists.Count == 0)
                        {
                            return YellowBrush;
                        }
                        if (attrPolicyItem.AttrPolicyDefs != null && attrPolicyItem.AttrPolicyDefs.Count == 0)
                        {
                            return YellowBrush;
                        }
                    }
                    return GreenBrush;
                }
                else if (this is PSTrusteeMembershipItem)
                {
                    // Set for a GDG role when no allowed extension is checked; All returns true on
                    // an empty sequence, so an empty extension list also gives yellow.
                    bool triggerflage = false;
                    //checking whether provided name is not empty, at first
                    if (this is PSTrusteeMembershipItem)
                    {
                        PSTrusteeMembershipItem pSTrusteeMembershipItem = this as PSTrusteeMembershipItem;
                        if (pSTrusteeMembershipItem != null && string.IsNullOrWhiteSpace(pSTrusteeMembershipItem.Name))
                        {
                            return YellowBrush;
                        }
                        triggerflage = pSTrusteeMembershipItem.RoleData != null && pSTrusteeMembershipItem.RoleData.RoleType == RoleTypeEnum.GDG &&
                            pSTrusteeMembershipItem.AllowedExtensions != null && pSTrusteeMembershipItem.AllowedExtensions.All(a => !a.IsChecked);
                    }


                    // A Restriction role whose scope has an AttributeSecurityDefinition list with
                    // zero entries is yellow. A trustee item that passes both checks continues to
                    // the default check below.
                    if ((((PSTrusteeMembershipItem)this).RoleData != null && ((PSTrusteeMembershipItem)this).RoleData.RoleType == RoleTypeEnum.Restriction &&
                        ((PSTrusteeMembershipItem)this).InitroleDef != null && ((PSTrusteeMembershipItem)this).InitroleDef.Scope != null &&
                        ((PSTrusteeMembershipItem)this).InitroleDef.Scope.AttributeSecurityDefinition != null && ((PSTrusteeMembershipItem)this).InitroleDef.Scope.AttributeSecurityDefinition.Count == 0) || triggerflage)
                    {
                        return YellowBrush;
                    }
                }     

                //Default logic for family and od groups memebrship rules
                bool isRuleComplete = false;
                // Only the four known types can set the flag; any other type value leaves it
                // false. Example: IncludeObjects with an empty Objects list gives false, which
                // shows yellow unless the item is for eligible members.
                if(_mebershipRule.Type == MembershipTypenum.IncludeQuery || _mebershipRule.Type == MembershipTypenum.ExcludeQuery)
                {
                    isRuleComplete = _mebershipRule.RuleQueryCommands != null && _mebershipRule.RuleQueryCommands.Any();
                }
                else if(_mebershipRule.Type == MembershipTypenum.IncludeObjects || _mebershipRule.Type == MembershipTypenum.ExcludeObjects)
                {
                    isRuleComplete = _mebershipRule.Objects != null && _mebershipRule.Objects.Any();
                }

                if (!isRuleComplete && !IsEligibleMembers)
                {
                    return YellowBrush;
                }
                else
                { 
                    return GreenBrush;
                }
            }
        }
        public Visibility ShowCommandListControls
        {
            get
            {
                // Only the two query types show the command list, and ShowObjectsListControls is
                // its exact complement, so any other type shows the objects list.
                if (_mebershipRule.Type == MembershipTypenum.IncludeQuery || _mebershipRule.Type == MembershipTypenum.ExcludeQuery)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

                
        public Visibility ShowObjectsListControls
        {
            get
            {
                if (ShowCommandListControls == Visibility.Visible) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        MembershipActionListModel _queryCommandsList;
        public MembershipActionListModel QueryCommandsList
        {
            get
            {
                if (_mebershipRule.Type == MembershipTypenum.ExcludeQuery || _mebershipRule.Type == MembershipTypenum.IncludeQuery)
                {
                    // Creates the list on the rule first, so the model and the rule share one list
                    // instance and edits made through the model are saved into the rule.
                    if (_mebershipRule.RuleQueryCommands == null)
                    {
                        _mebershipRule.RuleQueryCommands = new List<CmdLetCommand>();
                    }
                    // The ref below refers to this local variable, so if the model assigns a new
                    // list, only the local changes, not _mebershipRule.RuleQueryCommands.
                    List<CmdLetCommand> cmdLetCommands = _mebershipRule.RuleQueryCommands;
                    if (_queryCommandsList == null)
                    {
                        bool isHybrid = false;
                        // Hybrid mode applies only when the parent is a family group policy whose
                        // base rule has the Hybrid source extension; every other parent passes
                        // false.
                        if (_membershipTusteeParent is PSFamilyGroupPolicy pSFamilyGroupPolicy)
                        {
                            if (pSFamilyGroupPolicy.BaseRule is PSFamilyGroupPolicyRule pFGPRule)
                            {
                                isHybrid = pFGPRule.SourceExtension == AllExts.Hybrid;
                            }
                        }

                        _queryCommandsList = new MembershipActionListModel(ref cmdLetCommands,
                            this, _membershipTusteeParent.GetTargetExtension(), isHybrid)
                        {
                            Hwnd = Hwnd,
                            ParentVM = this.ParentVM
                        };
                        // Makes a double-click on a list entry open that entry's editor.
                        _queryCommandsList.ListDblClick += _queryCommandsList.EditDblLick;
                    }
                }
                // Returns null if the rule was never a query type while this was read. Once built,
                // the model is returned even after the type changes.
                return _queryCommandsList;
            }
        }
        IdentityObjectsListViewModel _objectsIdentityList;
        public IdentityObjectsListViewModel ObjectsIdentityList
        {
            get
            {
                if (_mebershipRule.Type == MembershipTypenum.ExcludeObjects || _mebershipRule.Type == MembershipTypenum.IncludeObjects)
                {
                    // As with the query list, the rule's list is created first so the model edits
                    // the rule's own Objects list.
                    if (_mebershipRule.Objects == null)
                    {
                        _mebershipRule.Objects = new List<ObjectIdentity>();
                    }
                    List<ObjectIdentity> objectIdentities = _mebershipRule.Objects;
                    if (_objectsIdentityList == null)
                    {
                        _objectsIdentityList = new IdentityObjectsListViewModel(ref objectIdentities, _membershipTusteeParent, "")
                        {
                            FilterForRuleRestrictionSet = FilterForRuleRestrictionSet,
                            Hwnd = this.Hwnd,
                            ParentVM = this.ParentVM
                        };
                    }
                }
                // Returns null until the property is read while the rule has an object type.
                return _objectsIdentityList;
            }
        }
        public ICommand PreviewRulesCommand
        {
            get
            {
                // The second delegate enables the command only when at least one query command
                // exists.
                return new RCommand(
                 () =>
                 {
                     // This catch only sees errors raised while scheduling the task. Failures
                     // inside the worker appear as x.IsFaulted in the continuation.
                     try
                     {
                         List<PpObj> previewObjects = new List<PpObj>();
                         string prevError = string.Empty;
                         // The worker sets IsBusy and fills previewObjects and prevError, which
                         // the continuation reads after the worker has finished.
                         Task.Factory.StartNew(() =>
                         {
                             _membershipTusteeParent.IsBusy = true;
                             previewObjects = ParentVM.CommunicationManager.PreviewGroupRules(_mebershipRule.RuleQueryCommands, new RuleExecutionContext() { Flags = ExecutionFlagsEnum.PreviewMode }, out prevError);
                         }
                         ).ContinueWith(x =>
                         {
                             // IsBusy is cleared before any branch, so the parent is no longer
                             // busy whether the preview failed or succeeded.
                             _membershipTusteeParent.IsBusy = false;
                             if (x.IsFaulted)
                             {
                                 FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, x.Exception.GetBaseException().Message);
                                 return;
                             }
                             // A non-empty error text from the service counts as a failure even
                             // when the task itself succeeded.
                             if (!string.IsNullOrWhiteSpace(prevError))
                             {
                                 FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(prevError));
                                 return;
                             }

                             //retrieve prevResults string for rule preview
                             string prevResults = string.Empty;
                             // Finds the preview columns: take the module whose Id matches the
                             // target extension, ignoring case, then the membership query whose
                             // Name matches the first query command's ExtCommandID. If any step
                             // fails, prevResults stays empty.
                             string extId = _membershipTusteeParent.GetTargetExtension();
                             if (!string.IsNullOrWhiteSpace(extId))
                             {
                                 var module = RootNode.GetModulesInformation(ParentVM.CommunicationManager).Find(e => string.Compare(e.Id, extId, StringComparison.OrdinalIgnoreCase) == 0);
                                 if (module != null)
                                 {
                                     if (_mebershipRule.RuleQueryCommands.Any())
                                     {
                                         // Only the first command's ExtCommandID picks the
                                         // columns, even when several query commands are set.
                                         string commId = _mebershipRule.RuleQueryCommands[0].ExtCommandID;
                                         if (!string.IsNullOrWhiteSpace(commId))
                                         {
                                             foreach (Cyverex.PolicyManager.Common.PoShCommandRef item in module.QueriesForMembershipRules)
                                             {
                                                 if (string.Compare(item.Name, commId, StringComparison.OrdinalIgnoreCase) == 0)
                                                 {
                                                     prevResults = item.PreviewColumns != null ? item.PreviewColumns : string.Empty;
                                                     break;
                                                 }
                                             }
                                         }
                                     }
                                 }
                             }

                             // The dialog is owned by this item's Hwnd, while the error boxes use
                             // ParentVM.Hwnd.
                             PreviewResults pResForm = new PreviewResults(previewObjects, ParentVM.CommunicationManager, prevResults)
                             {
                                 Owner = this.Hwnd
                             };
                             pResForm.ShowDialog();
                         }
                         , TaskScheduler.FromCurrentSynchronizationContext());
                     }
                     catch (Exception ex)
                     {
                         FlatMessageBoxViewModel.Show(this.ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
                     }
                     // Runs straight after the task is scheduled, before the preview has finished.
                     Notify("");
                 },
                 () =>
                 {
                     return _mebershipRule.RuleQueryCommands != null && _mebershipRule.RuleQueryCommands.Count > 0;
                 });
            }

        }

    }
}
