using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Localization.Filters;
using Microsoft.OData.Edm;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    /// <summary>
    /// Restore option set with no objectType of its own; restorePlanOptions extends it.
    /// </summary>
    public class restoreOptions : GraphObject
    {
        /// <summary>Gets or sets the undeleteLinkedObjects.</summary>
        public bool undeleteLinkedObjects { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the undeleteLinkDepth.</summary>
        public int undeleteLinkDepth { 
            // Plain int with no declared range.
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the createHardDeletedObjects.</summary>
        public bool createHardDeletedObjects { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the restoreParentContainers.</summary>
        public bool restoreParentContainers { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the restoreDeletedChildren.</summary>
        public bool restoreDeletedChildren { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the restoreDeletedChildrenLastHours.</summary>
        public int restoreDeletedChildrenLastHours { 
            // Plain int with no declared range or unit.
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the runAzureSync.</summary>
        public bool runAzureSync { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the backupRestoredItems.</summary>
        public bool backupRestoredItems { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the rollbackTime.</summary>
        public DateTime? rollbackTime { 
            // Reads the member as a nullable DateTime, so an unset value comes back as null.
            get { return GetMember<DateTime?>(); }
            set { SetMember(value); }
        }
    }
}
