/*
 * Code-behind for a WPF dialog window; its constructor only loads the XAML-defined layout and adds
 * no behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.VirtualAttribute
{
    /// <summary>
    /// Interaction logic for VirtualAttributedDlg.xaml
    /// </summary>
    public partial class VirtualAttributedDlg : Window
    {
        public VirtualAttributedDlg()
        {
            InitializeComponent();
        }
    }
}
