/*
 * Agent action configuration carrying two path strings, a backup path and an installation media
 * path, in the inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class inPlaceRestoreActionConfig : agentActionConfig
    {
        public inPlaceRestoreActionConfig() { objectType = "cyverex.graph.inPlaceRestoreActionConfig"; }
        
        /// <summary>Gets or sets the backupPath.</summary>
        public string backupPath { 
            // Held as a raw string; this class does not check the format, existence or emptiness
            // of either path.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the installationMediaPath.</summary>
        public string installationMediaPath { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
