/*
 * Gives the two mode radio buttons a shared group name made unique per control instance, so
 * separate instances of the control do not share a radio group.
 */
using ICSharpCode.AvalonEdit;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public partial class MultiLineAUCtrl : UserControl
    {

        public MultiLineAUCtrl()
        {
            this.InitializeComponent();
            string strGroupname = Guid.NewGuid().ToString();
            useAUSettings.GroupName = string.Format("GroupName-{0}", strGroupname);
            useDirect.GroupName = string.Format("GroupName-{0}", strGroupname);
        }
    }
}
