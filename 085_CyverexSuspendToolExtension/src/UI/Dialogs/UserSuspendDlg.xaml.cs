using System;
using System.Windows;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
	/// <summary>
	/// Interaction logic for UserSuspendDlg.xaml
	/// </summary>
	public partial class UserSuspendDlg : Window
	{
		public UserSuspendDlg()
		{
			InitializeComponent();
		}

		private void buttonSubmit_Click(object sender, RoutedEventArgs e)
		{
			// The cast fails with InvalidCastException unless DataContext is a
			// UserSuspendDialogViewModel; the bindings in the XAML read from this view model.
			var viewModel = (UserSuspendDialogViewModel)DataContext;

			// Check that the suspend date is not in the past
			if (viewModel.SuspendOptions == SuspendOptionsEnum.SuspendAtDate && viewModel.SuspendAtDate <= DateTime.Now)
			{
				System.Windows.Forms.MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.Suspenddatecanntbeinstalledinthepast, Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK);
				return;
			}

			if (viewModel.ScheduleUndo == true)
			{
				// Check that undo suspend date is not in the past
				DateTime undoDate = (viewModel.UndoSuspendOptions == UndoSuspendOptionsEnum.UndoSuspendAtDate
									? viewModel.UndoSuspendAtDate
									: DateTime.Now.AddDays(viewModel.UndoSuspendAfterXDays));
				// With "after X days", zero or a negative day count gives a date at or before now
				// and is rejected here; a positive count always passes.
				if (undoDate <= DateTime.Now)
				{
					System.Windows.Forms.MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.UndoSuspenddatecanntbeinstalledinthepast, Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK);
					return;
				}

				// Check that undo suspend date is not before the suspend date
				if (viewModel.SuspendOptions == SuspendOptionsEnum.SuspendAtDate && viewModel.SuspendAtDate > undoDate)
				{
					System.Windows.Forms.MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.Undosuspenddateshouldbelaterthensuspenddate, Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK);
					return;
				}
			}

			// Setting DialogResult on a modal window closes it and makes ShowDialog return true;
			// each failed check returns first, leaving the dialog open.
			DialogResult = true;
			Close();
		}
	}
}
