/*
 * Result of a backup action that records an entity type, a system identifier and whether the run
 * was a full sync, all kept in the inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class backupActionResult : actionResult
    {
        public backupActionResult() { objectType = "cyverex.graph.backupActionResult"; }

        /// <summary>Gets or sets the entityType.</summary>
        public string entityType { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the systemId.</summary>
        public string systemId { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the fullSync.</summary>
        public bool fullSync { 
            // A plain bool, so unlike a nullable member it has no third state apart from true and
            // false.
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
