using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    /// <summary>
    /// Interaction logic for TimeSavingConfirmation.xaml
    /// </summary>
    public partial class TimeSavingConfirmation : Window
    {
        /// <summary>
        /// Presents a save confirmation that closes with DialogResult true when Save As is chosen
        /// and false when cancelled.
        /// </summary>
        public TimeSavingConfirmation()
        {
            InitializeComponent();
        }

        private void buttonSaveAs_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
