/*
 * Delegate for the shell callback that receives each new property-sheet page handle.
 */
using System;

namespace Cyverex.SuspendTool.Extension.Misc
{

    public delegate bool LPFNSVADDPROPSHEETPAGE(IntPtr psp, IntPtr lParam);
}
