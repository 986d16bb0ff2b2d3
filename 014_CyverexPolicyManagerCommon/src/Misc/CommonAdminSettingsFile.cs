/*
 * Value type holding a settings file's version string and its server endpoint string.
 */
namespace Cyverex.PolicyManager.Common.Misc
{
    public struct CommonAdminSettingsFile
    {
        public string Version;
        public string ServerEndpoint;
    }
}
