/*
 * Carries the metadata for one backup set: its identity, timing, size, source agent and host,
 * components and encryption state. Every property is a thin wrapper over the inherited GetMember
 * and SetMember store, keyed by a literal string equal to the property name. Nested data is held
 * as graph objects: hostInfo for the source host, an array of hostInfo for controllers, and
 * backupComponent items. As a result, a whole host description, including its domain controller,
 * DNS and IP details, travels inside this one record.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class backupSetMetadata : GraphObject
    {
        public string id
        {
            get { return GetMember<string>("id"); }
            set
            {
                SetMember(value, "id");
            }
        }

        /// <summary>
        /// Both timestamps are nullable DateTime, so the type can represent an unset start or
        /// completion as null.
        /// </summary>
        public DateTime? backupDateTime
        {
            get { return GetMember<DateTime?>("backupDateTime"); }
            set
            {
                SetMember(value, "backupDateTime");
            }
        }

        public DateTime? completionDateTime
        {
            get { return GetMember<DateTime?>("completionDateTime"); }
            set
            {
                SetMember(value, "completionDateTime");
            }
        }

        /// <summary>
        /// Size is a nullable long, so values above 2,147,483,647, which an int could not hold,
        /// still fit.
        /// </summary>
        public long? size
        {
            get { return GetMember<long?>("size"); }
            set
            {
                SetMember(value, "size");
            }
        }
        
        /// <summary>
        /// parentBackupSetId is a plain string, not a typed link, so nothing in this class checks
        /// that it names an existing set.
        /// </summary>
        public string parentBackupSetId
        {
            get { return GetMember<string>("parentBackupSetId"); }
            set
            {
                SetMember(value, "parentBackupSetId");
            }
        }

        public string agentId
        {
            get { return GetMember<string>("agentId"); }
            set
            {
                SetMember(value, "agentId");
            }
        }

        public string hostName
        {
            get { return GetMember<string>("hostName"); }
            set
            {
                SetMember(value, "hostName");
            }
        }

        public string osVersion
        {
            get { return GetMember<string>("osVersion"); }
            set
            {
                SetMember(value, "osVersion");
            }
        }

        public string chainId
        {
            get { return GetMember<string>("chainId"); }
            set
            {
                SetMember(value, "chainId");
            }
        }

        public string agentVersion
        {
            get { return GetMember<string>("agentVersion"); }
            set
            {
                SetMember(value, "agentVersion");
            }
        }

        public string location
        {
            get { return GetMember<string>("location"); }
            set
            {
                SetMember(value, "location");
            }
        }

        public backupComponent[] components
        {
            get { return GetMember<backupComponent[]>("components"); }
            set
            {
                SetMember(value, "components");
            }
        }

        /// <summary>
        /// type is a backupType value and, unlike size and the timestamps, it is not nullable.
        /// </summary>
        public backupType type
        {
            get { return GetMember<backupType>("type"); }
            set
            {
                SetMember(value, "type");
            }
        }

        /// <summary>
        /// controllers and hostInfo share the hostInfo type: the array holds several host
        /// descriptions, while hostInfo holds one.
        /// </summary>
        public hostInfo[] controllers
        {
            get
            {
                return GetMember<hostInfo[]>("controllers");
            }
            set
            {
                SetMember(value, "controllers");
            }
        }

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

        /// <summary>
        /// passphraseHash and isEncrypted are stored as independent members, so setting one does
        /// not change the other.
        /// </summary>
        public string passphraseHash
        {
            get { return GetMember<string>("passphraseHash"); }
            set
            {
                SetMember(value, "passphraseHash");
            }
        }

        public bool isEncrypted
        {
            get { return GetMember<bool>("isEncrypted"); }
            set
            {
                SetMember(value, "isEncrypted");
            }
        }
    }
}
