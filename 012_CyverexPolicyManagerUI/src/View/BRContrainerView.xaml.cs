using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for  BRContrainerView.xaml
    /// </summary>
    public partial class BRContrainerView : UserControl
    {
        /// <summary>
        /// Hosts an ItemsControl named lvDataBinding; there is no logic beyond initialization.
        /// </summary>
        public BRContrainerView()
        {
            InitializeComponent();
        }
    }
}
