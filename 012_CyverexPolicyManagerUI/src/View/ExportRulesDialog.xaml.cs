/*
 * Shows a window listing the business rules as a checkbox tree, exposed through a VMWrapper data
 * context. RulesCheckViewModel.CreateItems turns the rules into a single root with category and
 * rule nodes and applies no filtering. Nothing sets a check value while building, so every node
 * starts unchecked. Initialize links each child to its parent. After that, checking a node sets
 * every descendant, and each ancestor recomputes its tri-state value from its children.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ExportRulesDialog.xaml
    /// </summary>
    public partial class ExportRulesDialog : Window
    {
        public ExportRulesDialog(BusinessRules businessRules)
        {
            InitializeComponent();

            // The selected-rule set starts empty, PackageName gets a fixed text, and Hwnd holds
            // this window.
            this.DataContext = new VMWrapper()
            {
                Items = RulesCheckViewModel.CreateItems(businessRules),
                PackageName = "Extension Name",
                Hwnd = this,
                SelectedRules = new HashSet<Guid>(),
            };
        }
    }

    public class RulesCheckViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set by Initialize; it is null on the root, and on every node before Initialize runs.
        /// </summary>
        RulesCheckViewModel _parent;
        public TreeItemType ItemType { get; set; }
        public Guid RuleId { get; set; }

        /// <summary>
        /// Every top-level item is kept, even with no children. Only two levels below the root are
        /// read, so deeper descendants are ignored. Items that are not RetentionPolicy get
        /// Guid.Empty as RuleId.
        /// </summary>
        public static List<RulesCheckViewModel> CreateItems(BusinessRules businessRules)
        {
            var rootChildCategoryItems = new List<RulesCheckViewModel>();

            if (businessRules.Children != null && businessRules.Children.Count > 0)
            {
                foreach (var item in businessRules.Children)
                {
                    var subChildRules = new List<RulesCheckViewModel>();

                    if (item.Children != null && item.Children.Count > 0)
                    {
                        foreach (var subItem in item.Children)
                        {
                            var subChildRule = new RulesCheckViewModel(subItem.ItemName, subItem is BusinessRulesLabelContrainer ? TreeItemType.Category : TreeItemType.Rule);
                            subChildRule.RuleId = subItem is RetentionPolicy ? ((RetentionPolicy)subItem).BaseRule.RuleId : Guid.Empty;
                            subChildRules.Add(subChildRule);

                        }
                    }

                    var childRule = new RulesCheckViewModel(item.ItemName, item is BusinessRulesLabelContrainer ? TreeItemType.Category : TreeItemType.Rule);
                    childRule.Children = subChildRules;
                    childRule.RuleId = item is RetentionPolicy ? ((RetentionPolicy)item).BaseRule.RuleId : Guid.Empty;
                    rootChildCategoryItems.Add(childRule);
                }
            }

            var root = new RulesCheckViewModel(businessRules.ItemName, TreeItemType.Root)
            {
                IsInitiallySelected = true,
                Children = rootChildCategoryItems,
            };

            // Needed before any check change can reach a parent, because it sets _parent
            // throughout the tree.
            root.Initialize();

            return new List<RulesCheckViewModel>() { root };
        }

        #region Construction

        private RulesCheckViewModel(string name, TreeItemType type)
        {
            this.Name = name;
            this.Children = new List<RulesCheckViewModel>();
            this.ItemType = type;
        }

        void Initialize()
        {
            foreach (RulesCheckViewModel child in this.Children)
            {
                child._parent = this;
                child.Initialize();
            }
        }
        #endregion // Construction

        #region Public Properties

        public List<RulesCheckViewModel> Children { get; private set; }

        public bool IsInitiallySelected { get; private set; }

        public string Name { get; private set; }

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
        /// Returning early on an unchanged value stops the parent-child recursion. Null is never
        /// pushed to children. Children skip notifying their parent, so the parent re-verifies once
        /// after all of them are set.
        /// </summary>
        void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            if (value == _isChecked)
                return;

            _isChecked = value;

            if (updateChildren && _isChecked.HasValue)
                this.Children.ForEach(c => c.SetIsChecked(_isChecked, true, false));

            if (updateParent && _parent != null)
                _parent.VerifyCheckState();

            this.OnPropertyChanged("IsChecked");
        }

        void VerifyCheckState()
        {
            // Example: children true, true yield true; true, false yield null and end the loop; no
            // children leaves null.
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
            // updateChildren is false so the derived state does not rewrite the children it was
            // computed from.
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
