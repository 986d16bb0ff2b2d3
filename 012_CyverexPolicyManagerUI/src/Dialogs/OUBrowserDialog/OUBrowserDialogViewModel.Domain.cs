using System;
using System.Collections.ObjectModel;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.Dialogs.OUBrowserDialog
{
    public partial class OUBrowserDialogViewModel
    {
        /// <summary>
        /// Browses one managed domain: the tree starts at the domain node for domainDn (its OUs load
        /// when it is expanded), as a mode without domain flags lists no top level from the service.
        /// A blank domainDn leaves the tree empty (the caller warns and shows nothing).
        /// </summary>
        public OUBrowserDialogViewModel(OUBroserModeEnum mode, string initPath, string domainDn) : base()
        {
            OUBroserMode = mode;
            InitialPath = initPath;
            // Assigned before the tree is expanded, which reads it.
            CommunicationManager = RootNode.GetRootNode().CommunicationManager;

            Items = new ObservableCollection<OUBrowserTreeItem>();
            if (!String.IsNullOrWhiteSpace(domainDn))
                Items.Add(new OUBrowserTreeItem { ParentVM = this, DisplayName = DNPathHelpers.GetCanonicalNameForDnS(domainDn), ObjectClass = "domainDNS", ObjectDn = domainDn });
            if (!String.IsNullOrWhiteSpace(initPath))
            {
                // Selecting the node also makes it the dialog's SelectedItem.
                var selectedItem = SetLastSelectedPath(initPath, Items);
                if (selectedItem != null)
                {
                    selectedItem.ItemSelected = true;
                    Notify("SelectedItem");
                }
            }
        }
    }
}
