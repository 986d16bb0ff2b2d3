/*
 * Presents one role in the configuration tree and lets the user edit its membership rules before
 * saving them to the server. The role arrives as a RoleData whose RoleDefinition list is mirrored
 * one-to-one, by index, by the MembershipsRules collection of PSTrusteeMembershipItem wrappers.
 * Add, copy, remove and move operations change both lists together so the indices stay aligned. A
 * cloned baseline copy is kept beside the working copy; comparing their serialized forms drives
 * whether Save and Cancel are enabled. Save writes the working copy to the server and makes it the
 * new baseline, while Cancel restores the working copy from the baseline and rebuilds the wrapper
 * list.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Utils;
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Windows.Data;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    sealed internal class RoleItem : LeftTreeItem, IMembershipTusteeParent
    {
        /// <summary>
        /// Static, so the install user name is fetched from the server once, by the first full
        /// admin role item built, and then reused by every later RoleItem.
        /// </summary>
        static string _installUser = string.Empty;
        /// <summary>
        /// Working copy that all edits change; it is replaced, not edited in place, by Reset,
        /// RenewIt and Cancel.
        /// </summary>
        RoleData _roleData;
        /// <summary>
        /// Baseline snapshot of the last loaded or saved state, used by CanShowCancelCommand to
        /// detect changes and by Cancel to restore them.
        /// </summary>
        RoleData _initroleData;
        /// <summary>
        /// Read once in the constructor, so Reset and RenewIt do not change the shown description.
        /// </summary>
        readonly string _roleDescr;

        public Window Hwnd { get; set; }

        public RoleData RoleData => _roleData;

        public override string ItemDescription
        {
            get { return _roleDescr; }
        }

        public string ItemTips { get; set; }

        /// <summary>
        /// Only a full admin role shows the global admins controls; a null role hides them as well.
        /// </summary>
        public Visibility GlobalAdminsVisibility
        {
            get
            {
                if (_roleData == null || _roleData.RoleType != RoleTypeEnum.FullAdminRole)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        bool _excludeLocalAdmins;

        public bool ExcludeLocalAdmins
        {
            get
            {
                return _excludeLocalAdmins;
            }

            set
            {
                _excludeLocalAdmins = value;
                // Lambda form of Notify, so the property name follows a rename of
                // ExcludeLocalAdmins.
                Notify(() => ExcludeLocalAdmins);
            }
        }

        public Visibility ItemTipsVisibility
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ItemTips))
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Parallel to _roleData.RoleDefinition: the wrapper at index i edits the definition at
        /// index i. FillMembershipRules replaces the whole collection rather than clearing it.
        /// </summary>
        MTObservableCollection<PSTrusteeMembershipItem> _listMembershipsRules =
            new MTObservableCollection<PSTrusteeMembershipItem>();
        /// <summary>
        /// Baseline for ExcludeLocalAdmins, set from the stored setting and after Save writes it,
        /// so a toggle counts as an unsaved change.
        /// </summary>
        bool _initExcludeLA;


        public RoleItem(ConfigWindowViewModel parentVM, RoleData roleData,
            Window hwnd)
        {
            // Starts true so the first RenewIt call reuses the data passed in here instead of
            // fetching it again; EnforceUpdate clears it.
            DoNotUpdate = true;
            Hwnd = hwnd;
            ParentVM = parentVM;

            ItemName = roleData.RoleName;
            _roleDescr = roleData.RoleDescription;

            //model
            _roleData = roleData;
            // A deep clone, so later edits to _roleData do not reach the baseline.
            _initroleData = ObjectCopier.Clone(_roleData);

            FillMembershipRules();

            if (roleData.RoleType == RoleTypeEnum.FullAdminRole)
            {
                // Checks the cached text so that only the first full admin item calls the server
                // for the install user name.
                if (String.IsNullOrWhiteSpace(_installUser))
                    _installUser = "Installed by: " + parentVM.CommunicationManager.InstallUserName();
                ItemTips = _installUser;
            }
        }

        /// <summary>
        /// Takes two separate copies so the working copy and the baseline never share objects. The
        /// wrapper list is not rebuilt here; clearing DoNotUpdate lets the next RenewIt reload an
        /// Other role from the server.
        /// </summary>
        public void Reset(RoleData roleData)
        {
            _roleData = roleData.Copy();
            _initroleData = roleData.Copy();
            EnforceUpdate();
        }

        public override string GetIconName()
        {
            return "GenericUserBlue16hp";
        }
        public override string GetBigIconName()
        {
            return "GenericUserBlue64hp";
        }

        private bool _isScrollToLastItem;

        /// <summary>
        /// Works as a short pulse: setting true notifies the view, and after two seconds a
        /// continuation sets it back to false and notifies again. Setting false only notifies.
        /// </summary>
        public bool IsScrollToLastItem
        {
            get
            {
                return _isScrollToLastItem;
            }
            set
            {
                _isScrollToLastItem = value;
                // An empty property name tells bindings that every property of this item may have
                // changed.
                Notify("");
                if (value)
                {
                    System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
                    {
                        _isScrollToLastItem = false;
                        Notify("");
                    });
                }
            }
        }


        /// <summary>
        /// Builds a breadcrumb such as "Home &gt; Configuration &gt; Roles &gt; Help Desk" for a
        /// role named "Help Desk".
        /// </summary>
        public override string GetLocationPath()
        {
            StringBuilder log = new StringBuilder();

            log.Append("Home");
            log.Append(" > ");
            log.Append("Configuration > Roles");
            log.Append(" > ");
            log.Append(ItemName);

            return log.ToString();
        }
        /// <summary>
        /// Get memberships (for main list)
        /// </summary>
        public MTObservableCollection<PSTrusteeMembershipItem> MembershipsRules
        {
            get 
            { 
                return _listMembershipsRules; 
            }
        }

        /// <summary>
        /// Does nothing unless the user answers Yes. The wrapper is found by its Id and the
        /// definition by TrusteesRule.Id, and only the first match of each is removed. With no
        /// match nothing is removed, but the notifications still fire.
        /// </summary>
        public void RemoveMemberShipRule(Guid id)
        {
            if (FlatMessageBoxViewModel.ShowQuestion(Hwnd,
                Resources.MessageBoxCaption, Resources.ConfirmRemoveTrusteeRule) != MessageBoxResult.Yes)
                return;

            int i;
            for (i = 0; i < _listMembershipsRules.Count; i++)
                if (_listMembershipsRules[i].Id == id)
                {
                    _listMembershipsRules.RemoveAt(i);
                    break;
                }

            var item = _roleData.RoleDefinition.Find(p=>p.TrusteesRule.Id== id);
            if (item != null)
                _roleData.RoleDefinition.Remove(item);

            Notify("MembershipsRules");
            Notify("");
        }
        
        /// <summary>
        /// Guards RenewIt against reloading from the server; true means the current data is fresh.
        /// </summary>
        bool DoNotUpdate { get; set; }
        public void EnforceUpdate()
        {
            DoNotUpdate = false;
        }
        
        /// <summary>
        /// Acts only for roles of type Other. While DoNotUpdate is false it reloads the first Other
        /// role from the server, resets the baseline, then clears and rebuilds the rules cache. If
        /// the server returns no such role, the current data stays. On an exception it logs and
        /// returns early, leaving DoNotUpdate false so the next call tries again and the wrapper
        /// list is not rebuilt. Otherwise the list is rebuilt on every call, even when nothing was
        /// reloaded.
        /// </summary>
        public void RenewIt()
        {
            if (_roleData.RoleType == RoleTypeEnum.Other)
            {
                if (DoNotUpdate == false)
                {
                    try
                    {
                        var roleData = RootNode.GetRootNode().CommunicationManager.GetRoles().Find(z => z.RoleType == RoleTypeEnum.Other);
                        if (roleData != null)
                        {
                            _roleData = roleData;
                            _initroleData = ObjectCopier.Clone(_roleData);
                        }
                        RootNode.ClearCaches();
                        RootNode.GetAllRulesCache(ParentVM.CommunicationManager);
                    }
                    catch (Exception e)
                    {
                        PM.GetLog().Trace(e, "GetRoles>>");
                        return;
                    }
                    DoNotUpdate = true;
                }
                FillMembershipRules();
            }
        }

        public void CopyMemberShipRule(Guid id)
        {
            PSTrusteeMembershipItem targetItem = null;
            for (int i = 0; i < MembershipsRules.Count; i++)
                if (MembershipsRules[i].Id == id)
                {
                    targetItem = MembershipsRules[i];
                    break;
                }

            // Returns early when no rule has that id, so no scroll and no change happen.
            if (_roleData == null || targetItem == null) return;

            //scroll
            IsScrollToLastItem = true;

            if (_roleData != null && _roleData.RoleDefinition == null)
                _roleData.RoleDefinition = new List<RoleDefinition>();

            // Copies the wrapper's InitroleDef and gives it a fresh TrusteesRule id, so
            // RemoveMemberShipRule can tell the copy and its source apart. A rule named "Admins"
            // becomes "Admins - Copy".
            var newRoleDefinition = ObjectCopier.Clone(targetItem.InitroleDef);
            newRoleDefinition.TrusteesRule.Id = Guid.NewGuid();
            newRoleDefinition.Name = $"{targetItem.InitroleDef.Name} - Copy";

            // Appended to both lists at the same time so the index alignment holds; the new
            // section opens expanded at the bottom.
            _roleData.RoleDefinition.Add(newRoleDefinition);
            MembershipsRules.Add(new PSTrusteeMembershipItem(_roleData, newRoleDefinition, this)
            {
                Hwnd = Hwnd,
                ParentVM = ParentVM,
                IsExpandedSection = true
            });

            Update();
        }

        public string GetTargetExtension()
        {
            return "PM.Ext.AD,Office365Ext";
        }

        /// <summary>
        /// Refused while a filter text is set, as CanMoveUpMemberShipRule also requires. With rules
        /// [A, B, C], moving C up swaps indices 2 and 1 to give [A, C, B] in both the wrappers and
        /// the definitions.
        /// </summary>
        public void MoveUpMemberShipRule(Guid id)
        {
            if (String.IsNullOrWhiteSpace(FilterStringSections) == false)
                return;
            if (MembershipsRules == null || MembershipsRules.Count < 2 || MembershipsRules[0].Id == id)
                return;
            int i = -1;
            for (int j = 0; j < MembershipsRules.Count; j++)
                if (MembershipsRules[j].Id == id)
                {
                    i = j;
                    break;
                }
            // An id not in the list leaves both lists unchanged.
            if (i == -1) return;
            int next = i - 1;
            if (next >= 0)
            {
                var temp = MembershipsRules[next];
                MembershipsRules[next] = MembershipsRules[i];
                MembershipsRules[i] = temp;
                // The swap is repeated on RoleDefinition at the same indices, which relies on the
                // two lists being aligned.
                var tempDef = _roleData.RoleDefinition[next];
                _roleData.RoleDefinition[next] = _roleData.RoleDefinition[i];
                _roleData.RoleDefinition[i] = tempDef;
                Update();
                if (_membershipsView != null)
                    _membershipsView.Refresh();
            }
        }
        /// <summary>
        /// Mirror of MoveUpMemberShipRule: with [A, B, C], moving A down swaps indices 0 and 1 to
        /// give [B, A, C]. The last rule and any filtered state are refused.
        /// </summary>
        public void MoveDownMemberShipRule(Guid id)
        {
            if (String.IsNullOrWhiteSpace(FilterStringSections) == false)
                return;
            if (MembershipsRules == null || MembershipsRules.Count < 2 || MembershipsRules[MembershipsRules.Count - 1].Id == id)
                return;
            int i = -1;
            for (int j = 0; j < MembershipsRules.Count; j++)
                if (MembershipsRules[j].Id == id)
                {
                    i = j;
                    break;
                }
            if (i == -1) return;
            int next = i + 1;
            if (next <= MembershipsRules.Count - 1)
            {
                var temp = MembershipsRules[next];
                MembershipsRules[next] = MembershipsRules[i];
                MembershipsRules[i] = temp;
                var tempDef = _roleData.RoleDefinition[next];
                _roleData.RoleDefinition[next] = _roleData.RoleDefinition[i];
                _roleData.RoleDefinition[i] = tempDef;
                Update();
                if (_membershipsView != null)
                    _membershipsView.Refresh();
            }
        }
        /// <summary>
        /// Checks only the filter, the count and the first position; an id that is not in the list
        /// still yields true.
        /// </summary>
        public bool CanMoveUpMemberShipRule(Guid id)
        {
            return (String.IsNullOrWhiteSpace(FilterStringSections) && MembershipsRules != null && MembershipsRules.Count >= 2 && MembershipsRules[0].Id != id);
        }
        public bool CanMoveDownMemberShipRule(Guid id)
        {
            return (String.IsNullOrWhiteSpace(FilterStringSections) && MembershipsRules != null && MembershipsRules.Count >= 2 && MembershipsRules[MembershipsRules.Count - 1].Id != id);
        }
        public bool IsTrusteeWorkingMode
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Notifying SaveCommand and CancelCommand makes bindings fetch fresh commands and query
        /// their can-execute checks again. Reading MembershipsView also moves the cached view to
        /// the current collection and reattaches the filter.
        /// </summary>
        public void Update()
        {
            Notify("SaveCommand");
            Notify("CancelCommand");
            Notify("");
            if (MembershipsView != null)
                MembershipsView.Refresh();
        }

        void FillMembershipRules()
        {
            // The stored exclude setting is read only for full admin roles; a missing or failing
            // setting leaves ExcludeLocalAdmins unchanged, and errors are swallowed so the list
            // still fills.
            if (_roleData.RoleType == RoleTypeEnum.FullAdminRole)
            {
                try
                {
                    var extSetVal = RootNode.GetRootNode().CommunicationManager.GetExtSettings("CyverexInternal");
                    if (extSetVal != null)
                    {
                        var setting = extSetVal.Find(x => x.Id == "CyverexInternal_ExcludeGA");
                        if (setting != null && !string.IsNullOrWhiteSpace(setting.Val))
                        {
                            _initExcludeLA = true;
                            ExcludeLocalAdmins = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // A new collection instead of Clear, so the view tied to the old one is dropped;
            // Update below gets the default view of the new one.
            _listMembershipsRules = new MTObservableCollection<PSTrusteeMembershipItem>();

            // One wrapper per definition in the same order, which sets up the index alignment the
            // move methods depend on. A null RoleDefinition yields an empty list.
            if (_roleData != null && _roleData.RoleDefinition != null)
                foreach (var item in _roleData.RoleDefinition)
                    _listMembershipsRules.Add(
                        new PSTrusteeMembershipItem(_roleData, item, this)
                        {
                            Hwnd = Hwnd,
                            ParentVM = ParentVM
                        });

            Update();
        }
        /// <summary>
        /// Can-execute check for AddTrusteeRuleCommand, disabled while the item is busy.
        /// </summary>
        bool ShowAddTrusteeRuleCommand()
        {
            return !IsBusy;
        }

        /// <summary>
        /// Each read builds a new command. It runs only with more than one rule, sorting
        /// definitions by name with the default string comparer and keeping equal names in their
        /// order, then rebuilds the wrappers to match.
        /// </summary>
        public ICommand SortAZ
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        if (MembershipsRules != null && MembershipsRules.Count > 1 && _roleData.RoleDefinition != null)
                        {
                            _roleData.RoleDefinition = 
                                new List<RoleDefinition>(_roleData.RoleDefinition.OrderBy(x => x.Name));
                            FillMembershipRules();
                        }
                    },
                    () => true
                    );
            }
        }

        /// <summary>
        /// Needs more than one rule; it collapses every section, not only the visible ones.
        /// </summary>
        public ICommand CollapseAll
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        if (MembershipsRules != null && MembershipsRules.Count > 1)
                            foreach (var item in MembershipsRules)
                                item.IsExpandedSection = false;
                    },
                    () => true
                    );
            }
        }
        public override string GetHelpUrl()
        {
            return "https://help.example/hc/en-us/articles/360015209952";
        }

        /// <summary>
        /// Adds an empty, unnamed AD group membership rule with empty lists instead of nulls,
        /// appended at the end and opened expanded.
        /// </summary>
        public ICommand AddTrusteeRuleCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        if (_roleData == null)
                            return;

                        //scroll
                        IsScrollToLastItem = true;

                        if (_roleData != null && _roleData.RoleDefinition == null)
                            _roleData.RoleDefinition = new List<RoleDefinition>();

                        // Order takes the current count, so with three rules the new rule gets
                        // Order 3, one past the last index.
                        var target = new GroupMembershipRule
                        {
                            Type = MembershipTypenum.AdGroupMembership,
                            Id = Guid.NewGuid(),
                            Order = MembershipsRules.Count,
                            Objects = new List<ObjectIdentity>(),
                            RuleQueryCommands = new List<CmdLetCommand>()
                        };

                        var scopeDefinition = new ScopeDefinition
                        {
                            AvailableRules = new List<ScopeItem>(),
                            AvailableExtensions = new List<ScopeItem>(),
                            AvailableWebRules = new List<ScopeItem>()
                        };

                        var roleDef = new RoleDefinition
                        {
                            TrusteesRule = target,
                            Scope = scopeDefinition,
                            Name = string.Empty
                        };


                        _roleData.RoleDefinition.Add(roleDef);
                        MembershipsRules.Add(new PSTrusteeMembershipItem(_roleData, roleDef, this)
                        {
                            Hwnd = Hwnd,
                            ParentVM = ParentVM,
                            IsExpandedSection = true
                        });

                        // Unlike CopyMemberShipRule this only notifies and does not call Update,
                        // but the empty name notification also reaches the command bindings.
                        Notify("");
                    },
                    ShowAddTrusteeRuleCommand
                    );
            }
        }

        /// <summary>
        /// Appends a section named after sectionName whose scope has one attribute policy limited
        /// to that admin unit and allowing all web queries and all actions. The trustee rule starts
        /// with Order 0 and takes a copy of identities when they are given.
        /// </summary>
        public void AddWebSectionRules(string sectionName, List<Guid> webrules, 
            List<ObjectIdentity> identities = null)
        {
            if (_roleData == null) return;

            //scroll
            IsScrollToLastItem = true;

            if (_roleData != null && _roleData.RoleDefinition == null)
                _roleData.RoleDefinition = new List<RoleDefinition>();

            var roleDef = new RoleDefinition
            {
                IsDisabled = false,
                Name = sectionName,
                Scope = new ScopeDefinition
                {
                    AttributeSecurityDefinition = new List<AttributePolicyDefinition>
                    {
                        new AttributePolicyDefinition
                        {
                            Id= Guid.NewGuid(),
                            AllAdminUnits = false,
                            AdminUnit = new List<string>{sectionName},
                            AllWebQueries = true,
                            WebQueries = new List<Guid>(),
                            AllActions = true,
                            Actions = new List<Guid>()
                        }
                    }
                },
                TrusteesRule = new GroupMembershipRule
                {
                    Id = Guid.NewGuid(),
                    Type = MembershipTypenum.AdGroupMembership,
                    Order = 0,
                    Objects = new List<ObjectIdentity>(),
                    RuleQueryCommands = new List<CmdLetCommand>(),
                    Name = string.Empty
                }
            };

            if (identities != null)
            {
                // Copied into a new list, so later changes to the caller's list do not reach the
                // role.
                roleDef.TrusteesRule.Objects = new List<ObjectIdentity>(identities);
            }

            _roleData.RoleDefinition.Add(roleDef);
            MembershipsRules.Add(new PSTrusteeMembershipItem(_roleData, roleDef, this)
            {
                Hwnd = Hwnd,
                ParentVM = ParentVM,
                IsExpandedSection = true
            });
      
            if (MembershipsView != null)
                MembershipsView.Refresh();

            Notify("");
        }


        /// <summary>
        /// When silent is true no message boxes appear. For a full admin role the stored exclude
        /// setting is written first, only if it changed, so it stays written even when UpdateRole
        /// then fails. Returns true only when UpdateRole succeeds.
        /// </summary>
        public bool Save(bool silent = false)
        {
            if (silent == false && _roleData.RoleType == RoleTypeEnum.FullAdminRole)
            {
                // Warns only when the setting is turned on, not when it is turned off.
                if (_initExcludeLA != ExcludeLocalAdmins && ExcludeLocalAdmins)
                {
                    FlatMessageBoxViewModel.Show(ParentVM.Hwnd,
                        MessageBoxType.Warning, Resources.MessageBoxCaption,
                        Resources.ExcludeLA_Warning);
                }
            }
            if (_roleData.RoleType == RoleTypeEnum.FullAdminRole)
            {
                if (_initExcludeLA != ExcludeLocalAdmins)
                {
                    RootNode.GetRootNode().CommunicationManager.SaveExtSettings("CyverexInternal",
                        new List<ExtSetVal>()
                        {
                            new ExtSetVal()
                            {
                                Id="CyverexInternal_ExcludeGA",
                                Val = ExcludeLocalAdmins?bool.TrueString:string.Empty
                            }
                        });
                    _initExcludeLA = ExcludeLocalAdmins;
                }
            }

            if (ParentVM.CommunicationManager.UpdateRole(_roleData))
            {
                // On success the saved state becomes the new baseline, so Save and Cancel turn off
                // until the next edit.
                _initroleData = ObjectCopier.Clone(_roleData);
                Notify("");
                Notify("Icon");

                // The success box is skipped once a status with result OK is stored for this
                // message, which happens when the user ticks the check box and closes with OK.
                if (silent == false &&
                    DoNotShowStatus.Get(Resources.RoleSuccessfullyUpdated).MbResult != MessageBoxResult.OK)
                {
                    bool isChecked;
                    MessageBoxResult mbResult = FlatMessageBoxViewModel.ShowChecked(ParentVM.Hwnd,
                        MessageBoxType.Information,
                        Resources.MessageBoxCaption,
                        Resources.RoleSuccessfullyUpdated,
                        out isChecked);
                    if (isChecked)
                        DoNotShowStatus.Set(Resources.RoleSuccessfullyUpdated,
                            new Status { IsChecked = isChecked, MbResult = mbResult });
                }
                return true;
            }

            return false;
        }


        /// <summary>
        /// For a web role the first section must keep at least one allowed extension checked; All
        /// is true on an empty list, so an empty non-null list also blocks saving. Otherwise Save
        /// is enabled exactly when Cancel is.
        /// </summary>
        bool CanShowSaveCommand()
        {
            if (_roleData.RoleType == RoleTypeEnum.WebRole)
            {
                var resultSection = MembershipsRules?.FirstOrDefault();
                if (resultSection != null)
                {
                    if (resultSection.AllowedExtensions != null && resultSection.AllowedExtensions.All(a => !a.IsChecked))
                    {
                        return false;
                    }
                }
            }

            return CanShowCancelCommand();
        }

        public ICommand SaveCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        Save();
                    },
                    CanShowSaveCommand
                    );
            }
        }



        /// <summary>
        /// Compares serialized text with an ordinal comparison, so list order counts: moving a rule
        /// up and then back down makes the two roles equal again.
        /// </summary>
        public static bool RolesEqual(RoleData rule1, RoleData rule2)
        {
            string shash1 = ObjectCopier.Serialize(rule1);
            string shash2 = ObjectCopier.Serialize(rule2);
            return (String.CompareOrdinal(shash1, shash2) == 0);
        }

        /// <summary>
        /// True when the role differs from its baseline or, for a full admin role, when
        /// ExcludeLocalAdmins differs from its saved value.
        /// </summary>
        public bool CanShowCancelCommand()
        {
            return (!RolesEqual(_roleData, _initroleData) 
                || (_roleData.RoleType == RoleTypeEnum.FullAdminRole && !(_initExcludeLA == ExcludeLocalAdmins)));
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(
                    Cancel,
                    CanShowCancelCommand
                    );
            }
        }
        /// <summary>
        /// Restores from a clone so later edits cannot change the baseline, then rebuilds the
        /// wrappers from the restored definitions.
        /// </summary>
        void Cancel()
        {
            _roleData = ObjectCopier.Clone(_initroleData);
            FillMembershipRules();
            Notify("");
        }

        public Visibility ShowFilterTag
        {
            get
            {
                if (MembershipsRules.Count > 0)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Reads the default view of the current collection on each get and reattaches Filter. The
        /// field caches it for FilterStringSections and the move methods, which refresh it without
        /// getting it again.
        /// </summary>
        public ICollectionView MembershipsView
        {
            get
            {
                _membershipsView = CollectionViewSource.GetDefaultView(MembershipsRules);
                _membershipsView.Filter = Filter;
                return _membershipsView;
            }
        }
        /// <summary>
        /// A blank filter shows every rule; otherwise the match is a case-insensitive substring in
        /// the current culture, so "adm" matches "Domain Admins".
        /// </summary>
        bool Filter(object item)
        {
            if (String.IsNullOrWhiteSpace(FilterStringSections))
                return true;

            var iss = (PSTrusteeMembershipItem)item;
            if (iss == null)
                return false;
            return (iss.Name.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1);
        }

        string _filterStringSections = string.Empty;

        ICollectionView _membershipsView = null;

        public string FilterStringSections
        {
            get
            {
                return _filterStringSections;
            }
            // Refreshes only a view already cached by a read of MembershipsView; before that, the
            // new text is stored and applied on the next read.
            set
            {
                _filterStringSections = value;
                Notify("FilterStringSections");
                if (_membershipsView != null)
                    _membershipsView.Refresh();
            }
        }

        /// <summary>
        /// Explicit implementation that forwards to the base Notify, letting child membership items
        /// raise property changes on this role.
        /// </summary>
        void IMembershipTusteeParent.Notify(string property)
        {
            base.Notify(property);
        }
    }
}
