/*
 * Modal window that reports the user's choice through DialogResult: OK sets it to true and Cancel
 * to false, and both then close the window. The caller fills listboxParameter before ShowDialog
 * and reads its SelectedItems afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for MultipleSelectionDialog.xaml
    /// </summary>
    public partial class MultipleSelectionDialog : Window
    {
        public MultipleSelectionDialog()
        {
            InitializeComponent();
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

    }
}
