using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Renaming a rule (the rename dialog).
    /// </summary>
    public abstract partial class RetentionPolicy
    {
        /// <summary>Asks for a new name and description; an accepted change is saved at once.</summary>
        public void RenameRule()
        {
            var dlg = new RenameRuleDlg { Owner = ParentVM.Hwnd };
            var vm = new RenameRuleViewModel(this) { Hwnd = dlg };
            dlg.DataContext = vm;
            if (dlg.ShowDialog() == true)
            {
                RuleName = vm.RuleName;
                RuleDescription = vm.RuleDescription;
                Save(true);
            }
        }
    }
}
