/*
 * Code-behind for the custom web action dialog window; it only loads the window's markup and adds
 * no behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.NewCustomWebAction
{
    /// <summary>
    /// Interaction logic for NewCustomWebActionDialog.xaml
    /// </summary>
    public partial class NewCustomWebActionDialog : Window
    {
        public NewCustomWebActionDialog()
        {
            InitializeComponent();
        }
    }
}
