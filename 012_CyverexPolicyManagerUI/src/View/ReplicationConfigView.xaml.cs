/*
 * Code-behind for the ReplicationSettingsView user control; its constructor only calls
 * InitializeComponent to load the XAML markup and adds no logic of its own.
 */
using Cyverex.CommonUI.Common;
using Cyverex.CommonUI.Helpers;
using System.Windows.Controls;
using Cyverex.PolicyManagerUI.Service;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ReplicationSettingsView.xaml
    /// </summary>
    public partial class ReplicationSettingsView : UserControl
    {
        public ReplicationSettingsView()
        {
            InitializeComponent();
        }
    }
}
