using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for PropertyPickerDlg.xaml: picks properties; its PropertyPickerViewModel is the DataContext.
    /// </summary>
    public partial class PropertyPickerDlg : Window
    {
        public PropertyPickerDlg()
        {
            InitializeComponent();
        }
    }
}
