/*
 * Extends restoreOptions with a required array of record strings and an array of property names to
 * exclude; it has no constructor, so no objectType is assigned here.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class restorePlanOptions : restoreOptions
    {
        /// <summary>Gets or sets the records.</summary>
        [Required]
        public string[] records { 
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the excludeProps.</summary>
        public string[] excludeProps { 
            // Not marked Required, unlike records, so it may be left unset.
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
    }
}
