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

        // A password box does not bind, so what is typed is handed to the view model here.
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SpecifyCredentialsViewModel viewModel)
            {
                viewModel.UserPassword = ((PasswordBox)sender).Password;
            }
        }
    }
}
