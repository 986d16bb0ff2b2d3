/*
 * Same two objectClass strings, user and group, as ADClasses holds.
 */
namespace Cyverex.SuspendTool.Extension.AD
{
    public static class WhellknownSids
    {
        public const string user = "user";
        public const string group = "group";
    }
}
