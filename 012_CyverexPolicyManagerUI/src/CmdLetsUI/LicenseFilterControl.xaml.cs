/*
 * Creates the LicenseFilterControl user control; its constructor only loads the XAML-defined
 * layout through InitializeComponent.
 */
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for LicenseFilterControl.xaml
    /// </summary>
    public partial class LicenseFilterControl : UserControl
    {
        public LicenseFilterControl()
        {
            InitializeComponent();
            
        }
    }
}
