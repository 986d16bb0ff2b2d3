/*
 * Defines bit-flag kinds of variable initialization, nested in the partial PowerShell host class.
 */
using System;
using System.Management.Automation.Host;

namespace Cyverex.PolicyManager
{
    partial class CPSHost : PSHost
    {
        [Flags]
        public enum VariableInitType
        {
            Query = 0x01,
            Action = 0x02,
            /// <summary>
            /// 0x03 equals Query | Action, so Output also tests true for both flags.
            /// </summary>
            Output = 0x03
        }
    }
}
