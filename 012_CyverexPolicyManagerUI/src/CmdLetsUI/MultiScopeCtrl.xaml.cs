using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for MultiScopeCtrl.xaml
    /// </summary>
    public partial class MultiScopeCtrl : UserControl
    {
        // Used to avoid radio button conflicts between multiple instances of the control.
        public MultiScopeCtrl()
        {
            InitializeComponent();
            string groupGuid = Guid.NewGuid().ToString();
		    useCombo.GroupName = string.Format("GroupName-{0}", groupGuid);
		    useMulti.GroupName = string.Format("GroupName-{0}", groupGuid);
        }
    }
}
