using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    /// <summary>
    /// Interaction logic for SelectLicnseProfilesView.xaml: picks license profiles; its SelectLicnseProfilesVM is the DataContext.
    /// </summary>
    public partial class SelectLicnseProfilesView : Window
    {
        public SelectLicnseProfilesView()
        {
            InitializeComponent();
        }
    }
}
