/*
 * Code-behind whose constructor only loads the control's XAML through InitializeComponent, so no
 * other logic lives in this class.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.DB;
using Cyverex.PolicyManagerUI.Extensions;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for IdentityObjectsList.xaml
    /// </summary>
    public partial class IdentityObjectsList : UserControl
    {
        public IdentityObjectsList()
        {
            InitializeComponent();
        }
    }
}
