using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.DirectoryBrowseDialog
{
    /// <summary>
    /// Interaction logic for DirectoryBrowseDialogView.xaml: browses the service machine's folders; its DirectoryBrowseDialogViewModel is the DataContext.
    /// </summary>
    public partial class DirectoryBrowseDialogView : Window
    {
        public DirectoryBrowseDialogView()
        {
            InitializeComponent();
        }
    }
}
