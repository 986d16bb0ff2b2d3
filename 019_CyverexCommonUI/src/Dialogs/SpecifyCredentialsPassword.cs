using System.Windows;
using System.Windows.Controls;

namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SpecifyCredentialsPassword.xaml.
    /// </summary>
    public partial class SpecifyCredentialsPassword : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SpecifyCredentialsPassword"/> class.
        /// </summary>
        public SpecifyCredentialsPassword()
        {
            // The view model is set up by the caller of this window.
            this.InitializeComponent();
        }

        // A password box does not bind, so what is typed is handed to the view model here.
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SpecifyCredentialPasswordViewModel viewModel)
            {
                viewModel.UserPassword = ((PasswordBox)sender).Password;
            }
        }

        private void ConfirmPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SpecifyCredentialPasswordViewModel viewModel)
            {
                viewModel.ConfirmUserPassword = ((PasswordBox)sender).Password;
            }
        }
    }
}
