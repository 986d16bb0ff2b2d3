/*
 * Models one DNS delegation record: the parent zone, the delegated child zone and a name server,
 * all stored in the inherited member store.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class dnsDelegation : GraphObject
    {
        public string zoneName
        {
            get { return GetMember<string>("zoneName"); }
            set
            {
                SetMember(value, "zoneName");
            }
        }

        public string childZoneName
        {
            get { return GetMember<string>("childZoneName"); }
            set
            {
                SetMember(value, "childZoneName");
            }
        }

        public string nameServer
        {
            get { return GetMember<string>("nameServer"); }
            set
            {
                SetMember(value, "nameServer");
            }
        }

        /// <summary>
        /// ipAddress is an array, so one name server can carry several addresses. Compare the
        /// single-string ipAddress in domainControllerMetadata.
        /// </summary>
        public string[] ipAddress
        {
            get { return GetMember<string[]>("ipAddress"); }
            set
            {
                SetMember(value, "ipAddress");
            }
        }
    }
}
