/*
 * Code-behind for the add-forest dialog that blocks closing while its AddManagedForestVM data
 * context reports busy.
 */
using System.ComponentModel;
using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ForestSettings
{
    public partial class AddManagedForestDialog
    {
        public AddManagedForestDialog()
        {
            InitializeComponent();
            Closing += AddManagedForestDialog_Closing;
        }

        /// <summary>
        /// Setting Cancel keeps the window open; any other data context, or none, lets it close.
        /// </summary>
        private void AddManagedForestDialog_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext != null && DataContext is CmdLetsUI.ViewModels.AddManagedForestVM)
            {
                if (((CmdLetsUI.ViewModels.AddManagedForestVM)DataContext).IsBusy)
                {
                    e.Cancel = true;
                }
            }
        }
    }
}
