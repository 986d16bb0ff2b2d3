using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for FindReplaceDialog.xaml: the find dialog of FindReplaceMgr, its DataContext; in replace
    /// mode it also shows the replacement text and the replace buttons.
    /// </summary>
    public partial class FindReplaceDialog : Window
    {
        public FindReplaceDialog()
        {
            InitializeComponent();
        }

        public bool IsReplaceMode
        {
            set
            {
                var visibility = value ? Visibility.Visible : Visibility.Collapsed;
                replaceText.Visibility = visibility;
                replaceButton.Visibility = visibility;
                replaceAllButton.Visibility = visibility;
            }
        }

        private FindReplaceMgr Manager
        {
            get { return (FindReplaceMgr)DataContext; }
        }

        private void FindNext_Click(object sender, RoutedEventArgs e)
        {
            Manager.FindNext();
        }

        private void Replace_Click(object sender, RoutedEventArgs e)
        {
            Manager.Replace();
        }

        private void ReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            Manager.ReplaceAll();
        }
    }
}
