/*
 * Builds the column lists that SQL queries select, expand, group and read from a custom source,
 * working from a query's requested attributes and an entity schema. Most methods resolve each
 * requested name through the schema and drop names it cannot resolve. They then add the schema's
 * mandatory columns or primary key, and fall back to the schema's default or full column set when
 * nothing is requested. Expansion resolves the joined type through the schema registry, and
 * external schemas get extra properties from the link service. The class holds only injected
 * services and keeps no state between calls.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;

namespace Cyverex.ServiceManager.Storage.SQL;

public class ColumnSelector : IColumnSelector
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IExternalLinkService externalLinkService;
    private readonly IEntitySchemaRegistry schemaRegistry;

    public ColumnSelector(ILog logger,
        ISchema schema,
        IExternalLinkService externalLinkService,
        IEntitySchemaRegistry schemaRegistry)
    {
        this.schema = schema;
        this.logger = logger;
        this.schemaRegistry = schemaRegistry;
        this.externalLinkService = externalLinkService;
    }

    public IEnumerable<SelectedColumn> GetColumns(IQueryAttributes attrs, IEntitySchema entitySchema)
    {
        // Selecting all and selecting nothing are treated alike and return the defaults; otherwise
        // the work goes to the string overload.
        if (attrs.IsAllSelected || attrs.Selected == null || !attrs.Selected.Any())
            return entitySchema.GetDefaultColumns();

        return GetColumns(attrs.Selected, entitySchema);
    }

    public IEnumerable<SelectedColumn> GetColumns(IEnumerable<string> attrs, IEntitySchema entitySchema)
    {
        if (attrs == null || !attrs.Any())
            return entitySchema.GetDefaultColumns();

        // External schemas get the link service's mandatory props merged in and deduplicated;
        // ToArray fixes the sequence before it is enumerated below.
        if (externalLinkService.IsExternalSchema(entitySchema))
            attrs = attrs.Concat(externalLinkService.GetMandatoryProps()).Distinct().ToArray();

        // Keyed by column name, so TryAdd keeps the first entry; requesting "Name" twice with
        // mandatory "Id" yields two columns.
        var columns = new Dictionary<string, SelectedColumn>();
        foreach (var attr in attrs)
        {
            var col = entitySchema.GetFullColumn(attr, true);
            // Resolved columns with no select clause item cannot appear in a SELECT and are
            // skipped.
            if (col?.SelectClauseItem != null)
                columns.TryAdd(col.Name, col);
        }

        // Mandatory columns come after the requested ones, and TryAdd stops a requested mandatory
        // column from appearing twice.
        entitySchema.GetMandatoryColumns().ForEach(a => columns.TryAdd(a.Name, a));

        return columns.Values;
    }

    public ExpandedColumns GetExpansionColumns(IQueryAttributes attrs, Reference linkRef, IEnumerable<SelectedColumn> selectedColumns)
    {
        var result = new ExpandedColumns();
        var joinSchema = schemaRegistry.GetSchema(linkRef.RightType);
        // A link to a type the registry does not know is logged and then raised as
        // SchemaNotFoundException.
        if (joinSchema == null)
        {
            logger.Warn($"No schema for {linkRef}");
            throw new SchemaNotFoundException(linkRef.RightType);
        }

        // Relation "Owner" and table "Users" give scope "Owner_Users", which prefixes the aliases
        // of the expanded columns.
        result.Scope = linkRef.Relation + "_" + joinSchema.TableName;
        result.Source = linkRef.ToJoinSource();

        var expandedColumns = new HashSet<PropDefinition>();
        var expressions = new HashSet<string>();

        if (attrs != null && attrs.IsExpanded(linkRef.Relation))
        {
            var expandAttributes = attrs.GetExpandSelection(linkRef.Relation);
            // An expansion with no nested selection takes every physical property. A nested
            // selection keeps only the names the joined schema resolves, plus its mandatory
            // columns.
            if (expandAttributes == null || !expandAttributes.Any())
            {
                expandedColumns.UnionWith(joinSchema.GetPhysicalProps());
            }
            else
            {
                foreach (var attr in expandAttributes)
                {
                    var prop = joinSchema.GetProperty(attr);
                    if (prop != null)
                    {
                        expandedColumns.Add(prop);
                    }
                }

                joinSchema.GetMandatoryColumns().ForEach(a => expandedColumns.Add(a.PropDefinition));
            }

            expressions.UnionWith(expandedColumns.Select(item =>
                 SqlColumnHelper.GetColumnWithAliasPrefix(item, result.Scope, result.Source)
            ));
        }

        // Selected columns that navigate through this relation are joined under their own
        // ResultingName alias, even when attrs does not expand the relation.
        var customExpansionColumns = selectedColumns?.Where(a => a.NavigationSource.Is(linkRef.Relation));
        if (customExpansionColumns != null && customExpansionColumns.Any())
        {
            foreach (var column in customExpansionColumns)
            {
                var prop = joinSchema.GetProperty(column.NavigationNestedName);
                if (prop != null)
                {
                    expandedColumns.Add(prop);
                    expressions.Add(SqlColumnHelper.GetColumnWithCustomAlias(prop, column.ResultingName, result.Source));
                }
            }
        }

        result.Expressions = expressions;
        result.Properties = expandedColumns;

        // The key column alias is derived from the same scope, so it matches the prefixed
        // expansion aliases.
        result.ScopeKeyColumn = joinSchema.GetEntityKeyColumnAlias(result.Scope);

        return result;
    }

    public IEnumerable<string> GetCustomSourceColumns(IEnumerable<string> attrs, IEntitySchema entitySchema, string source)
    {
        // With no attributes, every column of the schema is returned for the custom source,
        // without aliases.
        if (attrs == null || !attrs.Any())
            return entitySchema.GetNoAliasColumns(source);

        var columns = new HashSet<string>();
        foreach (var attr in attrs)
        {
            var col = entitySchema.GetFullColumnName(attr, customSource: source);
            if (col != null)
                columns.Add(col);
        }

        // Mandatory columns are resolved against the same custom source; the set absorbs any that
        // were also requested.
        entitySchema.GetMandatoryColumns().ForEach(a => columns.Add(entitySchema.GetFullColumnName(a.Name, customSource: source)));

        return columns;
    }

    public IEnumerable<SelectedColumn> GetGroupColumns(IEnumerable<string> attrs, IEntitySchema entitySchema, IDictionary<string, string> expressionMapping)
    {
        // With no attributes, grouping covers every short column name of the schema.
        if (attrs == null || !attrs.Any())
            attrs = entitySchema.GetShortColumnNames();

        var columns = new HashSet<SelectedColumn>();
        foreach (var attr in attrs)
        {
            // A non-null mapped expression takes precedence over the schema column and is aliased
            // with the attribute name itself.
            if (expressionMapping != null && expressionMapping.TryGetValue(attr, out var expression) && expression != null)
            {
                columns.Add(new SelectedColumn()
                {
                    Name = attr,
                    SelectClauseItem = SqlColumnHelper.BuildWithAlias(expression, attr),
                    IsExpression = true
                });
            }
            else
            {
                var col = entitySchema.GetFullColumn(attr);

                if (col != null)
                {
                    columns.Add(col);
                }
            }
        }

        return columns;
    }

    public IEnumerable<string> GetBaseTypeColumns(IQueryAttributes attrs, IEntitySchema entitySchema, IEdmEntityType type)
    {
        // The null-conditional here pairs with the later check, which falls back to the defaults
        // when attrs is null.
        IEnumerable<string> props = attrs?.Selected;

        var schemaProps = schema.GetProperties(type);
        var destProps = entitySchema.GetProps();

        // The fallback selects destination props whose names also exist on the EDM type, compared
        // case-insensitively.
        if (attrs == null || attrs.IsAllSelected || attrs.Selected == null || !attrs.Selected.Any())
        {
            props = destProps.Where(p => schemaProps.Any(sp => sp.Name.Equals(p.Value.Name, StringComparison.OrdinalIgnoreCase)))
              .Select(a => a.Value.Name);
        }

        var columns = new HashSet<string>();
        foreach (var attr in props)
        {
            var col = destProps.FirstOrDefault(s => s.Value.Name.Equals(attr, StringComparison.OrdinalIgnoreCase));
            // When nothing matches, FirstOrDefault returns a default pair whose Key is null, so
            // unknown names are skipped.
            if (col.Key != null)
            {
                var sqlCol = entitySchema.GetNoSourceColumnName(col.Value.Name, true);
                if (sqlCol != null)
                    columns.Add(sqlCol);
            }
        }

        // The primary key column is added whether or not it was requested.
        var pk = entitySchema.GetPrimaryKeyProperty();

        if (pk != null)
            columns.Add(entitySchema.GetNoSourceColumnName(pk.Name, true));

        return columns;
    }
}
