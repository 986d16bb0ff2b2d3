/*
 * Maps one entity type of the OData model onto one database table and answers, for any property
 * name, how to read it in SQL. Inititalize must run before any other member: it loads the table
 * description, works out the type hierarchy and flags, then LoadProps turns each model property
 * into a PropDefinition held in entityProps. Properties with a real column get column names and
 * converters. Properties without one are mapped into the jsonBlob column when the table has it and
 * the name is allowed there. Otherwise they are dropped unless computed. Lookups then resolve
 * names in a fixed order: column, navigation path, JSON blob, computed provider. Results are
 * cached in two concurrent dictionaries.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.SQL;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Cache.Contracts;
using System;
using log4net;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Schema
{
    public class EntitySchema : IEntitySchema
    {
        /// <summary>
        /// Set only by Inititalize; TableName and every lookup dereference it, so calling them
        /// before initialization throws a NullReferenceException.
        /// </summary>
        private ITableSchema tableSchema;

        private readonly IFactory<IValueGenerator> generators;
        private readonly ISchema schema;
        private readonly ILog logger;
        private readonly IKeyConverter keyConverter;
        private readonly ILinkService linkService;
        private readonly IDatabaseConnectionService connectionFactory;
        private readonly IJsonColumnConverter jsonColumnConverter;
        private readonly IEncryptionConverter encryptionConverter;
        private readonly IFactory<IValueConverter> customConverters;
        private readonly IAnnotationService annotationService;
        /// <summary>
        /// Keyed case-insensitively by property name. AddProperty keeps the first definition for a
        /// name, so later candidates that differ only by case are ignored.
        /// </summary>
        private readonly Dictionary<string, PropDefinition> entityProps = new Dictionary<string, PropDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the result of asking the computed-property providers for a name, including a null
        /// result. A name no provider knows is therefore asked about only once.
        /// </summary>
        private readonly ConcurrentDictionary<string, PropDefinition> computedPropsCache = new ConcurrentDictionary<string, PropDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by property name, alias flag and optional source. Only non-null results are
        /// stored, so unresolvable names are worked out again on every call.
        /// </summary>
        private readonly ConcurrentDictionary<string, SelectedColumn> selectedColumnsCache = new ConcurrentDictionary<string, SelectedColumn>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Materialized once here; the array order decides which provider wins when several can
        /// supply the same computed property.
        /// </summary>
        private readonly IComputedProperty[] computedProps;
        /// <summary>
        /// Filled by GetColumnOnlyProps during initialization. Names in it must never be resolved
        /// through the JSON blob.
        /// </summary>
        private HashSet<string> noJsonProps = new HashSet<string>();
        /// <summary>
        /// Rebuilt at the end of LoadProps; empty until initialization has run.
        /// </summary>
        private List<SelectedColumn> defaultColumns = new List<SelectedColumn>();
        private List<PropDefinition> physColumnProps = new List<PropDefinition>();
        /// <summary>
        /// Appended to by CollectMandatoryProps in the order type, nested type, entity key.
        /// </summary>
        private List<SelectedColumn> mandatoryColumns = new List<SelectedColumn>();

        public EntitySchema(
            ISchema schema,
            ILinkService linkService,

            IAnnotationService annotationService,
            IFactory<IValueGenerator> generators,
            IFactory<IValueConverter> customConverters,
            IJsonColumnConverter jsonColumnConverter,
            IKeyConverter keyConverter,
            IEncryptionConverter encryptionConverter,
            IDatabaseConnectionService connectionFactory,
            IFactory<IComputedProperty> computedProps,
            ILog logger)
        {
            this.schema = schema;
            this.logger = logger;
            this.annotationService = annotationService;
            this.connectionFactory = connectionFactory;
            this.generators = generators;
            this.keyConverter = keyConverter;
            this.jsonColumnConverter = jsonColumnConverter;
            this.encryptionConverter = encryptionConverter;
            this.customConverters = customConverters;
            this.linkService = linkService;
            // Enumerates the factory once so later GetProperty calls do not re-create provider
            // instances.
            this.computedProps = computedProps.GetInstances().ToArray();
        }

        /// <summary>
        /// Comes from the table schema object, so it reflects the name passed to Inititalize as
        /// held by that object.
        /// </summary>
        public string TableName => tableSchema.Name;

        public string Namespace { get; private set; }

        public bool HasTriggers { get; private set; }

        public bool HasJsonBlob { get; private set; }

        public bool IsPolymorph { get; private set; }

        public bool IsReadOnly { get; private set; }

        public bool IsClrType { get; private set; }

        public bool IsFileMedia { get; private set; }

        public bool IsHistoryPartition { get; private set; }

        public IEnumerable<IEdmEntityType> HandledTypes { get; private set; }

        public IEnumerable<ContainedProperty> ContainedProperties { get; private set; }

        public string EntityTypeName => MainEntityType.FullTypeName();

        public IEdmEntityType MainEntityType { get; private set; }

        /// <summary>
        /// Builds a TableSchema from the connection service for the given table name and runs the
        /// full initialization with it.
        /// </summary>
        public void Inititalize(string tableName, string @namespace, IEdmEntityType entityType, bool readOnly)
        {
            Inititalize(new TableSchema(connectionFactory, tableName), @namespace, entityType, readOnly);
        }

        protected void Inititalize(ITableSchema tblSchema, string @namespace, IEdmEntityType entityType, bool readOnly)
        {
            // The table schema must be assigned first, because TableName, HasTriggers and the
            // column lookups in LoadProps all read from it.
            tableSchema = tblSchema;
            MainEntityType = entityType;
            Namespace = @namespace ?? string.Empty;
            IsReadOnly = readOnly;
            IsFileMedia = entityType.IsEqualOrDerivedFrom("cyverex.graph.fileMediaObject");
            IsClrType = schema.GetClrType(entityType.FullTypeName()) != null;
            // Includes the entity type itself together with its hierarchy, so a type with no
            // derived types yields one element and IsPolymorph stays false.
            HandledTypes = schema.GetTypeHierarchy(entityType, true).OfType<IEdmEntityType>().ToArray();
            IsPolymorph = HandledTypes.Count() > 1;
            // Uses a plain prefix test on the table name. The flag changes which property names
            // GetColumnOnlyProps keeps out of the JSON blob.
            IsHistoryPartition = TableName.StartsWith("HM");

            // Treats a missing schema or trigger list the same as an empty one, giving false.
            HasTriggers = tableSchema?.Triggers?.Any() == true;
            // Must follow the IsPolymorph and IsHistoryPartition assignments, because both decide
            // which names join the column-only set.
            noJsonProps = GetColumnOnlyProps();
            BuildContainedProperties();
            // Runs last because it relies on noJsonProps, IsPolymorph and HandledTypes computed
            // above.
            LoadProps();
        }

        public IReadOnlyDictionary<string, PropDefinition> GetProps()
        {
            return entityProps;
        }

        /// <summary>
        ///  Gets the property definition if it exists (columns, complext types, etc) or creates a new definition if it a computed/synthetic property.
        /// </summary>
        public PropDefinition GetProperty(string propName)
        {

            // Matches regardless of case, since entityProps uses an OrdinalIgnoreCase comparer.
            entityProps.TryGetValue(propName, out var definition);

            // On a miss, every provider is asked in array order and the first non-null definition
            // is kept. The result, even null, is stored, so later calls skip the providers.
            if (definition == null)
            {
                // this is a computed or synthetic property
                ////  cannot be a normal column or complex type
                ////  cannot be a json column or an entity nav prop or nested prop
                definition = computedPropsCache.GetOrAdd(propName, (_) => computedProps
                    .Select(c => c.Get(this, propName))
                    .FirstOrDefault(d => d is not null));
            }

            return definition;
        }

        /// <summary>
        ///Gets OData key property definition.
        /// </summary>
        public PropDefinition GetEntityKeyProperty()
        {
            // Relies on the Key flag that LoadProps sets only on column-backed properties whose
            // name matches one of the EDM key names.
            return entityProps.Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.Key));
        }

        /// <summary>
        /// Gets primary key property definition.
        /// </summary>
        public PropDefinition GetPrimaryKeyProperty()
        {
            // The PrimaryKey flag comes from the table column itself, so this may differ from the
            // OData key returned by GetEntityKeyProperty.
            return entityProps.Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.PrimaryKey));
        }

        /// <summary>
        /// Get property the contains the data blob column of table
        /// </summary>
        public PropDefinition GetBlobProperty()
        {
            // Only the definition created by AddJsonBlob carries the JsonBlob flag, so this is
            // null for tables without that column.
            return entityProps.Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.JsonBlob));
        }


        public string GetEntityKeyColumnAlias(string customPrefix)
        {
            // Looks up the key property the same way as GetEntityKeyProperty, returning null when
            // the entity has none.
            var keyProp = entityProps.Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.Key));
            if (keyProp == null)
            {
                return null;
            }

            // With no prefix the stored default alias "Table.key" is returned; with prefix "t" and
            // key "id" the result is "t.id".
            return customPrefix == null ? keyProp.DefaultAlias : customPrefix + "." + keyProp.Name;
        }

        public PropDefinition GetTypeProperty()
        {
            // The Type flag is set only on "objectType" and only when the entity type has derived
            // types.
            return entityProps.Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.Type));
        }

        public PropDefinition GetNestedTypeProperty()
        {
            // only return if this table has nested type, all others will not have it
            if (!HasJsonBlob)
            {
                return null;
            }

            // Uses a case-sensitive comparison, unlike the dictionary lookups elsewhere, so only
            // the exact name "nestedType" matches.
            return entityProps.Values.FirstOrDefault(item => item.Name.Equals("nestedType"));
        }

        public IEnumerable<SelectedColumn> GetDefaultColumns()
        {
            return defaultColumns;
        }

        public IEnumerable<SelectedColumn> GetMandatoryColumns()
        {
            return mandatoryColumns;
        }

        public SelectedColumn GetFullColumn(string propName, bool @alias, string customSource = null)
        {
            // Without a custom source the table name is used as the qualifier, so column
            // references and aliases are prefixed with the table.
            var singleAlias = customSource ?? TableName;
            return SelectAndCacheColumn(propName, singleAlias, @alias);
        }

        public SelectedColumn GetNoSourceColumn(string propName, bool @alias)
        {
            return SelectAndCacheColumn(propName, null, @alias);
        }

        public string GetFullColumnName(string propName, bool @alias, string customSource = null)
        {
            var column = GetFullColumn(propName, @alias, customSource);
            // Null when the name cannot be resolved by any route in SelectColumn.
            return column?.SelectClauseItem;
        }

        public string GetNoSourceColumnName(string propName, bool @alias)
        {
            var column = GetNoSourceColumn(propName, @alias);
            return column?.SelectClauseItem;
        }

        public IEnumerable<PropDefinition> GetPhysicalProps()
        {
            return physColumnProps;
        }


        #region private methods

        private SelectedColumn SelectAndCacheColumn(string propName, string source, bool @alias)
        {
            // The key encodes all three inputs; for example "name", true, "u" gives "name_True_u",
            // while a null source gives "name_True". Calls that differ only in source get separate
            // entries.
            var cacheKey = source == null ? $"{propName}_{@alias}" : $"{propName}_{@alias}_{source}";

            // Two threads can both miss and build a column at the same time; TryAdd keeps the
            // first one stored, while each caller returns the instance it built.
            if (!selectedColumnsCache.TryGetValue(cacheKey, out var column))
            {
                column = SelectColumn(propName, source, @alias);
                if (column != null)
                {
                    selectedColumnsCache.TryAdd(cacheKey, column);
                }
            }

            return column;
        }

        private SelectedColumn SelectColumn(string propName, string source, bool withAlias)
        {
            // Resolves through GetProperty, so computed-provider definitions take part here too.
            var propDef = GetProperty(propName);
            var result = new SelectedColumn
            {
                IsExpression = propDef?.Expression != null,
                Name = propName,
                PropDefinition = propDef
            };

            // First route: definitions that already know their column or are expressions build
            // their own select item, so their builders decide the SQL text.
            if (propDef != null && (propDef.ShortColumn != null || propDef.IsExpression()))
            {
                if (source == null)
                {
                    result.SelectClauseItem = propDef.GetNoSourceColumnName(withAlias);
                    result.ResultingName = propDef.Name;
                }
                else
                {
                    // With a source and alias, the result is named "source.prop", for example
                    // "u.name"; without an alias the plain property name is kept.
                    var newAlias = withAlias ? source + "." + propDef.Name : null;
                    result.SelectClauseItem = propDef.BuildFullColumn(source, newAlias);
                    result.ResultingName = newAlias ?? propDef.Name;
                }

                return result;
            }

            // has column
            if (tableSchema.GetColumn(propName) != null)
            {
                // Second route: a physical column of that name exists but has no usable
                // definition, so the raw name is selected, aliased when asked.
                if (withAlias)
                {
                    // For example "status" with source "u" is aliased as "u.status"; without a
                    // source the alias is the name itself.
                    var newAlias = source != null ? source + "." + propName : propName;
                    result.SelectClauseItem = SqlColumnHelper.BuildWithAlias(propName, newAlias);
                    result.ResultingName = newAlias;
                }
                else
                {
                    result.SelectClauseItem = propName;
                    result.ResultingName = propName;
                }

                return result;
            }

            // navigation prop
            // some time, navigation name might be treated as nested unless it is dereferenced first
            // so we have to check to see if this goes to a single link or not

            var navigationProp = GetNestedNavigationProperty(propName);
            // Third route: the first path segment names a navigation property. Once that matches,
            // the name never falls through to the JSON route below.
            if (navigationProp != null)
            {
                // Name is filled only for a resolvable two-segment path with link references. A
                // bare navigation name or an unresolved path yields no column.
                if (navigationProp.Name == null)
                {
                    return null;
                }


                // Records which navigation and nested property the caller has to join on, along
                // with the reference path from the link service.
                result.NavigationSource = navigationProp.Source;
                result.NavigationNestedName = navigationProp.Name;
                result.References = navigationProp.References;

                if (source == null)
                {
                    // The whole path, such as "manager.name", is both the selected item and the
                    // resulting name.
                    result.SelectClauseItem = withAlias ? propName.BuildWithAlias(propName) : propName;
                    result.ResultingName = propName;
                }
                else // needs aliasing
                {
                    result.SelectClauseItem = withAlias ? propName.BuildWithAlias(source + "." + propName) : propName;
                    result.ResultingName = withAlias ? source + "." + propName : propName;
                }

                return result;
            }

            // dynamic column
            if (HasJsonBlob && CanBeJsonBased(propName) && (propDef == null || !propDef.Type.HasFlag(PropertyType.Computed)))
            {
                // could be a complex type
                if (FindIfComplexProperty(propName))
                {
                    // Fourth route, for JSON-stored names: structured or collection values use the
                    // complex extractor, while scalars use the scalar extractor below.
                    if (source == null)
                    {
                        var complexName = SqlColumnHelper.BuildComplexName(propName);
                        result.SelectClauseItem = withAlias ? SqlColumnHelper.BuildWithAlias(complexName, propName) : complexName;
                        // Without an alias the caller sees the raw extraction expression as the
                        // resulting name, not the property name.
                        result.ResultingName = withAlias ? propName : complexName;
                    }
                    else
                    {
                        var jsonComplexName = SqlColumnHelper.BuildJsonComplexName(source, propName);
                        if (withAlias)
                        {
                            var newAlias = source + "." + propName;
                            result.SelectClauseItem = SqlColumnHelper.BuildWithAlias(jsonComplexName, newAlias);
                            result.ResultingName = newAlias;
                        }
                        else
                        {
                            result.SelectClauseItem = jsonComplexName;
                            result.ResultingName = jsonComplexName;
                        }
                    }
                }
                else
                {
                    // Scalar values read from the blob; the alias and naming rules mirror the
                    // complex branch above.
                    if (source == null)
                    {
                        var primitiveName = SqlColumnHelper.BuildScalarName(propName);
                        result.SelectClauseItem = withAlias ? SqlColumnHelper.BuildWithAlias(primitiveName, propName) : primitiveName;
                        result.ResultingName = withAlias ? propName : primitiveName;
                    }
                    else
                    {
                        var jsonScalarName = SqlColumnHelper.BuildJsonScalarName(source, propName);
                        result.SelectClauseItem = withAlias ? SqlColumnHelper.BuildWithAlias(jsonScalarName, source + "." + propName) : jsonScalarName;
                        result.ResultingName = withAlias ? source + "." + propName : jsonScalarName;
                    }
                }

                // Only reached when the table has a blob column and the name is not column-only
                // and not flagged computed.
                return result;
            }

            // No route matched; the caller receives null and SelectAndCacheColumn does not cache
            // it.
            return null;
        }

        /// <summary>
        /// Gets collection of SQL full column names using or not using Table/Alias prefix.
        /// </summary>
        public HashSet<string> GetNoAliasColumns(string customSource = null)
        {
            // Without a custom source the stored "[Table].[column]" strings are reused. With one,
            // they are rebuilt, for example "[u].[name]" for source "u".
            if (customSource == null)
            {
                return physColumnProps.Select(item => item.FullColumn).ToHashSet();
            }
            else
            {
                // Uses ShortColumn, which LoadProps and CheckExtraProps fill for real columns. The
                // set uses the default case-sensitive comparer.
                return physColumnProps.Select(item => (string)$"[{customSource}].[{item.ShortColumn}]").ToHashSet();
            }
        }

        public HashSet<string> GetShortColumnNames()
        {
            // Lists the bare column names of the same physical properties, without table
            // qualifiers.
            return physColumnProps.Select(item => item.ShortColumn).ToHashSet();
        }


        private NestedNavProperty GetNestedNavigationProperty(string propName)
        {
            // Any of '_', '.' or '/' separates segments, so "manager_name", "manager.name" and
            // "manager/name" all split into ["manager","name"].
            var temp = propName.Split(new[] { '_', '.', '/' });
            // Only the first segment is matched against the main entity type's navigation
            // properties.
            var nestedNavProperty = schema.GetNavigationProperty(MainEntityType, temp.First());

            if (nestedNavProperty == null)
            {
                return null;
            }

            var toReturn = new NestedNavProperty
            {
                Source = nestedNavProperty.Name
            };

            ////original property
            if (temp.Length != 2)
            {
                // Paths with one segment or with three or more only report the navigation source
                // and leave Name null.
                return toReturn;
            }

            var navigatorNestedProp = temp.Last();

            // make sure the road is clear and return if there is a problem
            // that's when let it fall back
            if (nestedNavProperty?.Type == null ||
                nestedNavProperty.Type.IsCollection())
            {
                // Collection-valued navigations are not dereferenced into a single nested value,
                // so only the source is reported.
                return toReturn;
            }

            // look for the property on the structured type, if not found somewhere in hierarchy maybe it is dynamic, let it fall back
            var typeDefinition = nestedNavProperty.Type.Definition as IEdmStructuredType;
            // The nested name must exist on the target type or on any type in its hierarchy. If it
            // does not, Name stays null and SelectColumn returns null.
            if (schema.GetStructuredProperty(typeDefinition, navigatorNestedProp) == null &&
                !schema.GetTypeHierarchy(typeDefinition, true).Any(d => schema.GetProperty(d, navigatorNestedProp) != null))
            {
                return toReturn;
            }

            // The link service supplies the join path between this table and the navigation.
            // Without references the nested name is not set.
            var refs = linkService.GetReferences(TableName, nestedNavProperty.Name);

            ////has conjunction reference path
            if (refs != null && refs.Any())
            {
                toReturn.Name = navigatorNestedProp;
                toReturn.References = refs;
            }

            return toReturn;
        }

        public bool FindIfComplexProperty(string propName)
        {
            // The modified postfix is removed and dots become slashes, turning "address.city" into
            // the model path "address/city" before the lookup.
            IEdmProperty edmProperty = schema.FindProperty(HistoryRecordProps.RemoveModifiedPostfix(propName).Replace(".", "/"));

            // Collections count as complex even when their elements are primitive, so they are
            // read with the complex JSON extractor.
            return edmProperty != null && (edmProperty.Type.IsCollection() || edmProperty.Type.IsStructured());
        }



        /// <summary>
        /// Loads table structure, separates columns to physical and virtual sets and validates syntax for virtual columns.
        /// </summary>
        private void LoadProps()
        {
            // Runs first so the blob column occupies its name in entityProps and HasJsonBlob is
            // known before any property decides whether it can be blob-backed.
            HasJsonBlob = AddJsonBlob();

            // Key names come from the EDM entity key and are compared case-insensitively with
            // property names further down.
            var keysNames = MainEntityType.Key().Select(item => item.Name);

            // returns all schema properties to get odd properties
            var schemaProps = schema.GetProperties(MainEntityType);
            // CLR properties come from every mapped type in the hierarchy. DistinctBy keeps the
            // first type's property when names repeat.
            PropertyInfo[] clrProps = null;
            if (IsClrType)
            {
                clrProps = HandledTypes
                                .Select(item => schema.GetClrType(item.FullTypeName()))
                                .Where(item => item != null)
                                .SelectMany(item => item.GetProperties())
                                .DistinctBy(item => item.Name)
                                .ToArray();
            }

            // When the model has no CLR types, the properties of the entity base class are used
            // instead.
            if (clrProps == null || !clrProps.Any())
            {
                clrProps = typeof(entity).GetProperties();
            }

            // Adds properties declared only on derived types. The first declaration of each name
            // wins, and names already on the main type are excluded case-insensitively.
            var metadataProps = HandledTypes
                    .SelectMany(item => schema.GetProperties(item))
                    .GroupBy(prop => prop.Name)
                    .Select(group => group.First())
                    .Where(prop => !schemaProps.Any(item => item.Name.Equals(prop.Name, System.StringComparison.OrdinalIgnoreCase)))
                    .ToArray();

            // for each clr and metadata prop, see if there is a column for it, then build a definition
            foreach (var prop in schemaProps.Concat(metadataProps))
            {
                // Column lookup is by the model property name; no column means the value can only
                // be blob-backed or computed.
                var column = tableSchema.GetColumn(prop.Name);
                // CLR properties are matched case-insensitively, so "Id" on the class binds to
                // "id" in the model.
                var clrProp = clrProps?.FirstOrDefault(item => string.Compare(item.Name, prop.Name, true) == 0);
                var definition = new PropDefinition
                {
                    Name = prop.Name,
                    EdmType = prop.Type,
                    ElementType = prop.Type?.Definition?.AsElementType(),
                    TypeKind = prop.Type.TypeKind(),
                    ClrInfo = clrProp,
                    ClrType = clrProp?.PropertyType,
                    EntityTypeName = prop.DeclaringType.FullTypeName(),
                    DefaultAlias = TableName + "." + prop.Name,
                    ColumnInfo = column
                };

                // A false result means another definition with the same name, ignoring case, was
                // added earlier, such as the blob column; this candidate is then skipped entirely.
                if (AddProperty(definition))
                {
                    // Structured or enum element types without a CLR property fall back to the CLR
                    // type the schema registers for the EDM type.
                    if (definition.ClrType == null && definition.ElementType != null && definition.ElementType.TypeKind != EdmTypeKind.Primitive)
                    {
                        var innerClrType = schema.GetClrType(definition.EdmType?.Definition);
                        if (innerClrType != null)
                        {
                            definition.ClrType = innerClrType;
                        }
                    }

                    // Only complex element types expose their member properties; others get an
                    // empty array so callers need no null check.
                    var complexType = definition.ElementType as IEdmComplexType;
                    if (complexType != null)
                    {
                        definition.ElementProps = complexType.Properties().ToArray();
                    }
                    else
                    {
                        definition.ElementProps = Array.Empty<IEdmProperty>();
                    }

                    // Navigation properties stay in entityProps with only the Navigation flag when
                    // no column backs them. Attributes, JSON mapping and converters are not
                    // processed for them.
                    if (prop.PropertyKind == EdmPropertyKind.Navigation)
                    {
                        definition.Type |= PropertyType.Navigation;

                        // treat as normal column if table has a column for it (hard mapped)
                        if (column == null)
                        {
                            continue;
                        }
                    }

                    // building the type column should not depend on having a column for it
                    if (IsPolymorph && definition.Name.Is("objectType"))
                    {
                        // Set before the column check so the discriminator is flagged even when it
                        // lives in the blob.
                        definition.Type |= PropertyType.Type;
                    }

                    // Runs before converters are assigned below. Key and complex columns later
                    // replace any converter set here, while the string-to-uniqueidentifier branch
                    // keeps an existing one.
                    ProcessPropertyAttributes(definition, prop, column);

                    // no column: the property is either json based or computed
                    if (column == null)
                    {
                        // Read after attribute processing, so both computed table columns and the
                        // Computed attribute count.
                        var isComputed = definition.Type.HasFlag(PropertyType.Computed);
                        if (HasJsonBlob && CanBeJsonBased(definition.Name))
                        {
                            DefineBlobProperty(definition);
                        }
                        else if (!isComputed)
                        {
                            // Column-only names without a column and not computed are not
                            // mappable, so the definition is taken back out of entityProps.
                            entityProps.Remove(prop.Name);
                        }
                    }
                    else
                    {
                        // non-blob columns
                        definition.ShortColumn = column.Name;
                        // Column-backed properties get the bracketed "[Table].[column]" form and
                        // an alias of "Table.prop" for select lists.
                        definition.DataType = column.DataType;
                        definition.IsTextColumn = column.IsText;
                        definition.FullColumn = (string)$"[{TableName}].[{column.Name}]";
                        definition.ColumnWithAlias = definition.FullColumn.BuildWithAlias(definition.DefaultAlias);
                        definition.Type |= PropertyType.Column;

                        // The PrimaryKey flag follows the database, independent of whether the
                        // property is also the OData key.
                        if (column.PrimaryKey)
                        {
                            definition.Type |= PropertyType.PrimaryKey;
                        }

                        // OData key columns always go through the key converter, overwriting any
                        // converter chosen from attributes.
                        if (keysNames.Any(item => string.Compare(item, prop.Name, true) == 0))
                        {
                            definition.Type |= PropertyType.Key | PropertyType.Convertible;
                            definition.Converter = keyConverter;
                        }

                        if (definition.TypeKind == EdmTypeKind.Enum)
                        {
                            definition.Type |= PropertyType.Enum | PropertyType.Scalar;
                        }
                        else if (definition.TypeKind == EdmTypeKind.Primitive)
                        {
                            definition.Type |= PropertyType.Scalar;

                            // A string property stored in a uniqueidentifier column gets the key
                            // converter only when no converter was chosen earlier.
                            if (definition.Converter == null &&
                                prop.Type.PrimitiveKind() == EdmPrimitiveTypeKind.String &&
                                column.DataType == "uniqueidentifier")
                            {
                                definition.Type |= PropertyType.Convertible;
                                definition.Converter = keyConverter;
                            }
                        }
                        else
                        {
                            // Structured values in a real column are serialized. A converter
                            // registered under the EDM type's full name takes precedence over the
                            // generic JSON converter.
                            definition.Type |= PropertyType.Complex | PropertyType.Convertible;

                            // check if there is a custom converter
                            if (customConverters.HasNamedService(prop.Type.FullName()))
                            {
                                definition.Converter = customConverters.GetInstance(prop.Type.FullName());
                            }
                            else
                            {
                                definition.Converter = jsonColumnConverter;
                            }
                        }

                        // Defaults are read only for real columns, after the key flag and
                        // generator are known, because SetDefaultValue skips both.
                        SetDefaultValue(definition, column);
                    }
                }
            }

            // Create mappings for special objects if given
            if (clrProps != null)
            {
                // Picks up table columns that match CLR properties with no model property, after
                // all model-driven definitions exist.
                CheckExtraProps(clrProps);
            }

            // load physical columns which are the columns that has either a column (constant) or is a simple type, not json based
            physColumnProps = entityProps.Values.Where(item => item.Type.HasFlag(PropertyType.Column) && !item.Type.HasFlag(PropertyType.Dynamic)).ToList();

            // Default select list: one aliased item per physical column, including the blob column
            // itself.
            defaultColumns = physColumnProps.Select(a => new SelectedColumn
            {
                Name = a.Name,
                SelectClauseItem = SqlColumnHelper.GetColumnWithAlias(a),
                PropDefinition = a
            }).ToList();

            // Must run after entityProps is complete, since it looks up the type, nested type and
            // key definitions.
            CollectMandatoryProps();
        }

        private void BuildContainedProperties()
        {
            // Only types in the "cyverex.graph" namespace contribute contained navigation
            // properties; others get an empty set.
            var entityTypes = HandledTypes.Where(a => a.Namespace == "cyverex.graph");
            if (entityTypes.Any())
            {
                // The projection is not materialized, so each enumeration of ContainedProperties
                // queries the schema again and creates new objects.
                ContainedProperties = entityTypes.SelectMany(a => schema.GetNavigationProps(a).Where(c => c.ContainsTarget))
                    .Distinct()
                    .Select(a => new ContainedProperty
                    {
                        Name = a.Name,
                        ParentType = HandledTypes.Count() == 1 ? EntityTypeName : a.DeclaringType.FullTypeName(),
                        PropertyType = a.Type.Definition.AsElementType().FullTypeName(),
                        SingleValued = !a.Type.IsCollection()
                    });
            }
            else
            {
                // An empty array lets callers enumerate without a null check.
                ContainedProperties = Array.Empty<ContainedProperty>();
            }
        }

        private void SetDefaultValue(PropDefinition propDef, TableColumn column)
        {
            // read column default value if it is not a computed one
            if (propDef.ClrInfo != null && !propDef.Type.HasFlag(PropertyType.Key) && propDef.Generator == null && !column.Nullable)
            {
                // Database defaults are considered only for CLR-backed, non-key, non-generated,
                // non-nullable columns.
                if (column.DefaultValue is not null)
                {
                    // A default ending in "()" is kept as a function to run in SQL rather than
                    // parsed into a value.
                    if (column.DefaultValue.EndsWith("()"))
                    {
                        propDef.DefaultValueFunction = column.DefaultValue;
                        propDef.IsDefaultValueColumn = true;
                    }
                    else
                    {
                        // Unparseable defaults yield null and leave IsDefaultValueColumn false.
                        propDef.DefaultValue = ParseDefaultValue(propDef, column.DefaultValue);

                        propDef.IsDefaultValueColumn = propDef.DefaultValue != null;
                    }
                }

                // set appropriate default value if it is value type or no default value provided and has no default constructor
                // note if default value provided, it overrides the value type or not, so be careful when mapping non-nullable columns
                if ((propDef.DefaultValue == null && propDef.DefaultValueFunction == null && propDef.ClrType.IsValueType) ||
                    propDef.ClrType.GetConstructor(Type.EmptyTypes) != null)
                {
                    // Value types without a default get their zero value, such as 0 for int. Any
                    // type with a public parameterless constructor also gets a new instance,
                    // replacing a parsed default.
                    propDef.DefaultValue = Activator.CreateInstance(propDef.ClrType);
                }
            }
        }

        private object ParseDefaultValue(PropDefinition propDef, string columnDefaultValue)
        {
            // A null default has nothing to parse.
            if (columnDefaultValue == null)
            {
                return null;
            }

            try
            {
                // Booleans accept "1" and "0" as well as "true" and "false"; anything else falls
                // through to the general converters.
                if (propDef.ClrType == typeof(bool))
                {
                    // some sql server may save number as bit
                    if (columnDefaultValue == "1")
                    {
                        return true;
                    }
                    else if (columnDefaultValue == "0")
                    {
                        return false;
                    }
                    else if (bool.TryParse(columnDefaultValue, out var result))
                    {
                        return result;
                    }
                }

                // The type's TypeConverter is tried first, and its failure is swallowed so the
                // ChangeType fallback still runs.
                var typeConverter = TypeDescriptor.GetConverter(propDef.ClrType);
                if (typeConverter.CanConvertFrom(typeof(string)))
                {
                    // if it fails with method below, do the try catch with this command here first
                    try
                    {
                        return typeConverter.ConvertFrom(columnDefaultValue);
                    }
                    catch (Exception)
                    {
                    }
                }

                // For example an int property with default "5" is handled by the converter above,
                // while a type without a string converter is converted here.
                return Convert.ChangeType(columnDefaultValue, propDef.ClrType);
            }
            catch (Exception)
            {
            }

            // Every failure path ends here, so callers treat a null result as no usable default.
            return null;
        }

        private void DefineBlobProperty(PropDefinition definition)
        {
            // Primitive and enum values are extracted from the blob as scalars, and everything
            // else as complex JSON.
            if (definition.TypeKind == EdmTypeKind.Primitive || definition.TypeKind == EdmTypeKind.Enum)
            {
                // complex columns will not enter here since only scalars are stored in blob column as scalars
                definition.FullColumn = SqlColumnHelper.BuildJsonScalarName(TableName, definition.Name);
                definition.ColumnWithAlias = definition.FullColumn.BuildWithAlias(definition.DefaultAlias);
                // The Dynamic flag keeps blob-backed properties out of physColumnProps and the
                // default select list.
                definition.Type |= PropertyType.Column | PropertyType.Scalar | PropertyType.Dynamic | PropertyType.Convertible;

                if (definition.Converter == null)
                {
                    definition.Converter = jsonColumnConverter;
                }

                // a column type is used by primary key and regular columns, so we may have mappings here
                if (definition.EdmType?.Definition is IEdmPrimitiveType asPrimitiveType)
                {
                    // Gives the extracted scalar a SQL data type derived from the primitive kind,
                    // so comparisons can be typed.
                    definition.DataType = asPrimitiveType.ToSqlDataType();
                }

                // Replaces any builder set earlier, including the compressed builder, so
                // blob-backed properties always use the JSON scalar builder.
                definition.ClauseBuilder = (a, s) => ColumnClause.ScalarJsonBuilder(definition, a, s);
            }
            else
            {
                // Complex values always use the JSON column converter, replacing any converter
                // chosen earlier.
                definition.FullColumn = SqlColumnHelper.BuildJsonComplexName(TableName, definition.Name);
                definition.ColumnWithAlias = definition.FullColumn.BuildWithAlias(definition.DefaultAlias);
                definition.Type |= PropertyType.Column | PropertyType.Complex | PropertyType.Dynamic | PropertyType.Convertible;
                definition.Converter = jsonColumnConverter;
                definition.ClauseBuilder = (a, s) => ColumnClause.ComplexJsonBuilder(definition, a, s);
            }
        }

        private void ProcessPropertyAttributes(PropDefinition definition, IEdmProperty edmProperty, TableColumn column)
        {
            // Compression runs even without a CLR property, because it can also come from a model
            // annotation.
            ProcessCompression(definition, edmProperty);

            // computed columns will have null clr field
            if (column?.Computed == true)
            {
                // Database-computed columns are flagged from the column alone, before the CLR
                // check.
                definition.Type |= PropertyType.Computed;
            }

            // order is important
            if (definition.ClrInfo == null)
            {
                // The remaining checks all read attributes from the CLR property, so definitions
                // without one stop here.
                return;
            }

            // generator attribute
            GeneratedAttribute generatedAttribute = definition.ClrInfo.GetCustomAttribute<GeneratedAttribute>(true);

            if (generatedAttribute != null)
            {
                // different faces can be chosen for a value, not all at the same time
                if (generatedAttribute.Option.HasFlag(GeneratedOption.Encrypted))
                {
                    // An encrypted generated value takes no generator; otherwise the generator is
                    // chosen by the primitive kind's enum name, for example "Guid".
                    definition.Type |= PropertyType.Encrypted;
                }
                else if (edmProperty != null)
                {
                    // Only possible when a model property is known; CheckExtraProps passes none,
                    // so extra columns never receive a generator.
                    definition.Generator = generators.GetInstance(edmProperty.Type.PrimitiveKind().ToString());
                }

                // Insert and Update options are independent flags and may both be set.
                if (generatedAttribute.Option.HasFlag(GeneratedOption.Insert))
                {
                    definition.Type |= PropertyType.GeneratedAdd;
                }

                if (generatedAttribute.Option.HasFlag(GeneratedOption.Update))
                {
                    definition.Type |= PropertyType.GeneratedUpdate;
                }
            }

            // Encryption attribute
            if (definition.ClrInfo.IsDefined(typeof(EncryptedAttribute), true))
            {
                // The Encrypted attribute sets the encryption converter, which key and complex
                // column handling in LoadProps can later replace.
                definition.Type |= PropertyType.Encrypted | PropertyType.Convertible;
                definition.Converter = encryptionConverter;
            }

            // Confidential attribute
            if (definition.ClrInfo.IsDefined(typeof(ConfidentialAttribute), true))
            {
                definition.Type |= PropertyType.Protected;
            }

            // Computed attribute, this handles computed derived classes
            if (definition.ClrInfo.IsDefined(typeof(ComputedAttribute), true) && column == null)
            {
                // The Computed attribute applies only when there is no real column, letting the
                // property survive LoadProps without a blob mapping.
                definition.Type |= PropertyType.Computed;
            }

        }

        private void ProcessCompression(PropDefinition definition, IEdmProperty edmProperty)
        {
            bool compress = false;
            if (definition.ClrInfo != null && definition.ClrInfo.IsDefined(typeof(CompressedAttribute), true))
            {
                compress = true;
            }
            else
            {
                // Without the attribute, the model annotation decides, and a missing annotation
                // counts as false.
                compress = annotationService.GetPropertyAnnotation(edmProperty, ShortTerms.Compressed)?.Get<bool>(ShortTerms.Compressed) == true;
            }

            if (compress)
            {
                definition.Type |= PropertyType.Compressed;
                // AddProperty installs the default builder only when none is set, so this
                // compressed builder stays unless DefineBlobProperty replaces it.
                definition.ClauseBuilder = (a, s) => ColumnClause.CompressedBuilder(definition, a, s);
            }
        }

        private bool AddJsonBlob()
        {
            // The blob column is found by a fixed name; its presence turns on every JSON-based
            // mapping in this class.
            var jsonBlobColumn = tableSchema.GetColumn("jsonBlob");
            if (jsonBlobColumn != null)
            {
                var propDef = new PropDefinition
                {
                    Name = jsonBlobColumn.Name,
                    ClrInfo = null,
                    ShortColumn = jsonBlobColumn.Name,
                    DataType = jsonBlobColumn.DataType,
                    IsTextColumn = jsonBlobColumn.IsText,
                    FullColumn = (string)$"[{TableName}].[{jsonBlobColumn.Name}]",
                    DefaultAlias = TableName + "." + jsonBlobColumn.Name,
                    ColumnWithAlias = $"[{TableName}].[{jsonBlobColumn.Name}]".BuildWithAlias(TableName + "." + jsonBlobColumn.Name),
                    Type = PropertyType.Column | PropertyType.JsonBlob
                };
                // Added before any model property, so a model property with the same name is
                // rejected by AddProperty.
                AddProperty(propDef);
            }

            // The result becomes HasJsonBlob.
            return jsonBlobColumn != null;
        }

        private void CollectMandatoryProps()
        {


            // The discriminator is listed first, and only when the entity is polymorphic.
            var temp = GetTypeProperty();
            if (temp != null)
            {
                mandatoryColumns.Add(new SelectedColumn
                {
                    Name = temp.Name,
                    SelectClauseItem = temp.ColumnWithAlias,
                    PropDefinition = temp
                });
            }

            temp = GetNestedTypeProperty();
            if (temp != null)
            {
                mandatoryColumns.Add(new SelectedColumn
                {
                    Name = temp.Name,
                    SelectClauseItem = temp.ColumnWithAlias,
                    PropDefinition = temp
                });
            }

            // The entity key is added last; all three entries reuse the precomputed aliased column
            // text.
            temp = GetEntityKeyProperty();
            if (temp != null)
            {
                mandatoryColumns.Add(new SelectedColumn
                {
                    Name = temp.Name,
                    SelectClauseItem = temp.ColumnWithAlias,
                    PropDefinition = temp
                });
            }
        }

        private void CheckExtraProps(IEnumerable<PropertyInfo> clrProps)
        {

            // Only CLR properties not already bound to a definition are considered.
            foreach (var clrProp in clrProps)
            {
                // we ignore duplicates since, in cloud, there may be columns named with Id and id.
                if (!entityProps.Any(item => item.Value.ClrInfo == clrProp))
                {
                    var column = tableSchema.GetColumn(clrProp.Name);
                    // This name check is case-sensitive, but AddProperty is not, so a column
                    // differing only by case passes here and is then rejected by AddProperty.
                    if (column != null && !entityProps.Any(item => item.Value.Name == column.Name))
                    {
                        var definition = new PropDefinition
                        {
                            Name = column.Name,
                            ClrInfo = clrProp,
                            ClrType = clrProp?.PropertyType,
                            ShortColumn = column.Name,
                            DataType = column.DataType,
                            IsTextColumn = column.IsText,
                            FullColumn = (string)$"[{TableName}].[{column.Name}]",
                            DefaultAlias = TableName + "." + column.Name,
                            ColumnWithAlias = $"[{TableName}].[{column.Name}]".BuildWithAlias(TableName + "." + column.Name),
                            Type = PropertyType.Column
                        };

                        // A null model property means compression comes only from the attribute
                        // and no generator is assigned.
                        ProcessPropertyAttributes(definition, null, column);

                        // The same string-to-uniqueidentifier rule as in LoadProps, applied after
                        // attributes, so it replaces any encryption converter.
                        if (clrProp.PropertyType == typeof(string) && column.DataType == "uniqueidentifier")
                        {
                            definition.Type |= PropertyType.Convertible;
                            definition.Converter = keyConverter;
                        }

                        AddProperty(definition);
                    }
                }
            }
        }

        private bool AddProperty(PropDefinition propDef)
        {
            // built in default builder
            if (propDef.ClauseBuilder == null)
            {
                // Every definition ends up with a clause builder; the closure captures the
                // definition so it reads later changes to it.
                propDef.ClauseBuilder = (a, s) => ColumnClause.DefaultBuilder(propDef, a, s);
            }

            // Returns false without replacing anything when the name already exists, ignoring
            // case.
            return entityProps.TryAdd(propDef.Name, propDef);
        }

        public bool CanBeJsonBased(string name)
        {
            // Matches case-insensitively because the set is built with OrdinalIgnoreCase.
            return !noJsonProps.Contains(name);
        }

        private HashSet<string> GetColumnOnlyProps()
        {
            // These names are always treated as column-only, whatever the entity type.
            HashSet<string> props = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "id",
                "objectPath",
                "displayType",
                "originalId",
                "builtIn",
                "persistentId",
                "snapshotDateTime",
                "managedSystemId",
                "deletedDateTime"
            };


            // Without derived types the discriminator cannot live in the blob, so it is
            // column-only.
            if (!IsPolymorph)
            {
                props.Add("objectType");
            }

            // Outside history partitions these three names are also column-only; inside them they
            // may be read from the blob.
            if (!IsHistoryPartition)
            {
                props.Add("hardDeleted");
                props.Add("objectName");
                props.Add("originalObjectPath");
            }


            return props;
        }

        /// <summary>
        /// Result of GetNestedNavigationProperty: Source is the navigation name, while Name and
        /// References are filled only when the nested path resolves through link references.
        /// </summary>
        internal class NestedNavProperty
        {
            internal string Source { get; set; }

            internal string Name { get; set; }

            internal IEnumerable<Reference> References { get; set; }
        }

        #endregion
    }
}
