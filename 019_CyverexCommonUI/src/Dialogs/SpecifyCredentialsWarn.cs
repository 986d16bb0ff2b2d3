using System.Windows;
using System.Windows.Controls;

namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SpecifyCredentialsWarn.xaml.
    /// </summary>
    public partial class SpecifyCredentialsWarn : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SpecifyCredentialsWarn"/> class.
        /// </summary>
        public SpecifyCredentialsWarn()
        {
            // The view model is set up by the caller of this window.
            this.InitializeComponent();
        }
    }
}
