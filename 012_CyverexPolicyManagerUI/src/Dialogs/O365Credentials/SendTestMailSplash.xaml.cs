using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// Interaction logic for SendTestMailSplash.xaml: sends a test mail; its SendTestMailViewModel is the DataContext.
    /// </summary>
    public partial class SendTestMailSplash : Window
    {
        public SendTestMailSplash()
        {
            InitializeComponent();
        }
    }
}
