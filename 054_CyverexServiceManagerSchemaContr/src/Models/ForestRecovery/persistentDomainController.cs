/*
 * Persists a snapshot of one domain controller as a directoryObject, tied to the backup set it
 * came from and the time it was collected. It repeats many fields of domainControllerMetadata in a
 * flatter form: roles are a string array instead of an fsmoRole, and it adds an isDNS flag. It
 * also nests a full hostInfo. All properties wrap the inherited member store, and most carry
 * DefaultSet, but collectionDateTime, lastSnapshot and hostInfo do not.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class persistentDomainController : directoryObject
    {
        /// <summary>
        /// backupSetId is a plain string, not a typed link, so it is not checked against
        /// backupSetMetadata ids here.
        /// </summary>
        [DefaultSet]
        public string backupSetId
        {
            get { return GetMember<string>("backupSetId"); }
            set
            {
                SetMember(value, "backupSetId");
            }
        }

        /// <summary>
        /// collectionDateTime is a non-nullable DateTime, unlike the nullable timestamps on
        /// backupSetMetadata, so the type gives no way to mark it as unset.
        /// </summary>
        public DateTime collectionDateTime
        {
            get { return GetMember<DateTime>("collectionDateTime"); }
            set
            {
                SetMember(value, "collectionDateTime");
            }
        }

        [DefaultSet]
        public string osVersion
        {
            get { return GetMember<string>("osVersion"); }
            set
            {
                SetMember(value, "osVersion");
            }
        }

        [DefaultSet]
        public string osName
        {
            get { return GetMember<string>("osName"); }
            set
            {
                SetMember(value, "osName");
            }
        }

        [DefaultSet]
        public string ipAddress
        {
            get { return GetMember<string>("ipAddress"); }
            set
            {
                SetMember(value, "ipAddress");
            }
        }

        [DefaultSet]
        public string invocationId
        {
            get { return GetMember<string>("invocationId"); }
            set
            {
                SetMember(value, "invocationId");
            }
        }

        [DefaultSet]
        public string siteName
        {
            get { return GetMember<string>("siteName"); }
            set
            {
                SetMember(value, "siteName");
            }
        }

        [DefaultSet]
        public string computerDistinguishedName
        {
            get { return GetMember<string>("computerDistinguishedName"); }
            set
            {
                SetMember(value, "computerDistinguishedName");
            }
        }

        [DefaultSet]
        public string forestName
        {
            get { return GetMember<string>("forestName"); }
            set
            {
                SetMember(value, "forestName");
            }
        }

        [DefaultSet]
        public string domainName
        {
            get { return GetMember<string>("domainName"); }
            set
            {
                SetMember(value, "domainName");
            }
        }

        [DefaultSet]
        public bool isGC
        {
            get { return GetMember<bool>("isGC"); }
            set
            {
                SetMember(value, "isGC");
            }
        }

        [DefaultSet]
        public bool isRODC
        {
            get { return GetMember<bool>("isRODC"); }
            set
            {
                SetMember(value, "isRODC");
            }
        }

        /// <summary>
        /// isDNS has no counterpart in domainControllerMetadata.
        /// </summary>
        [DefaultSet]
        public bool isDNS
        {
            get { return GetMember<bool>("isDNS"); }
            set
            {
                SetMember(value, "isDNS");
            }
        }

        /// <summary>
        /// Roles are strings here, so comparisons are by text, whereas domainControllerMetadata
        /// holds roles as one fsmoRole value.
        /// </summary>
        [DefaultSet]
        public string[] fsmoRoles
        {
            get { return GetMember<string[]>("fsmoRoles"); }
            set
            {
                SetMember(value, "fsmoRoles");
            }
        }

        /// <summary>
        /// lastSnapshot is a plain flag, and nothing in this class clears it on other records when
        /// a newer snapshot is saved.
        /// </summary>
        public bool lastSnapshot
        {
            get { return GetMember<bool>("lastSnapshot"); }
            set
            {
                SetMember(value, "lastSnapshot");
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
    }
}
