/*
 * Bit masks for the groupType attribute: a scope bit plus SECURITY_ENABLED, whose 0x80000000 needs
 * uint; DOMAIN_LOCAL and LOCAL share 0x4.
 */
namespace Cyverex.SuspendTool.Extension.AD
{
    public static class GroupTypes
    {
        public const uint ADS_GROUP_TYPE_GLOBAL_GROUP = 0x00000002;
        public const uint ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP = 0x00000004;
        public const uint ADS_GROUP_TYPE_LOCAL_GROUP = 0x00000004;
        public const uint ADS_GROUP_TYPE_UNIVERSAL_GROUP = 0x00000008;
        public const uint ADS_GROUP_TYPE_SECURITY_ENABLED = 0x80000000;
    }
}
