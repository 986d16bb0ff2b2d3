/*
 * Signature for a property-sheet page callback that receives a message and a page pointer.
 */
using System;

namespace Cyverex.SuspendTool.Extension.Misc
{

    public delegate uint PropSheetCallback(IntPtr hwnd, uint uMsg, IntPtr ppsp);
}
