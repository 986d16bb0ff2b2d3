/*
 * Two shapes of one schema attribute. AdSchemaAttribute holds its link as another attribute object
 * and its search and system flags as the AdSearchFlags and AdSystemFlags types.
 * AdSchemaAttributeInfo keeps the link as a nullable number and the flags as plain ints, and also
 * carries AttributeSecurityGUID.
 */
using System.DirectoryServices.ActiveDirectory;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    internal sealed class AdSchemaAttribute
    {
        /// <summary>
        /// Nullable, so an unset bound stays distinct from a bound of zero.
        /// </summary>
        public int? RangeUpper { get; set; }
        public int? RangeLower { get; set; }
        public bool IsSingleValued { get; set; }
        public bool IsInGlobalCatalog { get; set; }
        public Guid SchemaGuid { get; set; }
        public string Description { get; set; }
        public string CommonName { get; set; }
        public ActiveDirectorySyntax Syntax { get; set; }
        public string Name { get; set; }
        public string LdapDisplayName { get; set; }
        public AdSearchFlags SearchFlags { get; set; }
        public AdSystemFlags SystemFlags { get; set; }
        /// <summary>
        /// Points at another attribute object rather than holding an id, so callers can follow it
        /// directly; it is null when unset.
        /// </summary>
        public AdSchemaAttribute Link { get; set; }
        public bool SystemOnly { get; set; }
        public string AdminDisplayName { get; set; }
    }

    internal sealed class AdSchemaAttributeInfo
    {
        public string AdminDisplayName { get; set; }
        public int? RangeUpper { get; set; }
        public int? RangeLower { get; set; }
        public bool IsSingleValued { get; set; }
        public bool IsInGlobalCatalog { get; set; }
        public Guid SchemaGuid { get; set; }
        public Guid AttributeSecurityGUID { get; set; }
        public string Description { get; set; }
        public string CommonName { get; set; }
        public ActiveDirectorySyntax Syntax { get; set; }
        public string Name { get; set; }
        public string LdapDisplayName { get; set; }
        public int? LinkId { get; set; }
        public int SearchFlags { get; set; }
        public int SystemFlags { get; set; }
        public bool SystemOnly { get; set; }
    }
}
