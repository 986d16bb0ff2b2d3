using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for AddQueryView.xaml
    /// </summary>
    public partial class AddQueryView : Window
    {
        public AddQueryView()
        {
            // Named elements such as multiPropGrid stay null until this runs.
            InitializeComponent();
        }
    }
}
