using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using Cyverex.CommonUI;
    using Cyverex.CommonUI.Dialogs;
    using Cyverex.PolicyManager.Common;
    using Cyverex.PolicyManagerUI.Dialogs;
    using Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker;
    using Cyverex.PolicyManagerUI.Properties;
    using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
    using Cyverex.PolicyManagerUI.TreeItems;
    using Cyverex.PolicyManagerUI.Utils;

    /// <summary>
    /// PolicyAdapterWQAdminUnit is a user-interface view of each admin unit management role. An object is instatiated upon clicking on the left tree admin units items where either the admin unit inner management role and/or the scoping items within exist
    /// </summary>
    public class PolicyAdapterWQAdminUnit : LeftTreeItem, IMembershipTusteeParent
    {
        /// <summary>
        /// The parent AdminUnit
        /// </summary>
        private WQAdminUnit _parent;

        /// <summary>
        /// This is the resulting object that we're trying to create, i.e., it will be saved back to the Policy server
        /// </summary>
        private RoleData _roleData;

        /// <summary>
        /// This is the original role as it exists in the policy server's repository
        /// </summary>
        private RoleData _InitroleData;

        /// <summary>
        /// The collection view used to sort the bindings in the WPF interface
        /// </summary>
        private ICollectionView _membershipsView;

        /// <summary>
        /// To scroll down to the last added rule
        /// </summary>
        private bool _isScrollToLastItem;

        /// <summary>
        /// Gets the command executed by the invoker when invoked
        /// </summary>
        /// <value>The command</value>
        public ICommand CollapseAll
        {
            get
            {
                return new RCommand(() =>
                {
                    if (this.MembershipsRules != null)
                    {   
                        // Collapses only when there are at least two rules; a single rule stays as
                        // it is.
                        if (this.MembershipsRules.Count > 1)
                        {
                            
                            foreach (var membersrule in this.MembershipsRules)
                            {   
                                membersrule.IsExpandedSection = false;
                            }
                        }
                    }
                },
                () => true);
            }
        }   

        /// <summary>
        /// Updates the save and cancel commands given that some property has been modified
        /// </summary>
        public void UpdateSaveCommand()
        {
            // This is the only can for the user to save their changes, even if they did not modify a security scope. Thus, we recompute them anyway forcefully here:
            if (this._parent != null)
            {
                // Raises the change notifications on the parent so the Save and Cancel buttons
                // re-check whether they can run.
                this._parent.Notify("SaveCommand");
                this._parent.Notify("CancelCommand");                
            }
        }

        /// <summary>
        /// There could be more than one membership rules per trustee. This collection is per admin unit
        /// </summary>
        private MTObservableCollection<PSTrusteeMembershipItem> _listMembershipsRules = new MTObservableCollection<PSTrusteeMembershipItem>();

        /// <summary>
        /// The filter string for enabled sections
        /// </summary>
        private string _filterStringSections = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyAdapterWQAdminUnit"/> class
        /// </summary>
        /// <param name="parent">the parent object</param>
        public PolicyAdapterWQAdminUnit(WQAdminUnit parent)
        {
            this._parent = parent;
            this.ParentVM = parent.ParentVM;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the node WAS init. This property is used when a node item is removed and the right (delegation name) item should also be removed
        /// </summary>
        /// <value><c>true</c> if this instance was initialize this scope item.</value>
        public bool WasInit { get; set; }

        /// <summary>
        /// Determines whether the role has been modified
        /// </summary>
        /// <returns><c>true</c> if the role has been modified; otherwise, <c>false</c>.</returns>
        public bool IsChanged()
        {
            // Before FillDelegation has found a role there is nothing to compare, so the screen
            // reports no change.
            if (this._roleData == null || this._InitroleData == null)
            {
                return false;
            }

            // Compares the edited copy with the copy taken when the role was loaded or last saved.
            return !RoleItem.RolesEqual(this._roleData, this._InitroleData);
        }

        /// <summary>
        /// Gets all the membership rules in one grand collection
        /// </summary>
        /// <value>The memberships rules.</value>
        public MTObservableCollection<PSTrusteeMembershipItem> MembershipsRules
        {
            get
            {
                return this._listMembershipsRules;
            }      
        }

        /// <summary>
        /// Gets a property that filters out the list tree view members
        /// </summary>
        /// <value>The memberships view.</value>
        public ICollectionView MembershipsView
        {
            get
            {
                // The default view is shared for this collection, so the filter is reassigned on
                // every read; the view is also cached so the FilterStringSections setter can
                // refresh it.
                this._membershipsView = CollectionViewSource.GetDefaultView(this.MembershipsRules);
                this._membershipsView.Filter = (item) => this.Filter(item);
                return this._membershipsView;
            }
        }

        /// <summary>
        /// Gets or sets the filter string but refreshes the view when modified
        /// </summary>
        public string FilterStringSections
        {
            get
            {
                return this._filterStringSections;
            }

            set
            {
                this._filterStringSections = value;
                this.Notify(nameof(this.FilterStringSections));
                if (this._membershipsView != null)
                {
                    this._membershipsView.Refresh();
                }
            }
        }

        /// <summary>
        /// The filter recipe fot the list of sections
        /// </summary>
        /// <param name="item">the item to test against the filter value</param>
        /// <returns>A value indicating whether this item will be shown</returns>
        private bool Filter(object item)
        {
            string auName = this._parent.AdminUnitName ?? String.Empty;
            PSTrusteeMembershipItem collItem = (PSTrusteeMembershipItem)item;
            if (collItem == null)
            {
                return false;
            }

            // Hide scope definition with weird current admin unit membership, i.e., shows only global/tenant-wide filtere or filtering towards the current admin unit
            if (collItem.AttrPolicyDefs == null || collItem.AttrPolicyDefs.Count <= 0 || collItem.AttrPolicyDefs == null || collItem.AttrPolicyDefs.Count <= 0 ||
                collItem.AttrPolicyDefs.ToList().Find(z => z.Def.AllAdminUnits || ((!z.Def.AllAdminUnits) && z.Def.AdminUnit != null && z.Def.AdminUnit.Contains(auName))) == null)
            {
                return false;
            }      

            // An empty or whitespace filter shows every rule that passed the admin unit check.
            // Otherwise the rule name must contain the filter text, ignoring case under the
            // current culture.
            if (string.IsNullOrWhiteSpace(this.FilterStringSections)) return true;
            return collItem.Name.IndexOf(this.FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1;     
        }

        /// <summary>
        /// Removes a membership rule
        /// </summary>
        /// <param name="id">the ID to remove</param>
        public void RemoveMemberShipRule(Guid id)
        {
            // Nothing is removed unless the user answers Yes.
            if (FlatMessageBoxViewModel.ShowQuestion(this._parent.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmRemoveTrusteeRule) != MessageBoxResult.Yes)
            {
                return;
            }            

            // Find
            for (int i = 0; i < this.MembershipsRules.Count; i++)
            {
                if (this.MembershipsRules[i].Id == id)
                {                    
                    this.MembershipsRules.RemoveAt(i);
                    break;
                }
            }

            // Remove the matching definition from the role that will be saved, not only from the
            // view; definitions are matched by their trustee rule Id, which is the same Id the
            // item carries.
            var item = this._roleData.RoleDefinition.Find(p => p.TrusteesRule.Id == id);
            if (item != null)
            {
                this._roleData.RoleDefinition.Remove(item);
            }

            this.Notify(nameof(this.MembershipsRules));
            this.Notify(string.Empty);
        }

        /// <summary>
        /// Gets or sets a value to not update the admin units combboxes. Use during a swap
        /// </summary>
        private bool DoNotUpdate { get; set; }

        /// <summary>
        /// Gets or sets a value to not update the admin units combboxes. Use during a swap
        /// </summary>
        public void EnforceUpdate()
        {
            this.DoNotUpdate = false;
        }      

        /// <summary>
        /// Copies the definition and trustee rules
        /// </summary>
        /// <param name="id">the ID to remove</param>
        public void CopyMemberShipRule(Guid id)
        {
            // Find the IP object whose is of interest
            PSTrusteeMembershipItem psTrustMembership = null;
            for (int i = 0; i < this.MembershipsRules.Count; i++)
            {
                if (this.MembershipsRules[i].Id == id)
                {
                    psTrustMembership = this.MembershipsRules[i];
                    break;
                }
            }

            if (this._roleData == null || psTrustMembership == null)
            {
                return;
            }
            
            this.IsScrollToLastItem = true;  // Start the animation            

            // The first rule added to a role with no definitions needs a list to go into.
            if (this._roleData != null && this._roleData.RoleDefinition == null)
            {
                this._roleData.RoleDefinition = new List<RoleDefinition>();
            }
            
            // Clone
            RoleDefinition roleDefCloned = ObjectCopier.Clone(psTrustMembership.InitroleDef);
            // A fresh trustee rule Id keeps the copy distinct from the source for Remove, Copy and
            // Move, which all look rules up by Id.
            roleDefCloned.TrusteesRule.Id = Guid.NewGuid();
            roleDefCloned.Name = string.Format("{0} - Copy", psTrustMembership.InitroleDef.Name);

            // Add to tree view
            this._roleData.RoleDefinition.Add(roleDefCloned);
            // The new item is appended to both lists, keeping them index-aligned for the move
            // methods.
            this.MembershipsRules.Add(
                new PSTrusteeMembershipItem(this._roleData, roleDefCloned, this)
                {
                    Hwnd = this._parent.Hwnd,
                    ParentVM = this._parent.ParentVM,
                    IsExpandedSection = true,
                });

            this.Update();
        }

        /// <summary>
        /// Gets the extensions of interest for this role
        /// </summary>
        /// <returns>The interest extension</returns>
        public string GetTargetExtension()
        {
            // Fixed list of extensions, separated by commas, that this role works with.
            return "PM.Ext.AD,Office365Ext";
        }

        /// <summary>
        /// Gets the physical index of the collection given a GUID
        /// </summary>
        /// <param name="id">the GUID</param>
        /// <returns>the index</returns>
        private int GetCollectionIndex(Guid id)
        {
            int found = -1;

            // Find the IP object whose is of interest
            for (int i = 0; i < this.MembershipsRules.Count; i++)
            {
                if (this.MembershipsRules[i].Id == id)
                {
                    found = i;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Gets the filtered source as a collection
        /// </summary>
        /// <returns>The filtered source</returns>
        private List<PSTrusteeMembershipItem> GetFilteredSource()
        {
            List<PSTrusteeMembershipItem> listFiltered = new List<PSTrusteeMembershipItem>();
            foreach (var psTrustMembership in this.MembershipsRules.Where(o => this.Filter(o)).ToList())
            {
                listFiltered.Add(psTrustMembership);
            }

            return listFiltered;
        }

        /// <summary>
        /// Moves a membership rule up
        /// </summary>
        /// <param name="id">The policy object definition in question</param>
        public void MoveUpMemberShipRule(Guid id)
        {
            List<PSTrusteeMembershipItem> listFiltered = this.GetFilteredSource();

            // Nothing to do when fewer than two rules are visible or the rule is already the first
            // visible one.
            if (listFiltered == null || listFiltered.Count < 2 || listFiltered[0].Id == id)
            {
                return;
            }

            // Find the IP object whose is of interest
            int indexFiltered = -1;
            int indexUnFiltered = -1;            
            for (int i = 0; i < listFiltered.Count; i++)
            {
                if (listFiltered[i].Id == id)
                {                    
                    indexFiltered = i;
                    break;
                }
            }

            // Find its original physical location
            for (int i = 0; i < this.MembershipsRules.Count; i++)
            {
                if (this.MembershipsRules[i].Id == id)
                {
                    indexUnFiltered = i;
                    break;
                }
            }

            if (indexFiltered == -1) return;

            // The neighbour is chosen in filtered order, so moving up steps past any rules the
            // filter hides.
            int desiredPosFiltered = indexFiltered - 1;           

            if (desiredPosFiltered < 0 || indexUnFiltered - 1 < 0)
            {
                return;
            }

            PSTrusteeMembershipItem desiredPSTrustMembership = listFiltered[desiredPosFiltered];
            int realindex = this.GetCollectionIndex(desiredPSTrustMembership.Id);

            // Swap the two items at their positions in the unfiltered collection. Rules hidden by
            // the filter keep their places, so a move skips over them: with A, hidden B, C and C
            // moved up, the result is C, B, A.
            PSTrusteeMembershipItem saved = this.MembershipsRules[realindex];
            this.MembershipsRules[realindex] = this.MembershipsRules[indexUnFiltered];
            this.MembershipsRules[indexUnFiltered] = saved;            

            // Swap here
            var swapTemp = this._roleData.RoleDefinition[realindex];
            this._roleData.RoleDefinition[realindex] = this._roleData.RoleDefinition[indexUnFiltered];
            this._roleData.RoleDefinition[indexUnFiltered] = swapTemp;

            this.Update();
            if (this._membershipsView != null)
            {
                this._membershipsView.Refresh();
            }
        }

        /// <summary>
        /// Moves a membership rule down
        /// </summary>
        /// <param name="id">The policy object definition in question</param>
        public void MoveDownMemberShipRule(Guid id)
        {
            List<PSTrusteeMembershipItem> listFiltered = this.GetFilteredSource();

            // Nothing to do when fewer than two rules are visible or the rule is already the last
            // visible one.
            if (listFiltered == null || listFiltered.Count < 2 || listFiltered[listFiltered.Count - 1].Id == id)
            {
                return;
            }

            // Find the IP object whose is of interest
            int indexFiltered = -1;
            int indexUnFiltered = -1;
            for (int i = 0; i < listFiltered.Count; i++)
            {
                if (listFiltered[i].Id == id)
                {
                    indexFiltered = i;
                    break;
                }
            }

            // Find its original physical location
            for (int i = 0; i < this.MembershipsRules.Count; i++)
            {
                if (this.MembershipsRules[i].Id == id)
                {
                    indexUnFiltered = i;
                    break;
                }
            }

            if (indexFiltered == -1) return;

            // The neighbour is chosen in filtered order, so moving down steps past any rules the
            // filter hides.
            int desiredPosFiltered = indexFiltered + 1;          

            if (desiredPosFiltered > listFiltered.Count - 1 ||
                indexUnFiltered + 1 > this.MembershipsRules.Count - 1)
            {
                return;
            }

            PSTrusteeMembershipItem desiredPSTrustMembership = listFiltered[desiredPosFiltered];
            int realindex = this.GetCollectionIndex(desiredPSTrustMembership.Id);

            PSTrusteeMembershipItem saved = this.MembershipsRules[realindex];
            this.MembershipsRules[realindex] = this.MembershipsRules[indexUnFiltered];
            this.MembershipsRules[indexUnFiltered] = saved;

            // Swap here
            var swapTemp = this._roleData.RoleDefinition[realindex];
            this._roleData.RoleDefinition[realindex] = this._roleData.RoleDefinition[indexUnFiltered];
            this._roleData.RoleDefinition[indexUnFiltered] = swapTemp;

            this.Update();
            if (this._membershipsView != null)
            {
                this._membershipsView.Refresh();
            }
        }

        /// <summary>
        /// Determines whether this membership rule can be moved up
        /// </summary>
        /// <param name="id">The policy object definition in question</param>
        /// <returns>A value indicating whether this item can be moved up</returns>
        public bool CanMoveUpMemberShipRule(Guid id)
        {
            if (this.MembershipsRules != null)
            {
                List<PSTrusteeMembershipItem> listFiltered = this.GetFilteredSource();
                // Mirrors the early exit of MoveUpMemberShipRule so the button is disabled exactly
                // when the move would do nothing.
                return listFiltered != null && listFiltered.Count >= 2 && listFiltered[0].Id != id;
            }

            return false;
        }

        /// <summary>
        /// Determines whether this membership rule can be moved down
        /// </summary>
        /// <param name="id">The policy object definition in question</param>
        /// <returns>A value indicating whether this item can be moved up</returns>
        public bool CanMoveDownMemberShipRule(Guid id)
        {
            if (this.MembershipsRules != null)
            {
                List<PSTrusteeMembershipItem> listFiltered = this.GetFilteredSource();
                // Mirrors the early exit of MoveDownMemberShipRule so the button is disabled
                // exactly when the move would do nothing.
                return listFiltered != null && listFiltered.Count >= 2 && listFiltered[listFiltered.Count - 1].Id != id;
            }

            return false;
        }

        /// <summary>
        /// Gets a value indicating whether this is set to work in trustee working mode, as opposed to scope definition work
        /// </summary>
        /// <value>A value indicating whether this is set to work in trustee working mode, as opposed to scope definition work</value>
        public bool IsTrusteeWorkingMode => true;

        /// <summary>
        /// Refreshes this instance. Notifies to redraw the interface.
        /// </summary>
        public void Update()
        {
            if (this.MembershipsView != null)
            {   
                this.MembershipsView.Refresh();
            }

            if (this._parent != null)
            {
                this._parent.Notify("SaveCommand");
                this._parent.Notify("CancelCommand");
                // An empty property name asks bindings to refresh every property of the parent.
                this._parent.Notify(string.Empty);
            }

            this.Notify(string.Empty);
        }

        /// <summary>
        /// Fills the membership rukes of this member. Also sets up the command bindings to Add new policies and Remove them as well as its security scopes
        /// </summary>
        private void FillMembershipRules()
        {
            // Replaces the collection instance rather than clearing it, so a view already obtained
            // for the old collection no longer tracks it.
            this._listMembershipsRules = new MTObservableCollection<PSTrusteeMembershipItem>();
            if (this._roleData != null && this._roleData.RoleDefinition != null)
            {
                foreach (var roleDef in this._roleData.RoleDefinition)
                {                    
                    this._listMembershipsRules.Add(
                        new PSTrusteeMembershipItem(this._roleData, roleDef, this)
                        {
                            Hwnd = this._parent.Hwnd,
                            ParentVM = this._parent.ParentVM
                        });
                }
            }

            this.Update();
        }

        /// <summary>
        /// The add trustee rule command
        /// </summary>
        /// <returns>a boolean value indicatingw whether the command will work</returns>
        private bool ShowAddTrusteeRuleCommand()
        {
            return !this.IsBusy;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to navigate to the last item seleected. When true, the UI also turns on the animation effect that later turns off
        /// </summary>
        public bool IsScrollToLastItem
        {
            get
            {
                return this._isScrollToLastItem;
            }

            set
            {
                this._isScrollToLastItem = value;
                this.Notify(string.Empty);

                if (value)
                {
                    // Fade-out the last item because navigating to it progammatically will animate it
                    Task.Delay(2000).ContinueWith((_) =>
                    {
                        this._isScrollToLastItem = false;
                        this.Notify(string.Empty);
                    });
                }
            }
        }

        /// <summary>
        /// Fills the memberships section
        /// </summary>
        public void FillDelegation()
        {
            this.WasInit = true;
            // Clears the existing collection in place so bindings and the default view stay
            // attached to it.
            this.MembershipsRules.Clear();                        
            var rolesMainItem = RootNode.FindNode(RootNode.GetRootNode().Children, typeof(RolesContainerItem)) as RolesContainerItem;
            if (rolesMainItem != null)
            {   
                // Find it
                foreach (var item in rolesMainItem.Children.OfType<RoleItem>())
                {
                    // Attempt to find a match with the parent container
                    if (item.RoleData.RoleType == RoleTypeEnum.AuMemberships)
                    {   
                        // Two separate copies: one is edited and saved, the other stays as the
                        // baseline for IsChanged.
                        this._roleData = item.RoleData.Copy();
                        this._InitroleData = item.RoleData.Copy(); // Keep the original reference
                        if (this._roleData != null && this._roleData.RoleDefinition != null)
                        {
                            foreach (var roleDef in this._roleData.RoleDefinition)
                            {   
                                this.MembershipsRules.Add(
                                    new PSTrusteeMembershipItem(this._roleData, roleDef, this)
                                    {
                                        Hwnd = this._parent.Hwnd,
                                        ParentVM = this._parent.ParentVM
                                    });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Navigates to the left item if it exists and is of type "roles container item"
        /// </summary>
        public ICommand GoDelegation
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var rolesMainItem = RootNode.FindNode(RootNode.GetRootNode().Children, typeof(RolesContainerItem));
                        
                        if (rolesMainItem != null)
                        {
                            RoleItem roleItem = null;
                            foreach (var item in (rolesMainItem as RolesContainerItem).Children.OfType<RoleItem>())
                            {
                                // Attempt to find a match with the parent container
                                if (item.RoleData.RoleType == RoleTypeEnum.AuMemberships)
                                {
                                    roleItem = item;
                                    break;
                                }
                            }

                            if (roleItem != null)
                            {
                                this.ParentVM.SelItem = roleItem;
                                this.ParentVM.Notify(string.Empty);
                            }
                        }                        
                    },
                    () => !this.IsBusy && this.ParentVM != null && !this.ParentVM.IsBusy);
            }
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> press binding where when pressed updates the Objects listbox if a new attribute is selected
        /// </summary>
        public ICommand AddTrusteeRuleCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        if (this._roleData == null) return;

                        var auName = this._parent.AdminUnitName ?? String.Empty;
                        ActionsScopeSelectionDlg dlg = new ActionsScopeSelectionDlg();                        
                        // The dialog starts with a definition scoped only to this admin unit, with
                        // no web queries or actions chosen.
                        ActionsScopeSelectionViewModel vm = new ActionsScopeSelectionViewModel(RootNode.GetPolicyHelper(true), this._parent.ParentVM, dlg, true,
                        new AttributePolicyDefinition
                        {
                            Id = Guid.NewGuid(),
                            AllAdminUnits = false,
                            AdminUnit = new List<string> { auName },
                            AllWebQueries = false,
                            WebQueries = new List<Guid>(),
                            AllActions = false,
                            Actions = new List<Guid>()                            
                        });
                        vm.IsSecurityScopesMode = true;  // Will effectively ignore Actions and just look for WebQuery policies
                        dlg.DataContext = vm;
                        dlg.Owner = this._parent.ParentVM.Hwnd;

                        // Cancelling the dialog adds nothing.
                        if (dlg.ShowDialog() != true)
                        {
                            return;
                        }

                        AttributePolicyDefinition membership = vm.GetAttributePolicyDefinition(); // A security scope                        
                        this.IsScrollToLastItem = true;  // Start the animation

                        if (this._roleData != null && this._roleData.RoleDefinition == null)
                        {
                            this._roleData.RoleDefinition = new List<RoleDefinition>();
                        }

                        GroupMembershipRule trustRule = new GroupMembershipRule
                        {
                            Type = MembershipTypenum.IncludeQuery,

                            Id = Guid.NewGuid(),
                            Order = this.MembershipsRules.Count,

                            Objects = new List<ObjectIdentity>(),       // Not for scoping
                            RuleQueryCommands = new List<CmdLetCommand>(), // Not for scoping
                        };

                        ScopeDefinition scope = new ScopeDefinition
                        {   
                            AvailableRules = new List<ScopeItem>(),         // Not for Membership
                            AvailableExtensions = new List<ScopeItem>(),    // Not for Membership
                            AvailableWebRules = new List<ScopeItem>(),      // Not for Membership
                            AttributeSecurityDefinition = new List<AttributePolicyDefinition>()
                        };
                        
                        RoleDefinition roleDef = new RoleDefinition
                        {
                            TrusteesRule = trustRule,
                            Scope = scope,
                            Name = string.Empty
                        };

                        roleDef.Scope.AttributeSecurityDefinition.Add(membership);
                        this._roleData.RoleDefinition.Add(roleDef);

                        this.MembershipsRules.Add(
                            new PSTrusteeMembershipItem(this._roleData, roleDef, this)
                            {
                                Hwnd = this._parent.Hwnd,
                                ParentVM = this._parent.ParentVM,
                                IsExpandedSection = true,
                            });

                        this.Notify(string.Empty);
                    },
                    this.ShowAddTrusteeRuleCommand);
            }
        }

        /// <summary>
        /// Do Save changes Members
        /// </summary>
        public void SaveChanges()
        {  
            try
            {
                // The baseline and the tree item are updated only when the server accepts the
                // update; otherwise both stay as they were and IsChanged stays true.
                if (this.ParentVM.CommunicationManager.UpdateRole(this._roleData))
                {   
                    // The saved state becomes the new baseline, so IsChanged reports false until
                    // the next edit.
                    this._InitroleData = ObjectCopier.Clone(this._roleData);                    
                    var rolesMainItem = RootNode.FindNode(RootNode.GetRootNode().Children, typeof(RolesContainerItem)) as RolesContainerItem;
                    if (rolesMainItem != null)
                    {   
                        // Find it
                        foreach (var item in rolesMainItem.Children.OfType<RoleItem>())
                        {
                            // Attempt to find a match with the parent container
                            if (item.RoleData.RoleType == RoleTypeEnum.AuMemberships)
                            {                                
                                // Passes the new baseline to the AuMemberships item in the left
                                // tree so that it reflects the saved role.
                                item.Reset(this._InitroleData);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Resources.MessageBoxCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An empty list of membership items
        /// </summary>
        private static List<PSTrusteeMembershipItem> emptyList = new List<PSTrusteeMembershipItem>();

        /// <summary>
        /// Called by the childers of the sections
        /// </summary>
        /// <param name="property">the property to notify - sturbing when it isn't implemented</param>
        void IMembershipTusteeParent.Notify(string property)
        {
            this.Notify(property);
        }
    }
}
