/*
 * Plain data holder pairing a Name string with a Value string.
 */
using System.Windows;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public class PV
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
