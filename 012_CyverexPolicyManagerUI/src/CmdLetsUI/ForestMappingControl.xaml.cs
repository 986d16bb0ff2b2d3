/*
 * Creates the ForestMappingControl user control; its constructor only loads the XAML-defined
 * layout through InitializeComponent.
 */
using Cyverex.PolicyManagerUI.Controls;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for ForestMappingControl.xaml
    /// </summary>
    public partial class ForestMappingControl : UserControl
    {
        public ForestMappingControl()
        {
            InitializeComponent();
        }
    }
}
