/*
 * Code-behind that only loads the control's XAML layout, with no logic of its own.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Extensions;
using Cyverex.PolicyManagerUI.VAU;
using System.Windows;
using System.Windows.Controls;


namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public partial class VAUFilterControl : UserControl
    {

        public VAUFilterControl()
        {
            this.InitializeComponent();
        }
    }
}
