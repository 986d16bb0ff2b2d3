/*
 * An entity for a managed domain: DN, NetBIOS name, a DC, the forest name, whether default
 * credentials are used, and default and exclusion flags.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class managedDomain : entity
    {
        public string DN { get; set; }
        public string NetBIOSName { get; set; }
        public string DC { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public string ForestName { get; set; }
        public bool Default { get; set; }
        public bool ExcludedForManagement { get; set; }
    }
}
