/*
 * Backs a configuration-tree node that edits the web portal attribute policies. It loads an
 * AttributePolicyHolder through the communication manager, wraps each section in a
 * PSAttrPolicyItem row, and offers add, copy, remove, reorder, filter, save and cancel actions to
 * the bound view. Two holders are kept: _polices is the working copy that every edit changes, and
 * _initPolicies is the baseline taken at load or save. Save and Cancel are enabled exactly when
 * the serialized forms of the two holders differ. The row collection and _polices.AttributePolies
 * are kept in the same order, so an index in one names the same section in the other. RenewIt
 * reads from the server again only after EnforceUpdate or Reset clears the DoNotUpdate flag;
 * otherwise it just rebuilds the rows.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// WebAttributePolicyContrainer
    /// </summary>
    public class WebAttributePolicyContrainer : LeftTreeItem, IMembershipTusteeParent
    {
        /// <summary>
        /// Policies info for the initialized policy information
        /// </summary>
        private AttributePolicyHolder _initPolicies = null;
        /// <summary>
        /// Policies info
        /// </summary>
        private AttributePolicyHolder _polices = null;
        /// <summary>
        /// Policies View
        /// </summary>
        private ICollectionView _policiesView;

        /// <summary>
        /// Rows shown in the view, one for each section of _polices.AttributePolies and in the same
        /// order; FillItems replaces the whole collection rather than clearing it.
        /// </summary>
        private MTObservableCollection<PSAttrPolicyItem> _listMembershipsRules = new MTObservableCollection<PSAttrPolicyItem>();
        /// <summary>
        /// Indicates if we should scroll to the last item
        /// </summary>
        private bool _isScrollToLastItem;
        /// <summary>
        /// The current filter search mode
        /// </summary>
        private AttributePolicySearchEnum _searchMode = AttributePolicySearchEnum.Name;

        /// <summary>
        /// Tells the VM not to do an update
        /// </summary>
        private bool DoNotUpdate { get; set; }

        /// <summary>
        /// Call this to force update
        /// </summary>
        public void EnforceUpdate()
        {
            // Clearing the flag makes the next RenewIt fetch the policies again instead of only
            // rebuilding rows from the copy in memory.
            DoNotUpdate = false;
        }

        /// <summary>
        /// Renews the data
        /// </summary>
        public void RenewIt()
        {
            // The constructor sets DoNotUpdate, so the first RenewIt after construction skips the
            // server read; each pass through this branch sets the flag again.
            if (!DoNotUpdate)
            {
                // The root node's admin unit and rules caches are cleared, and the rules cache is
                // loaded again, before the policies are read.
                RootNode.ClearAdminUnitsCache();
                RootNode.ClearRulesCache();
                RootNode.GetAllRulesCache(ParentVM.CommunicationManager);
                try
                {
                    var list = new AttributePolicyHolder
                    {
                        AttributePolies = new List<AttributePolicySectionData>()
                    };
                    // read from web
                    try
                    {
                        // On success both the working copy and the baseline (a clone) are
                        // replaced, which discards any unsaved edits; on failure the error is
                        // traced and the previous holders stay in place.
                        var polices = RootNode.GetRootNode().CommunicationManager.GetAttributePolicyInfo(true);
                        list = polices;
                        _polices = polices;
                        _initPolicies = polices.Clone();
                    }
                    catch (Exception e)
                    {
                        PM.GetLog().Trace(e, "GetAttributePolicyInfo>>");
                    }
                }
                catch (Exception e)
                {
                    PM.GetLog().Trace(e, "GetAttributePolicyInfo>>");
                }

                // The flag is set even when the read failed, so later RenewIt calls do not retry
                // until EnforceUpdate or Reset is called.
                DoNotUpdate = true;
            }

            // Rows are rebuilt on every call, whether or not the data was read again.
            FillItems();
        }

        /// <summary>
        /// Gets the location string
        /// </summary>
        public override string GetLocationPath()
        {
            // Produces "Home > Configuration > Web Portal > " followed by ItemName.
            StringBuilder sb = new StringBuilder();
            sb.Append("Home");
            sb.Append(" > ");
            sb.Append("Configuration > Web Portal");
            sb.Append(" > ");
            sb.Append(ItemName);
            return sb.ToString();
        }
        /// <summary>
        /// Gets the target extension name
        /// </summary>
        /// <returns>Returns the target extension name</returns>
        public string GetTargetExtension()
        {
            // Returns the two extension names joined by a comma with no space:
            // "PM.Ext.AD,Office365Ext".
            return "PM.Ext.AD" + "," + "Office365Ext";
        }

        /// <summary>
        /// Resets the policies
        /// </summary>
        /// <param name="polices">Policies info</param>
        public void Reset(AttributePolicyHolder polices)
        {
            // Copies of the argument become both the working copy and the baseline, so no change
            // is pending; EnforceUpdate also means the next RenewIt reads from the server and
            // replaces them.
            EnforceUpdate();
            _polices = polices.Copy();
            _initPolicies = polices.Copy();
        }

        /// <summary>
        /// Collaps all membersips rules command
        /// </summary>
        public ICommand CollapseAll
        {
            get
            {
                return new RCommand(() =>
                {
                    // With a single row nothing is collapsed; FillItems expands a lone row, so it
                    // stays open.
                    if (MembershipsRules != null && MembershipsRules.Count > 1)
                    {
                        foreach (PSAttrPolicyItem item in MembershipsRules)
                        {
                            item.IsExpandedSection = false;
                        }
                    }
                }
                , () =>
                {
                    // The command can always run.
                    return true;
                });
            }
        }

        /// <summary>
        /// Moves up a membership
        /// </summary>
        /// <param name="id">Identifies the membeship</param>
        public void MoveUpMemberShipRule(Guid id)
        {
            // Moving is refused while any filter text is set, when there are fewer than two rows,
            // or when the row is already first; CanMoveUpMemberShipRule tests the same condition.
            if (String.IsNullOrWhiteSpace(FilterStringSections) && MembershipsRules != null && MembershipsRules.Count >= 2 && MembershipsRules[0].Id != id)
            {
                int nIndex = -1;
                for (int i = 0; i < MembershipsRules.Count; i++)
                {
                    if (MembershipsRules[i].Id == id)
                    {
                        nIndex = i;
                        break;
                    }
                }
                if (nIndex != -1)
                {
                    // Example: rows [A, B, C] and the id of B give nIndex 1 and newIndex 0, so
                    // both the rows and AttributePolies become [B, A, C].
                    int newIndex = nIndex - 1;
                    if (newIndex >= 0)
                    {
                        var item = MembershipsRules[newIndex];
                        MembershipsRules[newIndex] = MembershipsRules[nIndex];
                        MembershipsRules[nIndex] = item;
                        // The same indexes are used on the policy list, which relies on it being
                        // in row order.
                        var polItem = _polices.AttributePolies[newIndex];
                        _polices.AttributePolies[newIndex] = _polices.AttributePolies[nIndex];
                        _polices.AttributePolies[nIndex] = polItem;
                        // Update re-notifies the Save and Cancel commands; they become enabled
                        // because the serialized order now differs from the baseline.
                        Update();
                        if (_policiesView != null)
                            _policiesView.Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Moves down a membership
        /// </summary>
        /// <param name="id">Identifies the membeship</param>
        public void MoveDownMemberShipRule(Guid id)
        {
            // Mirrors the move-up guard: refused while filtering, with fewer than two rows, or
            // when the row is already last.
            if (String.IsNullOrWhiteSpace(FilterStringSections) && MembershipsRules != null && MembershipsRules.Count >= 2 && MembershipsRules[MembershipsRules.Count - 1].Id != id)
            {
                int nIndex = -1;
                for (int i = 0; i < MembershipsRules.Count; i++)
                {
                    if (MembershipsRules[i].Id == id)
                    {
                        nIndex = i;
                        break;
                    }
                }
                if (nIndex != -1)
                {
                    // Example: rows [A, B, C] and the id of B give nIndex 1 and newIndex 2, which
                    // produces [A, C, B] in both lists.
                    int newIndex = nIndex + 1;
                    if (newIndex <= MembershipsRules.Count - 1)
                    {
                        var item = MembershipsRules[newIndex];
                        MembershipsRules[newIndex] = MembershipsRules[nIndex];
                        MembershipsRules[nIndex] = item;
                        var polItem = _polices.AttributePolies[newIndex];
                        _polices.AttributePolies[newIndex] = _polices.AttributePolies[nIndex];
                        _polices.AttributePolies[nIndex] = polItem;
                        Update();
                        if (_policiesView != null)
                            _policiesView.Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Can Move Up membership
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>Returns true/false</returns>
        public bool CanMoveUpMemberShipRule(Guid id)
        {
            // Same guard as MoveUpMemberShipRule. An id that is in no row still returns true when
            // the other conditions hold, and the move then finds no index and does nothing.
            return String.IsNullOrWhiteSpace(FilterStringSections) && MembershipsRules != null && MembershipsRules.Count >= 2 && MembershipsRules[0].Id != id;
        }

        /// <summary>
        /// Can Move Down membership
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>Returns true/false</returns>
        public bool CanMoveDownMemberShipRule(Guid id)
        {
            // Same guard as MoveDownMemberShipRule, with the last row's id in place of the first.
            return String.IsNullOrWhiteSpace(FilterStringSections) && MembershipsRules != null && MembershipsRules.Count >= 2 && MembershipsRules[MembershipsRules.Count - 1].Id != id;
        }

        /// <summary>
        /// Gets if the dialog is working on IT policy
        /// </summary>
        public bool IsTrusteeWorkingMode => true;
        /// <summary>
        /// Dialog handle
        /// </summary>
        public Window Hwnd { get; set; }
        /// <summary>
        /// Gets the policy info
        /// </summary>
        public AttributePolicyHolder AttributePolicy => _polices;
        /// <summary>
        /// Fills the items in UI
        /// </summary>
        public void FillItems()
        {
            // PoliciesView reads the default view of whichever collection is current, so bindings
            // must read it again after this swap; the empty-name notification in Update asks them
            // to read all properties again.
            _listMembershipsRules = new MTObservableCollection<PSAttrPolicyItem>();
            // A fill of a screen with no pending changes leaves it so: the repairs below are taken
            // into the baseline as well.
            var noChanges = _polices != null && !CanShowCancelCommand();
            // A null holder or a null section list leaves the collection empty.
            if (_polices != null && _polices.AttributePolies != null)
            {
                foreach (var pol in _polices.AttributePolies)
                {
                    // A missing trustee rule is replaced by an empty one. Its Order is the number
                    // of rows already added, which is the section's position in the list.
                    if (pol.TrusteesRule is null)
                        pol.TrusteesRule = new GroupMembershipRule { Type = MembershipTypenum.Any, Id = Guid.NewGuid(), Order = MembershipsRules.Count, Objects = new List<ObjectIdentity>(), RuleQueryCommands = new List<CmdLetCommand>() };
                    // The type is forced to All here. Loading can therefore change a rule of
                    // another type; on a screen with no pending changes the baseline is taken
                    // again after the loop, so the repair does not count as a change.
                    if (pol.TrusteesRule.Type != MembershipTypenum.Any)
                        pol.TrusteesRule.Type = MembershipTypenum.Any;
                    // A section starts expanded only when it is the only one.
                    MembershipsRules.Add(new PSAttrPolicyItem(pol, this)
                    {
                        Hwnd = Hwnd,
                        ParentVM = ParentVM,
                        IsExpandedSection = _polices.AttributePolies.Count == 1
                    });
                }
            }
            // When changes were already pending, the baseline is left alone, so the repairs join
            // those pending changes.
            if (noChanges)
                _initPolicies = _polices.Clone();
            // Every fill resets the search mode to Name; the filter text itself is kept.
            SearchMode = AttributePolicySearchEnum.Name;
            Update();
            if (_policiesView != null)
                _policiesView.Refresh();
        }
        /// <summary>
        /// Returns the name of the container
        /// </summary>
        public override string ItemName => Resources.AttributePolicy;

        /// <summary>
        /// Initializes the vm
        /// </summary>
        /// <param name="parentVM">Parent View Model</param>
        /// <param name="hwnd">Dialog handle</param>
        public WebAttributePolicyContrainer(ConfigWindowViewModel parentVM, Window hwnd)
        {
            // Set first so that the first RenewIt after construction does not read the policies a
            // second time.
            DoNotUpdate = true;
            AttributePolicyHolder list = new AttributePolicyHolder
            {
                AttributePolies = new List<AttributePolicySectionData>()
            };

            // If the read fails, the error is traced and the empty holder built above is used, so
            // the screen opens with no sections.
            try
            {
                var polices = parentVM.CommunicationManager.GetAttributePolicyInfo(true);
                list = polices;
            }
            catch (Exception e)
            {
                PM.GetLog().Trace(e, "WebAttributePolicyContainer>>");
            }

            _polices = list;
            // The baseline is a separate clone, compared against _polices to detect pending
            // changes.
            _initPolicies = list.Clone();
            // ParentVM and Hwnd are set before FillItems because each new row copies both.
            ParentVM = parentVM;
            Hwnd = hwnd;
            FillItems();
        }

        /// <summary>
        /// Gets help location
        /// </summary>
        /// <returns>Returns the help URL</returns>
        public override string GetHelpUrl()
        {
            // Returns a fixed help article address.
            return "https://support.example/hc/en-us/articles/360015404191";
        }

        /// <summary>
        /// Add Trustee Rule Command
        /// </summary>
        public ICommand AddTrusteeRuleCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Nothing is added when no holder was loaded.
                    if (_polices == null)
                    {
                        return;
                    }

                    // Asks the view to scroll to the new last row; the property clears itself
                    // after two seconds.
                    IsScrollToLastItem = true; // enforce scroll to last element
                    if (_polices.AttributePolies == null)
                    {
                        _polices.AttributePolies = new List<AttributePolicySectionData>();
                    }
                    // The section and its trustee rule share one new id. Order is the row count
                    // before the add, so the first section added to an empty list gets 0.
                    var id = Guid.NewGuid();
                    var newMemberShipRule = new GroupMembershipRule
                    {
                        Type = MembershipTypenum.Any,
                        Id = id,
                        Order = MembershipsRules.Count,
                        Objects = new List<ObjectIdentity>(),
                        RuleQueryCommands = new List<CmdLetCommand>()
                    };
                    // The new section starts unnamed, enabled and with no definitions. Its trustee
                    // rule is switched off, so the Trustee filter does not match it until
                    // UseTrusteesRule is set.
                    var newSectionRule = new AttributePolicySectionData()
                    {
                        Id = id,
                        TrusteesRule = newMemberShipRule,
                        UseTrusteesRule = false,
                        Name = string.Empty,
                        IsDisabled = false,
                        AttributePolicyDefinition = new List<AttributePolicyDefinition>()
                    };
                    // Appended at the end of both lists, which keeps them parallel.
                    _polices.AttributePolies.Add(newSectionRule);
                    MembershipsRules.Add(new PSAttrPolicyItem(newSectionRule, this)
                    {
                        Hwnd = Hwnd,
                        ParentVM = ParentVM
                    });
                    if (_policiesView != null)
                        _policiesView.Refresh();

                    // ShowFilterTag is notified so the tag appears when the first section is added
                    // to an empty list.
                    Notify(nameof(ShowFilterTag));
                }
                , () =>
                {
                    // Disabled while IsBusy is set.
                    return !IsBusy;
                });
            }
        }

        /// <summary>
        /// Memberships Rules
        /// </summary>
        public MTObservableCollection<PSAttrPolicyItem> MembershipsRules => _listMembershipsRules;

        /// <summary>
        /// Show Filter Tags
        /// </summary>
        public Visibility ShowFilterTag
        {
            // Collapsed when there are no rows, visible otherwise.
            get { return (MembershipsRules.Count <= 0) ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>
        /// Gets the UI View
        /// </summary>
        public ICollectionView PoliciesView
        {
            get
            {
                // Each read fetches the WPF default view of the current collection and attaches
                // Filter; keeping it in _policiesView lets other members refresh it after changes.
                _policiesView = CollectionViewSource.GetDefaultView(MembershipsRules);
                _policiesView.Filter = Filter;
                return _policiesView;
            }
        }
        /// <summary>
        /// Removes a membership
        /// </summary>
        /// <param name="id">Identifies the membership rule</param>
        public void RemoveMemberShipRule(Guid id)
        {
            // Asks for confirmation; any answer other than Yes leaves both lists unchanged.
            var resullt = FlatMessageBoxViewModel.ShowQuestion(Hwnd, Resources.MessageBoxCaption, Resources.ConfirmRemoveTrusteeRule);
            if (resullt != MessageBoxResult.Yes)
            {
                return;
            }
            // The row is found by id rather than by its visible position, so removal works while a
            // filter is active.
            for (int i = 0; i < MembershipsRules.Count; i++)
            {
                if (MembershipsRules[i].Id == id)
                {
                    MembershipsRules.RemoveAt(i);
                    break;
                }
            }

            // The section is removed from the policy list separately by id; an id missing from
            // either list is simply skipped there.
            var pol = _polices.AttributePolies.Find(p => { return p.Id == id; });
            if (pol != null)
                _polices.AttributePolies.Remove(pol);


            // The empty-name notification asks bindings to re-read all properties, including
            // ShowFilterTag and the command states.
            Notify("");
        }
        /// <summary>
        /// Copys a membership
        /// </summary>
        /// <param name="id">Identifies the membership</param>
        public void CopyMemberShipRule(Guid id)
        {
            // The row is looked up by id; the method returns without change when no row matches or
            // no holder is loaded.
            PSAttrPolicyItem selMembershipItem = null;
            for (int i = 0; i < MembershipsRules.Count; i++)
            {
                if (MembershipsRules[i].Id == id)
                {
                    selMembershipItem = MembershipsRules[i];
                    break;
                }
            }

            if (_polices == null || selMembershipItem == null)
            {
                return;
            }

            IsScrollToLastItem = true; // enforce scroll to last element
            if (_polices != null && _polices.AttributePolies == null)
            {
                _polices.AttributePolies = new List<AttributePolicySectionData>();
            }
            // The row's section is cloned, and the clone then gets its own ids and name below.
            var copyPol = selMembershipItem.AttrPolicyDef.Clone();

            // Example: a section named "Sales" becomes "Sales - Copy" with a new section id, a new
            // id for each definition and a new trustee rule id, so the id lookups in the move and
            // remove methods do not confuse the copy with its source.
            copyPol.Id = Guid.NewGuid();
            copyPol.Name = $"{selMembershipItem.Name} - Copy";
            if (copyPol.AttributePolicyDefinition != null && copyPol.AttributePolicyDefinition.Any())
                foreach (var def in copyPol.AttributePolicyDefinition)
                {
                    def.Id = Guid.NewGuid();
                }
            if (copyPol.TrusteesRule != null)
            {
                copyPol.TrusteesRule.Id = Guid.NewGuid();
            }
            // Appended at the end of both lists to keep them parallel, and shown expanded for
            // immediate editing.
            _polices.AttributePolies.Add(copyPol);
            MembershipsRules.Add(new PSAttrPolicyItem(copyPol, this)
            {
                Hwnd = Hwnd,
                ParentVM = ParentVM,
                IsExpandedSection = true
            });
            // Update re-notifies Save and Cancel, which become enabled since the holder now
            // differs from the baseline.
            Update();
        }

        /// <summary>
        /// Sends the working copy through the communication manager. On success the baseline
        /// becomes a clone of it, so Save and Cancel turn off; on failure the baseline is unchanged
        /// and false is returned.
        /// </summary>
        public bool Save(bool silent = false)
        {
            if (ParentVM.CommunicationManager.SaveAttributePolicyInfo(_polices))
            {
                _initPolicies = _polices.Clone();
                // Besides the all-properties notification, "Icon" is notified by name so the tree
                // icon is read again.
                Notify("");
                Notify("Icon");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Save is enabled under the same test as Cancel: the working copy differs from the
        /// baseline.
        /// </summary>
        private bool CanShowSaveCommand()
        {
            return CanShowCancelCommand();
        }

        public ICommand SaveCommand
        {
            get
            {
                // The command ignores Save's result; a failed save leaves the changes pending and
                // the command enabled.
                return new RCommand(() =>
                {
                    Save(false);
                }
                , CanShowSaveCommand);
            }
        }

        /// <summary>
        /// Gets if the policies are equal
        /// </summary>
        /// <param name="rule1">Rule 1</param>
        /// <param name="rule2">Rule 2</param>
        /// <returns>Returns true/false</returns>
        public static bool AttrPolicyEqual(AttributePolicyHolder rule1, AttributePolicyHolder rule2)
        {
            // Both holders are serialized with ObjectCopier and the strings are compared
            // ordinally. A reorder, a renamed section or a changed flag therefore counts as a
            // difference, while anything the serialized form leaves out does not.
            var s1 = ObjectCopier.Serialize<AttributePolicyHolder>(rule1);
            var s2 = ObjectCopier.Serialize<AttributePolicyHolder>(rule2);
            return (string.Compare(s1, s2, StringComparison.Ordinal)) == 0;
        }

        public bool CanShowCancelCommand()
        {
            // True means unsaved changes exist; both the Save and Cancel commands use this test.
            return !AttrPolicyEqual(_polices, _initPolicies);
        }
        /// <summary>
        /// Cancel Command
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                // A new command is built on each read, with Cancel as the action and the
                // pending-change test as its enabled state.
                return new RCommand(Cancel, CanShowCancelCommand);
            }
        }

        /// <summary>
        /// Cancels the info
        /// </summary>
        private void Cancel()
        {
            // The working copy becomes a clone of the baseline, so later edits do not alter the
            // baseline. FillItems then rebuilds the rows and, with nothing pending, takes the
            // baseline again after its repairs.
            _polices = _initPolicies.Clone();
            FillItems();
            Notify("");
        }
        /// <summary>
        /// Returns the path to the icon
        /// </summary>
        /// <returns>Returns the path to the icon</returns>
        public override string GetIconName()
        {
            return "AttrProperty";
        }
        /// <summary>
        /// Gets the path to the icon
        /// </summary>
        /// <returns>Returns the path to the icon</returns>
        public override string GetBigIconName()
        {
            return "AttrPropertyBig";
        }

        /// <summary>
        /// Gets or sets if we should scroll to the last selected item
        /// </summary>
        public bool IsScrollToLastItem
        {
            get
            {
                return _isScrollToLastItem;
            }
            set
            {
                // The flag is published at once through an all-properties notification.
                _isScrollToLastItem = value;
                Notify("");
                // Example: set to true at 0 s and again at 1.5 s. The first delay ends at 2 s and
                // clears the flag half a second before the second delay does.
                if (value)
                {
                    // reset after 2 seconds
                    Task.Delay(2000)
                        .ContinueWith(_ =>
                        {
                            // Runs in the continuation after the delay and clears the flag without
                            // checking whether it was set again meanwhile.
                            _isScrollToLastItem = false;
                            Notify("");
                        });
                }
            }
        }

        /// <summary>
        /// Update UI
        /// </summary>
        public void Update()
        {
            // Each read of SaveCommand and CancelCommand builds a new command, so notifying them
            // lets bindings pick up commands whose enabled state is evaluated again.
            Notify(nameof(SaveCommand));
            Notify(nameof(CancelCommand));
            Notify("");
            if (_policiesView != null)
                _policiesView.Refresh();
        }

        /// <summary>
        /// Gets and updates the search mode.
        /// </summary>
        public AttributePolicySearchEnum SearchMode
        {
            get
            {
                return _searchMode;
            }
            set
            {
                // Changing the mode re-runs Filter on every row with the current text.
                _searchMode = value;
                Notify(nameof(SearchMode));
                if (_policiesView != null)
                    _policiesView.Refresh();
            }
        }
        /// <summary>
        /// Gets the list of search modes
        /// </summary>
        public ObservableCollection<KeyValuePair<string, AttributePolicySearchEnum>> SearchModesList
        {
            get
            {
                // A new list is built on each read; the strings are display labels and the values
                // are the modes Filter switches on.
                return new ObservableCollection<KeyValuePair<string, AttributePolicySearchEnum>>
                {
                    { new KeyValuePair<string, AttributePolicySearchEnum>("Name", AttributePolicySearchEnum.Name) },
                    { new KeyValuePair<string, AttributePolicySearchEnum>("Property ID", AttributePolicySearchEnum.Property) },
                    { new KeyValuePair<string, AttributePolicySearchEnum>("Rule or Value", AttributePolicySearchEnum.RuleorValue) },
                    { new KeyValuePair<string, AttributePolicySearchEnum>("Admin Unit", AttributePolicySearchEnum.AdminUnit) },
                    { new KeyValuePair<string, AttributePolicySearchEnum>("Web Query", AttributePolicySearchEnum.WebQuery) },
                    { new KeyValuePair<string, AttributePolicySearchEnum>("Web Action", AttributePolicySearchEnum.WebAction) },
                    { new KeyValuePair<string, AttributePolicySearchEnum>("Trustee", AttributePolicySearchEnum.Trustee) },
                };
            }
        }

        /// <summary>
        /// The filter
        /// </summary>
        /// <param name="item">The item to filter</param>
        /// <returns>Returns true/flase</returns>
        private bool Filter(object item)
        {
            // A blank filter shows every row, whatever the mode.
            if (String.IsNullOrWhiteSpace(FilterStringSections))
            {
                return true;
            }

            PSAttrPolicyItem expressRuleItem = (PSAttrPolicyItem)item;
            if (expressRuleItem == null)
            {
                return false;
            }

            bool showResult = false;

            // The helper is taken from the row or built on demand; only the web query and web
            // action branches use it, to resolve names.
            var polhelper = expressRuleItem.PolHelper ?? expressRuleItem.GetPolicyHelper();

            if (SearchMode == AttributePolicySearchEnum.Name)
            {
                // Case-insensitive substring match in the current culture; for example, "sal"
                // matches "Sales".
                showResult = expressRuleItem.Name.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
            }
            else if (SearchMode == AttributePolicySearchEnum.WebQuery)
            {
                if (expressRuleItem.AttrPolicyDef != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var def in expressRuleItem.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        // The exact text "All Web Queries", in any case, matches only definitions
                        // with AllWebQueries set. Other text is searched in each non-empty query
                        // id's string form and in the name GetWebRuleName returns for it.
                        if (string.Compare(FilterStringSections, "All Web Queries", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (def.AllWebQueries)
                            {
                                showResult = true;
                            }
                        }
                        else
                        {
                            if (!def.AllWebQueries && def.WebQueries != null && def.WebQueries.Count > 0)
                            {
                                string tmpStr;
                                showResult = def.WebQueries.Any(x => x != Guid.Empty && (x.ToString().IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1 ||
                                            polhelper.GetWebRuleName(x, true, out tmpStr).IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1));
                            }
                        }
                        // The first matching definition ends the loop, so a later definition
                        // cannot reset the result to false.
                        if (showResult)
                            break;
                    }
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.WebAction)
            {
                if (expressRuleItem.AttrPolicyDef != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var def in expressRuleItem.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        // Same scheme as web queries, with "All Actions" matching definitions that
                        // have AllActions set and other text searched in action ids and their
                        // resolved names.
                        if (string.Compare(FilterStringSections, "All Actions", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (def.AllActions)
                            {
                                showResult = true;
                            }
                        }
                        else
                        {
                            if (!def.AllActions && def.Actions != null && def.Actions.Count > 0)
                            {
                                string tmpStr;
                                showResult = def.Actions.Any(x => x != Guid.Empty && (x.ToString().IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1 || polhelper.GetWebRuleName(x, true, out tmpStr).IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1));
                            }
                        }
                        if (showResult)
                            break;
                    }
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.AdminUnit)
            {
                if (expressRuleItem.AttrPolicyDef != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var def in expressRuleItem.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        // "All Admin Units" matches definitions with AllAdminUnits set; other text
                        // is a substring search in the listed admin unit names, skipping null
                        // entries.
                        if (string.Compare(FilterStringSections, "All Admin Units", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (def.AllAdminUnits)
                            {
                                showResult = true;
                            }
                        }
                        else
                        {
                            if (!def.AllAdminUnits && def.AdminUnit != null && def.AdminUnit.Count > 0)
                            {
                                showResult = def.AdminUnit.Any(x => x != null && x.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1);
                            }
                        }
                        if (showResult)
                            break;
                    }
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.Trustee)
            {
                // Trustees are searched only when the section's trustee rule is switched on, by
                // matching the text in the display names of the rule's objects.
                if (expressRuleItem.AttrPolicyDef != null && expressRuleItem.AttrPolicyDef.UseTrusteesRule && expressRuleItem.AttrPolicyDef.TrusteesRule != null &&
                expressRuleItem.AttrPolicyDef.TrusteesRule.Objects != null && expressRuleItem.AttrPolicyDef.TrusteesRule.Objects.Count > 0)
                {
                    showResult = expressRuleItem.AttrPolicyDef.TrusteesRule.Objects.Any(o => o.DisplayName != null && o.DisplayName.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1);
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.Property)
            {
                if (expressRuleItem.AttrPolicyDef != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var def in expressRuleItem.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        if (def.AttributesInfo != null && def.AttributesInfo.Count > 0)
                        {
                            // Matches the text anywhere in a PropertyId; the first definition with
                            // a match ends the search.
                            showResult = def.AttributesInfo.Any(x => x.PropertyId != null && x.PropertyId.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1);
                            if (showResult)
                                break;
                        }
                    }
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.RuleorValue)
            {
                if (expressRuleItem.AttrPolicyDef != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition != null && expressRuleItem.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var def in expressRuleItem.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        if (def.AttributesInfo != null && def.AttributesInfo.Count > 0)
                        {
                            foreach (var att in def.AttributesInfo)
                            {
                                if (att.PolicyDetails != null)
                                {
                                    if (!string.IsNullOrWhiteSpace(att.PolicyDetails.Generation))
                                    {
                                        // The generation string is parsed only when it contains
                                        // the generation rule tag text; a match is a Property
                                        // token whose name contains the filter text.
                                        if (att.PolicyDetails.Generation.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) !=
                                            -1 ||
                                            att.PolicyDetails.Generation.IndexOf("<GenerationExpresionRule/>",
                                                StringComparison.Ordinal) != -1)
                                        {
                                            // Parse failures are swallowed, and the search falls
                                            // through to the value check below.
                                            try
                                            {
                                                var tmpVal = GenerationExpresionRule.FromXml(att.PolicyDetails.Generation);
                                                if (tmpVal != null && tmpVal.Tokens != null && tmpVal.Tokens.Count > 0)
                                                {
                                                    showResult = tmpVal.Tokens.Any(pt => pt.Type == TokenType.Property &&
                                                          !string.IsNullOrWhiteSpace(pt.Property) && pt.Property.IndexOf(FilterStringSections, 0,
                                                          StringComparison.CurrentCultureIgnoreCase) != -1);
                                                }
                                            }
                                            catch
                                            {
                                                // ignored
                                            }
                                        }
                                    }
                                    if (showResult)
                                        break;
                                    // Otherwise the text is looked for in the default value and in
                                    // the possible values; for example, "us" matches possible
                                    // values "US;UK".
                                    showResult = (
                                        (!string.IsNullOrWhiteSpace(att.PolicyDetails.DefaultValue) && att.PolicyDetails.DefaultValue.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1) ||
                                        (!string.IsNullOrWhiteSpace(att.PolicyDetails.PossibleValues) && att.PolicyDetails.PossibleValues.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1)
                                        );
                                    if (showResult)
                                        break;
                                }
                            }
                        }
                        if (showResult)
                            break;
                    }
                }
            }
            // False when the mode has no branch here or nothing matched.
            return showResult;
        }

        /// <summary>
        /// Gets and updates the full text filter
        /// </summary>
        public string FilterStringSections
        {
            get
            {
                return _filterStringSections;
            }
            set
            {
                // The all-properties notification lets bindings re-check the move conditions,
                // which depend on this text, and the refresh re-runs Filter on every row.
                _filterStringSections = value;
                Notify("");
                if (_policiesView != null)
                    _policiesView.Refresh();

            }
        }

        /// <summary>
        /// Starts empty, so every row is shown until text is entered.
        /// </summary>
        private string _filterStringSections = string.Empty;

        /// <summary>
        /// Forwards to the container's own Notify; each row receives this container and can raise
        /// change notifications on it through the interface.
        /// </summary>
        void IMembershipTusteeParent.Notify(string property)
        {
            Notify(property);
        }
    }
}
