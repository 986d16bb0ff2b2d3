/*
 * Describes an agent by pairing a nested hostInfo with a version string. Both go through the
 * inherited member store, so hostInfo is read back as a whole hostInfo object under the key
 * hostInfo.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class agentInfo : GraphObject
    {
        public hostInfo hostInfo
        {
            get
            {
                return GetMember<hostInfo>("hostInfo");
            }
            set
            {
                SetMember(value, "hostInfo");
            }
        }

        public string version
        {
            get
            {
                return GetMember<string>("version");
            }
            set
            {
                SetMember(value, "version");
            }
        }
    }
}
