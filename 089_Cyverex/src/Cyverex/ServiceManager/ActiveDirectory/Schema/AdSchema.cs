/*
 * Holds a schema snapshot and answers lookups over it: classes and attributes by LDAP display
 * name, and attribute names, class names and property-set names by schema GUID. The public
 * constructor takes prebuilt name maps and derives the two GUID-to-name maps from them once.
 * Entries added to the passed dictionaries afterwards are therefore found by name but not by GUID.
 * GetMandatoryAttributes walks a class, its direct auxiliary classes and its parent chain to
 * collect required attributes. The display helpers read the display specifier attached to each
 * class.
 */
using System.DirectoryServices.ActiveDirectory;

using EnsureThat;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    internal sealed class AdSchema
    {
        private readonly Dictionary<Guid, string> attrIdMap = new();
        private readonly Dictionary<Guid, string> typeIdMap = new();
        private readonly Dictionary<string, AdSchemaAttribute> attributes;
        private readonly Dictionary<string, AdSchemaClass> classes;
        private readonly Dictionary<Guid, AdSchemaPropertySet> propertySets = new();

        /// <summary>
        /// Only the Empty instance is built through this constructor. Its maps compare names
        /// case-insensitively, whereas the other constructor keeps whatever comparer the caller's
        /// dictionaries carry.
        /// </summary>
        private AdSchema()
        {
            attributes = new Dictionary<string, AdSchemaAttribute>(StringComparer.OrdinalIgnoreCase);
            classes = new Dictionary<string, AdSchemaClass>(StringComparer.OrdinalIgnoreCase);
        }

        internal AdSchema(Dictionary<string, AdSchemaAttribute> attributes, Dictionary<string, AdSchemaClass> classes, IEnumerable<AdSchemaPropertySet> propertySets)
        {
            EnsureArg.IsNotNull(attributes, nameof(attributes));
            EnsureArg.IsNotNull(classes, nameof(classes));

            this.attributes = attributes;
            this.classes = classes;

            // ToDictionary throws if two property sets share an Id.
            this.propertySets = propertySets.ToDictionary(a => a.Id, a => a);

            foreach (var (key, attribute) in attributes)
            {
                // A later attribute with the same SchemaGuid overwrites an earlier one in this
                // map.
                attrIdMap[attribute.SchemaGuid] = attribute.LdapDisplayName;
            }

            foreach (var (key, schemaClass) in classes)
            {
                typeIdMap[schemaClass.SchemaGuid] = schemaClass.LdapDisplayName;
            }
        }

        static internal readonly AdSchema Empty = new AdSchema();

        internal IEnumerable<AdSchemaClass> Classes => classes.Values;

        internal IEnumerable<AdSchemaAttribute> Attributes => attributes.Values;

        /// <summary>
        /// Returns null for an unknown GUID, since TryGetValue leaves the out value at its default;
        /// the two lookups below behave the same way.
        /// </summary>
        internal string GetAttrNameById(Guid schemaIdGuid)
        {
            attrIdMap.TryGetValue(schemaIdGuid, out string value);
            return value;
        }

        internal string GetTypeNameById(Guid schemaIdGuid)
        {
            typeIdMap.TryGetValue(schemaIdGuid, out string value);
            return value;
        }

        internal string GetPropertySetById(Guid schemaIdGuid)
        {
            propertySets.TryGetValue(schemaIdGuid, out var value);
            return value?.Name;
        }

        internal AdSchemaClass GetClass(string name)
        {
            classes.TryGetValue(name, out var value);
            return value;
        }

        internal IEnumerable<AdSchemaAttribute> GetMandatoryAttributes(string className)
        {
            // GetClass would throw on a null dictionary key, so a null name is turned into an
            // empty result up front.
            var schemaClass = className != null ? GetClass(className) : null;
            if (schemaClass == null)
            {
                return Enumerable.Empty<AdSchemaAttribute>();
            }
            // Result order is the class's own mandatory attributes, then those of its direct
            // auxiliary classes, then the parent chain's, and DistinctBy keeps the first entry per
            // LDAP name. Example: A needs x, its auxiliary B needs y, and parent C needs x and z,
            // which gives x, y, z.
            IEnumerable<AdSchemaAttribute> mandatoryAttrs = schemaClass.MandatoryProperties;
            mandatoryAttrs = mandatoryAttrs.Concat(schemaClass.AuxiliaryClasses.SelectMany(a => a.MandatoryProperties));
            // Recursion ends at a class with no parent or whose parent is itself. Auxiliary
            // classes of auxiliary classes are not followed.
            if (schemaClass.SubClassOf != null && schemaClass.SubClassOf != schemaClass)
            {
                mandatoryAttrs = mandatoryAttrs.Concat(GetMandatoryAttributes(schemaClass.SubClassOf.LdapDisplayName));
            }
            return mandatoryAttrs.DistinctBy(a => a.LdapDisplayName).ToArray();
        }

        internal AdSchemaAttribute GetAttribute(string name)
        {
            attributes.TryGetValue(name, out var value);
            return value;
        }

        internal Dictionary<string, string> GetClassDisplayAttributes(string className)
        {
            // Null means either that the class is unknown or that it has no display specifier;
            // callers cannot tell the two apart.
            if (!classes.TryGetValue(className, out var value))
            {
                return null;
            }
            return value.DisplaySpecifier?.AttributeDisplayNames;
        }

        internal string GetClassDisplayName(string className)
        {
            if (!classes.TryGetValue(className, out var value))
            {
                return null;
            }
            return value.DisplaySpecifier?.ClassDisplayName;
        }

        internal bool AttributeExists(string name)
        {
            return attributes.ContainsKey(name);
        }
    }
}
