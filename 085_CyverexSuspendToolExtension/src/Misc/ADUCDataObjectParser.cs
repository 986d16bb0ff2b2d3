using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Cyverex.SuspendTool.Extension.Misc
{
    /// <summary>
    /// Reads the objects selected in the directory console from the data object the shell hands to
    /// IShellExtInit.Initialize: the DsObjectNames clipboard format (a DsObjectNames header, then one
    /// DsObject per item whose name and class are offsets from the start of the block).
    /// </summary>
    public static class ADUCDataObjectParser
    {
        private const uint DSPROVIDER_ADVANCED = 0x00000010;
        private const uint DSPROVIDER_AD_LDS = 0x00000020;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegisterClipboardFormat(string lpszFormat);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);

        public static IList<ADUCObjectInfo> ExtractObjectsInfo(IntPtr pDataObj)
        {
            var dataObject = (IDataObject)Marshal.GetObjectForIUnknown(pDataObj);
            var format = new FORMATETC
            {
                cfFormat = (short)RegisterClipboardFormat(ADUCClipboardFormats.CFSTR_DSOBJECTNAMES),
                ptd = IntPtr.Zero,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = TYMED.TYMED_HGLOBAL
            };

            dataObject.GetData(ref format, out STGMEDIUM medium);
            var result = new List<ADUCObjectInfo>();
            IntPtr block = GlobalLock(medium.unionmember);
            try
            {
                var names = Marshal.PtrToStructure<DsObjectNames>(block);
                int firstObject = Marshal.OffsetOf<DsObjectNames>(nameof(DsObjectNames.aObjects)).ToInt32();
                int objectSize = Marshal.SizeOf<DsObject>();

                for (int i = 0; i < names.cItems; i++)
                {
                    var item = Marshal.PtrToStructure<DsObject>(block + firstObject + i * objectSize);
                    result.Add(new ADUCObjectInfo
                    {
                        ObjectPath = Marshal.PtrToStringUni(block + (int)item.offsetName),
                        ObjectClass = Marshal.PtrToStringUni(block + (int)item.offsetClass),
                        IsAdvancedMode = (item.dwProviderFlags & DSPROVIDER_ADVANCED) != 0,
                        IsADLDS = (item.dwProviderFlags & DSPROVIDER_AD_LDS) != 0
                    });
                }
            }
            finally
            {
                GlobalUnlock(medium.unionmember);
                ReleaseStgMedium(ref medium);
            }

            return result;
        }
    }
}
