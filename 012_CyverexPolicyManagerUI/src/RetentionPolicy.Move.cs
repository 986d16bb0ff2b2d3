using System.Collections.Generic;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Moving a rule to another label (its folder in the tree): the label dialog in its move mode.
    /// </summary>
    public abstract partial class RetentionPolicy
    {
        /// <summary>Asks for the label to move the rule to (an existing one or a new one) and saves the rule under it alone.</summary>
        public bool MoveRule()
        {
            var dlg = new AddLabelDlg { Owner = ParentVM.Hwnd };
            var vm = new AddLabelViewModel(this, dlg) { ModifyMode = true };
            dlg.DataContext = vm;
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(vm.ResultLabel))
            {
                return false;
            }
            BaseRule.Labels = new List<string> { vm.ResultLabel };
            return Save(true);
        }
    }
}
