using System.Collections.Generic;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Contracts.Schema;

/// <summary>
/// Captures entity schema.
/// </summary>
public interface IEntitySchema
{
    /// <summary>
    /// Gets the database table name.
    /// </summary>
    string TableName { get; }

    /// <summary>
    /// Gets the current namespace of the type.
    /// </summary>
    string Namespace { get; }

    /// <summary>
    /// Gets a value indicating whether the entity type has triggers attached.
    /// </summary>
    bool HasTriggers { get; }

    /// <summary>
    /// Gets the blob cell indicator.
    /// </summary>
    bool HasJsonBlob { get; }

    /// <summary>
    /// Gets a value indicating whether is read only.
    /// </summary>
    bool IsReadOnly { get; }

    /// <summary>
    /// Gets if is used from clr type.
    /// </summary>
    bool IsClrType { get; }

    /// <summary>
    /// Gets a value indicating whether the schema denotes a polymorph table.
    /// </summary>
    bool IsPolymorph { get; }
    /// <summary>
    /// Declared without a description, like the members below. These are used by the storage layer
    /// only as the signatures show.
    /// </summary>
    bool IsFileMedia { get; }

    /// <summary>
    /// Gets the entity type name.
    /// </summary>
    string EntityTypeName { get; }

    /// <summary>
    /// Gets the derived types and main type for tables with multiple types.
    /// </summary>
    IEnumerable<IEdmEntityType> HandledTypes { get; }

    /// <summary>
    /// Gets the contained properties.
    /// </summary>
    IEnumerable<ContainedProperty> ContainedProperties { get; }

    /// <summary>
    /// Gets the main entity type for the table.
    /// </summary>
    IEdmEntityType MainEntityType { get; }

    /// <summary>
    /// Initializes the schema.
    /// </summary>
    /// <param name="tableName">The table name.</param>
    /// <param name="namespace">The namespace to use.</param>
    /// <param name="entityType">The type used to generate schema.</param>
    /// <param name="readOnly">A value indicating whether the entity should be read only.</param>
    void Inititalize(string tableName, string @namespace, IEdmEntityType entityType, bool readOnly);

    /// <summary>
    /// Gets the property.
    /// </summary>
    /// <param name="propName">The name of the property.</param>
    /// <returns>The property.</returns>
    PropDefinition GetProperty(string propName);

    /// <summary>
    /// Gets the main entity id property.
    /// </summary>
    /// <returns>The property definition.</returns>
    PropDefinition GetEntityKeyProperty();

    /// <summary>
    /// Gets the property that denotes a primary key.
    /// </summary>
    /// <returns>The primary key property.</returns>
    PropDefinition GetPrimaryKeyProperty();
    /// <summary>
    /// Each of these returns the property that plays the named role for the table: the blob, the
    /// type, or the nested type.
    /// </summary>
    PropDefinition GetBlobProperty();
    PropDefinition GetTypeProperty();
    PropDefinition GetNestedTypeProperty();
    /// <summary>
    /// customPrefix lets callers alias the key column of the same schema differently, for example
    /// when several instances appear in one statement.
    /// </summary>
    string GetEntityKeyColumnAlias(string customPrefix = null);

    /// <summary>
    /// Gets the props.
    /// </summary>
    /// <returns>The properties.</returns>
    IReadOnlyDictionary<string, PropDefinition> GetProps();

    /// <summary>
    /// Gets the physical properties. e.g. no collections or refs.
    /// </summary>
    /// <returns>The property list.</returns>
    IEnumerable<PropDefinition> GetPhysicalProps();

    /// <summary>
    /// Gets the full column name.
    /// </summary>
    /// <param name="propName">The name of the property.</param>
    /// <param name="alias">A value indicating whether should use alias or not.</param>
    /// <param name="customSource">The source to use instead of the physical table.</param>
    /// <returns>The full column name.</returns>
    string GetFullColumnName(string propName, bool alias = false, string customSource = null);
    /// <summary>
    /// Same lookup as GetFullColumnName, but returns a SelectedColumn instead of text. customSource
    /// replaces the physical table as the column's qualifier.
    /// </summary>
    SelectedColumn GetFullColumn(string propName, bool alias = false, string customSource = null);
    /// <summary>
    /// Column reference without any table or source qualifier.
    /// </summary>
    SelectedColumn GetNoSourceColumn(string propName, bool alias = false);
    /// <summary>
    /// Default columns are what a query selects when it names none. Mandatory columns are those
    /// that must always be present in a selection.
    /// </summary>
    IEnumerable<SelectedColumn> GetDefaultColumns();
    IEnumerable<SelectedColumn> GetMandatoryColumns();
    /// <summary>
    /// Returns a set, so repeated names collapse into a single entry.
    /// </summary>
    HashSet<string> GetNoAliasColumns(string customSource = null);
    HashSet<string> GetShortColumnNames();
    string GetNoSourceColumnName(string propName, bool alias);
    /// <summary>
    /// Tells whether the property is complex rather than a plain column.
    /// </summary>
    bool FindIfComplexProperty(string propName);
    /// <summary>
    /// Tells whether the property may be stored in the JSON blob; this applies only where
    /// HasJsonBlob is set.
    /// </summary>
    bool CanBeJsonBased(string propName);
}
