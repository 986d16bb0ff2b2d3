using System;
using System.Runtime.InteropServices;

namespace Cyverex.SuspendTool.Extension.Misc
{
    /// <summary>
    /// The shell's initialisation call on a context-menu handler: the folder, the selected objects
    /// (an IDataObject) and the class key. Member order must match the native vtable.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214e8-0000-0000-c000-000000000046")]
    public interface IShellExtInit
    {
        void Initialize(IntPtr pidlFolder, IntPtr pDataObj, IntPtr hKeyProgID);
    }
}
