/*
 * Identifies one backup target. It holds a Required storage id, client type and path, optional
 * alternate paths, an account with a key flagged Confidential and Encrypted, and a useRestApi
 * flag. Commands carry it either singly, as in backupCopyCommand, or in arrays, as in
 * backupCommand and accessStoragesCommand.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class backupLocation : GraphObject
    {
        [Required]
        public string storageId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        [Required]
        public storageClientType storageClientType
        {
            get { return GetMember<storageClientType>(); }
            set { SetMember(value); }
        }

        [Required]
        public string path
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Array of fallback paths, like alternateBackupPath on the restore and info commands.
        /// </summary>
        public string[] alternatePath
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        public string account
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        [Confidential]
        [Encrypted]
        public string key
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public bool useRestApi
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
