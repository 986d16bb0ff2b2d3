/*
 * Records what is known about one domain controller: its identity and location, roles, partitions,
 * and the paths of its database, logs and SYSVOL. Properties are wrappers over the inherited
 * member store, and attributes sort them into two groups. Those marked System run from name
 * through domainName, and the rest are marked ReadOnly. The attributes are only markers in this
 * class, and each property still has a public setter, so assigning to a ReadOnly property compiles
 * and stores the value.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class domainControllerMetadata : GraphObject
    {
        [System]
        [DefaultSet]
        public string name
        {
            get { return GetMember<string>("name"); }
            set
            {
                SetMember(value, "name");
            }
        }

        [System]
        [DefaultSet]
        public string osVersion
        {
            get { return GetMember<string>("osVersion"); }
            set
            {
                SetMember(value, "osVersion");
            }
        }

        [System]
        [DefaultSet]
        public string osName
        {
            get { return GetMember<string>("osName"); }
            set
            {
                SetMember(value, "osName");
            }
        }

        /// <summary>
        /// ipAddress holds one address as a string, unlike the ipAddress array on dnsDelegation and
        /// the ipAddresses array on ipConfig.
        /// </summary>
        [System]
        [DefaultSet]
        public string ipAddress
        {
            get { return GetMember<string>("ipAddress"); }
            set
            {
                SetMember(value, "ipAddress");
            }
        }

        /// <summary>
        /// invocationId is the only property in this class that lacks DefaultSet, which sets it
        /// apart from the rest of the System group.
        /// </summary>
        [System]
        public string invocationId
        {
            get { return GetMember<string>("invocationId"); }
            set
            {
                SetMember(value, "invocationId");
            }
        }

        [System]
        [DefaultSet]
        public string siteName
        {
            get { return GetMember<string>("siteName"); }
            set
            {
                SetMember(value, "siteName");
            }
        }

        [System]
        [DefaultSet]
        public string computerDistinguishedName
        {
            get { return GetMember<string>("computerDistinguishedName"); }
            set
            {
                SetMember(value, "computerDistinguishedName");
            }
        }

        /// <summary>
        /// computerSid, computerId and computerDistinguishedName are three independent strings, and
        /// nothing in this class keeps them consistent with each other or with name.
        /// </summary>
        [System]
        [DefaultSet]
        public string computerSid
        {
            get { return GetMember<string>("computerSid"); }
            set
            {
                SetMember(value, "computerSid");
            }
        }

        [System]
        [DefaultSet]
        public string computerId
        {
            get { return GetMember<string>("computerId"); }
            set
            {
                SetMember(value, "computerId");
            }
        }

        [System]
        [DefaultSet]
        public string forestName
        {
            get { return GetMember<string>("forestName"); }
            set
            {
                SetMember(value, "forestName");
            }
        }

        [System]
        [DefaultSet]
        public string domainName
        {
            get { return GetMember<string>("domainName"); }
            set
            {
                SetMember(value, "domainName");
            }
        }

        /// <summary>
        /// From here on the properties are marked ReadOnly instead of System, still paired with
        /// DefaultSet.
        /// </summary>
        [ReadOnly]
        [DefaultSet]
        public bool isGC
        {
            get { return GetMember<bool>("isGC"); }
            set
            {
                SetMember(value, "isGC");
            }
        }

        [ReadOnly]
        [DefaultSet]
        public bool isRODC
        {
            get { return GetMember<bool>("isRODC"); }
            set
            {
                SetMember(value, "isRODC");
            }
        }

        [ReadOnly]
        [DefaultSet]
        public string defaultPartition
        {
            get { return GetMember<string>("defaultPartition"); }
            set
            {
                SetMember(value, "defaultPartition");
            }
        }

        /// <summary>
        /// fsmoRoles is a single value of the fsmoRole type, while persistentDomainController
        /// stores its fsmoRoles as a string array. Moving data between the two models therefore
        /// means mapping one form to the other.
        /// </summary>
        [ReadOnly]
        [DefaultSet]
        public fsmoRole fsmoRoles
        {
            get { return GetMember<fsmoRole>("fsmoRoles"); }
            set
            {
                SetMember(value, "fsmoRoles");
            }
        }

        /// <summary>
        /// partitions is an array of strings kept apart from defaultPartition, which is a single
        /// string. Nothing in this class checks that the default appears in the array.
        /// </summary>
        [ReadOnly]
        [DefaultSet]
        public string[] partitions
        {
            get { return GetMember<string[]>("partitions"); }
            set
            {
                SetMember(value, "partitions");
            }
        }

        [ReadOnly]
        [DefaultSet]
        public string serverDistinguishedName
        {
            get { return GetMember<string>("serverDistinguishedName"); }
            set
            {
                SetMember(value, "serverDistinguishedName");
            }
        }

        [ReadOnly]
        [DefaultSet]
        public string serverId
        {
            get { return GetMember<string>("serverId"); }
            set
            {
                SetMember(value, "serverId");
            }
        }

        /// <summary>
        /// logsPath, databasePath and sysVolPath are stored as plain path strings, with no
        /// validation or normalisation in this class.
        /// </summary>
        [ReadOnly]
        [DefaultSet]
        public string logsPath
        {
            get { return GetMember<string>("logsPath"); }
            set
            {
                SetMember(value, "logsPath");
            }
        }

        [ReadOnly]
        [DefaultSet]
        public string databasePath
        {
            get { return GetMember<string>("databasePath"); }
            set
            {
                SetMember(value, "databasePath");
            }
        }


        [ReadOnly]
        [DefaultSet]
        public string sysVolPath
        {
            get { return GetMember<string>("sysVolPath"); }
            set
            {
                SetMember(value, "sysVolPath");
            }
        }
    }
}
