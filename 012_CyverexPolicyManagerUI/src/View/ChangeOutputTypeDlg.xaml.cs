/*
 * Code-behind of the output-type dialog window; it only initializes its XAML components, and its
 * Loaded handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ChangeOutputTypeDlg.xaml
    /// </summary>
    public partial class ChangeOutputTypeDlg : Window
    {
        public ChangeOutputTypeDlg()
        {
            InitializeComponent();
           
        }

        private void NewRuleWizard_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
