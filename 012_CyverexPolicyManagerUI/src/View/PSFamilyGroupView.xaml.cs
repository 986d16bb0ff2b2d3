/*
 * Code-behind for the family group view; the constructor only builds the XAML-defined layout and
 * adds no handlers or state of its own.
 */
using Cyverex.PolicyManagerUI.ViewModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for PSFamilyGroupView.xaml
    /// </summary>
    public partial class PSFamilyGroupView : UserControl
    {
        public PSFamilyGroupView()
        {
            InitializeComponent();

          
        }
    }
}
