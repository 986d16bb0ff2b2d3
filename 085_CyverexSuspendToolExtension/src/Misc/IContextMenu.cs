/*
 * COM interop declaration of the shell context-menu interface, bound by the fixed IID in its Guid
 * attribute; the shell calls QueryContextMenu to add items, then InvokeCommand or GetCommandString
 * for the item chosen.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.CompilerServices;
using System.Security;

namespace Cyverex.SuspendTool.Extension.Misc
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214e4-0000-0000-c000-000000000046")]
    public interface IContextMenu
    {
        /// <summary>
        /// PreserveSig hands back the raw HRESULT instead of throwing, so the caller decides what a
        /// failure means.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig)]
        int QueryContextMenu(
            IntPtr hmenu,
            uint iMenu,
            uint idCmdFirst,
            uint idCmdLast,
            uint uFlags);
        
        [MethodImplAttribute(MethodImplOptions.PreserveSig)]
        void InvokeCommand(
            IntPtr pici); 
        
        /// <summary>
        /// uFlags takes GCS values, and pszName receives at most cchMax characters.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig)]
        void GetCommandString(
            UIntPtr idCmd, 
            uint uFlags, 
            IntPtr pReserved, 
            StringBuilder pszName,
            uint cchMax);
    }
}
