/*
 * Restore action configuration derived from actionConfig: a required list of item strings, an
 * optional rollback time and two bool switches. Several members share names with restoreOptions,
 * but this class does not derive from it, so the values are separate.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    [DisplayName("Restore")]
    public class restoreActionConfig : actionConfig
    {
        public restoreActionConfig() { objectType = "cyverex.graph.restoreActionConfig"; }

        /// <summary>Gets or sets the items.</summary>
        [Required]
        public string[] items { 
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the rollbackTime.</summary>
        public DateTime? rollbackTime { 
            // Nullable DateTime, so null is kept apart from any actual time; nothing here fixes
            // the time zone or Kind.
            get { return GetMember<DateTime?>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the runAzureSync.</summary>
        public bool runAzureSync { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the restoreDeletedChildren.</summary>
        public bool restoreDeletedChildren { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
