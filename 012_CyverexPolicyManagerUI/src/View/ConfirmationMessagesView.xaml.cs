/*
 * Code-behind for the confirmation messages view; the constructor only loads the XAML-defined
 * layout, with no extra logic.
 */
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ConfirmationMessagesView.xaml
    /// </summary>
    public partial class ConfirmationMessagesView : UserControl
    {
        public ConfirmationMessagesView()
        {
            InitializeComponent();
        }
    }
}
