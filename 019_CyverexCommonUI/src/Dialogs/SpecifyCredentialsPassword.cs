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
    }
}
