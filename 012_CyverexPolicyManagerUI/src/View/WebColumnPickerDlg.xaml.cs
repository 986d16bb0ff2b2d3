using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for WebColumnPickerDlg.xaml: picks the columns of a web query; its WebColumnPickerViewModel is the DataContext.
    /// </summary>
    public partial class WebColumnPickerDlg : Window
    {
        public WebColumnPickerDlg()
        {
            InitializeComponent();
        }
    }
}
