using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    /// <summary>
    /// Step that installs Active Directory for a new domain with its names, modes and paths.
    /// </summary>
    public class installActiveDirectoryActionConfig : agentActionConfig
    {
        public installActiveDirectoryActionConfig() { objectType = "cyverex.graph.installActiveDirectoryActionConfig"; }
        
        /// <summary>Gets or sets the dnsDomainName.</summary>
        public string dnsDomainName { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the netBiosDomainName.</summary>
        public string netBiosDomainName { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the forestMode.</summary>
        public functionalLevel? forestMode { 
            // Forest and domain modes are nullable; null means no level is given.
            get { return GetMember<functionalLevel?>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the domainMode.</summary>
        public functionalLevel? domainMode { 
            get { return GetMember<functionalLevel?>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the databasePath.</summary>
        public string databasePath { 
            // The database, log and SYSVOL paths are free strings with no validation in this type.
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
            // Marked Encrypted but not Confidential, unlike the domain user passwords in other
            // steps.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the installDnsServer.</summary>
        public bool installDnsServer { 
            // Non-nullable, so an unset member reads back as false.
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
