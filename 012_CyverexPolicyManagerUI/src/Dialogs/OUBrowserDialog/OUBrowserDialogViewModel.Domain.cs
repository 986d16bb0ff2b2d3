using System;
using System.Collections.ObjectModel;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.Dialogs.OUBrowserDialog
{
    public partial class OUBrowserDialogViewModel
    {
        /// <summary>
        /// Browses one managed domain: the tree keeps only the top-level entry whose DN is domainDn,
        /// so the list is empty when that domain is excluded (the caller warns and shows nothing).
        /// </summary>
        public OUBrowserDialogViewModel(OUBroserModeEnum mode, string initPath, string domainDn) : this(mode, initPath)
        {
            if (Items != null && !String.IsNullOrWhiteSpace(domainDn))
                Items = new ObservableCollection<OUBrowserTreeItem>(Items.Where(a => String.Equals(a.ObjectDn, domainDn, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
