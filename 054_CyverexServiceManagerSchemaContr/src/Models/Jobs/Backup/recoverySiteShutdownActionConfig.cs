/*
 * actionConfig subtype, not an agent action, that refers to one site through a single soft link
 * held in the inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class recoverySiteShutdownActionConfig : actionConfig
    {
        public recoverySiteShutdownActionConfig() { objectType = "cyverex.graph.recoverySiteShutdownActionConfig"; }

        /// <summary>Gets or sets the site.</summary>
        public softLink site { 
            get { return GetMember<softLink>(); }
            set { SetMember(value); }
        }
    }
}
