/*
 * Builds a check-box tree model for choosing rules and groups. CreateItems turns a BusinessRules
 * hierarchy (root, categories, rules) and an optional GroupsRules hierarchy into trees of
 * RulesCheckViewModel2 nodes. Rules are filtered by extension, rule type and a hide list, and can
 * be pre-checked from a select list. Initialize then links every node to its parent. After that,
 * IsChecked changes flow down to all descendants and up as true, false or null (mixed).
 * CreateItems relies on that order: nodes are built and pre-checked first, then linked, then their
 * check states are reconciled.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// One node of the tree: root, category container or rule, with a tri-state check value that
    /// stays consistent with its children.
    /// </summary>
    public class RulesCheckViewModel2 : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by Initialize; it stays null for roots and for any node built but never linked,
        /// so changes on those do not bubble up.
        /// </summary>
        RulesCheckViewModel2 _parent;
        public TreeItemType ItemType { get; set; }
        public Guid RuleId { get; set; }

        /// <summary>
        /// Returns the business-rules root, followed by the groups root when groupRules is not
        /// null; hideNodesIds and selectNodesIds are matched against BaseRule.RuleId of
        /// RetentionPolicy items only.
        /// </summary>
        public static List<RulesCheckViewModel2> CreateItems(BusinessRules businessRules, GroupsRules groupRules, string webFilterExtension, List<Guid> hideNodesIds = null, List<Guid> selectNodesIds = null)
        {
            var showReusableRules = businessRules.ShowReusableMode;
            var rootChildCategoryItems = new List<RulesCheckViewModel2>();

            if (businessRules.Children != null && businessRules.Children.Count > 0)
            {
                foreach (var item in businessRules.Children)
                {
                    var subChildRules = new List<RulesCheckViewModel2>();

                    if (item.Children != null && item.Children.Count > 0)
                    {
                        foreach (var subItem in item.Children)
                        {
                            // With a non-blank webFilterExtension, a rule passes only if its
                            // SourceExtId matches case-insensitively and its type is Upload; label
                            // containers always pass.
                            var subChildRule = new RulesCheckViewModel2(subItem.ItemName, subItem.ItemDescription, subItem is BusinessRulesLabelContrainer ? TreeItemType.Container : TreeItemType.BRule);
                            //if user is not admin and current extentionid not match chosen extensionid, don't display node
                            if (string.IsNullOrWhiteSpace(webFilterExtension)
                                || subItem is BusinessRulesLabelContrainer
                                || (string.Compare(((RetentionPolicy)subItem).BaseRule.SourceExtId, webFilterExtension, StringComparison.OrdinalIgnoreCase) == 0
                                    && ((RetentionPolicy)subItem).BaseRule.Type == RuleTypeHandleEnum.Upload))
                            {
                                // A null hide list hides nothing, and non-rule items can never be
                                // hidden.
                                if (hideNodesIds == null || !(subItem is RetentionPolicy) || !hideNodesIds.Contains(((RetentionPolicy)subItem).BaseRule.RuleId))
                                {
                                    // if selectNodesIds is not empty or is not null, setup default value

                                    if (selectNodesIds != null && subItem is RetentionPolicy && selectNodesIds.Contains(((RetentionPolicy)subItem).BaseRule.RuleId))
                                    {
                                        // No parent is linked yet at this point, so this only
                                        // marks the leaf; the parents are reconciled after
                                        // Initialize.
                                        subChildRule.IsChecked = true;
                                    }

                                    subChildRule.RuleId = subItem is RetentionPolicy ? ((RetentionPolicy)subItem).BaseRule.RuleId : Guid.Empty;

                                    // if not admin, only display ClassicUpload
                                    // if admin, don't display non-reusable
                                    if (!(subItem is RetentionPolicy) ||
                                        (((RetentionPolicy)subItem).BaseRule.Type == RuleTypeHandleEnum.ClassicUpload)
                                        || (showReusableRules && WebRulesHelper.IsWebRule(((RetentionPolicy)subItem).BaseRule)))
                                    {
                                        // Reached when the item is not a RetentionPolicy, is a
                                        // ClassicUpload rule, or is a web rule while reusable mode
                                        // is on.
                                        subChildRules.Add(subChildRule);
                                    }
                                }
                            }
                        }
                    }


                    var childRule = new RulesCheckViewModel2(item.ItemName, item.ItemDescription, item is BusinessRulesLabelContrainer ? TreeItemType.Container : TreeItemType.BRule);
                    // A category with no surviving rules is dropped entirely, so every category in
                    // the tree has at least one child.
                    if (subChildRules.Count > 0)
                    {
                        childRule.Children = subChildRules;
                        childRule.RuleId = item is RetentionPolicy ? ((RetentionPolicy)item).BaseRule.RuleId : Guid.Empty;
                        rootChildCategoryItems.Add(childRule);
                    }
                }
            }

            var root = new RulesCheckViewModel2(businessRules.ItemName, businessRules.ItemDescription, TreeItemType.Root)
            {
                IsInitiallySelected = true,
                Children = rootChildCategoryItems,
            };

            // Parent links must exist before VerifyCheckState, because its result bubbles up
            // through _parent.
            root.Initialize();

            foreach( var item in root.Children)
            {
                // Derives each category from its pre-checked rules and pushes the result to the
                // root: for example, 2 of 3 rules checked gives the category null, and the root
                // then becomes null too.
                item.VerifyCheckState();
            }

            var rootChildCateGroups = new List<RulesCheckViewModel2>();

            // Group rules take no hide, select or extension filtering; only categories that have
            // children are kept.
            if (groupRules != null && groupRules.Children != null && groupRules.Children.Count > 0)
            {
                foreach (var item in groupRules.Children)
                {
                    var subChildRules = new List<RulesCheckViewModel2>();

                    if (item.Children != null && item.Children.Count > 0)
                    {
                        foreach (var subItem in item.Children)
                        {
                            var subChildRule = new RulesCheckViewModel2(subItem.ItemName, subItem.ItemDescription, subItem is GroupsLabelContrainer ? TreeItemType.Container : TreeItemType.BRule);
                            subChildRule.RuleId = subItem is PSGroupPolicy ? ((PSGroupPolicy)subItem).BaseRule.RuleId : Guid.Empty;
                            subChildRules.Add(subChildRule);

                        }
                    }

                    var childRule = new RulesCheckViewModel2(item.ItemName, item.ItemDescription, item is GroupsLabelContrainer ? TreeItemType.Container : TreeItemType.BRule);
                    if (subChildRules.Count > 0)
                    {
                        childRule.Children = subChildRules;
                        childRule.RuleId = item is PSGroupPolicy ? ((PSGroupPolicy)item).BaseRule.RuleId : Guid.Empty;
                        rootChildCateGroups.Add(childRule);
                    }
                }
            }

            if (groupRules != null)
            {
                // This root is not marked as initially selected and gets no check-state pass,
                // since nothing in it was pre-checked.
                var subroot = new RulesCheckViewModel2(groupRules.ItemName, groupRules.ItemDescription, TreeItemType.Root)
                {
                    IsInitiallySelected = false,
                    Children = rootChildCateGroups,
                };

                subroot.Initialize();

                return new List<RulesCheckViewModel2>() { root, subroot };
            }
            else
            {
                return new List<RulesCheckViewModel2>() { root };
            }
        }

        #region Construction

        /// <summary>
        /// A blank or whitespace-only description is stored as null.
        /// </summary>
        private RulesCheckViewModel2(string name, string description, TreeItemType type)
        {
            this.Name = name;
            this.Children = new List<RulesCheckViewModel2>();
            this.ItemType = type;
            if (!string.IsNullOrWhiteSpace(description))
            {
                Description = description;
            }
            else
            {
                Description = null;
            }
        }

        /// <summary>
        /// Recursively sets each child's _parent, so the whole subtree is linked after one call on
        /// the root.
        /// </summary>
        void Initialize()
        {
            foreach (RulesCheckViewModel2 child in this.Children)
            {
                child._parent = this;
                child.Initialize();
            }
        }
        #endregion // Construction

        #region Public Properties

        public List<RulesCheckViewModel2> Children { get; private set; }

        public bool IsInitiallySelected { get; private set; }

        public string Name { get; private set; }
        public string Description { get; private set; }

        #region IsChecked

        /// <summary>
        /// Gets/sets the state of the associated UI toggle (ex. CheckBox).
        /// The return value is calculated based on the check state of all
        /// child items.  Setting this property to true or false
        /// will set all children to the same check state, and setting it 
        /// to any value will cause the parent to verify its check state.
        /// </summary>
        public bool? IsChecked
        {
            get { return _isChecked; }
            set { this.SetIsChecked(value, true, true); }
        }

        #region field folder
        bool? _isChecked = false;

        #endregion // field isChecked

        /// <summary>
        /// Central setter: updateChildren pushes a definite value down and updateParent asks the
        /// parent to recompute itself.
        /// </summary>
        void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // Stops the mutual recursion with VerifyCheckState once values settle, and skips
            // redundant notifications.
            if (value == _isChecked)
                return;

            _isChecked = value;

            // A null (mixed) value is never pushed down. Children are updated with updateParent
            // false, so the parent is re-verified once here rather than once for every child.
            if (updateChildren && _isChecked.HasValue)
                this.Children.ForEach(c => c.SetIsChecked(_isChecked, true, false));

            if (updateParent && _parent != null)
                _parent.VerifyCheckState();

            // Raised after the propagation, so a listener sees the subtree already updated.
            this.OnPropertyChanged("IsChecked");
        }

        /// <summary>
        /// Takes the first child's value and switches to null at the first child that differs. For
        /// example, [true, true] gives true, [true, false] gives null, and no children gives null.
        /// </summary>
        void VerifyCheckState()
        {
            bool? state = null;
            for (int i = 0; i < this.Children.Count; ++i)
            {
                bool? current = this.Children[i].IsChecked;
                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }
            // Children are not updated here, so a computed null cannot overwrite the children it
            // came from; the parent is still updated, so the change keeps bubbling to the root.
            this.SetIsChecked(state, false, true);
        }


        #endregion // IsChecked

        #endregion // Public Properties

        #region INotifyPropertyChanged Members

        void OnPropertyChanged(string prop)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
