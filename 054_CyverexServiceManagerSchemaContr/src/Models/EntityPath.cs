/*
 * Holds a resolved path to an entity together with its root type and name. EntitySets groups
 * candidate paths with the type they matched.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public class EntityPath
    {
        public IEdmEntityType? RootType { get; set; }

        public string? RootName { get; set; }

        public string? FullPath { get; set; }

        public override string? ToString()
        {
            return FullPath;
        }
    }

    public class EntitySets
    {
        public EntityPath[]? Paths { get; set; }

        public IEdmEntityType? MatchedType { get; set; }

        public bool ExactMatch { get; set; }

        /// <summary>
        /// Null when Paths is null or empty.
        /// </summary>
        public string? FirstPath => Paths?.FirstOrDefault()?.FullPath;
    }
}
