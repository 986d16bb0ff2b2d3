/*
 * Describes one DNS zone by name, directory location, and update and replication settings, all as
 * strings in the inherited member store. It is an element of the zones array on dnsMetadata.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class dnsZone : GraphObject
    {
        public string zoneName
        {
            get { return GetMember<string>("zoneName"); }
            set
            {
                SetMember(value, "zoneName");
            }
        }

        /// <summary>
        /// distinguishedName and directoryPartitionName are separate strings, and nothing in this
        /// class derives one from the other.
        /// </summary>
        public string distinguishedName
        {
            get { return GetMember<string>("distinguishedName"); }
            set
            {
                SetMember(value, "distinguishedName");
            }
        }

        public string directoryPartitionName
        {
            get { return GetMember<string>("directoryPartitionName"); }
            set
            {
                SetMember(value, "directoryPartitionName");
            }
        }

        /// <summary>
        /// replicationScope, dynamicUpdate and secureSecondaries are free-form strings, not enums,
        /// so any text is accepted and comparisons are by string value.
        /// </summary>
        public string replicationScope
        {
            get { return GetMember<string>("replicationScope"); }
            set
            {
                SetMember(value, "replicationScope");
            }
        }

        public string dynamicUpdate
        {
            get { return GetMember<string>("dynamicUpdate"); }
            set
            {
                SetMember(value, "dynamicUpdate");
            }
        }

        public string secureSecondaries
        {
            get { return GetMember<string>("secureSecondaries"); }
            set
            {
                SetMember(value, "secureSecondaries");
            }
        }
    }
}
