/*
 * Builds the configuration tree node that holds the reusable web business rules, the web attribute
 * policies and the web settings. The constructor stores the view model and the window first,
 * because FillItems passes both to the child nodes it creates. It then names the node from a
 * resource string and fills it.
 */
using System.Windows;
using System.Text;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI
{
    public class WebBusinessRulesContrainer : LeftTreeItem
    {

        private Window _hwnd;

        private string LabelName { get; set; }

        #region Fill items
        public void FillItems()
        {

            // Children are built in a fixed order: the Query rules, then the Action rules, then
            // the attribute policy container and the settings item. Assigning a new collection
            // means that a second call to FillItems replaces the old children rather than adding
            // to them.
            MTObservableCollection<LeftTreeItem> newGrps = new MTObservableCollection<LeftTreeItem>();
            {
                newGrps.Add(new BusinessRules(ParentVM, _hwnd, WebFilter.Query));
                newGrps.Add(new BusinessRules(ParentVM, _hwnd, WebFilter.Action));
            }
            this.Children = newGrps;
            
            Children.Add(new WebAttributePolicyContrainer(ParentVM, _hwnd));
            Children.Add(new WebSettingsItem(ParentVM));
        }
        #endregion

        public WebBusinessRulesContrainer(ConfigWindowViewModel parentVM,Window hwnd)
        {
            ParentVM = parentVM;
            _hwnd = hwnd;
            LabelName = Resources.BusinessReusableRules;
            ItemName = LabelName;
            FillItems();
        }

        #region Location Path

        public override string GetLocationPath()
        {
            // The path does not depend on any parent node: it is "Home > Configuration > "
            // followed by this node's name.
            StringBuilder sb = new StringBuilder();
            sb.Append("Home");
            sb.Append(" > ");
            sb.Append("Configuration");
            sb.Append(" > ");
            sb.Append(ItemName);
            return sb.ToString();
        }
        #endregion

        #region Icon
        public override string GetIconName()
        {
            return "WebGlobeWrench16hp";
        }

        public override string GetBigIconName()
        {
            return "WebGlobeWrench64hp";
        }

        #endregion
    }
}
