/*
 * Managed signature for a native dialog callback that receives window messages.
 */
using System;

namespace Cyverex.SuspendTool.Extension.Misc
{
   public delegate uint DialogProc(IntPtr hwndDlg, uint uMsg, IntPtr wParam, IntPtr lParam);
}
