using System;
using System.Runtime.InteropServices;

namespace Cyverex.SuspendTool.Extension.Misc
{
    /// <summary>
    /// Talks back to the directory console the extension runs in.
    /// </summary>
    public class ADUCBindHelper
    {
        private const uint WM_KEYDOWN = 0x0100;
        private const uint WM_KEYUP = 0x0101;
        private const int VK_F5 = 0x74;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Asks the console's main frame to refresh its view (F5), so changed objects show their new state.
        /// </summary>
        public void RefreshCommand()
        {
            IntPtr frame = FindWindow("MMCMainFrame", null);
            if (frame != IntPtr.Zero)
            {
                PostMessage(frame, WM_KEYDOWN, (IntPtr)VK_F5, IntPtr.Zero);
                PostMessage(frame, WM_KEYUP, (IntPtr)VK_F5, IntPtr.Zero);
            }
        }
    }
}
