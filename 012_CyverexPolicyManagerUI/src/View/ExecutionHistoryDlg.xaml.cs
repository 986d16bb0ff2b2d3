/*
 * Window code-behind that only loads its XAML; whatever the dialog does comes from its markup and
 * bindings.
 */
using System.Windows;
using System.Windows.Controls;
using Cyverex.PolicyManagerUI.Controls;
using Cyverex.PolicyManagerUI.ViewModels;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ExecutionHistoryDlg.xaml
    /// </summary>
    public partial class ExecutionHistoryDlg : Window
    {
        public ExecutionHistoryDlg()
        {
            InitializeComponent();

        }


    }
}
