/*
 * Record of two flag fields plus a name and a class stored as offsets, not strings.
 */
namespace Cyverex.SuspendTool.Extension.Misc
{
    struct DsObject
    {
        public uint dwFlags;
        public uint dwProviderFlags;
        public uint offsetName;
        public uint offsetClass;
    }
}
