using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for AddAttrPolicyPropertyDlg.xaml: enters a custom property name; its EnterNewLabelDlgViewModel is the DataContext.
    /// </summary>
    public partial class AddAttrPolicyPropertyDlg : Window
    {
        public AddAttrPolicyPropertyDlg()
        {
            InitializeComponent();
        }
    }
}
