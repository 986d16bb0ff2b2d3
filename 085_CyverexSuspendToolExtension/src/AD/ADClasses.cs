/*
 * objectClass values for user and group objects, as LDAP strings.
 */
namespace Cyverex.SuspendTool.Extension.AD
{
    public static class ADClasses
    {
        public const string user = "user";
        public const string group = "group";
    }
}
