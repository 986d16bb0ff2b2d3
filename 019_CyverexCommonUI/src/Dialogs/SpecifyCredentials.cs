using System.Windows;
using System.Windows.Controls;

namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SpecifyCredentials.xaml.
    /// </summary>
    public partial class SpecifyCredentials : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SpecifyCredentials"/> class.
        /// </summary>
        public SpecifyCredentials()
        {
            // The view model is set up by the caller of this window.
            this.InitializeComponent();
        }

        // A password box does not bind, so what is typed is handed to the view model here (this
        // one, or another caller's view model with a UserPassword, e.g. the console's shared folders).
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SpecifyCredentialsViewModel viewModel)
            {
                viewModel.UserPassword = ((PasswordBox)sender).Password;
            }
            else
            {
                this.DataContext?.GetType().GetProperty("UserPassword")?.SetValue(this.DataContext, ((PasswordBox)sender).Password);
            }
        }
    }
}
