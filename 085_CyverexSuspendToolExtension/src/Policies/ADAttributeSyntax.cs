/*
 * Directory attribute syntax kinds with no explicit values, so each member's number is its
 * position counting from zero, and inserting or reordering shifts every later one.
 */
namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <remarks>
    /// MSDN:https://docs.microsoft.com/en-us/windows/win32/api/iads/ns-iads-ads_attr_def?redirectedfrom=MSDN
    /// </remarks>
    public enum ADAttributeSyntax
    {
        /// <summary>
        /// ADSTYPE_DN_STRING is 0, so a default-initialized value reads as this syntax.
        /// </summary>
        ADSTYPE_DN_STRING,
        ADSTYPE_CASE_IGNORE_STRING,
        ADSTYPE_PRINTABLE_STRING,
        ADSTYPE_NUMERIC_STRING,
        ADSTYPE_DN_WITH_BINARY,
        ADSTYPE_BOOLEAN,
        ADSTYPE_INTEGER,
        ADSTYPE_OCTET_STRING,
        ADSTYPE_UTC_TIME,
        ADSTYPE_DN_WITH_STRING,
        ADSTYPE_NT_SECURITY_DESCRIPTOR,
        ADSTYPE_LARGE_INTEGER,
    }
}
