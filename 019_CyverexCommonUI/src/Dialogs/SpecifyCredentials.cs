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
    }
}
