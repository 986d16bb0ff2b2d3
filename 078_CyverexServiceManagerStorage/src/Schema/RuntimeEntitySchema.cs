/*
 * Builds an in-memory map of property definitions for one EDM entity type and answers property and
 * SQL column queries from it. Inititalize must run first: it stores the table name, namespace and
 * main type, resolves the type hierarchy, and then calls LoadProps to fill entityProps. LoadProps
 * merges the main type's schema properties with those declared only on other types in the
 * hierarchy and matches each to a CLR property by name, ignoring case. It then reads attributes
 * and assigns the injected key, JSON, encryption or named custom converters. Every lookup and
 * column method afterwards reads only entityProps and the values Inititalize set.
 */
#nullable enable
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.SQL;
using MoreLinq;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Storage.Schema
{
    /// <summary>
    /// Implements IEntitySchema with fixed answers for triggers, dynamic, JSON blob, file media and
    /// read-only; only the properties set in Inititalize vary per instance.
    /// </summary>
    public class RuntimeEntitySchema : IEntitySchema
    {
        #region Fields

        /// <summary>
        /// Value generators, looked up by EDM primitive kind name when a Generated attribute does
        /// not ask for a database default.
        /// </summary>
        private readonly IFactory<IValueGenerator> generators;
        private readonly ISchema schema;
        private readonly IKeyConverter keyConverter;
        private readonly IJsonColumnConverter jsonColumnConverter;
        private readonly IEncryptionConverter encryptionConverter;
        /// <summary>
        /// Named converters keyed by an EDM type's full name; a complex property uses one only when
        /// a converter is registered under that exact name.
        /// </summary>
        private readonly IFactory<IValueConverter> customConverters;
        /// <summary>
        /// Keyed by property name with case ignored, so "Name" and "name" share one entry and the
        /// first one added wins.
        /// </summary>
        private readonly Dictionary<string, PropDefinition> entityProps = new(StringComparer.OrdinalIgnoreCase);

        #endregion Fields

        #region Constructors

        public RuntimeEntitySchema(ISchema schema, IFactory<IValueGenerator> generators, IFactory<IValueConverter> customConverters,
            IJsonColumnConverter jsonColumnConverter,
            IKeyConverter keyConverter,
            IEncryptionConverter encryptionConverter)
        {
            this.schema = schema;
            this.generators = generators;
            this.keyConverter = keyConverter;
            this.jsonColumnConverter = jsonColumnConverter;
            this.encryptionConverter = encryptionConverter;
            this.customConverters = customConverters;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// TableName, Namespace, MainEntityType and the other settable properties stay at their
        /// defaults until Inititalize runs.
        /// </summary>
        public string TableName { get; private set; }
        public string Namespace { get; private set; }
        public bool HasTriggers => false;
        public bool IsDynamic => false;
        public bool IsPolymorph { get; private set; }
        public bool IsReadOnly => true;
        public bool IsClrType { get; private set; }
        public bool IsFileMedia => false;
        public bool HasJsonBlob => false;
        public IEnumerable<IEdmEntityType> HandledTypes { get; private set; }
        public IEnumerable<ContainedProperty> ContainedProperties { get; private set; }
        /// <summary>
        /// Reads MainEntityType, so it is meaningful only after Inititalize.
        /// </summary>
        public string EntityTypeName => MainEntityType.FullTypeName();
        public IEdmEntityType MainEntityType { get; private set; }

        #endregion Properties

        #region Methods

        public IEnumerable<PropDefinition> GetPhysicalProps()
        {
            // Returns an empty array, whatever entityProps holds.
            return Array.Empty<PropDefinition>();
        }

        public void Inititalize(string tableName, string @namespace, IEdmEntityType entityType, bool readOnly)
        {
            MainEntityType = entityType;
            TableName = tableName;
            Namespace = @namespace;
            // IsClrType is true when the schema resolves a CLR type for the main type's full name;
            // LoadProps then reads CLR properties from the hierarchy.
            IsClrType = schema.GetClrType(entityType.FullTypeName()) != null;
            // HandledTypes includes the main entity type, since the second argument to
            // GetTypeHierarchy is true, and keeps only entity types. It is copied to an array so
            // later Count and Select calls do not enumerate the hierarchy again.
            HandledTypes = schema.GetTypeHierarchy(entityType, true).OfType<IEdmEntityType>().ToArray();
            // For example, a base type with one derived type gives a count of 2, so IsPolymorph is
            // true and LoadProps may mark an "objectType" column as the type property.
            IsPolymorph = HandledTypes.Count() > 1;
            ContainedProperties = Array.Empty<ContainedProperty>();
            // Must run last, because LoadProps reads MainEntityType, TableName, IsClrType,
            // HandledTypes and IsPolymorph.
            LoadProps();
        }

        public IReadOnlyDictionary<string, PropDefinition> GetProps()
        {
            return entityProps;
        }

        /// <summary>
        ///     Gets the property with given name.
        /// </summary>
        /// <param name="propName"></param>
        /// <returns></returns>
        public PropDefinition GetProperty(string propName)
        {
            // An unknown name leaves ret at its default, so the method returns null instead of
            // throwing.
            entityProps.TryGetValue(propName, out var ret);
            return ret;
        }

        public PropDefinition GetEntityKeyProperty()
        {
            // Only a physical column whose name matches a key of MainEntityType gets EntityKey in
            // LoadProps. With a composite key, this returns whichever such entry the dictionary
            // yields first.
            return entityProps.Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.EntityKey));
        }

        public PropDefinition GetPrimaryKeyProperty()
        {
            // Always null; key handling goes through GetEntityKeyProperty.
            return null;
        }

        public PropDefinition GetBlobProperty()
        {
            return entityProps.Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.Blob));
        }

        public string GetEntityKeyColumnAlias(string customPrefix)
        {
            // Uses the same search as GetEntityKeyProperty. For key "Id" and prefix "t" the result
            // is "t.Id"; with a null prefix it is DefaultAlias, such as "Orders.Id".
            var property = entityProps.Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.EntityKey));
            if (customPrefix != null)
            {
                return customPrefix + "." + property.Name;
            }
            else
            {
                return property.DefaultAlias;
            }
        }

        public PropDefinition GetTypeProperty()
        {
            return entityProps.Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.TypeProperty));
        }

        /// <summary>
        ///     Gets the nested type property.
        /// </summary>
        /// <returns></returns>
        public PropDefinition GetNestedTypeProperty()
        {
            // IsDynamic is always false here, so this method always returns null.
            if (!IsDynamic)
            {
                return null;
            }
            return entityProps.Values.FirstOrDefault(item => item.Name.Equals("nestedType"));
        }

        /// <summary>
        ///     Gets the full column with table name and property name.
        ///     All columns are fetched with a special naming convention to be accessed easily from the results.
        /// </summary>
        /// <param name="propName">Name of the property.</param>
        /// <param name="alias"></param>
        /// <param name="customSource">Custom source table name to use when fetching properties from custom tables such as relation table.</param>
        /// <returns></returns>
        public SelectedColumn GetFullColumn(string propName, bool alias, string? customSource = null)
        {
            // Returns null when the name is unknown or the property has no ShortColumn, as with
            // navigation properties, which LoadProps skips before any column is set.
            PropDefinition property = GetProperty(propName);
            // With TableName "Orders" and property "Status", the column is "[Orders].[Status]".
            // With customSource "rel" it becomes "[rel].[Status]" and, when alias is true, is
            // aliased as "rel.Status".
            string source = customSource ?? TableName;
            if (property != null)
            {
                if (property.ShortColumn != null)
                {
                    string col = "[" + source + "].[" + property.ShortColumn + "]";
                    return new SelectedColumn()
                    {
                        IsExpression = false,
                        Name = propName,
                        SelectClauseItem = alias ? SqlColumnHelper.BuildWithAlias(col, source + "." + property.Name) : col
                    };
                }
            }
            return null;
        }

        public string GetFullColumnName(string propName, bool alias, string? customSource = null)
        {
            // Builds the same text as GetFullColumn's SelectClauseItem but returns only the
            // string.
            PropDefinition property = GetProperty(propName);
            string source = customSource ?? TableName;
            if (property != null)
            {
                if (property.ShortColumn != null)
                {
                    string fullColName = "[" + source + "].[" + property.ShortColumn + "]";
                    return alias ? SqlColumnHelper.BuildWithAlias(fullColName, source + "." + property.Name) : fullColName;
                }
            }
            return null;
        }

        /// <summary>
        /// Leaves out the table name. For "Status" the column is "[Status]", and the alias is the
        /// bare property name instead of "table.property".
        /// </summary>
        public string GetNoSourceColumnName(string propName, bool alias)
        {
            PropDefinition property = GetProperty(propName);
            if (property != null)
            {
                if (property.ShortColumn != null)
                {
                    string fullColName = "[" + property.ShortColumn + "]";
                    return alias ? SqlColumnHelper.BuildWithAlias(fullColName, property.Name) : fullColName;
                }
            }
            return null;
        }

        public SelectedColumn GetNoSourceColumn(string propName, bool alias)
        {
            string column = GetNoSourceColumnName(propName, alias);
            // Wraps GetNoSourceColumnName and passes on its null for unknown or column-less
            // properties.
            return column == null ? null : new SelectedColumn() { IsExpression = false, Name = propName, SelectClauseItem = column };
        }

        public IEnumerable<SelectedColumn> GetMandatoryColumns()
        {
            // Selects entries flagged both PhysicalColumn and Mandatory and collects them into a
            // HashSet. In the code shown, only DefineBlobProperty sets Mandatory.
            return entityProps.Where(item => item.Value.Type.HasFlag(PropertyType.PhysicalColumn) && item.Value.Type.HasFlag(PropertyType.Mandatory))
                    .Select(item => new SelectedColumn() { Name = item.Value.Name, SelectClauseItem = item.Value.ColumnWithAlias }).ToHashSet();
        }

        /// <summary>
        /// A runtime schema has no JSON blob, so no property is read from one.
        /// </summary>
        public bool CanBeJsonBased(string propName) => false;

        public IEnumerable<SelectedColumn> GetDefaultColumns()
        {
            // The complement of GetMandatoryColumns among physical columns. Each item uses the
            // precomputed ColumnWithAlias, which carries the TableName prefix.
            return entityProps.Where(item => item.Value.Type.HasFlag(PropertyType.PhysicalColumn) && !item.Value.Type.HasFlag(PropertyType.Mandatory))
                    .Select(item => new SelectedColumn() { Name = item.Value.Name, SelectClauseItem = item.Value.ColumnWithAlias }).ToHashSet();
        }

        /// <summary>
        /// Uses the same filter as GetDefaultColumns. A custom source is rebuilt from ShortColumn,
        /// as in "[rel].[Status]"; otherwise the stored FullColumn, like "[Orders].[Status]", is
        /// used with no alias.
        /// </summary>
        public HashSet<string> GetNoAliasColumns(string customSource = null)
        {
            if (customSource != null)
            {
                return entityProps.Where(item => item.Value.Type.HasFlag(PropertyType.PhysicalColumn)
                     && !item.Value.Type.HasFlag(PropertyType.Mandatory))
                           .Select(item => "[" + customSource + "].[" + item.Value.ShortColumn + "]").ToHashSet();
            }
            return entityProps.Where(item => item.Value.Type.HasFlag(PropertyType.PhysicalColumn)
                     && !item.Value.Type.HasFlag(PropertyType.Mandatory))
                           .Select(item => item.Value.FullColumn).ToHashSet();
        }

        public HashSet<string> GetShortColumnNames()
        {
            // Returns the bare column names for the same set of non-mandatory physical columns.
            return entityProps.Where(item => item.Value.Type.HasFlag(PropertyType.PhysicalColumn)
                     && !item.Value.Type.HasFlag(PropertyType.Mandatory))
                              .Select(item => item.Value.ShortColumn).ToHashSet();
        }

        /// <summary>
        ///     Finds if the property with given name is a complex one.
        /// </summary>
        /// <param name="propName"></param>
        /// <returns></returns>
        public bool FindIfComplexProperty(string propName)
        {
            // Strips the modified-record postfix, then turns a dotted path into the schema's slash
            // form, e.g. "address.city" becomes "address/city". The lookup searches the whole
            // schema, not just entityProps.
            var ret = schema.FindProperty(HistoryRecordProps.RemoveModifiedPostfix(propName).Replace(".", "/"));
            // A property that is not found counts as not complex. Collection and structured types
            // are complex; primitives and enums are not.
            if (ret != null && (ret.Type.IsCollection() || ret.Type.IsStructured()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        ///     Loads the props.
        /// </summary>
        private void LoadProps()
        {
            // Deferred query over the key property names; it is re-enumerated for each property
            // checked at the key test below.
            IEnumerable<string> entityKeys = MainEntityType.Key().Select(item => item.Name);
            IEnumerable<IEdmProperty> schemaProps = schema.GetProperties(MainEntityType);
            // Gathers CLR properties from every type in the hierarchy that resolves to a CLR type,
            // keeping the first property per exact name so a derived type's copy of a base
            // property appears once.
            PropertyInfo[] clrProps = IsClrType ? HandledTypes.Select(item => schema.GetClrType(item.FullTypeName()))
                          .Where(item => item != null).SelectMany(item => item.GetProperties()).DistinctBy(item => item.Name).ToArray() : null;
            if (clrProps == null || !clrProps.Any())
            {
                // When no CLR properties are found, the properties of the entity type are used, so
                // ClrInfo can still match common names.
                clrProps = typeof(entity).GetProperties();
            }
            // Adds properties declared only on other types in the hierarchy. With a base declaring
            // Id and Name and a derived type adding Priority, schemaProps supplies Id and Name and
            // this adds Priority; the first occurrence per name is kept.
            var dynamicProps = HandledTypes.SelectMany(item => schema.GetProperties(item))
                                     .GroupBy(prop => prop.Name)
                                     .Select(group => group.First())
                                     .Where(prop => !schemaProps.Any(item => item.Name.Equals(prop.Name, StringComparison.OrdinalIgnoreCase)))
                                     .ToArray();

            // Main-type properties come first, so their definitions take precedence when TryAdd
            // meets a name already present.
            var properties = schemaProps.Concat(dynamicProps).ToArray();
            for (int i = 0; i < properties.Length; i++)
            {
                IEdmProperty prop = properties[i];
                // DefaultAlias joins table and property, such as "Orders.Status". ClrInfo is the
                // first CLR property whose name matches, ignoring case, and stays null when none
                // does.
                PropDefinition def = new PropDefinition()
                {
                    Name = prop.Name,
                    EdmType = prop.Type,
                    ElementType = prop.Type?.Definition?.AsElementType(),
                    TypeKind = prop.Type.TypeKind(),
                    ClrInfo = clrProps?.FirstOrDefault(item => string.Compare(item.Name, prop.Name, true) == 0),
                    EntityTypeName = prop.DeclaringType.FullTypeName(),
                    DefaultAlias = TableName + "." + prop.Name,
                };
                // A name already present, ignoring case, is skipped entirely; the later property
                // gets no element props, flags or converter.
                if (entityProps.TryAdd(prop.Name, def))
                {
                    // ElementProps lists the members of a structured element type and is empty for
                    // primitives and enums.
                    if (def.ElementType is IEdmStructuredType element)
                    {
                        def.ElementProps = element.Properties().ToArray();
                    }
                    else
                    {
                        def.ElementProps = Array.Empty<IEdmProperty>();
                    }
                    string columnName = prop.Name;
                    // A navigation property keeps its dictionary entry with NoQuery set but skips
                    // attribute processing and gets no ShortColumn, so the column methods return
                    // null for it.
                    if (prop.PropertyKind == EdmPropertyKind.Navigation)
                    {
                        // Navigation properties are marked NoQuery and get no column.
                        def.Type |= PropertyType.NoQuery;
                        if (columnName == null)
                        {
                            if (IsDynamic)
                            {
                                DefineBlobProperty(def);
                                continue;
                            }
                            continue;
                        }
                        continue;
                    }
                    //Process attributes
                    ProcessPropertyAttributes(def, prop);
                    // IsDynamic is false, so an entry flagged NoColumn stays in entityProps
                    // without column text and is left out of every column list.
                    if (!def.Type.HasFlag(PropertyType.NoColumn) || IsDynamic)
                    {
                        if (columnName == null)
                        {
                            if (IsDynamic)
                            {
                                DefineBlobProperty(def);
                                continue;
                            }
                            entityProps.Remove(prop.Name);
                            continue; //Moved to flat properties with no columns.
                        }
                        // The column name is the property name itself; ShortColumn, FullColumn and
                        // ColumnWithAlias are all derived from it and TableName.
                        def.ShortColumn = columnName;
                        def.FullColumn = "[" + TableName + "].[" + columnName + "]";
                        def.ColumnWithAlias = SqlColumnHelper.BuildWithAlias(def.FullColumn, def.DefaultAlias);
                        def.Type |= PropertyType.PhysicalColumn;
                        // The key match ignores case. A key property gets the key converter, and
                        // its EntityKey flag keeps it out of the default-value step below.
                        if (entityKeys.Any(item => string.Compare(item, prop.Name, true) == 0))
                        {
                            def.Type |= PropertyType.EntityKey | PropertyType.HasConverter;
                            def.Converter = keyConverter;
                        }
                        if (def.TypeKind == EdmTypeKind.Enum)
                        {
                            def.Type |= PropertyType.Scalar | PropertyType.Enum;
                        }
                        else if (def.TypeKind == EdmTypeKind.Primitive)
                        {
                            def.Type |= PropertyType.Scalar;
                            // Only in a multi-type hierarchy does a primitive named "objectType",
                            // with case ignored, become the TypeProperty that GetTypeProperty
                            // returns.
                            if (IsPolymorph && def.Name.Equals("objectType", StringComparison.OrdinalIgnoreCase))
                            {
                                def.Type |= PropertyType.TypeProperty;
                            }
                        }
                        else
                        {
                            // Structured and collection types are flagged Complex. They use a
                            // custom converter registered under the type's full name if one
                            // exists, and the JSON column converter otherwise.
                            def.Type |= PropertyType.Complex | PropertyType.HasConverter;
                            if (customConverters.HasNamedService(prop.Type.FullName()))
                            {
                                def.Converter = customConverters.GetInstance(prop.Type.FullName());
                            }
                            else
                            {
                                def.Converter = jsonColumnConverter;
                            }
                        }
                        // Defaults are set only for non-key properties with a CLR match and no
                        // generator.
                        if (def.ClrInfo != null && !def.Type.HasFlag(PropertyType.EntityKey) && def.Generator == null)
                        {
                            // An int property gets 0, and a class with a public parameterless
                            // constructor gets a new instance. A string has no such constructor,
                            // so it gets null.
                            if (def.ClrInfo.PropertyType.IsValueType || def.ClrInfo.PropertyType.GetConstructor(Type.EmptyTypes) != null)
                            {
                                def.DefaultValue = Activator.CreateInstance(def.ClrInfo.PropertyType);
                            }
                            else
                            {
                                def.DefaultValue = null;
                            }
                        }
                    }
                }
            }
        }

        private void DefineBlobProperty(PropDefinition definition)
        {
            // Primitive and enum properties become JSON scalar columns; any other kind becomes a
            // JSON complex column. Both are marked Mandatory, so they appear in
            // GetMandatoryColumns.
            if (definition.TypeKind == EdmTypeKind.Primitive || definition.TypeKind == EdmTypeKind.Enum)
            {
                definition.FullColumn = SqlColumnHelper.BuildJsonScalarName(TableName, definition.Name);
                definition.ColumnWithAlias = SqlColumnHelper.BuildWithAlias(definition.FullColumn, definition.DefaultAlias);
                definition.Type |= PropertyType.PhysicalColumn | PropertyType.Scalar | PropertyType.Mandatory | PropertyType.HasConverter;
                // A scalar keeps a converter set earlier, such as the key or encryption converter;
                // a complex one is always given the JSON converter.
                if (definition.Converter == null)
                {
                    definition.Converter = jsonColumnConverter; //Default converter
                }
            }
            else
            {
                definition.FullColumn = SqlColumnHelper.BuildJsonComplexName(TableName, definition.Name);
                definition.ColumnWithAlias = SqlColumnHelper.BuildWithAlias(definition.FullColumn, definition.DefaultAlias);
                definition.Type |= PropertyType.PhysicalColumn | PropertyType.Complex | PropertyType.Mandatory | PropertyType.HasConverter;
                definition.Converter = jsonColumnConverter; //Default converter
            }
        }

        private void ProcessPropertyAttributes(PropDefinition definition, IEdmProperty edmProperty)
        {
            // Attributes are read from the CLR property, so properties without a CLR match get no
            // generator, encryption or confidential flags.
            if (definition.ClrInfo == null)
            {
                return;
            }

            GeneratedAttribute genAttr = definition.ClrInfo.GetCustomAttribute<GeneratedAttribute>(true);
            if (genAttr != null)
            {
                // A Default option marks the value as supplied by a default, and no generator is
                // created. Otherwise a generator is looked up by primitive kind name, e.g. "Guid"
                // for an Edm.Guid property.
                if (genAttr.Option.HasFlag(GeneratedOption.Default))
                {
                    definition.Type |= PropertyType.HasDefault;
                }
                else if (edmProperty != null)
                {
                    definition.Generator = generators.GetInstance(edmProperty.Type.PrimitiveKind().ToString());
                }
                // The Always and OnAdd options are checked separately, so one attribute can set
                // both NoUpdate and ReadOnly.
                if (genAttr.Option.HasFlag(GeneratedOption.Always))
                {
                    definition.Type |= PropertyType.NoUpdate;
                }
                if (genAttr.Option.HasFlag(GeneratedOption.OnAdd))
                {
                    definition.Type |= PropertyType.ReadOnly;
                }
            }
            // Encrypted properties get the encryption converter here. For key or complex columns,
            // LoadProps replaces it afterwards.
            if (definition.ClrInfo.IsDefined(typeof(EncryptedAttribute), true))
            {
                definition.Type |= PropertyType.Encrypted | PropertyType.HasConverter;
                definition.Converter = encryptionConverter;
            }
            // Confidential only adds a flag; it does not change the converter.
            if (definition.ClrInfo.IsDefined(typeof(ConfidentialAttribute), true))
            {
                definition.Type |= PropertyType.Confidential;
            }
        }

        #endregion Methods
    }
}
