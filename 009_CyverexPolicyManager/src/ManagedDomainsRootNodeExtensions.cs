using System;
using Cyverex.PolicyManager.Common.Domains;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The managed domains setting as the service hands it to the PowerShell sessions ($ADManagedDomains).
    /// </summary>
    public static class ManagedDomainsRootNodeExtensions
    {
        /// <summary>
        /// Gives each managed domain that names no parent domain the root domain of its forest, so the scripts
        /// (InitLegacyADParameters) find every domain's tree root; a forest's root domain itself keeps no parent.
        /// </summary>
        public static void InjectRoot(this ManagedDomainsRootNode root)
        {
            if (root?.Domains == null || root.Forests == null)
            {
                return;
            }
            foreach (var domain in root.Domains)
            {
                if (domain == null || !string.IsNullOrWhiteSpace(domain.ParentDomain))
                {
                    continue;
                }
                var forest = root.Forests.Find(f => f != null && string.Equals(f.Forest, domain.Forest, StringComparison.OrdinalIgnoreCase));
                if (forest != null && !string.IsNullOrWhiteSpace(forest.RootDomain)
                    && !string.Equals(forest.RootDomain, domain.Domain, StringComparison.OrdinalIgnoreCase))
                {
                    domain.ParentDomain = forest.RootDomain;
                }
            }
        }
    }
}
