/*
 * Two shapes of one schema class. AdSchemaClass refers to its parent, auxiliary, superior and
 * inferior classes and its attributes as object references, and may carry a display specifier.
 * AdSchemaClassInfo names all of these by string.
 */
using System.DirectoryServices.ActiveDirectory;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    internal sealed class AdSchemaClass
    {
        public Guid SchemaGuid { get; set; }
        /// <summary>
        /// These collections are get-only and created with the object, so they are never null and
        /// are filled in place rather than replaced.
        /// </summary>
        public List<AdSchemaClass> AuxiliaryClasses { get; } = new List<AdSchemaClass>();
        public SchemaClassType Type { get; set; }
        public string CommonName { get; set; }
        public string Description { get; set; }
        public bool IsDefunct { get; set; }
        public string Oid { get; set; }
        public string Name { get; set; }
        public string LdapDisplayName { get; set; }
        public string AdminDisplayName { get; set; }
        /// <summary>
        /// AdSchema.GetMandatoryAttributes follows this chain upward and stops when it is null or
        /// points back at the same class.
        /// </summary>
        public AdSchemaClass SubClassOf { get; set; }
        public List<AdSchemaClass> PossibleSuperiors { get; } = new List<AdSchemaClass>();
        public List<AdSchemaClass> PossibleInferiors { get; } = new List<AdSchemaClass>();
        public List<AdSchemaAttribute> MandatoryProperties { get; } = new List<AdSchemaAttribute>();
        public List<AdSchemaAttribute> OptionalProperties { get; } = new List<AdSchemaAttribute>();
        public AdDisplaySpecifier DisplaySpecifier { get; set; }
    }

    internal sealed class AdSchemaClassInfo
    {
        public string AdminDisplayName { get; set; }
        public Guid SchemaGuid { get; set; }
        /// <summary>
        /// Unlike the other class, these lists are settable, so a caller may swap in another list
        /// or null.
        /// </summary>
        public List<string> AuxiliaryClasses { get; set; } = new List<string>();
        public SchemaClassType Type { get; set; }
        public string CommonName { get; set; }
        public string Description { get; set; }
        public bool IsDefunct { get; set; }
        public string Oid { get; set; }
        public string Name { get; set; }
        public string LdapDisplayName { get; set; }
        public string SubClassOf { get; set; }
        public List<string> PossibleSuperiors { get; set; } = new List<string>();
        public List<string> PossibleInferiors { get; set; } = new List<string>();
        public List<string> MandatoryProperties { get; set; } = new List<string>();
        public List<string> OptionalProperties { get; set; } = new List<string>();
    }
}
