namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for RolesContrainerView.xaml
    /// </summary>
    public partial class RolesContrainerView 
    {
        /// <summary>
        /// Hosts the XAML markup for the roles container.
        /// </summary>
        public RolesContrainerView()
        {
            InitializeComponent();
        }
    }
}
