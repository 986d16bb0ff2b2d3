using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    /// <summary>
    /// Step that promotes a host to domain controller in an existing domain.
    /// </summary>
    public class promoteControllerActionConfig : agentActionConfig
    {
        public promoteControllerActionConfig() { objectType = "cyverex.graph.promoteControllerActionConfig"; }
        
        /// <summary>Gets or sets the dnsDomainName.</summary>
        public string dnsDomainName { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the databasePath.</summary>
        public string databasePath { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the logPath.</summary>
        public string logPath { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the sYSVOLPath.</summary>
        public string sYSVOLPath { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the dSRMPassword.</summary>
        [Encrypted]
        public string dSRMPassword { 
            // Encrypted only, while domainUserPassword below carries both attributes.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the siteName.</summary>
        public string siteName { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the installDnsServer.</summary>
        public bool installDnsServer { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the setAsGlobalCatalogServer.</summary>
        public bool setAsGlobalCatalogServer { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the domainUserName.</summary>
        public string domainUserName { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the domainUserPassword.</summary>
        [Encrypted]
        [Confidential]
        public string domainUserPassword { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the replicationPartner.</summary>
        public string replicationPartner { 
            // Free string naming the replication partner; it may be null.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the skipChecks.</summary>
        public bool? skipChecks { 
            // skipChecks and readOnlyReplica are nullable, so "not set" is distinct from false.
            get { return GetMember<bool?>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the readOnlyReplica.</summary>
        public bool? readOnlyReplica { 
            get { return GetMember<bool?>(); }
            set { SetMember(value); }
        }
    }
}
