using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.SendLogDialog
{
    /// <summary>
    /// Interaction logic for SendLogDialog.xaml: sends the console's log; its SendLogVM is the DataContext.
    /// </summary>
    public partial class SendLogDialog : Window
    {
        public SendLogDialog()
        {
            InitializeComponent();
        }
    }
}
