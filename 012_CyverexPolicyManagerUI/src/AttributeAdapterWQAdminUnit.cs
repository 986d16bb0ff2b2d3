/*
 * Manages the attribute policy sections shown for one web-query admin unit: it loads a working set
 * from the tree's WebAttributePolicyContrainer node, keeps a baseline to detect unsaved edits, and
 * saves the working set back through the communication manager. Each section in the holder's
 * AttributePolies list is mirrored by one PSAttrPolicyItem in MembershipsRules, and add, copy,
 * remove and move operations change both lists so that the same section sits at the same position
 * in each. The WPF view over MembershipsRules is filtered first by admin-unit scope and then by
 * the search text in the chosen SearchMode. FillPolicy must run before the commands do anything,
 * because until then the working holder is null.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Class for controlling the Webquery waorking adminunit
    /// </summary>
    public class AttributeAdapterWQAdminUnit : LeftTreeItem, IMembershipTusteeParent
    {
        #region private members
        /// <summary>
        /// Owning admin unit; supplies the admin-unit name used by the filter, window handles for
        /// dialogs, and the Save/Cancel commands that are re-notified after edits.
        /// </summary>
        private WQAdminUnit _parent;
        /// <summary>
        /// Working holder that edits change; its AttributePolies list is kept aligned by position
        /// with MembershipsRules.
        /// </summary>
        private AttributePolicyHolder _polices;
        /// <summary>
        /// Baseline taken after loading and after each successful save; IsChanged compares the
        /// working holder against it.
        /// </summary>
        private AttributePolicyHolder _initPolices;
        /// <summary>
        /// UI items, one per section of the working holder, in the same order as AttributePolies.
        /// </summary>
        private MTObservableCollection<PSAttrPolicyItem> _listMembershipsRules = new MTObservableCollection<PSAttrPolicyItem>();
        /// <summary>
        /// Cached default view; it stays null until PoliciesView is first read, which is why
        /// refreshes use the null-conditional call.
        /// </summary>
        private ICollectionView _policiesView;
        /// <summary>
        /// Backing field that the setter clears again after a delay; the timed reset writes this
        /// field directly rather than going through the setter.
        /// </summary>
        private bool _isScrollToLastItem;
        /// <summary>
        /// Starts empty, so every item that passes the admin-unit check is shown until text is
        /// typed.
        /// </summary>
        private string _filterStringSections = string.Empty;
        private AttributePolicySearchEnum _searchMode;
        #endregion

        /// <summary>
        /// Command for collapsing all sections
        /// </summary>
        public ICommand CollapseAll
        {
            get
            {
                // Collapses sections only when more than one exists, so a single section (which
                // FillPolicy expands) stays open.
                return new RCommand(() =>
                {
                    if (MembershipsRules != null && MembershipsRules.Count > 1)
                    {
                        foreach (var item in MembershipsRules)
                        {
                            item.IsExpandedSection = false;
                        }
                    }
                }, () => { return true; });
            }
        }

        /// <summary>
        /// Raises change notifications on the parent for its SaveCommand and CancelCommand so their
        /// enabled state is re-read; unlike Update, it does not notify this object or refresh the
        /// view.
        /// </summary>
        public void UpdateSaveCommand()
        {
            if (_parent != null)
            {
                _parent.Notify(nameof(_parent.SaveCommand));
                _parent.Notify(nameof(_parent.CancelCommand));
            }
        }

        /// <summary>
        /// The choosen attri policy
        /// </summary>
        public AttributePolicyHolder AttributePolicy
        {
            get
            {
                return _polices;
            }
        }

        /// <summary>
        /// Class contructor
        /// </summary>
        /// <param name="parent"></param>
        public AttributeAdapterWQAdminUnit(WQAdminUnit parent)
        {
            this._parent = parent;
            ParentVM = parent.ParentVM;
        }

        public bool WasInit { get; set; }

        /// <summary>
        /// Returns false when nothing has been loaded yet (either holder null); otherwise the
        /// holders are compared with AttrPolicyEqual, so only a real content difference counts as
        /// changed.
        /// </summary>
        public bool IsChanged()
        {
            if (_polices == null || _initPolices == null)
                return false;
            return !WebAttributePolicyContrainer.AttrPolicyEqual(_polices, _initPolices);
        }

        /// <summary>
        /// Command for Add tusteerule
        /// </summary>
        public ICommand AddTrusteeRuleCommand
        {
            get
            {
                return new RCommand(() =>
                    {
                        // Without a loaded working holder the command does nothing.
                        if (_polices == null)
                            return;

                        if (_polices.AttributePolies == null)
                            _polices.AttributePolies = new List<AttributePolicySectionData>();

                        var itsGuid = Guid.NewGuid();
                        // The trustee rule and the section share one new Guid; Order equals the
                        // current count, so with three sections the new rule gets 3 and ranks
                        // after them.
                        var newGmr = new GroupMembershipRule { Type = MembershipTypenum.IsTrustee, Id = itsGuid, Order = MembershipsRules.Count, Objects = new List<ObjectIdentity>(), RuleQueryCommands = new List<CmdLetCommand>() };

                        var newPolItem = new AttributePolicySectionData
                        {
                            Id = itsGuid,
                            TrusteesRule = newGmr,
                            UseTrusteesRule = false,
                            Name = string.Empty,
                            IsDisabled = false,
                            AttributePolicyDefinition = new List<AttributePolicyDefinition>()
                        };

                        // A null admin-unit name becomes an empty string for the pre-seeded scope
                        // below.
                        var adminUnit = _parent.AdminUnitName ?? string.Empty;

                        var dlg = new ActionsScopeSelectionDlg();
                        // The dialog opens with a definition scoped to this admin unit only, with
                        // no web queries or actions, and in security-scopes mode.
                        ActionsScopeSelectionViewModel vm = new ActionsScopeSelectionViewModel(RootNode.GetPolicyHelper(false), this._parent.ParentVM, dlg, true, new AttributePolicyDefinition { Id = Guid.NewGuid(), AllAdminUnits = false, AdminUnit = new List<string> { adminUnit }, AllWebQueries = false, WebQueries = new List<Guid>(), AllActions = false, Actions = new List<Guid>() })
                        {
                            IsSecurityScopesMode = true
                        };
                        dlg.DataContext = vm;
                        dlg.Owner = _parent.ParentVM.Hwnd;
                        // Only a confirmed dialog adds anything; on cancel the prepared section
                        // and rule are discarded and neither list changes.
                        if (dlg.ShowDialog() == true)
                        {
                            // Set before the item is appended so the view can scroll to the new
                            // last entry; the flag resets itself after two seconds.
                            IsScrollToLastItem = true;
                            AttributePolicyDefinition ddd = vm.GetAttributePolicyDefinition();
                            // The definition from the dialog is given an empty attribute list when
                            // it has none, so it always carries a list.
                            if (ddd.AttributesInfo == null)
                                ddd.AttributesInfo = new List<AttributePolicyInfo>();
                            newPolItem.AttributePolicyDefinition.Add(ddd);
                            // Appending to both AttributePolies and MembershipsRules keeps the two
                            // lists aligned by position.
                            _polices.AttributePolies.Add(newPolItem);
                            MembershipsRules.Add(new PSAttrPolicyItem(newPolItem, this)
                            {
                                Hwnd = _parent.Hwnd,
                                ParentVM = _parent.ParentVM,
                                IsExpandedSection = true
                            });

                            _policiesView?.Refresh();

                            // ShowFilterTag depends on the rule count, which may have just gone
                            // from zero to one.
                            Notify(nameof(ShowFilterTag));

                        }
                    }, () => { return !IsBusy; });
            }
        }

        public MTObservableCollection<PSAttrPolicyItem> MembershipsRules { get { return _listMembershipsRules; } }

        public Visibility ShowFilterTag
        {
            get
            {
                // The filter tag is hidden only when there are no rules at all, regardless of how
                // many the current filter shows.
                if (MembershipsRules.Count <= 0)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public ICollectionView PoliciesView
        {
            get
            {
                // Each read fetches the collection's default view (WPF returns the same view for
                // the same source), reattaches the Filter predicate and caches the view for later
                // refreshes.
                _policiesView = CollectionViewSource.GetDefaultView(MembershipsRules);
                _policiesView.Filter = Filter;
                return _policiesView;
            }
        }
        static List<PSAttrPolicyItem> emptyList = new List<PSAttrPolicyItem>();

        public void RemoveMemberShipRule(Guid id)
        {
            // Nothing is removed unless the user answers Yes.
            if (FlatMessageBoxViewModel.ShowQuestion(_parent.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmRemoveTrusteeRule) != MessageBoxResult.Yes)
                return;

            // The UI item and the matching section are removed by Id from their own lists, which
            // preserves the positional alignment between them.
            for (int i = 0; i < MembershipsRules.Count; i++)
                if (MembershipsRules[i].Id == id)
                {
                    MembershipsRules.RemoveAt(i);
                    break;
                }

            AttributePolicySectionData itm = _polices.AttributePolies.Find((p) => { return p.Id == id; });
            if (itm != null)
                _polices.AttributePolies.Remove(itm);
            // An empty property name is the usual signal that all properties changed, so every
            // binding on this object is re-read.
            Notify(string.Empty);
        }

        public void CopyMemberShipRule(Guid id)
        {
            PSAttrPolicyItem item = null;

            for (int i = 0; i < MembershipsRules.Count; i++)
                if (MembershipsRules[i].Id == id)
                {
                    item = MembershipsRules[i];
                    break;
                }

            // An unknown id or an unloaded holder makes the copy a no-op.
            if (_polices == null || item == null)
                return;

            IsScrollToLastItem = true;

            if (_polices != null && _polices.AttributePolies == null)
                _polices.AttributePolies = new List<AttributePolicySectionData>();

            // The section is cloned with ObjectCopier; the clone then gets fresh ids below so
            // later lookups by Id cannot hit the original.
            AttributePolicySectionData newPolItem = ObjectCopier.Clone<AttributePolicySectionData>(item.AttrPolicyDef);
            newPolItem.Id = Guid.NewGuid();
            // For example, a section named "Sales" is copied as "Sales - Copy".
            newPolItem.Name = $"{item.Name} - Copy";

            if (newPolItem.AttributePolicyDefinition != null && newPolItem.AttributePolicyDefinition.Any())
            {
                // Every definition inside the copy gets its own new Guid as well.
                foreach (var itempol in newPolItem.AttributePolicyDefinition)
                    itempol.Id = Guid.NewGuid();
            }

            if (newPolItem.TrusteesRule != null)
                newPolItem.TrusteesRule.Id = Guid.NewGuid();

            // The copy is appended to the end of both lists, keeping them aligned.
            _polices.AttributePolies.Add(newPolItem);

            MembershipsRules.Add(new PSAttrPolicyItem(newPolItem, this)
            {
                Hwnd = _parent.Hwnd,
                ParentVM = _parent.ParentVM,
                IsExpandedSection = true
            });

            Update();
        }


        public bool IsScrollToLastItem
        {
            get
            {
                return _isScrollToLastItem;
            }
            set
            {
                _isScrollToLastItem = value;
                // Notifies all properties so the view picks up the scroll request.
                Notify(string.Empty);
                if (value)
                    Task.Delay(2000).ContinueWith(_ => { _isScrollToLastItem = false; Notify(string.Empty); });
            }
        }

        /// <summary>
        /// Re-notifies every property of this object, refreshes the filtered view, then re-notifies
        /// the parent's Save and Cancel commands and all of its properties.
        /// </summary>
        public void Update()
        {
            Notify(string.Empty);
            if (_policiesView != null)
                _policiesView.Refresh();
            if (_parent != null)
            {
                _parent.Notify(nameof(_parent.SaveCommand));
                _parent.Notify(nameof(_parent.CancelCommand));

                //force save refresh
                _parent.Notify(String.Empty);
            }
        }

        public AttributePolicySearchEnum SearchMode
        {
            get
            {
                return _searchMode;
            }

            set
            {
                // Changing the mode refreshes the view so Filter is re-run against the current
                // search text.
                this._searchMode = value;
                Notify(nameof(SearchMode));
                _policiesView?.Refresh();
            }
        }

        public ObservableCollection<KeyValuePair<string, AttributePolicySearchEnum>> SearchModesList
        {
            get
            {
                // A new collection is built on every read, pairing each display label with the
                // search mode it selects.
                return new ObservableCollection<KeyValuePair<string, AttributePolicySearchEnum>> {
                    new KeyValuePair<string, AttributePolicySearchEnum>("Name", AttributePolicySearchEnum.Name),
                    new KeyValuePair<string, AttributePolicySearchEnum>("Property ID", AttributePolicySearchEnum.Property),
                    new KeyValuePair<string, AttributePolicySearchEnum>("Rule or Value", AttributePolicySearchEnum.RuleorValue),
                    new KeyValuePair<string, AttributePolicySearchEnum>("Admin Unit", AttributePolicySearchEnum.AdminUnit),
                    new KeyValuePair<string, AttributePolicySearchEnum>("Web Query", AttributePolicySearchEnum.WebQuery),
                    new KeyValuePair<string, AttributePolicySearchEnum>("Web Action", AttributePolicySearchEnum.WebAction),
                    new KeyValuePair<string, AttributePolicySearchEnum>("Trustee", AttributePolicySearchEnum.Trustee),
                };
            }
        }

        /// <summary>
        /// View predicate: an item is shown only if one of its definitions covers this admin unit,
        /// and then, when search text is set, only if the text matches in the field chosen by
        /// SearchMode.
        /// </summary>
        private bool Filter(object item)
        {
            // A null admin-unit name is treated as an empty string for the scope check.
            var adminUnit = _parent.AdminUnitName ?? string.Empty;

            PSAttrPolicyItem azi = (PSAttrPolicyItem)item;

            if (azi == null)
                return false;

            // Passes when at least one definition covers all admin units or lists this unit's
            // name. Example: with unit "HR", a definition listing "HR" and "IT" passes, while one
            // listing only "IT" without AllAdminUnits hides the item.
            bool exs = azi.AttrPolicyDefs != null && azi.AttrPolicyDefs.Count > 0 && azi.AttrPolicyDefs != null && azi.AttrPolicyDefs.Count > 0 && azi.AttrPolicyDefs.ToList().Find(z => z.Def.AllAdminUnits || (!z.Def.AllAdminUnits && z.Def.AdminUnit != null && z.Def.AdminUnit.Contains(adminUnit))) != null;

            if (!exs)
                return false;

            // Blank or whitespace search text shows every in-scope item.
            if (string.IsNullOrWhiteSpace(FilterStringSections))
                return true;

            // The helper is used to resolve web query and action ids to names; the item's cached
            // helper is preferred.
            var polhelper = azi.PolHelper ?? azi.GetPolicyHelper();

            bool res = false;
            // Name search is a case-insensitive substring match in the current culture, so "sal"
            // matches "Sales".
            if (SearchMode == AttributePolicySearchEnum.Name)
            {
                res = azi.Name.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
            }
            else if (SearchMode == AttributePolicySearchEnum.WebQuery)
            {
                if (azi.AttrPolicyDef != null && azi.AttrPolicyDef.AttributePolicyDefinition != null && azi.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var p in azi.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        // Typing the exact phrase "All Web Queries" (any case) matches definitions
                        // that cover all web queries instead of searching ids.
                        if (string.Compare(FilterStringSections, "All Web Queries", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (p.AllWebQueries)
                                res = true;
                        }
                        else
                        if (!p.AllWebQueries && p.WebQueries != null && p.WebQueries.Count > 0)
                        {
                            string tmpStr;
                            // A query matches when either its Guid text or its resolved name
                            // contains the search text; empty Guids are skipped. The result is
                            // overwritten per definition, so the loop stops at the first match.
                            res = p.WebQueries.Any(x => x != Guid.Empty && ((x.ToString().IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1) || (polhelper.GetWebRuleName(x, true, out tmpStr).IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1)));
                        }

                        if (res)
                            break;
                    }
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.WebAction)
            {
                if (azi.AttrPolicyDef != null && azi.AttrPolicyDef.AttributePolicyDefinition != null && azi.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var p in azi.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        // The phrase "All Actions" matches definitions covering all actions;
                        // otherwise action ids and resolved names are searched the same way as web
                        // queries.
                        if (string.Compare(FilterStringSections, "All Actions", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (p.AllActions)
                                res = true;
                        }
                        else
                        if (!p.AllActions && p.Actions != null && p.Actions.Count > 0)
                        {
                            string tmpStr;
                            res = p.Actions.Any(x => x != Guid.Empty && ((x.ToString().IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1) || (polhelper.GetWebRuleName(x, true, out tmpStr).IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1)));
                        }
                        if (res)
                            break;
                    }
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.AdminUnit)
            {
                if (azi.AttrPolicyDef != null && azi.AttrPolicyDef.AttributePolicyDefinition != null && azi.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var p in azi.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        // The phrase "All Admin Units" matches definitions covering all units;
                        // other text is matched against the listed unit names, skipping null
                        // entries.
                        if (string.Compare(FilterStringSections, "All Admin Units", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (p.AllAdminUnits)
                                res = true;
                        }
                        else
                         if (!p.AllAdminUnits && p.AdminUnit != null && p.AdminUnit.Count > 0)
                        {
                            res = p.AdminUnit.Any(x => x != null && (x.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1));
                        }

                        if (res)
                            break;
                    }
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.Trustee)
            {
                // Trustee search considers a section only when its trustee rule is in use and has
                // objects; it matches on object display names.
                if (azi.AttrPolicyDef != null && azi.AttrPolicyDef.UseTrusteesRule && azi.AttrPolicyDef.TrusteesRule != null && azi.AttrPolicyDef.TrusteesRule.Objects != null && azi.AttrPolicyDef.TrusteesRule.Objects.Count > 0)
                {
                    res = azi.AttrPolicyDef.TrusteesRule.Objects.Any(o => o.DisplayName != null && (o.DisplayName.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1));
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.Property)
            {
                if (azi.AttrPolicyDef != null && azi.AttrPolicyDef.AttributePolicyDefinition != null && azi.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var p in azi.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        if (p.AttributesInfo != null && p.AttributesInfo.Count > 0)
                        {
                            // Property search matches the text inside each attribute's PropertyId;
                            // null ids are skipped.
                            res = p.AttributesInfo.Any(x => x.PropertyId != null && (x.PropertyId.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1));
                        }
                        if (res)
                            break;
                    }
                }
            }
            else if (SearchMode == AttributePolicySearchEnum.RuleorValue)
            {
                if (azi.AttrPolicyDef != null && azi.AttrPolicyDef.AttributePolicyDefinition != null && azi.AttrPolicyDef.AttributePolicyDefinition.Count > 0)
                {
                    foreach (var p in azi.AttrPolicyDef.AttributePolicyDefinition)
                    {
                        if (p.AttributesInfo != null && p.AttributesInfo.Count > 0)
                        {
                            foreach (var ap in p.AttributesInfo)
                            {
                                if (ap.PolicyDetails != null)
                                {
                                    if (!String.IsNullOrWhiteSpace(ap.PolicyDetails.Generation))
                                    {
                                        // The generation text is parsed only when it contains the
                                        // GenerationExpresionRule element marker, so other
                                        // generation text is not parsed as a rule.
                                        if (ap.PolicyDetails.Generation.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || ap.PolicyDetails.Generation.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1 /*IsGenerationTab*/ )
                                        {
                                            try
                                            {
                                                // A parse failure is swallowed by the empty catch,
                                                // leaving res false so the default and possible
                                                // values below are still checked.
                                                Cyverex.PolicyManager.Common.GenerationExpresion.GenerationExpresionRule generationRuleToken = Cyverex.PolicyManager.Common.GenerationExpresion.GenerationExpresionRule.FromXml(ap.PolicyDetails.Generation);
                                                if (generationRuleToken != null && generationRuleToken.Tokens != null && generationRuleToken.Tokens.Count > 0)
                                                {
                                                    // Among parsed tokens, only those of Property type
                                                    // are compared with the search text.
                                                    res = generationRuleToken.Tokens.Any(pt => pt.Type == Cyverex.PolicyManager.Common.GenerationExpresion.TokenType.Property && !string.IsNullOrWhiteSpace(pt.Property) && (pt.Property.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1));
                                                }
                                            }
                                            catch
                                            {

                                            }
                                        }
                                    }
                                    if (res)
                                        break;

                                    // When the generation rule does not match, the default value
                                    // and the possible-values text are each searched
                                    // case-insensitively.
                                    res = (!string.IsNullOrWhiteSpace(ap.PolicyDetails.DefaultValue) && (ap.PolicyDetails.DefaultValue.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1 /*DefaultValue*/ )) ||
                                          (!string.IsNullOrWhiteSpace(ap.PolicyDetails.PossibleValues) && (ap.PolicyDetails.PossibleValues.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1)) /*PossibleValue*/;

                                    if (res)
                                        break;
                                }
                            }
                        }
                        if (res)
                            break;
                    }
                }
            }

            return res;
        }

        public string FilterStringSections
        {
            get
            {
                return _filterStringSections;
            }
            set
            {
                _filterStringSections = value;
                // Setting the text notifies all properties and refreshes the view so Filter runs
                // with the new text.
                Notify(string.Empty);
                _policiesView?.Refresh();
            }
        }
        public string GetTargetExtension()
        {
            // Returns a fixed string regardless of state.
            return "PM.Ext.AD,Office365Ext";
        }

        /// <summary>
        /// Gets the index of an item in the collection
        /// </summary>
        /// <param name="id">The id of the item</param>
        private int GetCollectionIndex(Guid id)
        {
            // Returns -1 when no item has the id; the moves use it to find the position of the
            // visible neighbour in the full collection.
            int res = -1;
            for (int i = 0; i < MembershipsRules.Count; i++)
                if (MembershipsRules[i].Id == id)
                {
                    res = i;
                    break;
                }
            return res;
        }


        /// <summary>
        /// Move up (change the ordering)
        /// </summary>
        /// <param name="id">The id of the item to move</param>
        public void MoveUpMemberShipRule(Guid id)
        {
            // Moves work on the filtered list, so an item swaps with the previous visible item and
            // skips any hidden ones between them.
            var items = GetFilteredSource();

            //at least 2 items are needet for move
            if (items == null || items.Count < 2)
                return;
            // The first visible item cannot move up.
            if (items[0].Id == id)
                return;

            int filteredIndex = -1;
            int indexInCollection = -1;

            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].Id == id)
                {
                    filteredIndex = i;
                    break;
                }
            }

            for (int i = 0; i < MembershipsRules.Count; i++)
                if (MembershipsRules[i].Id == id)
                {
                    indexInCollection = i;
                    break;
                }

            // An id that is not visible under the current filter is ignored.
            if (filteredIndex == -1)
            {
                return;
            }

            var newFilteredIndex = filteredIndex - 1;
            if (newFilteredIndex < 0 || indexInCollection - 1 < 0)
                return;

            // Example: rules A, B, C with B hidden; moving C up finds A as its visible neighbour
            // at collection index 0, with C at index 2.
            PSAttrPolicyItem item = items[newFilteredIndex];

            int itemInvertedIndex = GetCollectionIndex(item.Id);

            // The swap exchanges the two positions directly, so in the example the order becomes
            // C, B, A, and the hidden B keeps its place.
            var tmpTop = MembershipsRules[itemInvertedIndex];
            MembershipsRules[itemInvertedIndex] = MembershipsRules[indexInCollection];
            MembershipsRules[indexInCollection] = tmpTop;

            // The same two positions are swapped in AttributePolies, which relies on the two lists
            // being aligned by position.
            var tmpTopPol = _polices.AttributePolies[itemInvertedIndex];
            _polices.AttributePolies[itemInvertedIndex] = _polices.AttributePolies[indexInCollection];
            _polices.AttributePolies[indexInCollection] = tmpTopPol;

            Update();
            _policiesView?.Refresh();
        }

        /// <summary>
        /// Move down (change the ordering)
        /// </summary>
        /// <param name="id">The id of the item to move</param>
        public void MoveDownMemberShipRule(Guid id)
        {
            // Mirror of the move-up logic, using the next visible item instead of the previous
            // one.
            var items = GetFilteredSource();

            //at least 2 items are needet for move
            if (items == null || items.Count < 2)
                return;
            // The last visible item cannot move down.
            if (items[items.Count - 1].Id == id)
                return;

            int filteredIndex = -1;
            int indexInCollection = -1;

            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].Id == id)
                {
                    filteredIndex = i;
                    break;
                }
            }

            for (int i = 0; i < MembershipsRules.Count; i++)
                if (MembershipsRules[i].Id == id)
                {
                    indexInCollection = i;
                    break;
                }

            if (filteredIndex == -1)
            {
                return;
            }

            var newFilteredIndex = filteredIndex + 1;
            // Stops if there is no next visible item or the item is already at the end of the full
            // collection.
            if (newFilteredIndex > (items.Count - 1) || indexInCollection + 1 > MembershipsRules.Count - 1)
            {
                return;
            }

            // Example: rules A, B, C with B hidden; moving A down pairs it with C, and swapping
            // indices 0 and 2 gives C, B, A.
            PSAttrPolicyItem item = items[newFilteredIndex];

            int itemInvertedIndex = GetCollectionIndex(item.Id);

            var tmpTop = MembershipsRules[itemInvertedIndex];
            MembershipsRules[itemInvertedIndex] = MembershipsRules[indexInCollection];
            MembershipsRules[indexInCollection] = tmpTop;

            // The sections are swapped at the same positions so that saved order matches displayed
            // order.
            var tmpTopPol = _polices.AttributePolies[itemInvertedIndex];
            _polices.AttributePolies[itemInvertedIndex] = _polices.AttributePolies[indexInCollection];
            _polices.AttributePolies[indexInCollection] = tmpTopPol;

            Update();
            _policiesView?.Refresh();
        }

        List<PSAttrPolicyItem> GetFilteredSource()
        {
            List<PSAttrPolicyItem> items = new List<PSAttrPolicyItem>();
            // Applies Filter to every item in collection order, giving the visible list
            // independently of the WPF view.
            foreach (PSAttrPolicyItem azi in Enumerable.Where<PSAttrPolicyItem>(MembershipsRules, o => Filter(o)).ToList())
            {
                items.Add(azi);
            }
            return items;
        }


        /// <summary>
        /// Can move up (change the ordering)
        /// </summary>
        /// <param name="id">The id of the item to move</param>
        public bool CanMoveUpMemberShipRule(Guid id)
        {
            //If are filtered with previous priority are not aceptable conditions
            if (MembershipsRules != null)
            {
                // Returns false when fewer than two items are visible or the item is the first
                // visible one.
                var items = GetFilteredSource();
                if (items == null || items.Count < 2)
                    return false;

                if (items[0].Id == id)
                    return false;

                return true;
            }
            return false;
        }
        /// <summary>
        /// Can move down (change the ordering)
        /// </summary>
        /// <param name="id">The id of the item to move</param>
        public bool CanMoveDownMemberShipRule(Guid id)
        {
            //If are filtered with previous priority are not aceptable conditions
            if (MembershipsRules != null)
            {
                // Returns false when fewer than two items are visible or the item is the last
                // visible one.
                var items = GetFilteredSource();
                if (items == null || items.Count < 2)
                    return false;

                if (items[items.Count - 1].Id == id)
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Always true for this adapter.
        /// </summary>
        public bool IsTrusteeWorkingMode => true;


        public void FillPolicy()
        {
            // Marks the adapter as loaded and clears existing items before rebuilding them.
            WasInit = true;
            MembershipsRules.Clear();

            // The working set comes from the tree's web attribute policy container; if no such
            // node exists, the rules stay empty and the holders keep their previous values.
            var webPolicyContrainer = RootNode.FindNode(RootNode.GetRootNode().Children, typeof(WebAttributePolicyContrainer)) as WebAttributePolicyContrainer;

            if (webPolicyContrainer != null)
            {
                // Edits act on the holder returned by the container's Copy, and the container is
                // only reset from it after a successful save.
                _polices = webPolicyContrainer.AttributePolicy.Copy();


                if (_polices != null && _polices.AttributePolies != null)
                {
                    foreach (var itm in _polices.AttributePolies)
                    {
                        // Sections without a trustee rule get an empty one, and any other rule
                        // type is forced to IsTrustee. The baseline is copied after these repairs,
                        // so a section loaded with such data does not show as changed.
                        if (itm.TrusteesRule == null)
                            itm.TrusteesRule = new GroupMembershipRule { Type = MembershipTypenum.IsTrustee, Id = Guid.NewGuid(), Order = MembershipsRules.Count, Objects = new List<ObjectIdentity>(), RuleQueryCommands = new List<CmdLetCommand>() };

                        if (itm.TrusteesRule.Type != MembershipTypenum.IsTrustee)
                            itm.TrusteesRule.Type = MembershipTypenum.IsTrustee;

                        // A section starts expanded only when it is the sole section.
                        _listMembershipsRules.Add(new PSAttrPolicyItem(itm, this) { Hwnd = _parent.Hwnd, ParentVM = _parent.ParentVM, IsExpandedSection = _polices.AttributePolies.Count == 1 });
                    }
                }
                // Taking the baseline here, after the repairs above, makes IsChanged false right
                // after loading.
                _initPolices = _polices.Copy();

                // Loading resets the search mode to Name; the search text is left as it was.
                SearchMode = AttributePolicySearchEnum.Name;
                Update();
                _policiesView?.Refresh();
            }
        }

        /// <summary>
        /// Save changes to the selected policy folder
        /// </summary>
        public void SaveChanges()
        {
            try
            {
                // The baseline and container are updated only when the save call reports success;
                // on false nothing changes and IsChanged stays true.
                if (ParentVM.CommunicationManager.SaveAttributePolicyInfo(_polices))
                {
                    // The new baseline is a clone, so later edits to the working holder show up as
                    // changes again.
                    _initPolices = ObjectCopier.Clone<AttributePolicyHolder>(_polices);
                    var webPolicyContrainer = RootNode.FindNode(RootNode.GetRootNode().Children, typeof(WebAttributePolicyContrainer)) as WebAttributePolicyContrainer;
                    // The container node is reset with the saved holder when it can be found.
                    webPolicyContrainer?.Reset(_polices);
                }

            }
            catch (Exception ex)
            {
                // Exceptions from saving are reported in an error box, and the baseline is kept as
                // it was.
                FlatMessageBoxViewModel.Show(_parent.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
            }
        }

        public ICommand GoPolicies
        {
            get
            {
                return new RCommand(() =>
                {
                    // Navigates the tree to the web attribute policy container node.
                    RootNode.GetRootNode().Go(typeof(WebAttributePolicyContrainer));
                }, () =>
                {
                    // Enabled only when neither this item nor the parent view model is busy and
                    // the parent view model exists.
                    return !IsBusy && ParentVM != null && !ParentVM.IsBusy;
                });
            }
        }

        void IMembershipTusteeParent.Notify(string property)
        {
            // Explicit interface implementation that forwards to the inherited Notify, so section
            // items can raise property changes on this adapter.
            Notify(property);
        }
    }
}
