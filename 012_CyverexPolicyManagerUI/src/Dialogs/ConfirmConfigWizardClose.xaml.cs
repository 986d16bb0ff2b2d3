/*
 * Asks whether to close a configuration wizard and always closes with DialogResult true, so
 * callers read Result to learn the choice: Yes for buttonYes, No for buttonLater, Cancel for
 * buttonNo.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    /// <summary>
    /// Interaction logic for ConfirmConfigWizardClose.xaml
    /// </summary>
    public partial class ConfirmConfigWizardClose : Window
    {
        public ConfirmConfigWizardClose()
        {
            InitializeComponent();
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            this.Result = MessageBoxResult.Yes;
            this.DialogResult = true;
            this.Close();
        }

        private void buttonLater_Click(object sender, RoutedEventArgs e)
        {
            this.Result = MessageBoxResult.No;
            this.DialogResult = true;
            this.Close();
        }

        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            this.Result = MessageBoxResult.Cancel;
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Stays at its default value until a button sets it, so a caller must tell a button choice
        /// apart from closing the window some other way.
        /// </summary>
        public MessageBoxResult Result { get; set; }
    }
}
