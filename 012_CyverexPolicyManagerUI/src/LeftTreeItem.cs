using System.Windows;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// A node of the console's left tree: its name, children and state, and what the console shows for it
    /// (location path, icons, help link, refresh button) when it is selected.
    /// </summary>
    public abstract class LeftTreeItem : VMBase
    {
        private string _itemName;
        private bool _isBusy;
        private bool _isExpanded;
        private bool _isSelected;

        public ConfigWindowViewModel ParentVM { get; set; }

        public MTObservableCollection<LeftTreeItem> Children { get; set; } = new MTObservableCollection<LeftTreeItem>();

        public virtual string ItemName
        {
            get { return _itemName; }
            set
            {
                _itemName = value;
                Notify(nameof(ItemName));
            }
        }

        public virtual string ItemDescription { get; set; }

        public bool IsRunbook { get; set; }

        /// <summary>
        /// A view model that shows this node outside the tree (a wizard page) and is refreshed when the node changes.
        /// </summary>
        public VMBase InjectedParent { get; set; }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                Notify(nameof(IsBusy));
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                Notify(nameof(IsExpanded));
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                Notify(nameof(IsSelected));
            }
        }

        /// <summary>
        /// Shows the node's current values again (every binding of it is read anew).
        /// </summary>
        public virtual void Update()
        {
            Notify(string.Empty);
        }

        public virtual string GetLocationPath()
        {
            return ItemName;
        }

        public virtual string GetIconName()
        {
            return null;
        }

        /// <summary>The node's icon (GetIconName), for the tree to bind.</summary>
        public string Icon
        {
            get { return GetIconName(); }
        }

        public virtual string GetBigIconName()
        {
            return GetIconName();
        }

        public virtual string GetHelpUrl()
        {
            return null;
        }

        /// <summary>
        /// Whether the selection may move away from this node (false while it holds unsaved changes).
        /// </summary>
        public virtual bool CanLeaveNode()
        {
            return true;
        }

        public virtual Visibility RefreshVisibility
        {
            get { return Visibility.Collapsed; }
        }

        public virtual string RefreshTooltip
        {
            get { return null; }
        }

        public virtual Visibility ShowRGReplWarningControls
        {
            get { return Visibility.Collapsed; }
        }

        public virtual Visibility ShowFGReplWarningControls
        {
            get { return Visibility.Collapsed; }
        }
    }
}
