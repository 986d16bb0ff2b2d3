using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Cyverex.CommonUI
{
    /// <summary>
    /// A WPF window as the owner of a Windows Forms dialog.
    /// </summary>
    public sealed class Wpf32Window : System.Windows.Forms.IWin32Window
    {
        public Wpf32Window(Window window)
        {
            Handle = window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle { get; }
    }

    /// <summary>
    /// Shows the wait cursor until disposed; with formsCursor the Windows Forms cursor as well.
    /// </summary>
    public sealed class WaitCursor : IDisposable
    {
        private readonly Cursor _previous;
        private readonly bool _formsCursor;

        public WaitCursor(bool formsCursor = false)
        {
            _formsCursor = formsCursor;
            _previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            if (_formsCursor)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            }
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previous;
            if (_formsCursor)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }
    }
}
