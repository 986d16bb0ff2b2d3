/*
 * Loads a CSDL document into an IEdmModel and builds case-insensitive lookup tables from it for
 * types, declared and inherited properties, bound operations, entity sets and singletons; the
 * query methods answer from these tables. The build steps run in a fixed order: types first,
 * because the property, operation and container steps look up descriptors in _types by full name;
 * inherited-property merging after declared properties; annotations last, because they target the
 * finished tables. MergeMsExtension and MergeAADExtensions add types and properties afterwards,
 * and each added property is copied down to every descendant of its target type.
 * ParseGraphRelativeUri first normalizes a relative path, then parses it with ODataUriParser,
 * dropping dynamic segments that name known properties and parsing again.
 */
namespace Cyverex.Graph.Client.OData.Schema
{
    using Cyverex.Graph.Client.Extensions;
    using Cyverex.Graph.Client.OData.Schema.Annotations.Xml;
    using Cyverex.Graph.Client.OData.Schema.Extensions;
    using Cyverex.Graph.Common;
    using Cyverex.Graph.Common.Diagnostics;

    using Microsoft.OData.Client;
    using Microsoft.OData.Edm;
    using Microsoft.OData.Edm.Csdl;
    using Microsoft.OData.Edm.Validation;
    using Microsoft.OData.UriParser;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    public sealed partial class ODataSchema
    {
        /// <summary>
        /// Created by the private constructor over an empty EdmModel, so none of its lookup tables
        /// are filled; IsDefault recognises it by reference only.
        /// </summary>
        public static readonly ODataSchema DefaultSchema;

        /// <summary>
        /// Kept sorted with the OrdinalIgnoreCase comparer because PreProcessRelativeContextUri
        /// searches it with Array.BinarySearch and that same comparer; an unsorted array would make
        /// the search miss entries.
        /// </summary>
        private static string[] WellKnownSegments;

        /// <summary>
        /// Type names accepted for MsGraphExtension properties, matched ignoring case; a name not
        /// listed makes GetMsExtensionPropertyTypeRef return null, and the property is then
        /// skipped.
        /// </summary>
        private static readonly Dictionary<string, Type> SchemaExtKnownTypes;

        /// <summary>
        /// Same table as SchemaExtKnownTypes plus LargeInteger mapped to long; it is used only for
        /// directory extension properties.
        /// </summary>
        private static readonly Dictionary<string, Type> AADSchemaExtKnownTypes;

        /// <summary>
        /// The parsed model, or an empty EdmModel for DefaultSchema; GetAsString serializes it, and
        /// the URI parser resolves segments against it.
        /// </summary>
        private readonly IEdmModel _model;

        static ODataSchema()
        {
            SchemaExtKnownTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
            {
                { "Binary", typeof(byte[]) },
                { "Boolean", typeof(bool) },
                { "DateTime", typeof(DateTime) },
                { "Integer", typeof(int) },
                { "String", typeof(string) }
            };
            AADSchemaExtKnownTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
            {
                { "Binary", typeof(byte[]) },
                { "Boolean", typeof(bool) },
                { "DateTime", typeof(DateTime) },
                { "Integer", typeof(int) },
                { "LargeInteger", typeof(long) },
                { "String", typeof(string) }
            };

            // The private constructor touches none of the lookup tables or WellKnownSegments, so
            // building DefaultSchema before the segment list is assigned is harmless.
            DefaultSchema = new ODataSchema();
            WellKnownSegments = new string[] { "$ref", "$entity" };
            // Required by the binary search in PreProcessRelativeContextUri, which uses the same
            // case-insensitive comparer.
            Array.Sort(WellKnownSegments, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for the very DefaultSchema instance; null gives false, and so does a
        /// separately built schema, even if its content is identical.
        /// </summary>
        public static bool IsDefault(ODataSchema schema)
        {
            return schema != null && object.ReferenceEquals(DefaultSchema, schema);
        }

        /// <summary>
        /// Every type descriptor, keyed by its FullName and ignoring case; extension types added by
        /// MergeMsExtension land here too.
        /// </summary>
        private readonly Dictionary<string, ODataTypeDescriptor> _types = new Dictionary<string, ODataTypeDescriptor>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Properties each type declares itself, keyed by the type's full name and then by property
        /// name; extension merges also write here, for the target type and its descendants.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ODataPropertyDescriptor>> _propertiesByType = new Dictionary<string, Dictionary<string, ODataPropertyDescriptor>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// For each type with a base type, the set of all its ancestors at every depth, not only
        /// the direct base; types without a base have no entry.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _parentsByTypeHierarchy = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The reverse of _parentsByTypeHierarchy: for each type built by BuildType, every type
        /// that lists it as an ancestor, so grandchildren are included. The entry can be an empty
        /// set.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _inheritorsHierarchy = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Entity sets keyed by their container element name; FindContainerByName checks this table
        /// before _singletons.
        /// </summary>
        private readonly Dictionary<string, ODataContainerElementDescriptor> _entities = new Dictionary<string, ODataContainerElementDescriptor>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, ODataContainerElementDescriptor> _singletons = new Dictionary<string, ODataContainerElementDescriptor>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Bound operations keyed by the full name of the binding element type, so operations bound
        /// to a single entity and operations bound to a collection of it share one list.
        /// </summary>
        private readonly Dictionary<string, List<ODataOperationDescriptor>> _operationsByType = new Dictionary<string, List<ODataOperationDescriptor>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Bound operations keyed by the operation's namespace-qualified FullName; overloads share
        /// one list.
        /// </summary>
        private readonly Dictionary<string, List<ODataOperationDescriptor>> _operationsByName = new Dictionary<string, List<ODataOperationDescriptor>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Declared plus inherited properties per type; when a name occurs more than once, the
        /// type's own declaration wins over a parent's.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ODataPropertyDescriptor>> _propertiesByTypeHierarchy = new Dictionary<string, Dictionary<string, ODataPropertyDescriptor>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// MsGraphExtension objects in the order MergeMsExtension received them; AAD extension
        /// properties are not recorded here.
        /// </summary>
        private readonly List<MsGraphExtension> _extensions = new List<MsGraphExtension>();

        /// <summary>
        /// Treats two property descriptors as equal when their names match ignoring case, whichever
        /// type they belong to.
        /// </summary>
        private class PropertyDescriptorNameComparer : IEqualityComparer<ODataPropertyDescriptor>
        {
            public static readonly PropertyDescriptorNameComparer Instance = new PropertyDescriptorNameComparer();

            public bool Equals(ODataPropertyDescriptor x, ODataPropertyDescriptor y)
            {
                return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(ODataPropertyDescriptor obj)
            {
                return obj.Name.GetHashCode();
            }
        }

        /// <summary>
        /// Leaves Endpoint null and every table empty; only used to build DefaultSchema.
        /// </summary>
        private ODataSchema()
        {
            _model = new EdmModel();
        }

        /// <summary>
        /// Throws InvalidOperationException when the CSDL does not parse. With ignoreUnsupported
        /// false, building can also throw on an unsupported primitive type or on an annotation
        /// whose target cannot be found. Endpoint is stored as given and is not checked.
        /// </summary>
        public ODataSchema(Uri endpoint, string edmx, XmlAnnotations[] customAnnotations, bool ignoreUnsupported)
        {
            ExceptionHelper.CheckArgumentNotNull(edmx, nameof(edmx));

            _model = LoadFromXml(edmx);
            this.Endpoint = endpoint;

            BuildSchema(ignoreUnsupported, customAnnotations);
        }

        public Uri Endpoint { get; private set; }

        /// <summary>
        /// Returns a new dictionary, so callers may add or remove entries without touching the
        /// schema; the descriptor objects in it are the same instances the schema holds.
        /// </summary>
        public IDictionary<string, ODataTypeDescriptor> GetTypesCache()
        {
            var typesCache = new Dictionary<string, ODataTypeDescriptor>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in _types)
            {
                typesCache[kv.Key] = kv.Value;
            }

            return typesCache;
        }

        /// <summary>
        /// Matches at any depth, ignoring case. For C deriving from B, which derives from A, ("C",
        /// "A") gives true and ("A", "C") gives false. Equal names give true even for a type that
        /// is not in the schema; otherwise an unknown type gives false.
        /// </summary>
        public bool IsParentOrSameType(string type, string possibleParent)
        {
            ExceptionHelper.CheckArgumentNotNull(type, nameof(type));
            ExceptionHelper.CheckArgumentNotNull(possibleParent, nameof(possibleParent));

            if (string.Equals(possibleParent, type, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!_parentsByTypeHierarchy.TryGetValue(type, out HashSet<string> parents))
            {
                return false;
            }

            return parents.Contains(possibleParent);
        }

        /// <summary>
        /// Concatenates the type's own declared properties with each ancestor's declared list,
        /// without removing duplicates: a name declared on both the type and a parent appears
        /// twice, unlike in GetPropertiesByTypeCache. Ancestors are visited in hash-set order. An
        /// unknown type yields an empty list.
        /// </summary>
        public IEnumerable<ODataPropertyDescriptor> GetPropertiesByType(string name, bool dontIncludeParents = false)
        {
            ExceptionHelper.CheckArgumentNotNull(name, nameof(name));

            List<ODataPropertyDescriptor> result = new List<ODataPropertyDescriptor>();

            if (_propertiesByType.TryGetValue(name, out Dictionary<string, ODataPropertyDescriptor> properties))
            {
                result.AddRange(properties.Values);
            }

            if (dontIncludeParents)
            {
                return result;
            }

            if (!_parentsByTypeHierarchy.TryGetValue(name, out HashSet<string> parents))
            {
                return result;
            }

            foreach (var parentName in parents)
            {
                if (!_propertiesByType.TryGetValue(parentName, out properties))
                {
                    continue;
                }

                result.AddRange(properties.Values);
            }

            return result;
        }

        /// <summary>
        /// Returns a new dictionary each call. With parents included, it copies the precomputed
        /// hierarchy entry, so each name appears once and the type's own declaration wins. An
        /// unknown type yields an empty dictionary.
        /// </summary>
        public IDictionary<string, ODataPropertyDescriptor> GetPropertiesByTypeCache(string name, bool dontIncludeParents = false)
        {
            ExceptionHelper.CheckArgumentNotNull(name, nameof(name));

            Dictionary<string, ODataPropertyDescriptor> result = new Dictionary<string, ODataPropertyDescriptor>(StringComparer.OrdinalIgnoreCase);

            if (dontIncludeParents)
            {
                if (_propertiesByType.TryGetValue(name, out Dictionary<string, ODataPropertyDescriptor> properties))
                {
                    foreach (var kv in properties)
                    {
                        result[kv.Key] = kv.Value;
                    }
                }
            }
            else
            {
                if (_propertiesByTypeHierarchy.TryGetValue(name, out Dictionary<string, ODataPropertyDescriptor> typeProperties))
                {
                    foreach (var kv in typeProperties)
                    {
                        result[kv.Key] = kv.Value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when either the type or the property is missing from the chosen table; with
        /// parents included, an inherited property is found through the hierarchy table.
        /// </summary>
        public ODataPropertyDescriptor FindPropertyByType(string typeName, string propertyName, bool dontIncludeParents = false)
        {
            ExceptionHelper.CheckArgumentNotNull(typeName, nameof(typeName));
            ExceptionHelper.CheckArgumentNotNull(propertyName, nameof(propertyName));

            if (!(dontIncludeParents ? _propertiesByType : _propertiesByTypeHierarchy).TryGetValue(typeName, out Dictionary<string, ODataPropertyDescriptor> properties))
            {
                return null;
            }

            properties.TryGetValue(propertyName, out ODataPropertyDescriptor result);
            return result;
        }

        /// <summary>
        /// Searches declared properties only, and returns the first match in dictionary enumeration
        /// order. When several types declare the same name, which type's descriptor comes back is
        /// not fixed by this code.
        /// </summary>
        public ODataPropertyDescriptor FindPropertyByName(string propertyName)
        {
            ExceptionHelper.CheckArgumentNotNull(propertyName, nameof(propertyName));

            foreach (var kv in _propertiesByType)
            {
                if (!kv.Value.TryGetValue(propertyName, out ODataPropertyDescriptor result))
                {
                    continue;
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// With ODataOperationFlags.None the result is always empty, whatever the type. Otherwise
        /// the type's own matching operations come first, then each ancestor's, in hash-set order.
        /// </summary>
        public IEnumerable<ODataOperationDescriptor> GetOperationsByType(string typeName, ODataOperationFlags flags, bool dontIncludeParents = false)
        {
            ExceptionHelper.CheckArgumentNotNull(typeName, nameof(typeName));

            var result = new List<ODataOperationDescriptor>();

            if (flags != ODataOperationFlags.None)
            {
                if (_operationsByType.TryGetValue(typeName, out var ops))
                {
                    result.AddRange(ops.Where(a => MatchesFlags(a, flags)));
                }

                if (dontIncludeParents)
                {
                    return result;
                }

                if (!_parentsByTypeHierarchy.TryGetValue(typeName, out var parents))
                {
                    return result;
                }

                foreach (var parentName in parents)
                {
                    if (!_operationsByType.TryGetValue(parentName, out var parentOps))
                    {
                        continue;
                    }

                    result.AddRange(parentOps.Where(a => MatchesFlags(a, flags)));
                }
            }

            return result;
        }

        /// <summary>
        /// Function and Action select by kind, Instance and Collection by the binding type; a group
        /// left unset (or All, or Bound: every operation here is bound) selects every operation.
        /// </summary>
        private static bool MatchesFlags(ODataOperationDescriptor a, ODataOperationFlags flags)
        {
            // Keeps only the Function and Action bits; when neither is set, the first clause lets
            // every operation through.
            var kind = flags & (ODataOperationFlags.Function | ODataOperationFlags.Action);
            // Keeps the bits flags shares with All; when that is nothing, or the whole of All, the
            // binding clause lets every operation through.
            var binding = flags & ODataOperationFlags.All;
            return (kind == ODataOperationFlags.None || (flags & (a.IsFunction ? ODataOperationFlags.Function : ODataOperationFlags.Action)) != ODataOperationFlags.None) &&
                (binding == ODataOperationFlags.None || binding == ODataOperationFlags.All ||
                (flags & (a.BoundToType.IsCollection ? ODataOperationFlags.Collection : ODataOperationFlags.Instance)) != ODataOperationFlags.None);
        }

        /// <summary>
        /// Looks up the namespace-qualified FullName, so a short name matches only if it happens to
        /// equal a full name; all overloads are returned in a new list.
        /// </summary>
        public IEnumerable<ODataOperationDescriptor> GetOperationsByName(string operationName)
        {
            ExceptionHelper.CheckArgumentNotNull(operationName, nameof(operationName));

            var result = new List<ODataOperationDescriptor>();

            if (_operationsByName.TryGetValue(operationName, out var operations))
            {
                result.AddRange(operations);
            }

            return result;
        }

        /// <summary>
        /// Accepts either the short name or the full name, ignoring case, and returns the first
        /// match; the type's own operations are tried before its ancestors'.
        /// </summary>
        public ODataOperationDescriptor FindOperationByType(string typeName, string operationName, ODataOperationFlags flags, bool dontIncludeParents = false)
        {
            ExceptionHelper.CheckArgumentNotNull(typeName, nameof(typeName));
            ExceptionHelper.CheckArgumentNotNull(operationName, nameof(operationName));

            return GetOperationsByType(typeName, flags, dontIncludeParents).FirstOrDefault(a => string.Equals(operationName, a.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(operationName, a.FullName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Passes only the Instance flag, so the kind clause in MatchesFlags applies no filter and
        /// the binding clause decides.
        /// </summary>
        public ODataOperationDescriptor FindOperationByType(string typeName, string operationName, bool dontIncludeParents = false)
        {
            return this.FindOperationByType(typeName, operationName, ODataOperationFlags.Instance, dontIncludeParents: dontIncludeParents);
        }

        /// <summary>
        /// Exact full-name lookup only; ResolveTypeByName also falls back to the short name.
        /// </summary>
        public ODataTypeDescriptor FindType(string name)
        {
            ExceptionHelper.CheckArgumentNotNull(name, nameof(name));

            _types.TryGetValue(name, out ODataTypeDescriptor result);
            return result;
        }

        /// <summary>
        /// When an entity set and a singleton share a name, the entity set is returned.
        /// </summary>
        public ODataContainerElementDescriptor FindContainerByName(string entityName)
        {
            ExceptionHelper.CheckArgumentNotNull(entityName, nameof(entityName));

            if (!_entities.TryGetValue(entityName, out ODataContainerElementDescriptor result))
            {
                _singletons.TryGetValue(entityName, out result);
            }
            return result;
        }

        /// <summary>
        /// Returns the first entity set, in enumeration order, whose entity type full name matches
        /// ignoring case; the singleton search applies the same IsEntitySet test.
        /// </summary>
        public ODataContainerElementDescriptor FindEntityContainerByType(string typeName)
        {
            ExceptionHelper.CheckArgumentNotNull(typeName, nameof(typeName));

            return _entities.Values.FirstOrDefault(a => a.IsEntitySet && string.Equals(a.Type.FullName, typeName, StringComparison.OrdinalIgnoreCase)) ??
                   _singletons.Values.FirstOrDefault(a => a.IsEntitySet && string.Equals(a.Type.FullName, typeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same as FindEntityContainerByType, but compares the unqualified type name, so types with
        /// one name in different namespaces can match.
        /// </summary>
        public ODataContainerElementDescriptor FindEntityContainerByTypeShortName(string typeShortName)
        {
            ExceptionHelper.CheckArgumentNotNull(typeShortName, nameof(typeShortName));

            return _entities.Values.FirstOrDefault(a => a.IsEntitySet && string.Equals(a.Type.Name, typeShortName, StringComparison.OrdinalIgnoreCase)) ??
                   _singletons.Values.FirstOrDefault(a => a.IsEntitySet && string.Equals(a.Type.Name, typeShortName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Collects the names of declared properties, entity sets and singletons, their navigation
        /// bindings, their entity types and bound operations, with duplicates removed ignoring
        /// case. The query is lazy, so it reflects the tables when it is enumerated, including
        /// extensions merged after the call.
        /// </summary>
        public IEnumerable<string> GetAllPossibleResourceNames()
        {
            return _propertiesByType.Values.Select(a => a.Values).SelectMany(a => a).Select(a => a.Name).Concat(
                _entities.Values.Select(a => a.Name)).Concat(
                _entities.Values.SelectMany(a => a.NavigationPropertyRefs).Select(a => a.Name)).Concat(
                _entities.Values.Select(a => a.Type.Name)).Concat(
                _operationsByType.Select(a => a.Value).SelectMany(a => a).Select(a => a.Name)).Concat(
                _singletons.Values.Select(a => a.Name)).Concat(
                _singletons.Values.SelectMany(a => a.NavigationPropertyRefs).Select(a => a.Name)).Concat(
                _singletons.Values.Select(a => a.Type.Name)).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazy like GetAllPossibleResourceNames; it covers only declared-property names, extension
        /// properties included.
        /// </summary>
        public IEnumerable<string> GetAllPossiblePropertyNames()
        {
            return _propertiesByType.Values.Select(a => a.Values).SelectMany(a => a).Select(a => a.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Normalizes the path first, then parses it repeatedly. ParseUrlSegments returns a shorter
        /// URL when it dropped a dynamic segment and must parse again, and returns null once it has
        /// filled the segment list; that final list becomes the context.
        /// </summary>
        public ODataContext ParseGraphRelativeUri(string graphUri)
        {
            ExceptionHelper.CheckArgumentNotNull(graphUri, nameof(graphUri));

            graphUri = PreProcessRelativeContextUri(graphUri);
            List<ODataUriSegment> segments;

            for (string url = graphUri; ;)
            {
                url = ParseUrlSegments(url, out segments);

                if (url == null)
                {
                    break;
                }
            }

            return new ODataContext(segments);
        }

        /// <summary>
        /// Registers a type named by the extension Id with no namespace, adds its supported
        /// properties to that type, then gives each target type found by short name a property
        /// named by the Id that refers to the new type. Existing entries with the same keys are
        /// logged and replaced.
        /// </summary>
        public void MergeMsExtension(MsGraphExtension extension, string[] mvExtAttributes)
        {
            ExceptionHelper.CheckArgumentNotNull(extension, nameof(extension));

            // Added before any checks and without a duplicate test, so merging one extension twice
            // lists it twice in Extensions.
            _extensions.Add(extension);

            ODataExtensionTypeDescriptor extensionObject = new ODataExtensionTypeDescriptor()
            {
                Name = extension.Id,
                Namespace = null
            };

            if (_types.ContainsKey(extensionObject.FullName))
            {
                Log.ExtendedDebug("Type already exists: '{0}'", extensionObject.FullName);
            }

            _types[extensionObject.FullName] = extensionObject;

            Dictionary<string, ODataPropertyDescriptor> typeProperties;

            if (_propertiesByType.ContainsKey(extensionObject.FullName))
            {
                Log.ExtendedDebug("Properties by type already exists: '{0}'", extensionObject.FullName);
                // Reuses the existing property table, so properties from an earlier merge with the
                // same Id stay, and this merge adds to or overwrites them.
                typeProperties = _propertiesByType[extensionObject.FullName];
            }
            else
            {
                _propertiesByType.Add(extensionObject.FullName, typeProperties = new Dictionary<string, ODataPropertyDescriptor>(StringComparer.OrdinalIgnoreCase));
            }

            if (_propertiesByTypeHierarchy.ContainsKey(extensionObject.FullName))
            {
                Log.ExtendedDebug("Properties by type hierarchy already exists: '{0}'", extensionObject.FullName);
            }

            // Points the hierarchy entry at the very same dictionary as the declared table, so
            // later additions to either appear in both.
            _propertiesByTypeHierarchy[extensionObject.FullName] = typeProperties;

            foreach (var prop in extension.Properties)
            {
                // The type name must be in SchemaExtKnownTypes; the property becomes a collection
                // when its name matches one of the mvExtAttributes patterns.
                var typeRef = GetMsExtensionPropertyTypeRef(prop.Name, prop.Type, mvExtAttributes);

                if (typeRef == null)
                {
                    Log.ExtendedDebug("Skip property. Unsupported property type: '{0}'", prop.Type);
                    continue;
                }

                if (typeProperties.ContainsKey(prop.Name))
                {
                    Log.ExtendedDebug("Property already defined for type. Type: '{0}' Property: '{1}'",
                        extensionObject.FullName, prop.Name);
                }

                // A later property with the same name, ignoring case, replaces an earlier one.
                typeProperties[prop.Name] = new ODataPropertyDescriptor()
                {
                    Name = prop.Name,
                    Flags = ODataPropertyFlags.ExtensionProperty,
                    TargetType = typeRef
                };
            }

            foreach (var type in extension.TargetTypes)
            {
                // Matches the unqualified name only; when several namespaces define that name, the
                // first in dictionary enumeration order is used.
                ODataTypeDescriptor targetType = _types.Values.FirstOrDefault(a => string.Equals(a.Name, type, StringComparison.OrdinalIgnoreCase));

                if (targetType == null)
                {
                    Log.ExtendedDebug("Type referenced by extension '{0}' not found. Type: '{1}'", extension.Id, type);
                    continue;
                }

                ODataPropertyDescriptor property = new ODataPropertyDescriptor()
                {
                    Name = extension.Id,
                    Flags = ODataPropertyFlags.Extension,
                    TargetType = new ODataEntityRef()
                    {
                        ODataType = extensionObject
                    }
                };

                // Puts the property on the target type and, through AddPropertyToType, on every
                // descendant of it.
                AddPropertyToType(targetType.FullName, extension.Id, property);
            }
        }

        /// <summary>
        /// Adds each supported directory extension property to every listed target type and its
        /// descendants. Targets are resolved by full name first and then by short name; unknown
        /// targets and unsupported data types are logged and skipped.
        /// </summary>
        public void MergeAADExtensions(IEnumerable<AADExtensionProperty> properties, string[] mvExtAttributes)
        {
            ExceptionHelper.CheckArgumentNotNull(properties, nameof(properties));

            foreach (var prop in properties)
            {
                // A property with a null or empty target list is skipped without logging.
                if (prop.TargetObjects == null || prop.TargetObjects.Count == 0)
                {
                    continue;
                }

                foreach (var target in prop.TargetObjects)
                {
                    var targetType = ResolveTypeByName(target);
                    if (targetType == null)
                    {
                        Log.ExtendedDebug("AAD extension type not found: '{0}'", target);
                        continue;
                    }

                    // Uses AADSchemaExtKnownTypes, which also accepts LargeInteger; the result is
                    // the same for every target of one property.
                    var typeRef = GetAADExtensionPropertyTypeRef(prop.Name, prop.DataType, mvExtAttributes);

                    if (typeRef == null)
                    {
                        Log.ExtendedDebug("Skip property. Unsupported property type: '{0}'", prop.DataType);
                        continue;
                    }

                    var property = new ODataPropertyDescriptor()
                    {
                        Name = prop.Name,
                        TargetType = typeRef,
                        Flags = ODataPropertyFlags.AADExtensionProperty
                    };

                    AddPropertyToType(targetType.FullName, prop.Name, property);
                }
            }
        }

        /// <summary>
        /// Serializes only _model back to CSDL XML. Extension types and properties live only in the
        /// lookup tables, so they are not part of the output. Write errors are gathered one per
        /// line into an InvalidOperationException.
        /// </summary>
        public string GetAsString()
        {
            StringBuilder result = new StringBuilder();

            using (var sw = new StringWriter(result))
            {
                using (var xw = XmlWriter.Create(sw))
                {
                    CsdlWriter.TryWriteCsdl(_model, xw, CsdlTarget.OData, out IEnumerable<EdmError> errors);

                    if (errors != null && errors.Any())
                    {
                        StringBuilder errorsAsString = new StringBuilder();

                        foreach (var error in errors)
                        {
                            if (errorsAsString.Length > 0)
                            {
                                errorsAsString.AppendLine();
                            }

                            errorsAsString.AppendFormat(error.ToString());
                        }

                        throw new InvalidOperationException(errorsAsString.ToString());
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Exposes the live list, not a copy, so it shows extensions merged after it was read.
        /// </summary>
        public IEnumerable<MsGraphExtension> Extensions
        {
            get { return _extensions; }
        }

        internal IEdmModel ODataModel
        {
            get
            {
                return _model;
            }
        }

        /// <summary>
        /// Tries the exact full name first, then the first type whose short name matches ignoring
        /// case, in dictionary enumeration order; null when neither matches.
        /// </summary>
        internal ODataTypeDescriptor ResolveTypeByName(string name)
        {
            ExceptionHelper.CheckArgumentNotNull(name, nameof(name));

            if (_types.TryGetValue(name, out ODataTypeDescriptor result))
            {
                return result;
            }

            result = _types.Values.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// Unwraps a collection to its element type before mapping. Primitives map through
        /// GetClrTypeName without ignoreUnsupported, so an unsupported kind throws
        /// NotSupportedException. Any other type must already be in _types, or the dictionary
        /// indexer throws KeyNotFoundException.
        /// </summary>
        internal ODataTypeRefBase BuildTypeReference(IEdmTypeReference edmTypeReference)
        {
            ExceptionHelper.CheckArgumentNotNull(edmTypeReference, nameof(edmTypeReference));

            bool isCollection = edmTypeReference.Definition is IEdmCollectionType;
            ODataTypeRefFlags flags = isCollection ? ODataTypeRefFlags.Collection : ODataTypeRefFlags.None;

            flags |= edmTypeReference.IsNullable ? ODataTypeRefFlags.Nullable : ODataTypeRefFlags.None;

            var type = isCollection ? ((IEdmCollectionType)edmTypeReference.Definition).ElementType.Definition : edmTypeReference.Definition;

            if (type is IEdmStringTypeReference stringTypeRef)
            {
                flags |= stringTypeRef.IsUnicode.GetValueOrDefault() ? ODataTypeRefFlags.UnicodeString : ODataTypeRefFlags.None;
            }

            if (type is IEdmPrimitiveType primitiveType)
            {
                var systemType = GetClrTypeName(type as IEdmPrimitiveType);

                ODataClrTypeRef clrTypeRef = new ODataClrTypeRef()
                {
                    Flags = flags,
                    ClrType = systemType
                };

                return clrTypeRef;
            }
            else
            {
                var targetType = _types[type.FullTypeName()];

                ODataEntityRef entityRef = new ODataEntityRef()
                {
                    Flags = flags,
                    ODataType = targetType
                };

                return entityRef;
            }
        }

        /// <summary>
        /// AsElementType strips any collection wrapper, so the caller must say through isCollection
        /// whether the original type was a collection.
        /// </summary>
        internal ODataTypeRefBase BuildTypeReference(IEdmType edmType, bool isCollection, bool isNullable)
        {
            ExceptionHelper.CheckArgumentNotNull(edmType, nameof(edmType));

            var type = edmType.AsElementType();
            ODataTypeRefFlags flags = isCollection ? ODataTypeRefFlags.Collection : ODataTypeRefFlags.None;

            flags |= isNullable ? ODataTypeRefFlags.Nullable : ODataTypeRefFlags.None;

            if (type is IEdmStringTypeReference stringTypeRef)
            {
                flags |= stringTypeRef.IsUnicode.GetValueOrDefault() ? ODataTypeRefFlags.UnicodeString : ODataTypeRefFlags.None;
            }

            if (type is IEdmPrimitiveType primitiveType)
            {
                var systemType = GetClrTypeName(type as IEdmPrimitiveType);

                ODataClrTypeRef clrTypeRef = new ODataClrTypeRef()
                {
                    Flags = flags,
                    ClrType = systemType
                };

                return clrTypeRef;
            }
            else
            {
                var targetType = _types[type.FullTypeName()];

                ODataEntityRef entityRef = new ODataEntityRef()
                {
                    Flags = flags,
                    ODataType = targetType
                };

                return entityRef;
            }
        }

        /// <summary>
        /// Splits on '/', drops empty pieces and $ref or $entity segments ignoring case, and cuts
        /// parenthesized argument lists from segments that start with an identifier. For example,
        /// "/messages(42)/$ref/" becomes "/messages". An input left with no segments gives an empty
        /// string.
        /// </summary>
        private static string PreProcessRelativeContextUri(string contextUri)
        {
            var contextUriSegments = contextUri.Split('/').Where(a => !string.IsNullOrEmpty(a)).ToList();

            // Remove well known path segments
            contextUriSegments.RemoveAll(a => Array.BinarySearch(WellKnownSegments, a, StringComparer.OrdinalIgnoreCase) >= 0);

            // Remove functions parameters
            Regex parse = new Regex(@"^([A-Za-z_]{1}[A-Za-z0-9_]{0,127})(\([^'""()]+\))*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            for (int i = 0; i < contextUriSegments.Count; i++)
            {
                Match parsingSegmentMatch = parse.Match(contextUriSegments[i]);
                // A successful match of this pattern always has three groups: the whole match, the
                // leading identifier and the last parenthesized block.
                if (!parsingSegmentMatch.Success || parsingSegmentMatch.Groups.Count != 3)
                {
                    continue;
                }

                // The block group succeeds only when at least one parenthesized block without
                // quotes follows the identifier. So "users('x')" is kept whole, while "items(1)"
                // becomes "items". Any text after the last block is cut as well, so "f(a)b"
                // becomes "f".
                if (!parsingSegmentMatch.Groups.OfType<Group>().All(a => a.Success))
                {
                    continue;
                }

                contextUriSegments[i] = parsingSegmentMatch.Groups[1].Value;
            }

            return contextUriSegments.Count != 0 ? "/" + string.Join("/", contextUriSegments) : string.Empty;
        }

        /// <summary>
        /// Parses with the flag that skips unexpected attributes and elements; on failure, all
        /// parse errors are joined with "; " into the exception message.
        /// </summary>
        private static IEdmModel LoadFromXml(string xml)
        {
            using (var sr = new StringReader(xml))
            {
                using (var xr = XmlReader.Create(sr))
                {
                    if (!CsdlReader.TryParse(xr, true, out IEdmModel model, out IEnumerable<EdmError> errors))
                    {
                        throw new InvalidOperationException(string.Join("; ", errors));
                    }
                    return model;
                }
            }
        }

        /// <summary>
        /// Types are built first because every later step indexes _types by full name. The
        /// hierarchy merge needs the declared properties, and annotations need the finished
        /// hierarchy table.
        /// </summary>
        private void BuildSchema(bool ignoreUnsupported, XmlAnnotations[] customAnnotations)
        {
            BuildType();
            BuildPropertiesByType(ignoreUnsupported);
            BuildOperations(ignoreUnsupported);
            BuildContainer();
            BuildPropertiesByTypeHierarchy();
            BuildAnnotations(ignoreUnsupported, customAnnotations);
        }

        /// <summary>
        /// Takes every schema type, whose element kind is TypeDefinition. Enums become enum
        /// descriptors and all other types become entity type descriptors. Structured types also
        /// record whether they are open and their full ancestor chain; inheritors are derived
        /// afterwards.
        /// </summary>
        private void BuildType()
        {
            _types.Clear();
            _parentsByTypeHierarchy.Clear();
            _inheritorsHierarchy.Clear();

            var types = _model.SchemaElements.Where(a => a.SchemaElementKind == EdmSchemaElementKind.TypeDefinition).OfType<IEdmSchemaType>();

            foreach (var type in types)
            {
                ODataTypeDescriptor descriptor = null;

                if (type is IEdmEnumType enumType)
                {
                    descriptor = BuildEnumDescriptor(enumType);
                }
                else
                {
                    descriptor = new ODataEntityTypeDescriptor()
                    {
                        Namespace = type.Namespace,
                        Name = type.Name
                    };
                }

                if (_types.ContainsKey(descriptor.FullName))
                {
                    Log.TraceWarning("Type already exists: '{0}'", descriptor.FullName);
                }

                _types[descriptor.FullName] = descriptor;

                if (type is IEdmStructuredType structuredType)
                {
                    ((ODataEntityTypeDescriptor)descriptor).IsOpen = structuredType.IsOpen;

                    HashSet<string> parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    IEdmStructuredType baseType = structuredType;

                    // Walks up the base chain: for C deriving from B, which derives from A, the
                    // set becomes {B, A}.
                    while ((baseType = baseType.BaseType) != null)
                    {
                        string parentName = EdmExtensions.GetTypeFullName((IEdmSchemaType)baseType);

                        if (!parents.Contains(parentName))
                        {
                            parents.Add(parentName);
                        }
                    }

                    // Only types with at least one ancestor get an entry; the query methods treat
                    // a missing entry as having no parents.
                    if (parents.Count > 0)
                    {
                        _parentsByTypeHierarchy[descriptor.FullName] = parents;
                    }
                }
            }

            // For C deriving from B, which derives from A, this yields A: {B, C}, B: {C} and C:
            // {}; enums and types without children get empty sets.
            foreach (var item in _types)
            {
                HashSet<string> inheritors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _inheritorsHierarchy[item.Key] = inheritors;

                foreach (var parentItem in _parentsByTypeHierarchy)
                {
                    if (parentItem.Value.Contains(item.Key) && !inheritors.Contains(parentItem.Key))
                    {
                        inheritors.Add(parentItem.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Records only the properties each structured type declares itself. An unsupported
        /// property is logged and skipped when ignoreUnsupported is true; otherwise an unsupported
        /// primitive throws from GetClrTypeName.
        /// </summary>
        private void BuildPropertiesByType(bool ignoreUnsupported)
        {
            _propertiesByType.Clear();

            // Only the properties a type declares itself; inherited ones are merged by
            // BuildPropertiesByTypeHierarchy.
            foreach (var type in _model.SchemaElements.OfType<IEdmStructuredType>())
            {
                var typeName = EdmExtensions.GetTypeFullName((IEdmSchemaType)type);
                var properties = new Dictionary<string, ODataPropertyDescriptor>(StringComparer.OrdinalIgnoreCase);
                // Every structured type gets an entry, even with no properties, so
                // BuildPropertiesByTypeHierarchy builds a merged table for each one.
                _propertiesByType[typeName] = properties;

                foreach (var property in type.DeclaredProperties)
                {
                    var descriptor = BuildPropertyDescriptor(property, _types, ignoreUnsupported);

                    if (descriptor == null)
                    {
                        Log.TraceWarning("Unsupported property. Type: {0} Property: {1}", typeName, property.Name);
                        continue;
                    }

                    properties[property.Name] = descriptor;
                }
            }
        }

        /// <summary>
        /// Indexes only bound operations, by binding element type and by full name. Unbound
        /// operations, operations bound to primitives and operations with an unsupported return or
        /// parameter type are left out.
        /// </summary>
        private void BuildOperations(bool ignoreUnsupported)
        {
            _operationsByType.Clear();
            _operationsByName.Clear();

            var operations = _model.SchemaElements.Where(a =>
                a.SchemaElementKind == EdmSchemaElementKind.Action ||
                a.SchemaElementKind == EdmSchemaElementKind.Function).OfType<IEdmOperation>();

            foreach (var operation in operations)
            {
                if (!operation.IsBound)
                {
                    continue;
                }

                // The binding parameter is the first parameter of a bound operation; it also stays
                // in the descriptor's parameter list built below.
                var bindParameter = operation.Parameters.First();

                // The cast yields null both for a primitive binding type and when
                // BuildTypeReference returned null because the type is unknown or unsupported.
                var edmEntityBoundTo = BuildTypeReference(bindParameter.Type, _types, ignoreUnsupported) as ODataEntityRef;

                if (edmEntityBoundTo == null)
                {
                    Log.TraceWarning("Unsupported operation bound to primitive type. BindingType: {0}", bindParameter.Type.FullName());
                    continue;
                }

                ODataOperationDescriptor opDescriptor = BuildOperationDescriptor(operation, edmEntityBoundTo, _types, ignoreUnsupported);

                if (opDescriptor == null)
                {
                    Log.TraceWarning("Unsupported operation. Operation: {0}", operation.FullName());
                    continue;
                }

                // FullName here is the element type's name, so collection-bound and instance-bound
                // operations land in one list and MatchesFlags later separates them.
                if (!_operationsByType.TryGetValue(edmEntityBoundTo.ODataType.FullName, out List<ODataOperationDescriptor> operationList))
                {
                    _operationsByType.Add(edmEntityBoundTo.ODataType.FullName, operationList = new List<ODataOperationDescriptor>());
                }

                operationList.Add(opDescriptor);

                if (!_operationsByName.TryGetValue(opDescriptor.FullName, out operationList))
                {
                    _operationsByName.Add(opDescriptor.FullName, operationList = new List<ODataOperationDescriptor>());
                }

                operationList.Add(opDescriptor);
            }
        }

        /// <summary>
        /// Builds descriptors for entity sets and singletons in the container; their entity types
        /// are looked up with the dictionary indexer, which relies on BuildType having registered
        /// them.
        /// </summary>
        private void BuildContainer()
        {
            _entities.Clear();
            _singletons.Clear();

            IEdmEntityContainer container = _model.EntityContainer;

            foreach (var element in container.Elements)
            {
                if (element.ContainerElementKind == EdmContainerElementKind.EntitySet)
                {
                    var entitySet = (IEdmEntitySet)element;
                    var edmEntity = new ODataContainerElementDescriptor()
                    {
                        Name = entitySet.Name,
                        Path = entitySet.Path.Path,
                        Type = _types[entitySet.EntityType().FullTypeName()],
                        IsEntitySet = true
                    };

                    // Navigation bindings whose target has errors are skipped and logged; each
                    // remaining binding records its path, target name and target type.
                    BuildNavigationProperties(edmEntity.NavigationPropertyRefs, _types, entitySet);

                    // A second element with the same name, ignoring case, replaces the first after
                    // the warning.
                    if (_entities.ContainsKey(entitySet.Name))
                    {
                        Log.TraceWarning("Entity already exists: '{0}'", entitySet.Name);
                    }

                    _entities[entitySet.Name] = edmEntity;
                }
                else if (element.ContainerElementKind == EdmContainerElementKind.Singleton)
                {
                    var entitySet = (IEdmSingleton)element;
                    var edmEntity = new ODataContainerElementDescriptor()
                    {
                        Name = entitySet.Name,
                        Path = entitySet.Path.Path,
                        Type = _types[entitySet.EntityType().FullTypeName()]
                    };

                    BuildNavigationProperties(edmEntity.NavigationPropertyRefs, _types, entitySet);

                    if (_singletons.ContainsKey(entitySet.Name))
                    {
                        Log.TraceWarning("Singleton already exists: '{0}'", entitySet.Name);
                    }

                    _singletons[entitySet.Name] = edmEntity;
                }
            }
        }

        /// <summary>
        /// Builds each merged table from the type's own properties first, then each ancestor's in
        /// hash-set order. MergeTypeProperties keeps the first descriptor it sees for a name, so
        /// the type's own declaration wins; between two ancestors declaring one name, whichever the
        /// set yields first wins.
        /// </summary>
        private void BuildPropertiesByTypeHierarchy()
        {
            _propertiesByTypeHierarchy.Clear();

            foreach (var item in _propertiesByType)
            {
                Dictionary<string, ODataPropertyDescriptor> allProperties = new Dictionary<string, ODataPropertyDescriptor>(StringComparer.OrdinalIgnoreCase);
                _propertiesByTypeHierarchy[item.Key] = allProperties;

                MergeTypeProperties(item.Key, allProperties);

                if (_parentsByTypeHierarchy.TryGetValue(item.Key, out HashSet<string> typeParents))
                {
                    foreach (var typeParent in typeParents)
                    {
                        MergeTypeProperties(typeParent, allProperties);
                    }
                }
            }
        }

        /// <summary>
        /// Capability restrictions are built only after both annotation passes have attached their
        /// annotations.
        /// </summary>
        private void BuildAnnotations(bool ignoreUnsupported, XmlAnnotations[] customAnnotations)
        {
            BuildSchemaAnnotations(ignoreUnsupported);
            BuildCustomAnnotations(customAnnotations, ignoreUnsupported);
            BuildCapabilityRestrictions();
        }

        private void BuildSchemaAnnotations(bool ignoreUnsupported)
        {
            EdmAnnotationBuilder annotationBuilder = new EdmAnnotationBuilder(_types, _propertiesByTypeHierarchy);

            foreach (var annotation in _model.VocabularyAnnotations)
            {
                // A target that cannot be found is skipped when ignoreUnsupported is true;
                // otherwise an InvalidOperationException with no message is thrown below.
                var target = annotationBuilder.FindTargetByEdm(annotation.Target, !ignoreUnsupported);

                if (target == null && ignoreUnsupported)
                {
                    continue;
                }

                if (target == null)
                {
                    throw new InvalidOperationException();
                }

                var targetAnnotation = annotationBuilder.BuildODataAnnotation(annotation);
                target.AddAnnotation(targetAnnotation);
            }
        }

        /// <summary>
        /// A null customAnnotations array means there is nothing to apply.
        /// </summary>
        private void BuildCustomAnnotations(XmlAnnotations[] customAnnotations, bool ignoreUnsupported)
        {
            if (customAnnotations == null)
            {
                return;
            }

            CustomAnnotationBuilder annotationBuilder = new CustomAnnotationBuilder(customAnnotations, _types, _propertiesByTypeHierarchy);
            annotationBuilder.Build(ignoreUnsupported);
        }

        /// <summary>
        /// Runs BuildRestrictions on each type and each declared property. Inherited entries share
        /// the same descriptor objects, so they are covered too. Properties added later by
        /// MergeMsExtension or MergeAADExtensions do not pass through this step.
        /// </summary>
        private void BuildCapabilityRestrictions()
        {
            foreach (var item in _types)
            {
                item.Value.BuildRestrictions();
            }

            foreach (var item in _propertiesByType)
            {
                foreach (var prop in item.Value)
                {
                    prop.Value.BuildRestrictions();
                }
            }
        }

        /// <summary>
        /// The underlying type goes through GetClrTypeName without ignoreUnsupported, so an
        /// unsupported underlying kind throws NotSupportedException; member values are taken from
        /// the model's integer values.
        /// </summary>
        private static ODataEnumDescriptor BuildEnumDescriptor(IEdmEnumType edmEnumType)
        {
            ODataEnumDescriptor enumDescriptor = new ODataEnumDescriptor()
            {
                Namespace = edmEnumType.Namespace,
                Name = edmEnumType.Name,
                IsFlags = edmEnumType.IsFlags,
                UnderlyingType = GetClrTypeName(edmEnumType.UnderlyingType)
            };

            foreach (var edmEnumMember in edmEnumType.Members)
            {
                enumDescriptor.Members.Add(new ODataEnumMember()
                {
                    Name = edmEnumMember.Name,
                    Value = edmEnumMember.Value.Value
                });
            }

            return enumDescriptor;
        }

        /// <summary>
        /// The target type is the element type of the binding target, looked up with the dictionary
        /// indexer, so it must already be registered in types.
        /// </summary>
        private static void BuildNavigationProperties(List<ODataNavigationPropertyRef> navigationPropertyRefs, Dictionary<string, ODataTypeDescriptor> types, IEdmNavigationSource navigationSource)
        {
            foreach (var navigationNavigationPropertyBinding in navigationSource.NavigationPropertyBindings)
            {
                if (navigationNavigationPropertyBinding.Target.Errors().Any())
                {
                    Log.ExtendedDebug("Skip navigation property binding because of errors: {0}", string.Join("\r\n", navigationNavigationPropertyBinding.Target.Errors().Select(a => a.ErrorMessage)));
                    continue;
                }

                navigationPropertyRefs.Add(new ODataNavigationPropertyRef()
                {
                    Name = navigationNavigationPropertyBinding.NavigationProperty.Name,
                    Path = navigationNavigationPropertyBinding.Path.Path,
                    TargetName = navigationNavigationPropertyBinding.Target.Name,
                    TargetType = types[navigationNavigationPropertyBinding.Target.Type.AsElementType().FullTypeName()]
                });
            }
        }

        /// <summary>
        /// Navigation properties get the Navigation flag, plus ContainsTarget when they are
        /// containment. The descriptor is null when the property's type cannot be mapped.
        /// </summary>
        private static ODataPropertyDescriptor BuildPropertyDescriptor(IEdmProperty property, Dictionary<string, ODataTypeDescriptor> types, bool ignoreUnsupported)
        {
            ODataPropertyFlags flags = ODataPropertyFlags.None;

            if (property.PropertyKind == EdmPropertyKind.Navigation)
            {
                flags |= ODataPropertyFlags.Navigation;
                IEdmNavigationProperty naviProp = (IEdmNavigationProperty)property;
                flags |= naviProp.ContainsTarget ? ODataPropertyFlags.ContainsTarget : ODataPropertyFlags.None;
            }

            var typeRef = BuildTypeReference(property.Type, types, ignoreUnsupported);

            if (typeRef == null)
            {
                return null;
            }

            var schemaProperty = new ODataPropertyDescriptor()
            {
                Name = property.Name,
                Flags = flags,
                TargetType = typeRef
            };

            return schemaProperty;
        }

        /// <summary>
        /// Unlike the instance overload, this one returns null instead of throwing for an unknown
        /// non-primitive type, and for an unsupported primitive when ignoreUnsupported is true; it
        /// also marks flags enums.
        /// </summary>
        private static ODataTypeRefBase BuildTypeReference(IEdmTypeReference edmTypeReference, Dictionary<string, ODataTypeDescriptor> types, bool ignoreUnsupported)
        {
            bool isCollection = edmTypeReference.Definition is IEdmCollectionType;
            ODataTypeRefFlags flags = isCollection ? ODataTypeRefFlags.Collection : ODataTypeRefFlags.None;

            flags |= edmTypeReference.IsNullable ? ODataTypeRefFlags.Nullable : ODataTypeRefFlags.None;

            var type = isCollection ? ((IEdmCollectionType)edmTypeReference.Definition).ElementType.Definition : edmTypeReference.Definition;

            if (type is IEdmStringTypeReference stringTypeRef)
            {
                flags |= stringTypeRef.IsUnicode.GetValueOrDefault() ? ODataTypeRefFlags.UnicodeString : ODataTypeRefFlags.None;
            }

            if (type is IEdmPrimitiveType primitiveType)
            {
                var systemType = GetClrTypeName(type as IEdmPrimitiveType, ignoreUnsupported);

                if (systemType == null)
                {
                    return null;
                }

                ODataClrTypeRef clrTypeRef = new ODataClrTypeRef()
                {
                    Flags = flags,
                    ClrType = systemType
                };

                return clrTypeRef;
            }
            else
            {
                // EnumFlags is set only for an enum type whose IsFlags is true.
                flags |= type.TypeKind == EdmTypeKind.Enum && (type as IEdmEnumType)?.IsFlags == true ? ODataTypeRefFlags.EnumFlags : ODataTypeRefFlags.None;

                var edmTypeFullName = type.AsElementType().FullTypeName();

                if (!types.ContainsKey(edmTypeFullName))
                {
                    Log.TraceWarning("Type not found. {0}", edmTypeFullName);

                    return null;
                }

                // The key is the same edmTypeFullName checked just above, so the lookup cannot
                // miss.
                var targetType = types[type.AsElementType().FullTypeName()];

                ODataEntityRef entityRef = new ODataEntityRef()
                {
                    Flags = flags,
                    ODataType = targetType
                };

                return entityRef;
            }
        }

        /// <summary>
        /// Functions always map a return type; actions map one only when they declare it, otherwise
        /// ReturnType stays null. One unmappable parameter or return type discards the whole
        /// operation.
        /// </summary>
        private static ODataOperationDescriptor BuildOperationDescriptor(IEdmOperation schemaOperation, ODataTypeRefBase boundToType, Dictionary<string, ODataTypeDescriptor> types, bool ignoreUnsupported)
        {
            ODataTypeRefBase returnType = null;

            if (schemaOperation.SchemaElementKind == EdmSchemaElementKind.Function ||
               (schemaOperation.SchemaElementKind == EdmSchemaElementKind.Action && schemaOperation.ReturnType != null))
            {
                returnType = BuildTypeReference(schemaOperation.ReturnType, types, ignoreUnsupported);

                if (returnType == null)
                {
                    Log.TraceWarning("Unsupported operation result type. Operation: {0}", schemaOperation.FullName());

                    return null;
                }
            }

            ODataOperationDescriptor result = new ODataOperationDescriptor()
            {
                Name = schemaOperation.Name,
                Namespace = schemaOperation.Namespace,
                ReturnType = returnType,
                BoundToType = boundToType,
                IsFunction = schemaOperation.SchemaElementKind == EdmSchemaElementKind.Function
            };

            foreach (var arg in schemaOperation.Parameters)
            {
                var argDescriptor = BuildOperationParameterDescriptor(arg, types, ignoreUnsupported);
                if (argDescriptor == null)
                {
                    Log.TraceWarning("Unsupported operation parameter type. Parameter: {0}", arg.Name);

                    return null;
                }

                result.Parameters.Add(argDescriptor);
            }

            return result;
        }

        private static ODataOperationParameter BuildOperationParameterDescriptor(IEdmOperationParameter operationParameter, Dictionary<string, ODataTypeDescriptor> types, bool ignoreUnsupported)
        {
            var argType = BuildTypeReference(operationParameter.Type, types, ignoreUnsupported);

            if (argType == null)
            {
                return null;
            }

            return new ODataOperationParameter()
            {
                Name = operationParameter.Name,
                Type = argType
            };
        }

        /// <summary>
        /// Maps EDM primitive kinds to CLR types. Kinds not listed, such as the geography and
        /// geometry kinds, are logged, then throw NotSupportedException, or give null when
        /// ignoreUnsupported is true.
        /// </summary>
        private static Type GetClrTypeName(IEdmPrimitiveType edmPrimitiveType, bool ignoreUnsupported = false)
        {
            var kind = edmPrimitiveType.PrimitiveKind;

            switch (kind)
            {
                case EdmPrimitiveTypeKind.Int32:
                    return typeof(int);
                case EdmPrimitiveTypeKind.String:
                    return typeof(string);
                case EdmPrimitiveTypeKind.Binary:
                    return typeof(byte[]);
                case EdmPrimitiveTypeKind.Decimal:
                    return typeof(decimal);
                case EdmPrimitiveTypeKind.Int16:
                    return typeof(short);
                case EdmPrimitiveTypeKind.Single:
                    return typeof(float);
                case EdmPrimitiveTypeKind.Boolean:
                    return typeof(bool);
                case EdmPrimitiveTypeKind.Double:
                    return typeof(double);
                case EdmPrimitiveTypeKind.Guid:
                    return typeof(Guid);
                case EdmPrimitiveTypeKind.Byte:
                    return typeof(byte);
                case EdmPrimitiveTypeKind.Int64:
                    return typeof(long);
                case EdmPrimitiveTypeKind.SByte:
                    return typeof(sbyte);
                case EdmPrimitiveTypeKind.DateTimeOffset:
                    return typeof(DateTimeOffset);
                case EdmPrimitiveTypeKind.Duration:
                    return typeof(TimeSpan);
                case EdmPrimitiveTypeKind.Date:
                    return typeof(Microsoft.OData.Edm.Date);
                case EdmPrimitiveTypeKind.TimeOfDay:
                    return typeof(Microsoft.OData.Edm.TimeOfDay);
                case EdmPrimitiveTypeKind.Stream:
                    return typeof(DataServiceStreamLink);
            }

            Log.TraceWarning(string.Format(CultureInfo.InvariantCulture, "Not supported primitive type: {0}", kind));

            if (!ignoreUnsupported)
            {
                throw new NotSupportedException(kind.ToString());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Adds only names not yet present, so the first descriptor merged for a name stays and
        /// later ones are logged and ignored; an unknown type adds nothing.
        /// </summary>
        private void MergeTypeProperties(string typeName, Dictionary<string, ODataPropertyDescriptor> allProperties)
        {
            if (!_propertiesByType.TryGetValue(typeName, out var properties))
            {
                return;
            }

            foreach (var p in properties)
            {
                if (!allProperties.ContainsKey(p.Key))
                {
                    allProperties.Add(p.Key, p.Value);
                }
                else
                {
                    Log.TraceWarning("Property is already defined. Type: {0} Property: {1}", typeName, p.Key);
                }
            }
        }

        /// <summary>
        /// Returns null for a type name not in SchemaExtKnownTypes; otherwise a CLR type reference,
        /// flagged as a collection when the property name matches a pattern.
        /// </summary>
        private static ODataClrTypeRef GetMsExtensionPropertyTypeRef(string name, string typeName, string[] mvExtAttributes)
        {
            if (!SchemaExtKnownTypes.TryGetValue(typeName, out var type))
            {
                return null;
            }

            ODataTypeRefFlags flags = ODataTypeRefFlags.None;

            if (IsCollection(name, mvExtAttributes))
            {
                flags |= ODataTypeRefFlags.Collection;
            }

            return new ODataClrTypeRef()
            {
                ClrType = type,
                Flags = flags
            };
        }

        /// <summary>
        /// Same as GetMsExtensionPropertyTypeRef, but checks AADSchemaExtKnownTypes, which also
        /// accepts LargeInteger.
        /// </summary>
        private static ODataClrTypeRef GetAADExtensionPropertyTypeRef(string name, string typeName, string[] mvExtAttributes)
        {
            if (!AADSchemaExtKnownTypes.TryGetValue(typeName, out var type))
            {
                return null;
            }

            ODataTypeRefFlags flags = ODataTypeRefFlags.None;

            if (IsCollection(name, mvExtAttributes))
            {
                flags |= ODataTypeRefFlags.Collection;
            }

            return new ODataClrTypeRef()
            {
                ClrType = type,
                Flags = flags
            };
        }

        /// <summary>
        /// Writes the property into the type's declared and merged tables, creating either one when
        /// missing and overwriting an existing name, then recurses into every inheritor. Inheritor
        /// sets hold all descendants at every depth, so a grandchild is written more than once with
        /// the same value. Each descendant's declared table also gains the property, so
        /// GetPropertiesByType on a descendant can list it twice. Types registered after BuildType
        /// have no inheritor entry and stop the recursion.
        /// </summary>
        private void AddPropertyToType(string typeName, string propertyName, ODataPropertyDescriptor property)
        {
            if (!_propertiesByType.TryGetValue(typeName, out var edmProperties))
            {
                _propertiesByType.Add(typeName, edmProperties = new Dictionary<string, ODataPropertyDescriptor>(StringComparer.OrdinalIgnoreCase));
            }

            if (edmProperties.ContainsKey(propertyName))
            {
                Log.ExtendedDebug("Property already exists. Type: '" + typeName + "' Property: '" + propertyName + "'");
            }

            edmProperties[propertyName] = property;

            if (!_propertiesByTypeHierarchy.TryGetValue(typeName, out edmProperties))
            {
                _propertiesByTypeHierarchy.Add(typeName, edmProperties = new Dictionary<string, ODataPropertyDescriptor>(StringComparer.OrdinalIgnoreCase));
            }

            if (edmProperties.ContainsKey(propertyName))
            {
                Log.ExtendedDebug("Property already exists. Type: '" + typeName + "' Property: '" + propertyName + "'");
            }

            edmProperties[propertyName] = property;

            if (_inheritorsHierarchy.TryGetValue(typeName, out var properties))
            {
                foreach (var inheritor in properties)
                {
                    AddPropertyToType(inheritor, propertyName, property);
                }
            }
        }

        /// <summary>
        /// Treats each mvExtAttributes entry as a regular expression matched anywhere in the name
        /// and case-sensitively; for example, the pattern "Tags" matches "extTags". An invalid
        /// pattern throws ArgumentException from Regex.
        /// </summary>
        private static bool IsCollection(string propertyName, string[] mvExtAttributes)
        {
            if (string.IsNullOrWhiteSpace(propertyName) || mvExtAttributes == null || mvExtAttributes.Length == 0)
            {
                return false;
            }

            return mvExtAttributes.Any(a => Regex.IsMatch(propertyName, a));
        }

        /// <summary>
        /// Parses the path against the model. Without dynamic segments, it converts every segment
        /// and returns null. With them, it walks the segments while tracking the last typed one. If
        /// a dynamic segment names a property of that type, including inherited ones, it returns
        /// the URL without that segment, leaving targetSegments null. For example, [me, X, Y] with
        /// X a property of me's type yields "/me/Y" for the next parse.
        /// </summary>
        private string ParseUrlSegments(string url, out List<ODataUriSegment> targetSegments)
        {
            targetSegments = null;

            var parser = new ODataUriParser(_model, new Uri(url, UriKind.Relative));

            var path = parser.ParsePath();
            var result = new List<ODataUriSegment>();

            var pathSegments = path.ToList();

            if (path.Any(a => a is DynamicPathSegment))
            {
                string lastValidType = null;

                for (int i = 0; i < pathSegments.Count; i++)
                {
                    if (pathSegments[i].EdmType != null)
                    {
                        var asElm = pathSegments[i].EdmType.AsElementType() as IEdmSchemaType;
                        lastValidType = asElm.Namespace + "." + asElm.Name;
                    }

                    // A dynamic segment that does not name a property of the last known type is
                    // kept in the result like any other segment.
                    if (pathSegments[i] is DynamicPathSegment && lastValidType != null && this.FindPropertyByType(lastValidType, pathSegments[i].Identifier) != null)
                    {
                        string rest = string.Join("/", pathSegments.Skip(i + 1).Select(a => a.Identifier));
                        rest = rest.Length > 0 ? "/" + rest : rest;

                        return "/" + string.Join("/", result.Select(a => a.Identifier)) + rest;

                    }

                    result.Add(BuildODataUriSegment(pathSegments[i]));
                }
            }
            else
            {
                foreach (var item in pathSegments)
                {
                    result.Add(BuildODataUriSegment(item));
                }
            }

            targetSegments = result;
            return null;
        }

        /// <summary>
        /// Creates a new entity type descriptor holding only the name and namespace, not the
        /// instance stored in _types, and does so even when the segment's type is an enum or
        /// primitive. A segment without an EDM type gets a null Type.
        /// </summary>
        private static ODataUriSegment BuildODataUriSegment(ODataPathSegment uriSegment)
        {
            var segmentType = uriSegment.EdmType == null ? null : uriSegment.EdmType.AsElementType() as IEdmSchemaType;

            ODataUriSegment result = new ODataUriSegment()
            {
                Identifier = uriSegment.Identifier,
                Type = segmentType == null ? null : new ODataEntityTypeDescriptor()
                {
                    Name = segmentType.Name,
                    Namespace = segmentType.Namespace
                }
            };

            return result;
        }
    }
}
