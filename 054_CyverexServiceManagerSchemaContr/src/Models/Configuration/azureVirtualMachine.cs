/*
 * Describes a virtual machine as a GraphObject whose twelve properties are all tagged System and
 * grouped in a Metadata region. Name, id, size, computer name, subscription, resource group and
 * operating system are plain strings, and the IP addresses come as two string arrays. Unlike the
 * entity-based models beside it, it derives directly from GraphObject.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    public class azureVirtualMachine : GraphObject
    {
        #region Metadata

        [System]
        public string name
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        public string vmId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        public string size
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        public string computerName
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        /// <summary>
        /// subscriptionId is a string here, while azureSubscriptionDesc exposes its id as a Guid,
        /// so matching the two needs a conversion.
        /// </summary>
        [System]
        public string subscriptionId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        public string resourceGroup
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        public string operatingSystem
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        /// <summary>
        /// As a non-nullable bool, forceLargeDisk is read through GetMember&lt;bool&gt;() and
        /// cannot express an unset state by its type.
        /// </summary>
        [System]
        public bool forceLargeDisk
        {
            get => GetMember<bool>();
            set => SetMember(value);
        }

        /// <summary>
        /// Public and internal addresses are kept in separate arrays, one per address kind.
        /// </summary>
        [System]
        public string[] publicIpAddresses
        {
            get => GetMember<string[]>();
            set => SetMember(value);
        }

        [System]
        public string[] internalIpAddresses
        {
            get => GetMember<string[]>();
            set => SetMember(value);
        }

        /// <summary>
        /// originalDcName and sourceBackupId are plain strings with no typed link to another
        /// object.
        /// </summary>
        [System]
        public string originalDcName
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        public string sourceBackupId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
        #endregion
    }
}
