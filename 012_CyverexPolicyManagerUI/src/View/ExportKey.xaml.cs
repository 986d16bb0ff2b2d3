using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ExportKey.xaml: the key file and the password of a key export or import; its
    /// ExportKeyViewModel is the DataContext.
    /// </summary>
    public partial class ExportKey : Window
    {
        public ExportKey()
        {
            InitializeComponent();
        }

        // A PasswordBox does not bind: its password is handed to the view model as it is typed.
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is ExportKeyViewModel vm)
            {
                vm.Password = ((PasswordBox)sender).Password;
            }
        }
    }
}
