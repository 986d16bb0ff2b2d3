using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The reporting node of the general settings; it is shown without a pane of its own.
    /// </summary>
    public class ReportingSettings : LeftTreeItem
    {
        public ReportingSettings(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = "Reporting";
        }

        public override string GetLocationPath()
        {
            return "Home > Configuration > Settings > " + ItemName;
        }
    }
}
