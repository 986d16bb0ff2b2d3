using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for AttrMappingPickerDlg.xaml: picks an attribute mapping; its AttrMappingPickerViewModel is the DataContext.
    /// </summary>
    public partial class AttrMappingPickerDlg : Window
    {
        public AttrMappingPickerDlg()
        {
            InitializeComponent();
        }
    }
}
