/*
 * Code-behind for a message window: once loaded, it calls Notify with an empty name on its
 * FlatMessageBoxViewModel, and a left-button press on the grid drags the window.
 */
using System.Windows;
using System.Windows.Input;

namespace Cyverex.CommonUI.Dialogs
{
    public partial class FlatMessageBox : Window
    {
        public FlatMessageBox()
        {
            this.InitializeComponent();
            this.Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Any non-null data context other than FlatMessageBoxViewModel makes the cast throw.
            if (this.DataContext != null)
            {
                ((FlatMessageBoxViewModel)this.DataContext).Notify("");
            }
        }

        private void GridMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }
    }
}
