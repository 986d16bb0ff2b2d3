/*
 * Makes a folder node in the left tree that holds the license quota and license profile items.
 * Both children are built once in the constructor, and the folder icon follows the expanded state.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    internal sealed class Microsoft365Licensing : LeftTreeItem
    {
        public Microsoft365Licensing(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = Properties.Resources.ItemName_Microsoft365Licensing;
            FillItems();
        }

        void FillItems()
        {
            var l = new MTObservableCollection<LeftTreeItem>();
            l.Add(new Office365LicenseQuotas(ParentVM));
            l.Add(new LicenseProfiles(ParentVM));

            Children = l;
        }

        public override string GetIconName()
        {
            if (IsExpanded)
                return "FolderExpanded";
            else
                return "Folder";
        }

        public override string GetBigIconName()
        {
            // Both branches give the same name, so the large icon does not change with expansion.
            var b = IsExpanded ? "btnFolder" : "btnFolder";
            return b;
        }
    }
}
