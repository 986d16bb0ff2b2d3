/*
 * Plain data holder for a principal lookup result: primary and alternate names, principal and
 * system IDs, a builtin flag, and the matched graph object.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Configuration.Contracts
{
    public class PrincipalLookupResult
    {
        public string Name { get; set; }

        public string AlternateName { get; set; }

        public string Id { get; set; }

        public string SystemId { get; set; }

        public bool Builtin { get; set; }

        public GraphObject Entity { get; set; }
    }
}
