using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Localization.Filters;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    /// <summary>
    /// Base backup settings; the Active Directory and Group Policy backups derive from it.
    /// </summary>
    [DisplayName("Backup")]
    public class backupActionConfig : actionConfig
    {
        public backupActionConfig() { objectType = "cyverex.graph.backupActionConfig"; }

        /// <summary>
        /// Gets or sets the entitySet.
        /// </summary>
        /// <value>
        /// The entitySet.
        /// </value>
        [Attributes.Required]
        public string entitySet
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>
        /// The filter.
        /// </value>
        public string filter
        {
            // The filter is a raw string with no parsing or validation in this type.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [all forward links].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [all forward links]; otherwise, <c>false</c>.
        /// </value>
        public bool allForwardLinks
        {
            // A plain bool, false when unset, kept separate from the explicit links list.
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the links.</summary>
        public string[] links
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the selectedProperties.</summary>
        public string[] selectedProperties { 
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the enableChangeTracking.</summary>
        public bool enableChangeTracking { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the useChangeTrackingOnFullSync.</summary>
        public bool useChangeTrackingOnFullSync { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the pageSize.</summary>
        public int pageSize { 
            // No range is declared, so zero or negative values are not rejected here.
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the parallelismDegree.</summary>
        [Range(1, 32)]
        public int parallelismDegree { 
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the performReconciliation.</summary>
        public bool performReconciliation { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the reconciliationPeriod.</summary>
        public int reconciliationPeriod { 
            // Plain int with no declared range or unit.
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the checkpointName.</summary>
        public string checkpointName { 
            // Free string; it may be null when unset.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the auxiliaryCollection.</summary>
        public bool auxiliaryCollection { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the useHashing.</summary>
        public bool useHashing { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
