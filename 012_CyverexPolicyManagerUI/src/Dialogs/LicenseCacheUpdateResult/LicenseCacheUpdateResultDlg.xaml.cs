using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.LicenseCacheUpdateResult
{
    /// <summary>
    /// Dialog providing the license cache result information.
    /// </summary>
    public partial class LicenseCacheUpdateResultDlg : Window
    {
        /// <summary>
        /// Creates a new instance of the LicenseCacheUpdateResultDlg dialog.
        /// </summary>
        public LicenseCacheUpdateResultDlg()
        {
            // InitializeComponent must run first so the Loaded and MouseDown handlers declared in
            // the XAML are attached.
            this.InitializeComponent();
        }

        /// <summary>
        /// Window loaded event handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Display license info
            if (DataContext != null)
            {
                ((LicenseCacheUpdateResultDlgViewModel)this.DataContext).Notify("");
            }
        }

        /// <summary>
        /// Allow for the window to be moved.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GridMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag, because DragMove throws an
            // InvalidOperationException unless the left mouse button is pressed.
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove blocks until the button is released, which lets the window move without
                // a title bar.
                this.DragMove();
            }
        }
    }
}
