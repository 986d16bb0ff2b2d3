/*
 * Clipboard format names for exchanging selected directory object names and display options.
 */
namespace Cyverex.SuspendTool.Extension.Misc
{
    public static class ADUCClipboardFormats
    {
        public const string CFSTR_DSOBJECTNAMES = "DsObjectNames";
        public const string CFSTR_DS_DISPLAY_SPEC_OPTIONS = "DsDisplaySpecOptions";
    }
}
