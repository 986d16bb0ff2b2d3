using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for PublicApiView.xaml
    /// </summary>
    public partial class PublicApiView : UserControl
    {
        /// <summary>
        /// Code-behind only; the view's behaviour comes from its XAML and whatever data context is
        /// assigned to it.
        /// </summary>
        public PublicApiView()
        {
            InitializeComponent();
        }
    }
}
