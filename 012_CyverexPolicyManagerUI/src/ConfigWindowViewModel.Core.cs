using System.Windows;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The console window's state that its other parts and the tree's nodes share: the service connection,
    /// the window, the busy flag, the left tree and its selected node, design mode.
    /// </summary>
    public partial class ConfigWindowViewModel : VMBase
    {
        private bool _isBusy;
        // VMBase: the busy check (IsBusyEx) also tests the selection as a ConfigWindowViewModel
        private VMBase _selItem;
        private MTObservableCollection<LeftTreeItem> _leftTreeItems = new MTObservableCollection<LeftTreeItem>();
        private ReplicationRoleEnum _replicationRole;
        private string _upnName;
        private Window _messageBoxShareStatistics;

        public CommunicationMgr CommunicationManager { get; set; }

        public Window Hwnd { get; set; }

        public bool DesignMode { get; set; }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                Notify(nameof(IsBusy));
            }
        }

        public LeftTreeItem SelItem
        {
            get { return _selItem as LeftTreeItem; }
            set
            {
                _selItem = value;
                Notify(nameof(SelItem));
            }
        }

        public MTObservableCollection<LeftTreeItem> LeftTreeItems
        {
            get { return _leftTreeItems; }
        }
    }
}
