/*
 * An entity for a managed forest: name, the selected global catalog server and the list of
 * catalogs, UPN suffixes with a default, the root domain DN, and exclusion and credential flags.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class managedForest : entity
    {
        public string Name { get; set; }
        public string SelectedGCServer { get; set; }
        public string DefaultSuffix { get; set; }
        public ICollection<string> UpnSuffixes { get; set; }
        public ICollection<string> GlobalCatalogs { get; set; }
        public string RootDomainDN { get; set; }
        public bool ExcludedForManagement { get; set; }

        public bool UseDefaultCredentials { get; set; }
    }
}
