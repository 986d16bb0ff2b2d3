/*
 * Command that tells a forest agent how to reach a backup location. The path, account name,
 * password and storage client type are marked Required, while the alternate paths and the REST
 * flag are optional. The storageClientType type comes from the imported StorageManagement models
 * namespace.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Connect to Backup Location")]
    public class connectStorageCommand : forestAgentCommand
    {
        public connectStorageCommand()
        {
            objectType = "cyverex.graph.connectStorageCommand";
            name = "ConnectStorage";
        }

        [Required]
        public string? backupPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        [Required]
        public string? backupAccessUserName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// Carries both the Required marker and the Encrypted marker from the Attributes namespace.
        /// </summary>
        [Required, Encrypted]
        public string? backupAccessPassword
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// Non-nullable enum, so the property's type itself has no null state even apart from the
        /// Required marker.
        /// </summary>
        [Required]
        public storageClientType storageClientType
        {
            get => GetMember<storageClientType>();
            set => SetMember(value);
        }
        public string[]? alternateBackupPath
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
        /// <summary>
        /// useRestApi is a plain bool, so its type has no unset state distinct from false.
        /// </summary>
        public bool useRestApi
        {
            get => GetMember<bool>();
            set => SetMember(value);
        }
    }
}
