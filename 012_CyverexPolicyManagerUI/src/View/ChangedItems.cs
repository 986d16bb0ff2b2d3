using System.Windows;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The change history node of the tree, shown to global admins only; its owner window is the
    /// one dialogs opened from it belong to.
    /// </summary>
    public class ChangedItems : LeftTreeItem
    {
        public ChangedItems(ConfigWindowViewModel parentVM, Window hwnd)
        {
            ParentVM = parentVM;
            Hwnd = hwnd;
            ItemName = Properties.Resources.ItemName_ChangeHistory;
        }

        public Window Hwnd { get; set; }

        public override string GetLocationPath()
        {
            return "Home > " + ItemName;
        }
    }
}
