using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for AttrMappingPickerDlg2.xaml: picks the pairs of an attribute mapping; its AttrMappingPickerViewModel2 is the DataContext.
    /// </summary>
    public partial class AttrMappingPickerDlg2 : Window
    {
        public AttrMappingPickerDlg2()
        {
            InitializeComponent();
        }
    }
}
