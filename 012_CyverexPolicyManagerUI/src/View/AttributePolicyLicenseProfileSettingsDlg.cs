/*
 * Code-behind for this settings dialog window; the constructor only loads the layout defined in
 * its XAML.
 */
using System.Windows;
using Xceed.Wpf.Toolkit;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    public partial class AttributePolicyLicenseProfileSettingsDlg
    {
      
        public AttributePolicyLicenseProfileSettingsDlg()
        {
            InitializeComponent();
        }               
    }
}
