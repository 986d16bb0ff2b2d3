/*
 * A namespace GUID and an item count head an inline array of DsObject entries.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyverex.SuspendTool.Extension.Misc
{
    struct DsObjectNames
    {
        public Guid clsidNamespace;
        public uint cItems;
        /// <summary>
        /// Marshaling copies only one inline DsObject, whatever cItems holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public DsObject[] aObjects;
    }
}
