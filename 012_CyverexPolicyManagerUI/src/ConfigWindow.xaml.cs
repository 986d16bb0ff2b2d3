using System.Windows;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml: the console's main window. Its ConfigWindowViewModel is the
    /// DataContext; the top menu carries its commands, the left tree shows LeftTreeItems and the node selected there
    /// becomes SelItem, shown beside it in the node's view (the window's data templates).
    /// </summary>
    public partial class ConfigWindow : Window
    {
        public ConfigWindow()
        {
            InitializeComponent();
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is ConfigWindowViewModel vm)
            {
                vm.SelItem = e.NewValue as LeftTreeItem;
                // the node reads its values from the service when it is shown (licences, execution history)
                vm.SelItem?.Update();
            }
        }
    }
}
