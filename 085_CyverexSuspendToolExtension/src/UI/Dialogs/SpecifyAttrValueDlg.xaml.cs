using System.Windows;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for SpecifyAttrValueDlg.xaml
    /// </summary>
    public partial class SpecifyAttrValueDlg : Window
    {
        /// <summary>
        /// Its DataContext is a SpecifyAttrValueDlgViewModel, set by the caller.
        /// </summary>
        public SpecifyAttrValueDlg()
        {
            InitializeComponent();
        }
    }
}
