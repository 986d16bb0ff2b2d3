/*
 * Code-behind for the group suspend window. The submit handler checks the view model's schedule
 * against the current time and closes with DialogResult true only when every check passes.
 * Otherwise it shows a message and leaves the window open.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for GroupSuspendDlg.xaml
    /// </summary>
    public partial class GroupSuspendDlg : Window
    {
        public GroupSuspendDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. A scheduled suspend date must be in
        /// the future. With undo scheduled, the undo date must also be in the future and not
        /// earlier than a scheduled suspend date.
        /// </summary>
        private void buttonSubmit_Click(object sender, RoutedEventArgs e)
        {
            GroupSuspendDialogViewModel dlg = (GroupSuspendDialogViewModel)this.DataContext;

            if (dlg.SuspendOptions == SuspendOptionsEnum.SuspendAtDate && dlg.SuspendAtDate <= DateTime.Now)
            {
                System.Windows.Forms.MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.Suspenddatecanntbeinstalledinthepast,
                    Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK);
                return;
            }

            if (dlg.ScheduleUndo)
            {
                // In "after X days" mode, the undo date is counted from now. For example, 30 gives
                // now + 30 days, while 0 or a negative count fails the next check.
                DateTime undoDate = dlg.UndoSuspendOptions == UndoSuspendOptionsEnum.UndoSuspendAtDate
                    ? dlg.UndoSuspendAtDate
                    : DateTime.Now.AddDays(dlg.UndoSuspendAfterXDays);

                if (undoDate <= DateTime.Now)
                {
                    System.Windows.Forms.MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.UndoSuspenddatecanntbeinstalledinthepast,
                        Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK);
                    return;
                }

                // Applies only to a dated suspend, since an immediate one has no date to compare.
                // Equal suspend and undo dates pass because only a strictly later suspend date is
                // rejected.
                if (dlg.SuspendOptions == SuspendOptionsEnum.SuspendAtDate && dlg.SuspendAtDate > undoDate)
                {
                    System.Windows.Forms.MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.Undosuspenddateshouldbelaterthensuspenddate,
                        Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK);
                    return;
                }
            }

            this.DialogResult = true;
            this.Close();
        }
    }
}
