using System.Collections.Generic;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

/// <summary>
/// Selcts columns and from graph schema.
/// </summary>
public interface IColumnSelector
{
    /// <summary>
    /// Gets the columns from the entity schema.
    /// </summary>
    /// <param name="attrs">The query attributes used for matching.</param>
    /// <param name="entitySchema">The entity schema.</param>
    /// <returns></returns>
    IEnumerable<SelectedColumn> GetColumns(IQueryAttributes attrs, IEntitySchema entitySchema);

    /// <summary>
    /// Gets a string list as selected columns from the entityschema.
    /// </summary>
    /// <param name="attrs">The attributes used for matching.</param>
    /// <param name="entitySchema">The entity schema.</param>
    /// <returns></returns>
    IEnumerable<SelectedColumn> GetColumns(IEnumerable<string> attrs, IEntitySchema entitySchema);

    /// <summary>
    /// Gets the expansion columns and aliases.
    /// </summary>
    /// <param name="attrs">The query attributes for matching.</param>
    /// <param name="linkRef">The link reference.</param>
    /// <param name="selectedColumns">The already selected columns.</param>
    /// <returns></returns>
    ExpandedColumns GetExpansionColumns(IQueryAttributes attrs, Reference linkRef, IEnumerable<SelectedColumn> selectedColumns = null);

    /// <summary>
    /// Gets the group match columns.
    /// </summary>
    /// <param name="attrs">The attributes to match.</param>
    /// <param name="entitySchema">The entity schema.</param>
    /// <param name="expressionMapping">Custom expression mapping.</param>
    /// <returns>The list of columns to use for match and group.</returns>
    IEnumerable<SelectedColumn> GetGroupColumns(IEnumerable<string> attrs, IEntitySchema entitySchema, IDictionary<string, string> expressionMapping);

    /// <summary>
    /// Returns columns for source.
    /// </summary>
    /// <param name="attrs">The column list to match.</param>
    /// <param name="entitySchema">The entity schema.</param>
    /// <param name="source">The source.</param>
    IEnumerable<string> GetCustomSourceColumns(IEnumerable<string> attrs, IEntitySchema entitySchema, string source);
    /// <summary>
    /// Returns column names for the given base entity type as plain strings, unlike the other
    /// selectors, which return SelectedColumn values.
    /// </summary>
    IEnumerable<string> GetBaseTypeColumns(IQueryAttributes attrs, IEntitySchema entitySchema, IEdmEntityType type);
}
