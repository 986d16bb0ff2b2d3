/*
 * Code-behind for the user undo-suspend dialog: Submit checks the new password when one is
 * requested, then the scheduled undo time, and closes with a true result only if every check
 * passes.
 */
namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Forms;
    using MessageBox = System.Windows.Forms.MessageBox;

    /// <summary>
    /// Interaction logic for UserUndoSuspendDlg.xaml
    /// </summary>
    public partial class UserUndoSuspendDlg : Window
    {
        public UserUndoSuspendDlg()
        {
            InitializeComponent();
        }

        private void buttonSubmit_Click(object sender, RoutedEventArgs e)
        {
            // DataContext must be a UserUndoSuspendDialogViewModel, or this cast throws.
            UserUndoSuspendDialogViewModel vm = (UserUndoSuspendDialogViewModel) DataContext;
            if (vm.SetNewPassword)
            {
                // Ordinal comparison matches characters exactly, so "abc" and "ABC" differ; two
                // nulls compare equal and pass on to the blank check below.
                if (String.CompareOrdinal(vm.Password, vm.ConfirmPassword) != 0)
                {
                    MessageBox.Show(
                        Cyverex.SuspendTool.Extension.Resources.PasswordMustMatch,
                        Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // This runs after the match check, so a matching pair of blanks, such as two
                // spaces each, is reported as empty rather than mismatched.
                if (String.IsNullOrWhiteSpace(vm.Password) || String.IsNullOrWhiteSpace(vm.ConfirmPassword))
                {
                    MessageBox.Show(
                        Cyverex.SuspendTool.Extension.Resources.PasswordEmpty,
                        Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }
            }

            if (vm.UndoSuspendOptions != UndoSuspendOptionsEnum.Immediately)
            {
                DateTime newDateTime = vm.UndoSuspendOptions == UndoSuspendOptionsEnum.UndoSuspendAtDate
                    ? vm.UndoSuspendAtDate
                    : DateTime.Now.AddDays(vm.UndoSuspendAfterXDays);

                // Same future-time rule as the group dialog: a past date, or 0 or fewer days, is
                // refused, and 1 day is accepted.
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
