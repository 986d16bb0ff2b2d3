using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    /// <summary>
    /// The licence quota report node under Microsoft 365 licensing; it is shown without a pane of
    /// its own, its rows sorted by CustomerSorter.
    /// </summary>
    public class Office365LicenseQuotas : LeftTreeItem
    {
        public Office365LicenseQuotas(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = "License Quotas";
        }

        public override string GetLocationPath()
        {
            return "Home > Microsoft 365 Licensing > " + ItemName;
        }
    }
}
