/*
 * Code-behind for the OU browser window. Its only behavior makes the Right arrow key expand the
 * view model's selected tree item when that item is collapsed, and marks the key as handled.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.OUBrowserDialog
{
    public partial class OUBrowserDialog : Window
    {
        public OUBrowserDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only the collapsed-item case is handled. An already expanded item, a missing selection
        /// or any other key leaves e.Handled false, so the TreeView's default keyboard navigation
        /// still applies.
        /// </summary>
        private void xTreeControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right)
            {
                if (sender != null)
                {
                    if (sender is TreeView)
                    {
                        TreeView tw = (TreeView)sender;
                        if (tw.DataContext != null)
                        {
                            OUBrowserDialogViewModel tvm = tw.DataContext as OUBrowserDialogViewModel;
                            if (tvm != null)
                            {
                                if (tvm.SelectedItem != null)
                                {
                                    if (!tvm.SelectedItem.IsExpanded)
                                    {
                                        // Setting IsExpanded to true makes the item load its
                                        // children on first expansion.
                                        tvm.SelectedItem.IsExpanded = true;
                                        e.Handled = true;
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
