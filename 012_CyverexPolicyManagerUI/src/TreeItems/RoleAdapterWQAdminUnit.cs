/*
 * Edits the WebQuery role's trustee rules for one admin unit and shows them as a filtered,
 * reorderable list. FillItems loads the role through the parent view model's CommunicationManager,
 * keeps a cloned snapshot for IsChanged, and wraps each RoleDefinition in a
 * PSTrusteeMembershipItem. Add, copy, remove and move change MembershipsRules and
 * _roleData.RoleDefinition together, so the two lists stay index-aligned, and the move methods
 * depend on that. Only rules with an attribute policy covering this unit, and matching the name
 * filter, are visible. SaveChanges sends the whole role back and reloads it, while Update tells
 * the parent to re-evaluate its Save and Cancel commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.TreeItems.Roles;
using Cyverex.PolicyManagerUI.Utils;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    /// <summary>
    /// Passes itself to every PSTrusteeMembershipItem it creates, as that item's
    /// IMembershipTusteeParent.
    /// </summary>
    public class RoleAdapterWQAdminUnit : LeftTreeItem, IMembershipTusteeParent
    {
        #region private other
        private static List<PSTrusteeMembershipItem> emptyList = new List<PSTrusteeMembershipItem>();
        /// <summary>
        /// Supplies the admin unit name used by Filter and new rules, the window handle for
        /// dialogs, and the Save and Cancel commands that get notified.
        /// </summary>
        private WQAdminUnit _parent;
        /// <summary>
        /// Working copy that every edit changes and SaveChanges sends; null until FillItems gets a
        /// role.
        /// </summary>
        private RoleData _roleData;
        /// <summary>
        /// Clone of the role taken at load time, used only by IsChanged as the unchanged baseline.
        /// </summary>
        private RoleData _initroleData;
        /// <summary>
        /// Set by the MembershipsView getter; stays null until that getter is first read, so a
        /// filter change made earlier refreshes nothing.
        /// </summary>
        private ICollectionView _membershipsView;
        /// <summary>
        /// Backing field for IsScrollToLastItem, which clears it again after a delay.
        /// </summary>
        private bool _isScrollToLastItem;
        #endregion


        #region constructor
        /// <summary>
        /// Takes ParentVM from the admin unit so commands and the communication manager share the
        /// parent's view model.
        /// </summary>
        public RoleAdapterWQAdminUnit(WQAdminUnit parent)
        {
            _parent = parent;
            this.ParentVM = parent.ParentVM;
        }
        #endregion

        #region public

        #region commands

        /// <summary>
        /// A new RCommand is built on each read; it only collapses when there are at least two
        /// rules, and it is always enabled.
        /// </summary>
        public ICommand CollapseAll => new RCommand(() =>
        {
            if (MembershipsRules != null && MembershipsRules.Count > 1)
                foreach (PSTrusteeMembershipItem membership in MembershipsRules)
                    membership.IsExpandedSection = false;
        }, () => true);

        /// <summary>
        /// Notifying the parent's SaveCommand and CancelCommand makes their enabled state be
        /// evaluated again after an edit.
        /// </summary>
        public void UpdateSaveCommand()
        {
            if (_parent != null)
            {
                _parent.Notify(nameof(_parent.SaveCommand));
                _parent.Notify(nameof(_parent.CancelCommand));
            }
        }
        #endregion

        /// <summary>
        /// Set at the start of FillItems, so it is true even when the load returns no role.
        /// </summary>
        public bool WasInit { get; set; }

        /// <summary>
        /// Returns false before any load; otherwise compares the working role with the snapshot
        /// through RoleItem.RolesEqual.
        /// </summary>
        public bool IsChanged()
        {
            if (_roleData == null || _initroleData == null)
                return false;

            return !RoleItem.RolesEqual(_roleData, _initroleData);
        }

        #region IMembershipTusteeParent implementation
        private MTObservableCollection<PSTrusteeMembershipItem> _listMembershipsRules = new MTObservableCollection<PSTrusteeMembershipItem>();
        public MTObservableCollection<PSTrusteeMembershipItem> MembershipsRules
        {
            get { return _listMembershipsRules; }
        }

        public ICollectionView MembershipsView
        {
            get
            {
                // Each read fetches the default view of the current collection and sets the filter
                // again, so after FillItems replaces the collection the view follows the new
                // instance.
                _membershipsView = CollectionViewSource.GetDefaultView(MembershipsRules);
                _membershipsView.Filter = Filter;
                return _membershipsView;
            }
        }

        private string _filterStringSections = string.Empty;
        public string FilterStringSections
        {
            get { return _filterStringSections; }
            set
            {
                // Setting the text refreshes the cached view so the visible rows change at once.
                _filterStringSections = value;
                this.Notify(nameof(FilterStringSections));
                if (_membershipsView != null)
                    _membershipsView.Refresh();
            }
        }

        /// <summary>
        /// Decides visibility: a rule needs at least one attribute policy definition that applies
        /// to all admin units or whose AdminUnit list contains this unit's name exactly; the name
        /// filter is then checked.
        /// </summary>
        private bool Filter(object item)
        {
            string auName = _parent.AdminUnitName ?? string.Empty;

            // A direct cast, so any item of another type throws; a null item returns false.
            PSTrusteeMembershipItem it = (PSTrusteeMembershipItem)item;
            if (it == null)
                return false;

            // Rules with a null or empty AttrPolicyDefs list are always hidden. If the definitions
            // pass, a blank filter shows the rule, otherwise its Name must contain the text
            // ignoring case, so "adm" matches "Admins Rule".
            if (!(((it.AttrPolicyDefs != null && it.AttrPolicyDefs.Count > 0) ||
                 it.AttrPolicyDefs != null && it.AttrPolicyDefs.Count > 0) &&
                it.AttrPolicyDefs.ToList().Find(z => z.Def.AllAdminUnits || (z.Def.AllAdminUnits == false && z.Def.AdminUnit != null && z.Def.AdminUnit.Contains(auName))) != null))
                return false;

            // FilterStringSections
            return string.IsNullOrWhiteSpace(FilterStringSections) ? true : it.Name.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) == -1 ? false : true;
        }

        /// <summary>
        /// Asks for confirmation first; on Yes removes the row and the RoleDefinition whose
        /// TrusteesRule.Id equals the id, keeping both lists in the same order.
        /// </summary>
        public void RemoveMemberShipRule(Guid id)
        {
            if (FlatMessageBoxViewModel.ShowQuestion(_parent.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmRemoveTrusteeRule) != System.Windows.MessageBoxResult.Yes)
                return;

            for (int ii = 0; ii < MembershipsRules.Count; ii++)
                if (MembershipsRules[ii].Id == id)
                {
                    MembershipsRules.RemoveAt(ii);
                    break;
                }

            RoleDefinition rd = _roleData.RoleDefinition.Find(p => p.TrusteesRule.Id == id);
            if (rd != null)
                _roleData.RoleDefinition.Remove(rd);

            // The changed rule list and an empty property name are both notified so bindings
            // re-read.
            this.Notify(nameof(MembershipsRules));
            this.Notify(string.Empty);
        }

        /// <summary>
        /// Does nothing when no role is loaded or no row has the id; otherwise appends a copy of
        /// the row's InitroleDef to both lists.
        /// </summary>
        public void CopyMemberShipRule(Guid id)
        {
            PSTrusteeMembershipItem memItem = null;
            for (int ii = 0; ii < MembershipsRules.Count; ii++)
                if (MembershipsRules[ii].Id == id)
                {
                    memItem = MembershipsRules[ii];
                    break;
                }
            if (_roleData == null || memItem == null)
                return;

            IsScrollToLastItem = true;
            // RoleDefinition can be null on a loaded role, so it is created before the append.
            if (_roleData != null && _roleData.RoleDefinition == null)
                _roleData.RoleDefinition = new List<RoleDefinition>();

            RoleDefinition rd = ObjectCopier.Clone(memItem.InitroleDef);
            // A fresh id is needed because remove and move find rules by id; keeping the source id
            // would make the copy and the source share it. The name gets a " - Copy" suffix.
            rd.TrusteesRule.Id = Guid.NewGuid();
            rd.Name = string.Format("{0} - Copy", memItem.InitroleDef.Name);

            _roleData.RoleDefinition.Add(rd);

            MembershipsRules.Add(new PSTrusteeMembershipItem(_roleData, rd, this)
            {
                Hwnd = _parent.Hwnd,
                ParentVM = _parent.ParentVM,
                IsExpandedSection = true  // Add new Trustee Role - it is expanded
            });
            Update();
        }

        /// <summary>
        /// Returns a fixed comma-separated value for every call.
        /// </summary>
        public string GetTargetExtension()
        {
            return "PM.Ext.AD,Office365Ext"; 
        }

        /// <summary>
        /// Position of the row with the id in the full, unfiltered collection, or -1 when absent.
        /// </summary>
        private int GetCollectionIndex(Guid id)
        {
            int result = -1;
            for (int ii = 0; ii < MembershipsRules.Count; ii++)
                if (MembershipsRules[ii].Id == id)
                {
                    result = ii;
                    break;
                }
            return result;
        }

        /// <summary>
        /// Visible rows in collection order, built with the same Filter the view uses.
        /// </summary>
        private List<PSTrusteeMembershipItem> GetFilteredSource()
        {
            List<PSTrusteeMembershipItem> list = new List<PSTrusteeMembershipItem>();
            foreach (PSTrusteeMembershipItem item in MembershipsRules.Where(o => Filter(o)).ToList())
                list.Add(item);
            return list;
        }

        /// <summary>
        /// Swaps the rule with the nearest visible rule above it. Example: collection [A,B,C] with
        /// B hidden gives source [A,C]; moving C up finds A at index 0 and C at 2 and swaps them
        /// into [C,B,A], so hidden B keeps its slot.
        /// </summary>
        public void MoveUpMemberShipRule(Guid id)
        {
            List<PSTrusteeMembershipItem> source = GetFilteredSource();
            if (source == null || source.Count < 2 || (source[0].Id == id))
                return;

            int ind = -1;
            int indCol = -1;
            for (int ii = 0; ii < source.Count; ii++)
                if (source[ii].Id == id)
                {
                    ind = ii;
                    break;
                }

            for (int ii = 0; ii < MembershipsRules.Count; ii++)
                if (MembershipsRules[ii].Id == id)
                {
                    indCol = ii;
                    break;
                }
            // An id that is not visible leaves the order unchanged.
            if (ind == -1)
                return;
            int indNew = ind - 1;
            if (indNew < 0 || (indCol - 1 < 0))
                return;

            #region Do swap
            PSTrusteeMembershipItem itToBeUp = source[indNew];
            int indColItemToBeUp = GetCollectionIndex(itToBeUp.Id);
            PSTrusteeMembershipItem item = MembershipsRules[indColItemToBeUp];
            MembershipsRules[indColItemToBeUp] = MembershipsRules[indCol];
            MembershipsRules[indCol] = item;

            // RoleDefinition is swapped at the same indexes as the rows, which is correct only
            // while the two lists are index-aligned.
            RoleDefinition itemRd = _roleData.RoleDefinition[indColItemToBeUp];
            _roleData.RoleDefinition[indColItemToBeUp] = _roleData.RoleDefinition[indCol];
            _roleData.RoleDefinition[indCol] = itemRd;
            #endregion

            // Update refreshes the view and notifies the parent, and the cached view is then
            // refreshed again.
            Update();
            if (_membershipsView != null)
                _membershipsView.Refresh();
        }

        /// <summary>
        /// Mirror of MoveUpMemberShipRule: swaps with the nearest visible rule below, checking that
        /// the row is not last in either the filtered list or the full collection.
        /// </summary>
        public void MoveDownMemberShipRule(Guid id)
        {
            List<PSTrusteeMembershipItem> source = GetFilteredSource();
            if (source == null || source.Count < 2 || (source[source.Count - 1].Id == id))
                return;

            int ind = -1;
            int indCol = -1;
            for (int ii = 0; ii < source.Count; ii++)
                if (source[ii].Id == id)
                {
                    ind = ii;
                    break;
                }
            for (int ii = 0; ii < MembershipsRules.Count; ii++)
                if (MembershipsRules[ii].Id == id)
                {
                    indCol = ii;
                    break;
                }
            if (ind == -1)
                return;
            int indNew = ind + 1;

            if (indNew > source.Count - 1 || (indCol + 1 > MembershipsRules.Count - 1))
                return;

            #region Do swap
            PSTrusteeMembershipItem itToBeUp = source[indNew];
            int indColItemToBeUp = GetCollectionIndex(itToBeUp.Id);
            PSTrusteeMembershipItem item = MembershipsRules[indColItemToBeUp];
            MembershipsRules[indColItemToBeUp] = MembershipsRules[indCol];
            MembershipsRules[indCol] = item;

            RoleDefinition itemRd = _roleData.RoleDefinition[indColItemToBeUp];
            _roleData.RoleDefinition[indColItemToBeUp] = _roleData.RoleDefinition[indCol];
            _roleData.RoleDefinition[indCol] = itemRd;
            #endregion

            Update();
            if (_membershipsView != null)
                _membershipsView.Refresh();
        }

        /// <summary>
        /// False when fewer than two rules are visible or the id is the first visible one; an id
        /// that is not present still returns true.
        /// </summary>
        public bool CanMoveUpMemberShipRule(Guid id)
        {
            if (MembershipsRules != null)
            {
                List<PSTrusteeMembershipItem> source = GetFilteredSource();
                if (source == null || source.Count < 2 || (source[0].Id == id))
                    return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same check as CanMoveUpMemberShipRule, using the last visible rule instead of the first.
        /// </summary>
        public bool CanMoveDownMemberShipRule(Guid id)
        {
            if (MembershipsRules != null)
            {
                List<PSTrusteeMembershipItem> source = GetFilteredSource();
                if (source == null || source.Count < 2 || (source[source.Count - 1].Id == id))
                    return false;
                return true;
            }
            return false;
        }

        public bool IsTrusteeWorkingMode
        {
            get { return true; }
        }

        /// <summary>
        /// Reading MembershipsView also re-creates and caches the view. Notifying the parent with
        /// an empty name, after its two commands, asks its bindings to re-read too.
        /// </summary>
        public void Update()
        {
            if (MembershipsView != null)
                MembershipsView.Refresh();

            if (_parent != null)
            {
                _parent.Notify(nameof(_parent.SaveCommand));
                _parent.Notify(nameof(_parent.CancelCommand));
                _parent.Notify(string.Empty);
            }

            this.Notify(string.Empty);
        }

        /// <summary>
        /// Adding a rule is allowed only while this item is not busy.
        /// </summary>
        private bool ShowAddTrusteeRuleCommand()
        {
            return !IsBusy;
        }

        /// <summary>
        /// Set to true after a rule is appended; the view can then scroll to the last row.
        /// </summary>
        public bool IsScrollToLastItem
        {
            get { return _isScrollToLastItem; }
            set
            {
                _isScrollToLastItem = value;
                this.Notify(string.Empty);

                // Two seconds later a continuation, which may run off the UI thread, clears the
                // flag and notifies again so the next add can trigger a scroll.
                if (value)
                    System.Threading.Tasks.Task.Delay(2000).ContinueWith((_) =>
                    {
                        _isScrollToLastItem = false;
                        this.Notify(string.Empty);
                    });
            }
        }
        #endregion

        #region internal
        /// <summary>
        /// Clears the rows, then asks for the WebQuery role. When none comes back the old _roleData
        /// stays while the list is empty.
        /// </summary>
        internal void FillItems()
        {
            WasInit = true;
            MembershipsRules.Clear();
            var role = ParentVM.CommunicationManager.GetRole(RoleTypeEnum.WebQuery);
            if (role != null)
            {
                _roleData = role;
                // The snapshot is taken before any edit, so IsChanged reflects only edits made
                // after this load.
                _initroleData = ObjectCopier.Clone(_roleData);

                // A new collection replaces the cleared one before the rows are added to it.
                _listMembershipsRules = new MTObservableCollection<PSTrusteeMembershipItem>();
                if (_roleData != null && _roleData.RoleDefinition != null)
                    foreach (RoleDefinition rd in _roleData.RoleDefinition)
                        MembershipsRules.Add(new PSTrusteeMembershipItem(_roleData, rd, this)
                        {
                            Hwnd = _parent.Hwnd,
                            ParentVM = _parent.ParentVM
                        });

                Update();
            }
        }

        /// <summary>
        /// Finds the roles container under the root and selects its first RoleItem of type WebQuery
        /// in the parent view model; enabled only when neither this item nor the parent view model
        /// is busy.
        /// </summary>
        public ICommand GoDelegation => new RCommand(() =>
        {
            var cont = RootNode.FindNode(RootNode.GetRootNode().Children, typeof(RolesContainerItem));
            if (cont != null)
            {
                RoleItem itemRoleDelegation = null;
                foreach (RoleItem ri in ((RolesContainerItem)cont).Children)
                    if (ri.RoleData.RoleType == RoleTypeEnum.WebQuery)
                    {
                        itemRoleDelegation = ri;
                        break;
                    }

                if (itemRoleDelegation != null)
                {
                    ParentVM.SelItem = itemRoleDelegation;
                    ParentVM.Notify(string.Empty);
                }
            }
        }, () => !IsBusy && ParentVM != null && !ParentVM.IsBusy);

        /// <summary>
        /// Opens the scope picker and, on OK, appends a new rule for all users with the chosen
        /// attribute policy to both lists.
        /// </summary>
        public ICommand AddTrusteeRuleCommand => new RCommand(() =>
        {
            if (_roleData == null)
                return;

            string auName = _parent.AdminUnitName ?? string.Empty;
            var ch = new ActionsScopeSelectionDlg();

            // The starting definition is limited to this admin unit with no web queries or
            // actions, so unless the dialog changes it the new rule passes Filter for this unit.
            var vm = new ActionsScopeSelectionViewModel(RootNode.GetPolicyHelper(true), _parent.ParentVM, ch, true, new AttributePolicyDefinition()
            {
                Id = Guid.NewGuid(),
                AllAdminUnits = false,
                AdminUnit = new List<string> { auName },
                AllWebQueries = false,
                WebQueries = new List<Guid>(),
                AllActions = false,
                Actions = new List<Guid>(),
            })
            {
                IsSecurityScopesMode = true
            };
            ch.DataContext = vm;
            ch.Owner = _parent.ParentVM.Hwnd;
            // Anything other than an explicit true, including closing the dialog, cancels the add.
            if (ch.ShowDialog() != true)
                return;

            AttributePolicyDefinition apd = vm.GetAttributePolicyDefinition();

            IsScrollToLastItem = true;
            if (_roleData != null && _roleData.RoleDefinition == null)
                _roleData.RoleDefinition = new List<RoleDefinition>();

            // Order is taken from the number of rows before the append, so with three existing
            // rules the new one gets 3.
            var membership = new GroupMembershipRule()
            {
                Type = MembershipTypenum.AllUsers,
                Id = Guid.NewGuid(),
                Order = MembershipsRules.Count,
                Objects = new List<ObjectIdentity>(),
                RuleQueryCommands = new List<CmdLetCommand>()
            };
            var scope = new ScopeDefinition()
            {
                AvailableRules = new List<ScopeItem>(),
                AvailableExtensions = new List<ScopeItem>(),
                AvailableWebRules = new List<ScopeItem>(),
                AttributeSecurityDefinition = new List<AttributePolicyDefinition>()
            };
            var rd = new RoleDefinition()
            {
                TrusteesRule = membership,
                Scope = scope,
                Name = string.Empty,
            };
            rd.Scope.AttributeSecurityDefinition.Add(apd);

            _roleData.RoleDefinition.Add(rd);

            MembershipsRules.Add(new PSTrusteeMembershipItem(_roleData, rd, this)
            {
                Hwnd = _parent.Hwnd,
                ParentVM = _parent.ParentVM,
                IsExpandedSection = true  // Add new Trustee Role - it is expanded
            });
            this.Notify(string.Empty);
        }, ShowAddTrusteeRuleCommand);

        /// <summary>
        /// Sends the working role; on success FillItems reloads it and takes a new snapshot, so
        /// IsChanged turns false. On failure the edits stay in memory.
        /// </summary>
        public bool SaveChanges()
        {
            if (ParentVM.CommunicationManager.UpdateRole(_roleData))
            {
                FillItems();
                return true;
            }

            return false;
        }
        #endregion

        #endregion
        /// <summary>
        /// The interface's Notify forwards to this item's own Notify, so rows can raise property
        /// changes on their parent.
        /// </summary>
        void IMembershipTusteeParent.Notify(string property)
        {
            this.Notify(property);
        }
    }
}
