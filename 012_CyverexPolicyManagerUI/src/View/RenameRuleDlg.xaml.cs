/*
 * A rename dialog window and its view model. The view model copies a name and description from a
 * retention policy or an admin unit into notifying properties, and its OK command closes Hwnd with
 * DialogResult true.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for RenameRuleDlg.xaml
    /// </summary>
    public partial class RenameRuleDlg : Window
    {
        public RenameRuleDlg()
        {
            InitializeComponent();
        }
    }

    public class RenameRuleViewModel : VMBase
    {
        /// <summary>
        /// Must be set before OKCommand runs, since the command closes this window.
        /// </summary>
        public Window Hwnd { get; set; }

        public string Title { get; set; }
        public string LabelName { get; set; }
        public string LabelDescription { get; set; }

        private string _ruleName;
        private string _ruleDescription;

        /// <summary>
        /// Uses the rename-rule resource as the title.
        /// </summary>
        public RenameRuleViewModel(RetentionPolicy parentVm)
        {
            this.RuleName = parentVm.RuleName;
            this.RuleDescription = parentVm.RuleDescription;
            Title = Properties.Resources.Command_RenameRule;
            LabelName = "Name:";
            LabelDescription = "Description:";
        }

        /// <summary>
        /// Loads the admin unit's name and description and uses the rename-AU resource as the
        /// title.
        /// </summary>
        public RenameRuleViewModel(WQAdminUnit parentVm)
        {
            this.RuleName = parentVm.AdminUnitName;
            this.RuleDescription = parentVm.AdminDescription;
            Title = Properties.Resources.Rename_AU;
            LabelName = "Name:";
            LabelDescription = "Description:";
        }

        public string RuleName
        {
            get { return _ruleName; }
            set
            {
                _ruleName = value;
                Notify(() => RuleName);
            }
        }

        public string RuleDescription
        {
            get { return _ruleDescription; }
            set
            {
                _ruleDescription = value;
                Notify(() => RuleDescription);
            }
        }

        /// <summary>
        /// Enabled only while RuleName has non-whitespace text. The edited values stay in this view
        /// model and are not written back to the source object.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () => true && !string.IsNullOrWhiteSpace(RuleName));
            }
        }
    }
}
