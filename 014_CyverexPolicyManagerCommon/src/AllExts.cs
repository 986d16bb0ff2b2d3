/*
 * Read-only identifier strings for the directory, hybrid and Microsoft 365 extensions, each held
 * in one shared static field.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class AllExts
    {
        public static readonly string ActiveDirectory = "PM.Ext.AD";
        public static readonly string Hybrid = "PM.Ext.MSHybrid";
        public static readonly string Microsoft365 = "Office365Ext";
    }
}
