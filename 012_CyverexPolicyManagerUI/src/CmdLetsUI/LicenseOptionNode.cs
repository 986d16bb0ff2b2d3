/*
 * Models one node in a two-level license tree for a WPF view: root nodes carry a three-way
 * behavior (assign, revoke, ignore), and their child nodes follow or drive that choice. Changing a
 * root pushes the state down to all its children. Changing a child calls the parent's
 * ChildUpdated, which re-derives the parent's state. Every state change recomputes the tri-state
 * IsChecked, raises bindings for Status, colors and visibility, and calls RootViewModel.Update.
 * Initialize must run first so that children have their Parent link, and Children offers a
 * filtered, name-sorted view over Items.
 */
using Cyverex.PolicyManagerUI.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public sealed class LicenseOptionNode : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These values are the Value fields that BehaviorOptions hands to the combo box, and the
        /// only strings the Status setter reacts to.
        /// </summary>
        private const string AssignCommand = "assign";
        private const string RevokeCommand = "revoke";
        private const string IgnoreCommand = "ignore";
        private string filterString = string.Empty;

        public LicenseOptionViewModel RootViewModel { get; set; }

        /// <summary>
        /// Setting this re-runs Filter over the cached Children view, so a node's own filter text
        /// decides which of its children are visible.
        /// </summary>
        public string FilterString
        {
            get
            {
                return this.filterString;
            }
            set
            {
                this.filterString = value;
                this.OnNotifyPropertyChanged();

                if (this.children != null)
                {
                    this.children.Refresh();
                }
            }
        }

        public List<LicenseOptionNode> Items { get; set; } = new List<LicenseOptionNode>();

        public string Id { get; set; }

        private void OnNotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string Name { get; set; }

        /// <summary>
        /// Set only by the parent's Initialize, so it stays null for roots and for any node that
        /// Initialize has not reached.
        /// </summary>
        public LicenseOptionNode Parent { get; private set; }
        public string Tag { get; set; }

        public bool IsRootItem { get; set; }

        /// <summary>
        /// Filled from the message box's check box in ConfirmRevoke. Once true, later checks of
        /// this root skip the prompt.
        /// </summary>
        bool _dontShowConfirmation;
        ICollectionView children;

        public ICollectionView Children
        {
            get
            {
                // The view is built on first access and then reused. Its Filter delegate reads
                // this node's filterString each time Refresh runs.
                if (this.children == null)
                {
                    this.children = CollectionViewSource.GetDefaultView(this.Items ?? new List<LicenseOptionNode>());
                    this.children.Filter = this.Filter;

                    if (children.CanSort)
                    {
                        this.children.SortDescriptions.Clear();
                        this.children.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name",
                            System.ComponentModel.ListSortDirection.Ascending));
                    }
                }

                return this.children;
            }
        }

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                // The early return stops a binding that writes back the same value from running
                // confirmation and propagation again.
                if (_isChecked == value)
                {
                    return;
                }

                // When the box is indeterminate (null), any click resolves to checked, so a
                // partial root becomes fully assigned rather than cleared.
                if (!_isChecked.HasValue)
                {
                    value = true;
                }

                _isChecked = value;

                if (value.HasValue)
                {
                    // Only checking a root can prompt. ConfirmRevoke runs before SetState, so the
                    // sibling roots are still in their old states when it decides whether to ask.
                    if (value.Value && this.IsRootItem && RootViewModel != null && !_dontShowConfirmation)
                    {
                        this.ConfirmRevoke();
                    }

                    // This goes through SetState with propagation on. The State setter then calls
                    // UpdateIsChecked, which may overwrite the _isChecked stored above with a
                    // value derived from the children.
                    this.SetState(value.Value ? NodeState.Assign : NodeState.Revoke, false, false);
                }

                OnNotifyPropertyChanged();
            }
        }

        bool? _isChecked;
        NodeState _state;

        public NodeState State
        {
            get => _state;
            private set
            {
                // The guard means that assigning the current state raises no notifications and
                // does not call RootViewModel.Update.
                if (_state == value)
                {
                    return;
                }

                _state = value;

                // IsChecked is derived from the children's states rather than from the value that
                // was set. A root whose children are mixed stays indeterminate.
                UpdateIsChecked();
                OnNotifyPropertyChanged();
                OnNotifyPropertyChanged(nameof(this.FontColor));
                OnNotifyPropertyChanged(nameof(this.Status));

                if (this.RootViewModel != null)
                {
                    this.RootViewModel.Update();
                }
            }
        }


        //Get status of licence or service plan

        public string Status
        {
            get
            {
                if (this.IsRootItem)
                {
                    switch (this.State)
                    {
                        case NodeState.Ignore:
                            return Resources.LicenseOptionCtrl_Ignore;
                        case NodeState.Revoke:
                            return Resources.LicenseOptionCtrl_Revoke;
                        case NodeState.Assign:
                            // A root in Assign reports the partial label as soon as any child is
                            // in Revoke or Ignore. For example, children Assign, Revoke gives the
                            // partial label.
                            if (this.Items != null && this.Items.Any(a => a.State != NodeState.Assign))
                            {
                                return Resources.LicenseOptionCtrl_AssignPartial;
                            }
                            return Resources.LicenseOptionCtrl_Assign;
                        default:
                            throw new NotSupportedException();
                    }
                }
                else
                {
                    switch (this.State)
                    {
                        case NodeState.Ignore:
                            return Resources.LicenseOptionCtrl_Ignore;
                        case NodeState.Assign:
                            return Resources.LicenseOptionCtrl_Assign;
                        case NodeState.Revoke:
                            return Resources.LicenseOptionCtrl_Revoke;
                        default:
                            throw new NotSupportedException();
                    }
                }
            }

            set
            {
                // Any string other than the three command values is ignored. The checks are
                // independent ifs, but at most one can match.
                if (value == AssignCommand)
                {
                    this.SetState(NodeState.Assign);
                }

                if (value == RevokeCommand)
                {
                    this.SetState(NodeState.Revoke);
                }

                if (value == IgnoreCommand)
                {
                    this.SetState(NodeState.Ignore);
                }
            }
        }



        // Filtering

        private bool Filter(object item)
        {
            // A blank filter shows everything without checking the item type.
            if (string.IsNullOrWhiteSpace(this.filterString))
            {
                return true;
            }

            LicenseOptionNode node = item as LicenseOptionNode;
            if (node == null)
            {
                return false;
            }

            // The match is a case-insensitive substring test in the current culture. A node is
            // kept if its own name matches or any of its children's names match, so a parent stays
            // visible above a matching child.
            if (node.Name.IndexOf(this.filterString, 0, StringComparison.CurrentCultureIgnoreCase) == -1)
            {
                return node.Items?.Any(a => a.Name?.IndexOf(this.filterString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0) ?? false;
            }
            return true;
        }

        public FontWeight FontWeight
        {
            get
            {
                return this.IsRootItem ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        public SolidColorBrush FontColor
        {
            get => this.State == NodeState.Ignore ? SystemColors.GrayTextBrush : SystemColors.ControlTextBrush;
        }

        public Visibility BehaviorComboboxVisibility
        {
            get => this.IsRootItem ? Visibility.Visible : Visibility.Collapsed;
        }

        public Visibility BehaviorTextVisibility
        {
            get
            {
                // The text is shown only beside a child whose parent is in Assign. Roots and
                // unparented nodes never show it.
                if (this.IsRootItem || this.Parent == null || this.Parent.State != NodeState.Assign)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public IEnumerable<object> BehaviorOptions
        {
            get
            {
                if (!this.IsRootItem)
                {
                    return new object[] { };
                }

                return new object[] { new { Content = Resources.LicenseOptionCtrl_Assign, Value = AssignCommand },
                                      new { Content = Resources.LicenseOptionCtrl_Revoke, Value = RevokeCommand },
                                      new { Content = Resources.LicenseOptionCtrl_Ignore, Value = IgnoreCommand } };
            }
        }

        public FontStyle StatusTextStyle
        {
            // Italic applies only to a non-root node in Revoke whose parent is in Assign. This is
            // a child that is switched off inside an assigned license.
            get => this.IsRootItem || this.State != NodeState.Revoke || this.Parent == null || this.Parent.State != NodeState.Assign ? FontStyles.Normal : FontStyles.Italic;
        }

        /// <summary>
        /// Update display information.
        /// </summary>
        public void Initialize()
        {
            // Parent links are set before recursing, and UpdateIsChecked runs after the children
            // are initialized, so each node sees its children's initialized states.
            if (this.Items != null)
            {
                foreach (var child in this.Items)
                {
                    child.Parent = this;
                    child.Initialize();
                }
            }
            this.UpdateIsChecked();
            OnNotifyPropertyChanged(nameof(this.FontColor));
            OnNotifyPropertyChanged(nameof(this.Status));
        }

        /// <summary>
        /// Set state.
        /// </summary>
        public void SetState(NodeState state, bool dontPropogateToChild = false, bool dontNotifyParent = false)
        {
            // Roots and children take different paths: roots push downward, and children report
            // upward.
            if (this.IsRootItem)
            {
                // Set children, overriding their current state
                if (!dontPropogateToChild)
                {
                    foreach (var child in this.Items)
                    {
                        // Children are called with (true, true) so they neither propagate further
                        // nor call ChildUpdated, which would re-derive the root from a
                        // half-updated child list.
                        child.SetState(state, true, true);
                    }
                }

                // Set this
                this.State = state;

                // notify all children of root node of state change
                foreach (var child in this.Items)
                {
                    // Children are notified after the root's State has changed, because their
                    // BehaviorTextVisibility depends on Parent.State.
                    child.NotifyStatusChanged();
                }
            }
            else
            {
                this.State = state;

                if (!dontNotifyParent && !this.IsRootItem && this.Parent != null)
                {
                    this.Parent.ChildUpdated();
                }
            }

            this.NotifyStatusChanged();
        }

        private void UpdateIsChecked()
        {
            // A leaf is checked only when it is in Assign.
            if (this.Items.Count == 0)
            {
                // The field is written directly so that the IsChecked setter's confirmation and
                // SetState side effects do not run.
                this._isChecked = this.State == NodeState.Assign;
            }
            else
            {
                // With children, the value is true only when all are Assign and false when all
                // share Revoke or all share Ignore. A mix gives null, so Revoke plus Ignore shows
                // as indeterminate.
                if (this.Items.All(a => a.State == NodeState.Assign))
                {
                    this._isChecked = true;
                }
                else if (this.Items.All(a => a.State == NodeState.Revoke) || this.Items.All(a => a.State == NodeState.Ignore))
                {
                    this._isChecked = false;
                }
                else
                {
                    this._isChecked = null;
                }
            }

            OnNotifyPropertyChanged(nameof(this.IsChecked));
        }

        private void ChildUpdated()
        {
            // Any child in Assign makes the parent Assign. Without Assign, the parent copies a
            // uniform Revoke or Ignore. A Revoke/Ignore mix leaves the parent's state unchanged.
            if (this.Items.Count == 0)
            {
                return;
            }

            // If this is true, all children are enabled.
            if (this.Items.All(a => a.State == NodeState.Assign))
            {
                this.State = NodeState.Assign;
            }

            // If at least one child is assigned, assign this node.
            else if (this.Items.Any(a => a.State == NodeState.Assign))
            {
                this.State = NodeState.Assign;
            }

            // If this is true, all children are revoked.
            else if (this.Items.All(a => a.State == NodeState.Revoke))
            {
                this.State = NodeState.Revoke;
            }

            // If this is true, all children are ignored.
            else if (this.Items.All(a => a.State == NodeState.Ignore))
            {
                this.State = NodeState.Ignore;
            }

            // This runs after the parent's state is chosen. If all children were ignored, the
            // parent becomes Ignore and then every child moves to RootViewModel.DefaultState. The
            // private State setter is used, so this does not call back into ChildUpdated.
            foreach (var child in this.Items.Where(a => a.State == NodeState.Ignore))
            {
                child.State = this.RootViewModel.DefaultState;
            }

            foreach (var child in this.Items)
            {
                child.NotifyStatusChanged();
            }

            this.NotifyStatusChanged();
            this.UpdateIsChecked();
        }

        private void NotifyStatusChanged()
        {
            this.OnNotifyPropertyChanged(nameof(this.Status));
            this.OnNotifyPropertyChanged(nameof(this.BehaviorTextVisibility));
        }

        /// <summary>
        /// If all sibling ServicePlan are already revoked, ask whether they should be ignored.
        /// </summary>
        private void ConfirmRevoke()
        {
            // Siblings are the other entries of the root view model's Items.
            var siblings = this.RootViewModel.Items.Where(a => a != this).ToList();

            // The prompt appears only if at least one other root exists and every one of them is
            // in Revoke.
            if (siblings.Count == 0 || siblings.Any(a => a.State != NodeState.Revoke))
            {
                return;
            }

            var result = Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.ShowQuestionChecked(this.RootViewModel.Hwnd, Resources.MessageBoxCaption,
                                                            string.Format(Resources.LicenseOptionCtrl_ConfirmRevoke, this.Name), out _dontShowConfirmation);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // On Yes, each sibling root is switched to Ignore through SetState, which also moves
            // all of its children to Ignore.
            foreach (var child in siblings)
            {
                child.SetState(NodeState.Ignore);
            }
        }
    }
}
