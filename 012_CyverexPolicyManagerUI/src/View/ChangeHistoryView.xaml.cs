using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ChangeHistoryView.xaml
    /// </summary>
    public partial class ChangeHistoryView : UserControl
    {
        /// <summary>
        /// The view is defined entirely in its XAML.
        /// </summary>
        public ChangeHistoryView()
        {
            InitializeComponent();
        }
    }
}
