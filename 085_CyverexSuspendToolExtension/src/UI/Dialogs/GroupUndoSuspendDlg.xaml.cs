/*
 * Code-behind for the group undo-suspend dialog: Submit accepts the dialog only if any scheduled
 * undo time lies in the future.
 */
using Cyverex.CommonUI;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Forms;
    using MessageBox = System.Windows.Forms.MessageBox;

    /// <summary>
    /// Interaction logic for GroupUndoSuspendDlg.xaml
    /// </summary>
    public partial class GroupUndoSuspendDlg : Window
    {
        public GroupUndoSuspendDlg()
        {
            InitializeComponent();
        }

        private void buttonSubmit_Click(object sender, RoutedEventArgs e)
        {
            // DataContext must be a GroupUndoSuspendDialogViewModel, or this cast throws.
            GroupUndoSuspendDialogViewModel vm = (GroupUndoSuspendDialogViewModel) DataContext;
            if (vm.UndoSuspendOptions != UndoSuspendOptionsEnum.Immediately)
            {
                DateTime newDateTime = vm.UndoSuspendOptions == UndoSuspendOptionsEnum.UndoSuspendAtDate
                    ? vm.UndoSuspendAtDate
                    : DateTime.Now.AddDays(vm.UndoSuspendAfterXDays);

                // Both scheduled options are checked against the current time. A date already
                // passed, or 0 or fewer days, is rejected, because Now.AddDays(0) is never later
                // than the Now read after it; 1 day passes.
                if (newDateTime <= DateTime.Now)
                {
                    MessageBox.Show(
                        Cyverex.SuspendTool.Extension.Resources.UndoSuspenddatecanntbeinstalledinthepast,
                        Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle,
                        MessageBoxButtons.OK);
                    return;
                }
            }
            DialogResult = true;
            Close();
        }
    }
}
