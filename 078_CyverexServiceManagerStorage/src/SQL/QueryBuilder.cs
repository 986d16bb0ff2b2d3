/*
 * Turns OData request options (path, filter, order, top/skip, select/expand and $apply) into
 * SelectCommand trees wrapped in SelectQuery results for SQL storage. Each public builder looks up
 * the entity schema for the request path in the schema registry, then adds paging, filters from a
 * NodeTranslator, a derived-type cast filter, ordering, and column and join selection to a new
 * SelectCommand. The navigation builders also resolve the parent schema and a link Reference from
 * the link service, and pick a filter or join shape by link kind. When one navigation property
 * maps to several references, a polymorphic builder combines them with joins or a UNION ALL.
 * BuildJoinedSources turns references into LEFT JOIN text that expansion, ordering and attribute
 * processing all use.
 */
namespace Cyverex.ServiceManager.Storage.SQL
{
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Service.Contracts;
    using Cyverex.ServiceManager.Service.Contracts.Settings;
    using Cyverex.ServiceManager.Storage.Contracts;
    using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
    using Cyverex.ServiceManager.Storage.Contracts.Models;
    using Cyverex.ServiceManager.Storage.Contracts.Schema;
    using Cyverex.ServiceManager.Storage.Contracts.SQL;
    using Cyverex.ServiceManager.Storage.Extensions;
    using EnsureThat;
    using log4net;
    using Microsoft.Extensions.Options;
    using Microsoft.OData;
    using Microsoft.OData.Edm;
    using Microsoft.OData.UriParser;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Work is synchronous: every builder finishes its command before returning and wraps the
    /// result with Task.FromResult, including the async navigation builders, whose only await is on
    /// the polymorphic helper.
    /// </summary>
    public class QueryBuilder : IQueryBuilder
    {
        private readonly ILinkService linkService;

        private readonly ITimeZones timeZones;

        /// <summary>
        /// Read for DefaultPageSize, which replaces a Top of zero in every paged builder.
        /// </summary>
        private readonly ODataSettings settings;
        /// <summary>
        /// Turns ids into the literal text written into key-equality filters, and is handed to each
        /// NodeTranslator.
        /// </summary>
        private readonly IKeyConverter keyConverter;
        private readonly IColumnSelector columnSelector;
        private readonly IEntitySchemaRegistry schemaRegistry;
        /// <summary>
        /// Used only by the cast filter, to list the type hierarchy of a derived path type.
        /// </summary>
        private readonly ISchema odataSchema;
        private readonly ILog logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryBuilder"/> class.
        /// </summary>
        /// <param name="odataSchema">The odata schema.</param>
        /// <param name="options">The OData settings <see cref="ODataSettings"/></param>
        /// <param name="linkService">The link service.</param>
        /// <param name="keyConverter">The key converter.</param>
        /// <param name="schemaRegistry">The schema registry.</param>
        /// <param name="columnSelector">The column selector.</param>
        /// <param name="timeZones">The time zones.</param>
        public QueryBuilder(ISchema odataSchema, IOptions<ODataSettings> options, ILinkService linkService, IKeyConverter keyConverter, IEntitySchemaRegistry schemaRegistry, IColumnSelector columnSelector, ITimeZones timeZones, ILog logger)
        {
            // options.Value is read once here, so the page size is fixed for the lifetime of this
            // builder.
            this.settings = options.Value;
            this.timeZones = timeZones;
            this.keyConverter = keyConverter;
            this.schemaRegistry = schemaRegistry;
            this.linkService = linkService;
            this.logger = logger;
            this.columnSelector = columnSelector;
            this.odataSchema = odataSchema;
        }

        /// <summary>
        /// Builds the search query asynchronous.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <returns><see cref="SelectQuery"/></returns>
        /// <exception cref="SchemaNotFoundException">Schema not found for path</exception>
        public Task<SelectQuery> BuildSearchQueryAsync(IQueryOptions options)
        {
            // A null options throws here, before the schema lookup, so the null-conditional
            // accesses on the next line never see null.
            EnsureArg.IsNotNull(options);

            // The registry returns null for a path it doesn't know, and that becomes a
            // SchemaNotFoundException carrying the path.
            var entitySchema = this.schemaRegistry.GetSchema(options?.Path) ?? throw new SchemaNotFoundException(options?.Path);

            var command = new SelectCommand();

            // EntityKey is the key column alias qualified by the table name and EntityScope is the
            // bare table name; ProcessAttributes may later replace Command with a wrapping
            // command.
            var query = new SelectQuery
            {
                EntityKey = entitySchema.GetEntityKeyColumnAlias(entitySchema.TableName),
                EntityScope = entitySchema.TableName,
                Command = command,
                Schema = entitySchema,
            };

            // A Top of zero means no limit was asked for, so the configured page size is used: Top
            // 0 with DefaultPageSize 50 gives 50 rows, while Top 10 gives 10. Skip is passed
            // through as given.
            _ = command.SetSkipCount(options.Skip)
                .SetTopCount(options.Top == 0
                    ? this.settings.DefaultPageSize!
                    : options.Top);

            // A $apply with group names takes a separate path: ProcessApply builds its own nested
            // sources, filters and ordering, so the filter, cast, order and attribute steps below
            // don't run for grouped queries.
            if (options.Apply?.GroupNames?.Any() == true)
            {
                this.ProcessApply(options, entitySchema, command);
            }
            else
            {
                // The user filter and the cast filter are added as separate filters to the same
                // command, before any source or column is set.
                this.ProcessFilterOption(options, command, entitySchema);
                this.AddCastFilter(entitySchema, options.Path, command);

                // Ordering falls back to the primary key property name, or to the entity key alias
                // when the schema has no primary key property.
                var defaultColumn = entitySchema.GetPrimaryKeyProperty()?.Name ?? query.EntityKey;

                // SetOrder returns the references that ordering by a navigation property needs;
                // they go to ProcessAttributes so the joined aliases that the ORDER BY names exist
                // in the FROM clause.
                var refs = this.SetOrder(options, command, entitySchema, defaultColumn, false);

                // Adds the table source, the order joins and the selected columns, and wraps the
                // command when expansions are requested.
                this.ProcessAttributes(entitySchema.TableName, query, options, command, entitySchema, refs);
            }

            return Task.FromResult(query);
        }

        /// <summary>
        /// Builds the count query asynchronous.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <returns><see cref="SelectQuery"/></returns>
        /// <exception cref="SchemaNotFoundException">Schema not found for path</exception>
        public Task<SelectQuery> BuildCountQueryAsync(IQueryOptions options)
        {
            EnsureArg.IsNotNull(options);

            // A count query has no paging or ordering; it needs only the filtered source and a
            // count column.
            var entitySchema = this.schemaRegistry.GetSchema(options.Path) ?? throw new SchemaNotFoundException(options.Path);

            var command = new SelectCommand();
            this.ProcessFilterOption(options, command, entitySchema);
            this.AddCastFilter(entitySchema, options.Path, command);

            // The source is added after the filters; the command assembles its clauses when built,
            // so the order of these calls doesn't change the SQL text.
            command.AddSource(entitySchema.TableName);

            command.AddCount();

            return Task.FromResult(new SelectQuery
            {
                Command = command,
                Schema = entitySchema,
            });
        }

        /// <summary>
        /// Builds the get query asynchronous.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="options">The options.</param>
        /// <returns>Select Query for the entity with the specified id and query validation options</returns>
        /// <exception cref="SchemaNotFoundException">Schema not found for path {path}</exception>
        public Task<SelectQuery> BuildGetQueryAsync(object id, IQueryOptions options)
        {
            EnsureArg.IsNotNull(id);
            EnsureArg.IsNotNull(options);

            string tableName = null;
            // Unlike the search and count builders, this overload logs a warning before throwing
            // when the path has no storage schema.
            var schema = this.schemaRegistry.GetSchema(options.Path);
            if (schema is null)
            {
                this.logger.Warn($"Storage schema was not found. Path: {options.Path}");
                throw new SchemaNotFoundException(options.Path);
            }

            tableName = schema.TableName;

            var query = new SelectQuery
            {
                EntityKey = schema.GetEntityKeyColumnAlias(schema.TableName),
                EntityScope = schema.TableName,
                Schema = schema,
            };

            // Select
            var selected = this.columnSelector.GetColumns(options.Attributes, schema);

            // Navigation-sourced columns are left out here because they come from the joined
            // expansions below. The key filter compares the entity key alias with the converted
            // id, e.g. id 42 gives "<alias> = <literal for 42>".
            var command = new SelectCommand()
                .AddColumns(selected.Where(a => a.NavigationSource == null))
                .AddFilter($"{query.EntityKey} = {this.keyConverter.ToFilterValue(id)}");

            // The cast filter keeps a request on a derived type path from matching a row stored as
            // the base or a sibling type.
            this.AddCastFilter(schema, options.Path, command);
            query.Command = command;

            // Merges references from $expand with those behind navigation columns in the
            // selection, with duplicates by Id removed.
            var references = this.GetReferences(options, schema, selected);

            // With nothing to expand, the table is the plain source.
            if (!references.Any())
            {
                command.AddSource(tableName);
            }
            else
            {
                // Each expanded reference adds its columns, and ExpandedScopes records which key
                // column identifies rows of that scope; a repeated scope name keeps the last key
                // column written.
                query.ExpandedScopes = new Dictionary<string, string>();
                // All references here start from this schema's table, which BuildJoinedSources
                // requires (it throws RelationMixtureException for mixed left types).
                command.AddJoinedSources(tableName, this.BuildJoinedSources(references));
                foreach (var reference in references)
                {
                    var result = this.columnSelector.GetExpansionColumns(options.Attributes, reference, selected);
                    command.AddColumns(result.Expressions);
                    query.ExpandedScopes[result.Scope] = result.ScopeKeyColumn;
                }
            }

            // Filter
            this.ProcessFilterOption(options, command, schema);

            return Task.FromResult(query);
        }

        /// <summary>
        /// Builds the get query asynchronous.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="schema">The entity schema.</param>
        /// <param name="attrs">The selected attributes.</param>
        /// <returns>Select Query for the entity with the specified id</returns>
        public Task<SelectQuery> BuildGetQueryAsync(object id, IEntitySchema schema, IEnumerable<string> attrs = null)
        {
            // This overload takes the schema directly, so there is no path lookup, no cast filter
            // and no user filter.
            EnsureArg.IsNotNull(id);

            var query = new SelectQuery
            {
                EntityKey = schema.GetEntityKeyColumnAlias(schema.TableName),
                EntityScope = schema.TableName,
                Schema = schema,
            };

            // A null attrs is passed straight to the column selector.
            var selected = this.columnSelector.GetColumns(attrs, schema);

            // Every selected column is added as returned, with no expansion joins, so navigation
            // columns aren't treated specially here.
            var command = new SelectCommand()
                .AddColumns(selected)
                .AddFilter($"{query.EntityKey} = {this.keyConverter.ToFilterValue(id)}");

            command.AddSource(schema.TableName);

            query.Command = command;
            return Task.FromResult(query);
        }

        /// <summary>
        /// Select query for properties in a navigation path
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="parentId">The parent identifier.</param>
        /// <param name="property">The navigation property.</param>
        /// <returns><see cref="SelectQuery"/></returns>
        /// <exception cref="SchemaNotFoundException">Parent schema not found for path {path}</exception>
        /// <exception cref="NoLinkDefinitionException">No link definition for the navigation property</exception>
        public async Task<SelectQuery> BuildNavigationQueryAsync(IQueryOptions options, string parentId, string property)
        {
            EnsureArg.IsNotNullOrEmpty(parentId);
            EnsureArg.IsNotNull(options);

            // The parent path is the request path with any type cast and then the last segment
            // removed, e.g. a path to a parent's navigation collection becomes the path of that
            // parent entity.
            var parentPath = options.Path.RemoveCast().RemoveLastSegment();

            var parentschema = this.schemaRegistry.GetSchema(parentPath);

            if (parentschema is null)
            {
                this.logger.Warn($"No parent schema for {parentPath}");
                throw new SchemaNotFoundException(options.Path);
            }

            // If the full path has no schema of its own, the target is resolved through the
            // parent's link references: none throws NoLinkDefinitionException, exactly one gives
            // that reference's right type schema, and several return a polymorphic query at once,
            // skipping all steps below.
            var schema = this.schemaRegistry.GetSchema(options.Path);
            if (schema is null)
            {
                var refs = this.linkService.GetReferences(parentschema.TableName, property);
                if (!refs.Any())
                {
                    this.logger.Warn("No defintions for " + parentschema.TableName + " " + property);
                    throw new NoLinkDefinitionException(property, parentschema.TableName);
                }
                else if (refs.Count() == 1)
                {
                    schema = this.schemaRegistry.GetSchema(refs.Last().RightType);
                }
                else
                {
                    return await this.BuildPolyNavigationQueryAsync(parentschema, options, parentId, refs);
                }
            }

            var result = new SelectQuery
            {
                EntityKey = schema.GetEntityKeyColumnAlias(schema.TableName),
                EntityScope = schema.TableName,
                Schema = schema,
            };

            // Same paging rule as the search query: a Top of zero is replaced by the configured
            // page size.
            var command = new SelectCommand()
                .SetSkipCount(options.Skip)
                .SetTopCount(options.Top == 0
                    ? this.settings.DefaultPageSize!
                    : options.Top);

            // sources begins as the target table and is replaced by the recursive expression
            // aliased as that table in the hierarchy case.
            var sources = schema.TableName;
            var defaultOrder = schema.GetPrimaryKeyProperty()?.Name ?? result.EntityKey;

            Reference linkDef;

            // Looks up the single reference from the parent table through this property to the
            // resolved target table; when the schema came from a single reference, this repeats
            // that match with the target type given.
            linkDef = this.linkService.GetReference(parentschema.TableName, property, schema.TableName);

            if (linkDef is null)
            {
                this.logger.Warn($"No link defintion. Left: {parentschema.TableName} Link: {property} Right: {schema.TableName}");
                throw new NoLinkDefinitionException(property, parentschema.TableName);
            }

            // The Hierarchy flag is tested first, so a hierarchical link uses the recursive
            // expression whatever other kind it also reports.
            if (linkDef.Flags.HasFlag(LinkFlags.Hierarchy))
            {
                // The expression starts at the parent row as level 0 and adds rows reached through
                // the link key, one level at a time.
                var level = this.BuildRecursiveExpression(options, schema, linkDef, parentId, linkDef.IsBackLink);
                command.AddExpression(level);

                var entityKey = parentschema.GetEntityKeyProperty().Name;
                // The parent itself is the level-0 row of the expression, so it is filtered out to
                // leave only its descendants.
                command.AddFilter($"{entityKey} != {this.keyConverter.ToFilterValue(parentId)}");
                // With linkDef.Id 5 the source text becomes "CTE5 as <table>" and the default
                // order becomes "level5", so rows come back nearest level first unless an order is
                // given.
                sources = level.Name + " as " + sources;
                defaultOrder = level.Order;
            }
            else if (linkDef.IsKeyLink())
            {
                // A key link matches the target rows directly on a key column, or through a
                // subquery on the parent row for a back link.
                command.AddFilter(this.BuildKeyLinkFilter(parentschema, schema, linkDef, parentId));
            }
            else if (linkDef.IsPathLink())
            {
                // Path links refer to [LeftType].[fullExecutionPath] in their filter, so the left
                // type table is added as a second source.
                if (linkDef.IsBackLink)
                {
                    command.AddFilter(this.BuildPathBackFilter(parentschema, linkDef, parentId));
                    command.AddSource(linkDef.LeftType);
                }
                else
                {
                    command.AddFilter(this.BuildPathFilter(parentschema, linkDef, parentId));
                    command.AddSource(linkDef.LeftType);
                }
            }
            else if (linkDef.IsParentPathLink())
            {
                // Parent-path filters read the parent through subqueries, so no extra source is
                // added.
                if (linkDef.IsBackLink)
                {
                    command.AddFilter(this.BuildParentPathBackFilter(parentschema, linkDef, parentId));
                }
                else
                {
                    command.AddFilter(this.BuildParentPathFilter(parentschema, linkDef, parentId));
                }
            }
            else
            {
                // Otherwise the link is held as rows of a link table: the target key must equal
                // the right id column, the left id column must equal the parent id, and the type
                // id column must equal this reference's Id.
                command.AddSource(linkDef.LinkTable);
                command.AddFilter($"{result.EntityKey} = {linkDef.RightIdAlias}");
                command.AddFilter($"{linkDef.LeftIdAlias} = {this.keyConverter.ToFilterValue(parentId)}");

                command.AddFilter($@"{linkDef.TypeIdAlias} = {linkDef.Id}");
            }

            // The user filter and the cast filter are added after the link filters and apply to
            // the target schema.
            this.ProcessFilterOption(options, command, schema);
            this.AddCastFilter(schema, options.Path, command);

            IEnumerable<Reference> orderRefs = null;

            // noColumnSource is false, so order columns keep their table source; in the hierarchy
            // case that source name is the alias given to the recursive expression.
            orderRefs = this.SetOrder(
                options,
                command,
                schema,
                defaultOrder,
                false);

            // The primary source may be the recursive expression text, so ProcessAttributes adds
            // it as the FROM source in place of the table.
            this.ProcessAttributes(sources, result, options, command, schema, orderRefs);

            return result;
        }

        /// <summary>
        /// Count query for properties in a navigation path
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="parentId">The parent identifier.</param>
        /// <param name="property">The navigation property.</param>
        /// <returns><see cref="SelectQuery"/></returns>
        /// <exception cref="SchemaNotFoundException">Parent schema not found for path {path}</exception>
        /// <exception cref="NoLinkDefinitionException">No link definition for the navigation property</exception>
        public async Task<SelectQuery> BuildNavigationCountQueryAsync(IQueryOptions options, string parentId, string property)
        {
            EnsureArg.IsNotNullOrEmpty(parentId);
            EnsureArg.IsNotNull(options);

            // Removes the trailing $count, then a type cast, then the navigation segment, so a
            // path ending in a navigation property and $count resolves to the parent entity's
            // path.
            var parentPath = options.Path.RemoveLast<CountSegment>().RemoveLast<TypeSegment>().RemoveLast<NavigationPropertySegment>();

            var parentschema = this.schemaRegistry.GetSchema(parentPath);

            if (parentschema is null)
            {
                this.logger.Warn($"No parent schema for {parentPath}");
                throw new SchemaNotFoundException(options.Path);
            }

            // Same resolution as the navigation query: no reference throws, and several references
            // build the polymorphic query.
            var schema = this.schemaRegistry.GetSchema(options.Path);
            if (schema is null)
            {
                var refs = this.linkService.GetReferences(parentschema.TableName, property);
                if (!refs.Any())
                {
                    this.logger.Warn("No defintions for " + parentschema.TableName + " " + property);
                    throw new NoLinkDefinitionException(property, parentschema.TableName);
                }
                else if (refs.Count() > 1)
                {
                    var qry = await this.BuildPolyNavigationQueryAsync(parentschema, options, parentId, refs);
                    // The polymorphic select is reused for counting by clearing its columns and
                    // paging and adding a count, so its joins and filters still decide which rows
                    // are counted.
                    return new SelectQuery
                    {
                        Command = qry.Command.ResetColumns().ResetPaging().AddCount(),
                        Schema = schema,
                    };
                }
                else
                {
                    // With exactly one reference, that reference's right type gives the target
                    // schema.
                    schema = this.schemaRegistry.GetSchema(refs.First().RightType);
                }
            }

            var linkDef = this.linkService.GetReference(parentschema.TableName, property, schema.TableName);

            if (linkDef is null)
            {
                this.logger.Warn($"No link defintion. Left: {parentschema.TableName} Link: {property} Right: {schema.TableName}");
                throw new NoLinkDefinitionException(property, parentschema.TableName);
            }

            // The target table is the first source; the link branches below may add the left type
            // or the link table as more sources.
            var command = new SelectCommand().AddSource(schema.TableName);

            // Unlike the navigation query there is no Hierarchy branch here; a link is counted
            // according to its key, path, parent-path or record kind.
            if (linkDef.IsKeyLink())
            {
                command.AddFilter(this.BuildKeyLinkFilter(parentschema, schema, linkDef, parentId));
            }
            else if (linkDef.IsPathLink())
            {
                if (linkDef.IsBackLink)
                {
                    command.AddFilter(this.BuildPathBackFilter(parentschema, linkDef, parentId));
                    command.AddSource(linkDef.LeftType);
                }
                else
                {
                    command.AddFilter(this.BuildPathFilter(parentschema, linkDef, parentId));
                    command.AddSource(linkDef.LeftType);
                }
            }
            else if (linkDef.IsParentPathLink())
            {
                if (linkDef.IsBackLink)
                {
                    command.AddFilter(this.BuildParentPathBackFilter(parentschema, linkDef, parentId));
                }
                else
                {
                    command.AddFilter(this.BuildParentPathFilter(parentschema, linkDef, parentId));
                }
            }
            else
            {
                // There is no SelectQuery on this path to hold the entity key, so the target key
                // alias is computed here for the link-table filter.
                var targetEntityKey = schema.GetEntityKeyColumnAlias(schema.TableName); // column name of target

                command.AddSource(linkDef.LinkTable);
                command.AddFilter($"{targetEntityKey} = {linkDef.RightIdAlias}");
                command.AddFilter($"{linkDef.LeftIdAlias} = {this.keyConverter.ToFilterValue(parentId)}");

                command.AddFilter($@"{linkDef.TypeIdAlias} = {linkDef.Id}");
            }

            this.ProcessFilterOption(options, command, schema);
            this.AddCastFilter(schema, options.Path, command);

            // The count is added last, after all link, user and cast filters.
            command.AddCount();

            return new SelectQuery
            {
                Command = command,
                Schema = schema,
            };
        }

        #region private methods
        /// <summary>
        /// Builds a nested query for $apply: an inner select returns the grouped or distinct values
        /// from the table, with an extra aggregate level when a group column is a computed
        /// expression, and the main select reads the selected group names and the count from it,
        /// aliased as the table name.
        /// </summary>
        private void ProcessApply(IQueryOptions options, IEntitySchema entitySchema, SelectCommand mainSelect)
        {
            var queryApply = options.Apply;
            // propertyMap starts null and is created on the first AddToMap call. It maps computed
            // and count aliases to themselves so later translators treat these names as columns of
            // the nested source.
            Dictionary<string, string> propertyMap = null;
            void AddToMap(string name)
            {
                if (propertyMap is null)
                {
                    propertyMap = new Dictionary<string, string>();
                }

                // TryAdd ignores a name that is already in the map.
                propertyMap.TryAdd(name, name);
            }

            // This closure reads propertyMap when it runs, so the inner filters applied before any
            // AddToMap call get a null map, while the outer filter and order see every computed
            // and count alias.
            void filterCommand(SelectCommand filterCommand)
            {
                this.ProcessFilter(queryApply.Filter, filterCommand, entitySchema, propertyMap);
            }

            var computedColumns = new Dictionary<string, string>();
            // Compute expressions are translated to SQL text keyed by alias without JSON casting;
            // for a repeated alias TryAdd keeps the first translation.
            if (queryApply.ComputeExpressions?.Any() == true)
            {
                var computedTranslator = this.CreateTranslator(entitySchema, castJsonColumns: false, noColumnSource: false);
                foreach (var expression in queryApply.ComputeExpressions)
                {
                    computedColumns.TryAdd(expression.Alias, computedTranslator.TranslateToText(expression.Expression));
                }
            }

            var names = queryApply.GroupNames;
            // Returns the group names that were also selected, or every group name when nothing
            // was selected: groups {a, b} with select {b, c} give {b}.
            IEnumerable<string> distinctSelectedAttrs = options.Attributes.Selected.Any() ? options.Attributes.Selected.Intersect(names) : names;

            // The column selector builds one entry per group name, using computedColumns for names
            // that are computed expressions.
            var selected = this.columnSelector.GetGroupColumns(names, entitySchema, computedColumns);

            var subSelect = new SelectCommand();
            // When any group column is an expression, the filtered aggregate select computes those
            // expressions over the table, and subSelect reads the group names from it under the
            // table name alias.
            if (selected.Any(a => a.IsExpression))
            {
                subSelect.AddColumns(names);
                //aggregates
                var aggSelect = new SelectCommand().AddColumns(selected.Select(a => a.SelectClauseItem)).AddSource(entitySchema.TableName);

                // The $apply filter and the cast filter apply to the innermost select, which reads
                // the real table columns; the expression names are then added to the map.
                filterCommand(aggSelect);
                this.AddCastFilter(entitySchema, options.Path, aggSelect);
                subSelect.AddAliasedSource(aggSelect.Build(), entitySchema.TableName);
                //add group by columns not included in parent query selection
                MoreLinq.MoreEnumerable.ForEach(selected.Where(a => a.IsExpression), a => AddToMap(a.Name));
            }
            else
            {
                // select group by columns
                subSelect.AddColumns(selected.Select(a => a.SelectClauseItem));
                // With no computed columns, subSelect reads the group columns straight from the
                // filtered table.
                subSelect.AddSource(entitySchema.TableName);
                filterCommand(subSelect);
                this.AddCastFilter(entitySchema, options.Path, subSelect);
            }

            //aggregate all
            if (!string.IsNullOrEmpty(queryApply.CountAlias))
            {
                // With a count alias, subSelect groups by the group column names and counts rows
                // under that alias, and the main select exposes it as <table>.<alias>.
                AddToMap(queryApply.CountAlias);
                subSelect
                    .AddGroupBy(selected.Select(a => a.Name))
                    .AddCount(queryApply.CountAlias);

                mainSelect.AddColumn(SqlColumnHelper.BuildWithAlias(queryApply.CountAlias, entitySchema.TableName + "." + queryApply.CountAlias));
            }
            else
            {
                // Without a count, DISTINCT collapses the rows to unique group values.
                subSelect.SetDistinct();
            }

            //add attribues that were selected
            var distinctSelected = distinctSelectedAttrs.Select(item => SqlColumnHelper.BuildWithAlias(item, entitySchema.TableName + "." + item));
            // Each returned attribute is read from the nested source through the table name alias.
            mainSelect.AddColumns(distinctSelected);

            // The outer $filter is translated with the property map, so it can refer to computed
            // and count aliases.
            this.ProcessFilterOption(options, mainSelect, entitySchema, propertyMap);

            mainSelect.AddAliasedSource(subSelect.Build(), entitySchema.TableName);

            // An explicit order is translated with JSON casting and the map; otherwise the first
            // group name orders the rows.
            if (options.Order is not null)
            {
                var orderByTranslator = this.CreateTranslator(entitySchema, castJsonColumns: true, propertyMap: propertyMap);
                this.SetCommandOrder(mainSelect, options, orderByTranslator);
            }
            else
            {
                mainSelect.SetOrder(queryApply.GroupNames.First());
            }
        }

        /// <summary>
        /// Chooses a builder only when every reference has the same kind: all record links, all
        /// parent-path links or all deep-path links. A mixed set logs the flags of the references
        /// and throws NotSupportedException.
        /// </summary>
        private Task<SelectQuery> BuildPolyNavigationQueryAsync(IEntitySchema parentschema, IQueryOptions options, string parentId, IEnumerable<Reference> references)
        {
            EnsureArg.IsNotNullOrEmpty(parentId);
            EnsureArg.IsNotNull(options);

            if (references.All(item => item.IsRecordLink()))
            {
                return this.BuildPolyNavigationLinkRecordQueryAsync(options, parentId, references);
            }
            else if (references.All(item => item.IsParentPathLink()))
            {
                return this.BuildPolyNavigationParentLinkQueryAsync(parentschema, options, parentId, references);
            }
            else if (references.All(item => item.IsDeepPathLink()))
            {
                return this.BuildPolyNavigationDeepPathLinkQueryAsync(options, parentId, references);
            }
            else
            {
                this.logger.Error("Unsupported poly-link query: " + string.Join(", ", references.Select(item => item.Flags)));
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Builds one query over a single link table, left-joining each target type on its [id],
        /// and returns rows of several types together with their columns side by side.
        /// </summary>
        private Task<SelectQuery> BuildPolyNavigationLinkRecordQueryAsync(IQueryOptions options, string parentId, IEnumerable<Reference> references)
        {
            EnsureArg.IsNotNullOrEmpty(parentId);
            EnsureArg.IsNotNull(options);

            // Each reference is checked for a single link table; references spread over more than
            // one link table throw NotSupportedException.
            var linktbls = references.Select(item => item.LinkTable).Distinct();

            //IDEA: one way to support this is for the link-service to enforce uniform right side keys, e.g All primary keys are name Key, instead of the "id" name
            if (linktbls.Count() > 1)
            {
                throw new NotSupportedException();
            }

            var command = new SelectCommand()
                .SetSkipCount(options.Skip)
                .SetTopCount(options.Top == 0
                    ? this.settings.DefaultPageSize!
                    : options.Top);

            // The rows mix several entity types, so EntityKey and EntityScope are null and no
            // Schema is set.
            var query = new SelectQuery
            {
                EntityKey = null,
                EntityScope = null,
                Command = command,
            };

            var joins = string.Empty;
            var filters = new List<string>();

            var orders = new List<string>();

            query.ExpandedScopes = new Dictionary<string, string>();
            foreach (var reference in references)
            {
                // The type id test in the join condition makes each target table match only link
                // rows of its own reference.
                joins += $" LEFT JOIN {reference.RightType} ON [{reference.RightType}].[id] = {reference.RightIdAlias} AND {reference.TypeIdAlias} = {reference.Id} ";

                var entitySchema = this.schemaRegistry.GetSchema(reference.RightType);

                // The columns of every target schema are appended one after another into one
                // select list.
                command.AddColumns(this.columnSelector.GetColumns(options.Attributes, entitySchema));

                // The filter is translated once per target schema and the results are joined with
                // OR, so with two references the filter reads "(f1) OR (f2)" and a row passes if
                // it matches under either type's columns.
                if (options.Filter is not null)
                {
                    var translator = this.CreateTranslator(entitySchema);

                    filters.Add(translator.TranslateToText(options.Filter.Expression));
                }

                // One order term per reference, from the translated $orderby or else that type's
                // key alias; the terms are joined with commas into one ORDER BY.
                if (options.Order is not null)
                {
                    var translator = this.CreateTranslator(entitySchema, castJsonColumns: true);
                    orders.Add(this.TranslateOrderBy(translator, options.Order));
                }
                else
                {
                    orders.Add(entitySchema.GetEntityKeyColumnAlias(entitySchema.TableName));
                }
            }

            // The link table is the base source and the target joins built above follow it.
            command.AddJoinedSources(linktbls.First(), joins);

            if (filters.Any())
            {
                command.AddFilter(string.Join(" OR ", filters.Select(item => "(" + item + ")")));
            }

            // The parent match uses the left id column of the first reference.
            command.AddFilter($"{references.First().LeftIdAlias} = {this.keyConverter.ToFilterValue(parentId)}");

            // Restricts link rows to the type ids of these references.
            command.AddFilter(string.Join(" OR ", references.Select(item => $"{item.TypeIdAlias} = {item.Id}")));

            command.SetOrder(string.Join(",", orders));

            return Task.FromResult(query);
        }

        /// <summary>
        /// Builds one query from the parent table, left-joining every target type through its
        /// parent-path relation, so all targets appear as columns of the same rows.
        /// </summary>
        private Task<SelectQuery> BuildPolyNavigationParentLinkQueryAsync(IEntitySchema parentSchema, IQueryOptions options, string parentId, IEnumerable<Reference> references)
        {
            EnsureArg.IsNotNullOrEmpty(parentId);
            EnsureArg.IsNotNull(options);

            var command = new SelectCommand()
                .SetSkipCount(options.Skip)
                .SetTopCount(options.Top == 0
                    ? this.settings.DefaultPageSize!
                    : options.Top);

            var query = new SelectQuery
            {
                EntityKey = null,
                EntityScope = null,
                Command = command,
            };

            var joins = string.Empty;
            var filters = new List<string>();

            var orders = new List<string>();

            query.ExpandedScopes = new Dictionary<string, string>();
            foreach (var reference in references)
            {
                if (reference.IsBackLink)
                {
                    // A back link joins the target whose [id] equals the left table's [parentId],
                    // i.e. the row the parent points to.
                    joins += $" LEFT JOIN {reference.RightType} on [{reference.RightType}].[id] = [{reference.LeftType}].[parentId]";
                }
                else
                {
                    // A forward link joins targets whose right key column equals the left table's
                    // [fullExecutionPath].
                    joins += $" LEFT JOIN {reference.RightType} on [{reference.RightType}].[{reference.RightKey}] = [{reference.LeftType}].[fullExecutionPath]";
                }

                var rightSchema = this.schemaRegistry.GetSchema(reference.RightType);

                command.AddColumns(this.columnSelector.GetColumns(options.Attributes, rightSchema));

                if (options.Filter is not null)
                {
                    var translator = this.CreateTranslator(rightSchema);

                    filters.Add(translator.TranslateToText(options.Filter.Expression));
                }

                if (options.Order is not null)
                {
                    var translator = this.CreateTranslator(rightSchema, castJsonColumns: true);
                    orders.Add(this.TranslateOrderBy(translator, options.Order));
                }
                else
                {
                    orders.Add(rightSchema.GetEntityKeyColumnAlias(rightSchema.TableName));
                }
            }

            // The parent table is the base source for the joins built above.
            command.AddJoinedSources(parentSchema.TableName, joins);

            var parentkey = parentSchema.GetEntityKeyProperty().Name;
            if (filters.Any())
            {
                command.AddFilter(string.Join(" OR ", filters.Select(item => "(" + item + ")")));
            }
            // The parent key is qualified with the parent table name because the joined targets
            // may have columns of the same name.
            command.AddFilter($"[{parentSchema.TableName}].[{parentkey}] = {this.keyConverter.ToFilterValue(parentId)}");

            command.SetOrder(string.Join(",", orders));

            return Task.FromResult(query);
        }

        private Task<SelectQuery> BuildPolyNavigationDeepPathLinkQueryAsync(IQueryOptions options, string parentId, IEnumerable<Reference> references)
        {
            EnsureArg.IsNotNullOrEmpty(parentId);
            EnsureArg.IsNotNull(options);

            // The parent id is rewritten through Guid.ToString, which gives the lowercase
            // hyphenated form, so any accepted spelling of the GUID is searched for as one text.
            if (!Guid.TryParse(parentId, out var parentGuid))
            {
                throw new NotImplementedException();
            }

            parentId = parentGuid.ToString();

            var command = new SelectCommand()
                .SetSkipCount(options.Skip)
                .SetTopCount(options.Top == 0
                    ? this.settings.DefaultPageSize!
                    : options.Top);

            var query = new SelectQuery
            {
                EntityKey = null,
                EntityScope = null,
                Command = command,
            };

            // For each reference, lists the entity types in the base hierarchy of its target's
            // main type.
            var paretypes = references.Select(item =>
            {
                var entitySchema = this.schemaRegistry.GetSchema(item.RightType);
                return entitySchema.MainEntityType.GetBaseHierarchy().OfType<IEdmEntityType>();
            }).ToList();

            // Intersects the hierarchies and takes the deepest shared type, the nearest common
            // base: A : Base : Root and B : Base : Root share {Base, Root}, and Base is chosen.
            // Disjoint hierarchies leave an empty set and give null.
            var constrainType = paretypes.Skip(1)
                .Aggregate(new HashSet<IEdmEntityType>(paretypes.First()),
                       (h, e) => { h.IntersectWith(e); return h; }).MaxBy(a => a.GetHierarchyDepth());

            if (constrainType == null)
            {
                throw new NotImplementedException();
            }

            query.ExpandedScopes = new Dictionary<string, string>();

            // Each target's columns are limited to those of the common base type, then
            // intersected, so every branch of the UNION ALL selects the same column names.
            var cols = new List<IEnumerable<string>>();

            foreach (var reference in references)
            {
                var entitySchema = this.schemaRegistry.GetSchema(reference.RightType);
                cols.Add(this.columnSelector.GetBaseTypeColumns(options.Attributes, entitySchema, constrainType));

            }

            var selcols = cols.Skip(1).Aggregate(new HashSet<string>
                (cols.First()),
                    (h, e) => { h.IntersectWith(e); return h; });

            command.AddColumns(selcols);
            // objectType is added to the outer select so each row keeps the type it came from.
            command.AddColumn("objectType");

            var commands = new List<SelectCommand>();

            var targetSchemas = new List<IEntitySchema>();
            var expanded = new HashSet<string>();

            // Builds one select per reference over its table, with the shared columns plus an
            // objectType column, to be combined with UNION ALL.
            foreach (var reference in references)
            {
                var selectCommand = new SelectCommand();

                var innerSchema = this.schemaRegistry.GetSchema(reference.RightType);

                selectCommand.AddSource(innerSchema.TableName);
                selectCommand.AddColumns(selcols);

                // If the table has an objectType property that column is selected; otherwise the
                // entity type name is written as a string literal aliased objectType.
                var typeProperty = innerSchema.GetProperty("objectType");

                if (typeProperty is not null)
                {
                    selectCommand.AddColumn(innerSchema.GetNoSourceColumnName(typeProperty.Name, true));
                }
                else
                {
                    selectCommand.AddColumn(SqlColumnHelper.BuildWithAlias($"'{innerSchema.EntityTypeName}'", "objectType"));
                }

                // Keeps target rows whose right key column contains the parent GUID text anywhere
                // in it.
                selectCommand.AddFilter($"[{innerSchema.TableName}].[{reference.RightKey}] like '%{parentId}%'");

                // The user filter is translated against this branch's own schema.
                this.ProcessFilterOption(options, selectCommand, innerSchema);

                // selected is null here, so only $expand references are used for this branch.
                IEnumerable<Reference> refs = this.GetReferences(options, innerSchema, null);

                if (refs.Any())
                {
                    // With expansions, the branch is wrapped as a derived table under the table
                    // name, and its bracketed columns are re-qualified with that name so they
                    // still resolve next to the joined columns.
                    var src = "(" + selectCommand.Build() + ") AS " + innerSchema.TableName;
                    var innerq = new SelectCommand();
                    // Only columns starting with '[' get the table prefix; other items, such as
                    // literal expressions, are copied as they are.
                    innerq.AddColumns(selectCommand.Columns.Select(a => a.StartsWith('[') ? "[" + innerSchema.TableName + "]." + a : a));
                    innerq.AddJoinedSources(src, this.BuildJoinedSources(refs));

                    if (query.ExpandedScopes == null)
                    {
                        query.ExpandedScopes = new Dictionary<string, string>();
                    }

                    foreach (var add in refs)
                    {
                        var columns = this.columnSelector.GetExpansionColumns(options.Attributes, add);
                        innerq.AddColumns(columns.Expressions);
                        query.ExpandedScopes[columns.Scope] = columns.ScopeKeyColumn;
                        // Records each expanded property as "[scope.name]" so the outer query can
                        // select it from the union.
                        expanded.UnionWith(columns.Properties.Select(item => $"[{columns.Scope}.{item.Name}]"));
                    }

                    selectCommand = innerq;
                }

                commands.Add(selectCommand);
                targetSchemas.Add(innerSchema);
            }
            // The first target's schema stands in for the whole mixed result.
            query.Schema = targetSchemas.First();
            // The branches are joined with UNION ALL and aliased xxx as the outer source.
            command.AddAliasedSource(string.Join(" UNION ALL ", commands.Select(a =>
            {
                var built = a.Build();
                return built;
            })), "xxx");

            command.AddColumns(expanded);

            var firstschema = targetSchemas.First();
            var defaultOrder = firstschema.GetPrimaryKeyProperty()?.Name;

            // noColumnSource is true because the outer rows come from the union alias rather than
            // the table; the default order is the first target's primary key name, which may be
            // null.
            this.SetOrder(options, command, firstschema, defaultOrder, true);

            return Task.FromResult(query);
        }

        /// <summary>
        /// Processes the attributes.
        /// </summary>
        /// <param name="primarySource">The primary source.</param>
        /// <param name="query">The query.</param>
        /// <param name="options">The options.</param>
        /// <param name="command">The command.</param>
        /// <param name="schema">The schema.</param>
        /// <param name="extraRefs">Include these references.</param>
        private void ProcessAttributes(string primarySource, SelectQuery query, IQueryOptions options, SelectCommand command, IEntitySchema schema, IEnumerable<Reference> extraRefs)
        {
            command.AddSource(primarySource);

            // extraRefs are the navigation references named by the ORDER BY, joined so those order
            // terms resolve.
            if (extraRefs != null && extraRefs.Any())
            {
                command.AddJoinedSources(primarySource, this.BuildJoinedSources(extraRefs));
            }

            // The selection is computed against the schema so navigation columns can be told apart
            // from plain ones.
            var selected = this.columnSelector.GetColumns(options.Attributes, schema);

            var refs = this.GetReferences(options, schema, selected);

            // With nothing to expand, the plain columns are added to the existing command, which
            // keeps the order already set by the caller.
            if (!refs.Any())
            {
                // mega efficient version!
                command.AddColumns(selected);
                query.Command = command;
                return;
            }

            // columns that arn't sourced from expanded references need to alias its source schema
            var colName = schema.TableName + ".*";
            // The command, with the filters, order and paging already set on it, is built into a
            // subquery aliased as the table name, so <table>.* carries every base column to the
            // outer query.
            var baseAlias = "(" + command.AddColumn(colName).Build() + ") AS " + schema.TableName;

            var joinRefs = refs;
            if (extraRefs != null && extraRefs.Any())
            {
                // Order references are joined again on the outer query, merged with the expansion
                // references and duplicates by Id removed, so order terms on navigation columns
                // still resolve there.
                joinRefs = refs.Concat(extraRefs).DistinctBy(a => a.Id).ToArray();
            }

            // The outer command selects the plain columns from the aliased subquery and left-joins
            // the references to it.
            var cmd = new SelectCommand()
                .AddColumns(selected.Where(a => a.NavigationSource == null))
                .AddJoinedSources(baseAlias, this.BuildJoinedSources(joinRefs));
            query.ExpandedScopes = new Dictionary<string, string>();
            foreach (var reference in refs)
            {
                var columns = this.columnSelector.GetExpansionColumns(options.Attributes, reference, selected);

                cmd.AddColumns(columns.Expressions);
                query.ExpandedScopes[columns.Scope] = columns.ScopeKeyColumn;
            }

            // query.Command now points at the outer command; the inner command lives only inside
            // the subquery text.
            query.Command = cmd;

            // Sort
            var defaultOrder = schema.GetPrimaryKeyProperty()?.FullColumn ?? query.EntityKey;

            // Ordering is set again on the outer command because the subquery's order doesn't
            // carry over to the joined result; the default is the primary key's full column, or
            // the entity key alias.
            this.SetOrder(options, query.Command, schema, defaultOrder, false);
        }

        /// <summary>
        /// Adds the cast condition only when GetCastFilter returns one; a path on the schema's own
        /// type adds nothing.
        /// </summary>
        private void AddCastFilter(IEntitySchema schema, IRequestPath path, SelectCommand command)
        {
            var condition = this.GetCastFilter(schema, path);

            if (condition is not null)
            {
                command.AddFilter(condition);
            }
        }

        private string GetCastFilter(IEntitySchema schema, IRequestPath path)
        {
            // Applies only when the path's entity type differs from the schema's main type and
            // derives from it.
            if (path.EntityType != schema.MainEntityType && path.EntityType.IsDerivedFrom(schema.MainEntityType))
            {
                // Without a type property or a full column on it, no cast filter can be written
                // and null is returned.
                var prop = schema.GetTypeProperty();
                if (prop is null)
                {
                    return null;
                }

                var column = prop.FullColumn;
                if (column is null)
                {
                    return null;
                }
                var typeHierarchy = this.odataSchema.GetTypeHierarchy(path.EntityType, true);
                // Builds one equality per type returned for the path type, joined with "or":
                // column [T].[type] with types NS.X and NS.Y gives "[T].[type] = N'NS.X' or
                // [T].[type] = N'NS.Y'".
                return string.Join(" or ", typeHierarchy.Select(t => column + " = N'" + t.FullTypeName() + "'"));
            }

            return null;
        }

        /// <summary>
        /// Builds the recursive expression.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="entitySchema">The entity schema.</param>
        /// <param name="linkRef">The link reference.</param>
        /// <param name="parentId">The parent identifier.</param>
        /// <param name="reverse">When backlink the alias forms might need to be resersed from linkRef values.</param>
        /// <returns>The common table expression.</returns>
        private CommonExpression BuildRecursiveExpression(IQueryOptions options, IEntitySchema entitySchema, Reference linkRef, string parentId, bool reverse)
        {
            var selectedAttributes = new HashSet<string>();
            // With a specific selection, the selected attributes plus the order columns are kept,
            // so the outer ORDER BY can name columns that the expression exposes; otherwise the
            // set stays empty.
            if (!options.Attributes.IsAllSelected && options.Attributes.Selected?.Any() == true)
            {
                selectedAttributes.UnionWith(options.Attributes.Selected);
                if (options.Order is not null)
                {
                    var translator = this.CreateTranslator(entitySchema, castJsonColumns: true, noColumnSource: true);
                    var orders = this.TranslateOrderByImpl(translator, options.Order);
                    selectedAttributes.UnionWith(orders.Select(a => a.TranslatedNode.Column.Name));
                }
            }

            // Names are derived from the link Id, so Id 7 gives level column "level7" and
            // expression name "CTE7".
            var levelName = $"level{linkRef.Id}";

            var columns = this.columnSelector.GetCustomSourceColumns(selectedAttributes, entitySchema, entitySchema.TableName);
            // The level column and the link key column are appended so the recursive part can join
            // on the key; Distinct drops the key if the selection already has it.
            columns = columns.Concat(new[] { SqlColumnHelper.BuildWithAlias("0", levelName), entitySchema.GetFullColumnName(reverse ? linkRef.LeftKey : linkRef.RightKey, false) }).Distinct().ToArray();

            var level = new SelectCommand()
                .AddSource(entitySchema.TableName)
                .AddColumns(columns)
                .AddFilter("id = " + this.keyConverter.ToFilterValue(parentId));

            var targetAlias = "X";

            var innerCols = this.columnSelector.GetCustomSourceColumns(selectedAttributes, entitySchema, targetAlias);
            innerCols = innerCols.Concat(new[] { SqlColumnHelper.BuildWithAlias(levelName + " + 1", levelName), entitySchema.GetFullColumnName((reverse ? linkRef.LeftKey : linkRef.RightKey), false, targetAlias), }).Distinct().ToArray();

            var commonName = $"CTE{linkRef.Id}";
            // A forward link joins X rows whose right key equals an id already in the expression,
            // i.e. its children; a back link joins X rows whose id equals the left key of a row
            // already in it, i.e. the rows it points to.
            var joinEx = reverse ? $"JOIN [{commonName}] ON [{targetAlias}].[id] = [{commonName}].[{linkRef.LeftKey}]" : $"JOIN [{commonName}] ON [{targetAlias}].[{linkRef.RightKey}] = [{commonName}].[id]";
            var levelTable = new SelectCommand()
                .AddColumns(innerCols)
                .AddJoinedSources($"{entitySchema.TableName} AS {targetAlias}", joinEx);

            // Order holds the level column name, which callers use as the default sort.
            var cte = new CommonExpression
            {
                Name = commonName,
                Expression = level.UnionAll(levelTable),
                Order = levelName
            };
            return cte;
        }

        /// <summary>
        /// Gets the references.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="entitySchema">The entity schema.</param>
        /// <param name="selected">Use context selected attributes/properties</param>
        /// <returns>The distinct references.</returns>
        private IEnumerable<Reference> GetReferences(IQueryOptions options, IEntitySchema entitySchema, IEnumerable<SelectedColumn> selected)
        {
            var selectedReferences = new List<Reference>();

            // gett all expend link definitions
            if (options?.Attributes.Expanded != null)
            {
                foreach (var item in options.Attributes.Expanded)
                {
                    selectedReferences.AddRange(this.linkService.GetReferences(entitySchema.TableName, item));
                }
            }

            // gett all navigated link definitions
            if (selected != null && selected.Any())
            {
                foreach (var nav in selected.Where(a => a.NavigationSource != null).Select(a => a.NavigationSource))
                {
                    selectedReferences.AddRange(this.linkService.GetReferences(entitySchema.TableName, nav));
                }
            }

            return selectedReferences.DistinctBy(a => a.Id).ToArray();
        }

        /// <summary>
        /// Translates the order by.
        /// </summary>
        /// <param name="translator">The translator.</param>
        /// <param name="order">The order by option.</param>
        /// <returns>The translation</returns>
        [Obsolete("To support order by nav props")]
        private string TranslateOrderBy(NodeTranslator translator, IQueryOrder order)
        {
            // Joins the ordered terms with commas, e.g. name ascending then date descending gives
            // "<name> ASC, <date> DESC".
            var tn = this.TranslateOrderByImpl(translator, order);
            return string.Join(", ", tn.Select(a => a.Expression));
        }

        /// <summary>
        /// Pairs a translated order expression with its SQL direction keyword.
        /// </summary>
        internal class OrderNode
        {
            internal TranslatedSingleNode TranslatedNode { get; set; }

            internal string Direction { get; set; }

            /// <summary>
            /// Expression appends the direction to the translated text.
            /// </summary>
            internal string Expression => this.TranslatedNode.Expression + " " + this.Direction;
        }

        /// <summary>
        /// Translates the order by impl.
        /// </summary>
        /// <param name="translator">The translator.</param>
        /// <param name="order">The order.</param>
        /// <returns>Order by clause.</returns>
        private IEnumerable<OrderNode> TranslateOrderByImpl(NodeTranslator translator, IQueryOrder order)
        {
            while (order is not null)
            {
                var node = translator.TranslateSingleNode(order.Expression);

                yield return new OrderNode
                {
                    TranslatedNode = node,
                    Direction = order.Direction == OrderByDirection.Ascending ? "ASC" : "DESC"
                };
                order = order.ThenBy;
            }
        }

        /// <summary>
        /// Builds the ORDER BY from the translated clauses. A clause on a navigation property gives
        /// one term per reference whose target schema has the nested property, named through the
        /// same join alias BuildJoinedSources uses, and those references are returned so the caller
        /// can join them.
        /// </summary>
        private IEnumerable<Reference> SetCommandOrder(SelectCommand command, IQueryOptions options, NodeTranslator translator)
        {
            // A HashSet drops identical order terms, and the dictionary keeps one reference per
            // Id.
            var orderDefs = new HashSet<string>();
            var navRefs = new Dictionary<long, Reference>();

            foreach (var order in this.TranslateOrderByImpl(translator, options.Order))
            {
                var column = order.TranslatedNode?.Column;

                if (column?.NavigationSource is not null && column.References?.Any() == true)
                {
                    foreach (var nav in column.References)
                    {
                        var propDef = this.schemaRegistry.GetSchema(nav.RightType).GetProperty(column.NavigationNestedName);

                        if (propDef is not null)
                        {
                            var col = SqlColumnHelper.BuildFullColumn(propDef, nav.ToJoinSource(), alias: null);

                            orderDefs.Add(col + " " + order.Direction);
                            navRefs.TryAdd(nav.Id, nav);
                        }
                    }
                }
                else
                {
                    orderDefs.Add(order.Expression);
                }
            }

            var command1 = string.Join(", ", orderDefs);
            command.SetOrder(command1);

            return navRefs.Values;
        }

        /// <summary>
        /// Uses the translated $orderby when one is given, else orders by defaultOrder and returns
        /// no references.
        /// </summary>
        private IEnumerable<Reference> SetOrder(IQueryOptions options, SelectCommand command, IEntitySchema schema, string defaultOrder, bool noColumnSource)
        {
            if (options.Order is not null)
            {
                var translator = this.CreateTranslator(schema, castJsonColumns: true, noColumnSource: noColumnSource);
                var refs = this.SetCommandOrder(command, options, translator);
                return refs;
            }
            else
            {
                // default to table key
                command.SetOrder(defaultOrder);
                return Array.Empty<Reference>();
            }
        }

        /// <summary>
        /// Builds the LEFT JOIN text for a set of references, grouped by link kind. Every reference
        /// must share one left type, or RelationMixtureException is thrown, since each join is
        /// written against [LeftType].
        /// </summary>
        private string BuildJoinedSources(IEnumerable<Reference> links)
        {
            var distinctLefts = links.Select(item => item.LeftType).Distinct();
            if (distinctLefts.Count() != 1)
            {
                throw new RelationMixtureException();
            }

            // The case-insensitive set drops join text that repeats, ignoring case.
            HashSet<string> sources = new(StringComparer.OrdinalIgnoreCase);
            bool AddLeftSource(string expression)
            {
                return sources.Add(expression);
            }

            var recordLinks = links.Where(item => item.IsRecordLink());
            if (recordLinks.Any())
            {
                var filter = string.Join(" OR ", recordLinks.Select(item => $@"{item.TypeIdAlias} = {item.Id}"));
                // Record links share one join to the first record link's table, matching the left
                // row's id and any of their type ids; each target is then joined under its own
                // alias on its [id] and type id.
                _ = AddLeftSource($"LEFT JOIN {recordLinks.First().LinkTable} ON [{distinctLefts.First()}].[id] = {recordLinks.First().LeftIdAlias} AND ({filter})");

                foreach (var recordLink in recordLinks)
                {
                    _ = AddLeftSource($"LEFT JOIN {recordLink.RightType} AS {recordLink.ToJoinSource()} ON [{recordLink.ToJoinSource()}].[id] = {recordLink.RightIdAlias} AND {recordLink.TypeIdAlias} = {recordLink.Id} ");
                }
            }

            var keyLinks = links.Where(item => item.IsKeyLink());
            if (keyLinks.Any())
            {
                foreach (var keyLink in keyLinks)
                {
                    // A key back link joins the target whose id equals the left row's key column;
                    // a forward key link joins targets whose right key column holds the left row's
                    // id.
                    if (keyLink.IsBackLink)
                    {
                        _ = AddLeftSource($"LEFT JOIN {keyLink.RightType} AS {keyLink.ToJoinSource()} ON [{keyLink.LeftType}].[{keyLink.LeftKey}] = [{keyLink.ToJoinSource()}].[id]");
                    }
                    else
                    {
                        _ = AddLeftSource($"LEFT JOIN {keyLink.RightType} AS {keyLink.ToJoinSource()} ON [{keyLink.LeftType}].[id] = [{keyLink.ToJoinSource()}].[{keyLink.RightKey}]");
                    }
                }
            }

            var parentPathLinks = links.Where(item => item.IsParentPathLink());
            if (parentPathLinks.Any())
            {
                foreach (var parentLink in parentPathLinks)
                {
                    // A parent-path back link joins on the left key equal to the target's
                    // fullExecutionPath; a forward one joins targets whose parentId equals the
                    // left row's id.
                    if (parentLink.IsBackLink)
                    {
                        _ = AddLeftSource($"LEFT JOIN {parentLink.RightType} AS {parentLink.ToJoinSource()} ON [{parentLink.LeftType}].[{parentLink.LeftKey}] = [{parentLink.ToJoinSource()}].[fullExecutionPath]");
                    }
                    else
                    {
                        _ = AddLeftSource($"LEFT JOIN {parentLink.RightType} AS {parentLink.ToJoinSource()} ON [{parentLink.LeftType}].[id] = [{parentLink.ToJoinSource()}].[parentId]");
                    }
                }
            }

            var deepLinks = links.Where(item => item.IsDeepPathLink());
            if (deepLinks.Any())
            {
                foreach (var deepLink in deepLinks)
                {
                    if (deepLink.IsBackLink)
                    {
                        throw new NotImplementedException();
                    }
                    else
                    {
                        // A forward deep link joins every target whose fullExecutionPath starts
                        // with the left row's path followed by '/', i.e. rows at any depth below
                        // it.
                        _ = AddLeftSource($"LEFT JOIN {deepLink.RightType} AS {deepLink.ToJoinSource()} ON [{deepLink.ToJoinSource()}].[fullExecutionPath] like [{deepLink.LeftType}].[fullExecutionPath]+'/%'");
                    }
                }
            }

            return string.Join(" ", sources);
        }

        /// <summary>
        /// A forward key link filters the target's right key column by the parent id. A back link
        /// reads the parent's left key in a subquery and compares the target's key alias with it.
        /// </summary>
        private string BuildKeyLinkFilter(IEntitySchema parentSchema, IEntitySchema schema, Reference linkDef, string parentId)
        {
            if (!linkDef.IsBackLink)
            {
                return $"{linkDef.RightKey} = {this.keyConverter.ToFilterValue(parentId)}";
            }

            var entityKey = parentSchema.GetEntityKeyProperty().Name;
            var subq = new SelectCommand().AddSource(parentSchema.TableName).AddColumn(linkDef.LeftKey).AddFilter($"{entityKey} = {this.keyConverter.ToFilterValue(parentId)}").Build();

            return $"{schema.GetEntityKeyColumnAlias(schema.TableName)} = ({subq})";
        }

        /// <summary>
        /// Compares the target's key column, named like the parent key, with the parentId of the
        /// parent row, so the filter matches the row that the parent's parentId points to.
        /// </summary>
        private string BuildParentPathBackFilter(IEntitySchema parentSchema, Reference linkDef, string parentId)
        {
            var parentKey = parentSchema.GetEntityKeyProperty().Name;

            var parentSub = new SelectCommand().AddSource(parentSchema.TableName).AddColumn("parentId").AddFilter($"{parentKey} = {this.keyConverter.ToFilterValue(parentId)}").Build();
            string filter = $"[{parentKey}] = ({parentSub})";

            return filter;
        }

        /// <summary>
        /// Matches targets whose right key column equals the parent row's fullExecutionPath, read
        /// in a subquery.
        /// </summary>
        private string BuildParentPathFilter(IEntitySchema parentSchema, Reference linkDef, string parentId)
        {
            var parentKey = parentSchema.GetEntityKeyProperty().Name;

            var parentSub = new SelectCommand().AddSource(parentSchema.TableName).AddColumn("fullExecutionPath").AddFilter($"{parentKey} = {this.keyConverter.ToFilterValue(parentId)}").Build();
            string filter = $"[{linkDef.RightType}].[{linkDef.RightKey}] = ({parentSub})";

            return filter;
        }

        /// <summary>
        /// Builds a filter for a path link: the right table's column must start with the left
        /// table's fullExecutionPath, and the left row must be the parent.
        /// </summary>
        private string BuildPathFilter(IEntitySchema parentSchema, Reference linkDef, string parentId)
        {
            var sourceColumn = linkDef.RightKey; //target
            string sourcePathBase = null;
            // A right key with three or more colon-separated parts names the column in part 0 and
            // a base column in part 2.
            var sourceParts = linkDef.RightKey.Split(":");
            if (sourceParts.Length > 2)
            {
                //IDEA: make the rightkey a full url so long leftbase is the schema type's expand anchor because the filter needs to embed the link table type directly to resolve a unique record.
                sourceColumn = sourceParts[0];
                sourcePathBase = sourceParts[2];
            }

            int interval = 0;
            string leftPathBase = null;
            // A left key with three or more parts gives the interval in part 1 ("*" means 0) and a
            // base column in part 2; int.Parse throws FormatException on any other non-numeric
            // text.
            var distanceParts = linkDef.LeftKey.Split(":");
            if (distanceParts.Length > 2)
            {
                interval = distanceParts[1] == "*" ? 0 : int.Parse(distanceParts[1]);
                leftPathBase = distanceParts[2];
            }

            var parentKey = parentSchema.GetEntityKeyProperty().Name;
            //IDEA: make "ware_catalog" start with ware+

            //IDEA: char index ware_catalog vs ware_catalog2
            string filter = $"CHARINDEX([{linkDef.LeftType}].[fullExecutionPath], [{linkDef.RightType}].[{sourceColumn}]) = 1";
            filter += $" AND [{linkDef.LeftType}].[{parentKey}] = {this.keyConverter.ToFilterValue(parentId)}";

            // With interval 2 and bases a and b, the filter also requires [Left].[a] + 2 =
            // [Right].[b]; an interval of 0 or a missing base adds nothing.
            if (interval != 0 && sourcePathBase != null && leftPathBase != null)
            {
                filter += $" AND [{linkDef.LeftType}].[{leftPathBase}] + {interval} = [{linkDef.RightType}].[{sourcePathBase}]";
            }
            return filter;
        }

        /// <summary>
        /// Applies the $filter from the options; propMap lets filters refer to $apply aliases.
        /// </summary>
        private void ProcessFilterOption(IQueryOptions options, SelectCommand command, IEntitySchema schema, IDictionary<string, string> propMap = null)
        {
            this.ProcessFilter(options.Filter, command, schema, propMap);
        }

        private void ProcessFilter(IQueryFilter filter, SelectCommand command, IEntitySchema schema, IDictionary<string, string> propMap = null)
        {
            // A null filter adds nothing to the command.
            if (filter is not null)
            {
                var translator = this.CreateTranslator(schema, propertyMap: propMap);

                command.AddFilter(translator.TranslateToText(filter.Expression));
            }
        }

        /// <summary>
        /// Each call builds a new translator bound to the given schema and flags, so translations
        /// for different schemas don't share settings.
        /// </summary>
        private NodeTranslator CreateTranslator(IEntitySchema schema, bool castJsonColumns = false, bool noColumnSource = false, IDictionary<string, string> propertyMap = null)
        {
            return new NodeTranslator(schema, this.keyConverter, this.timeZones, this.logger, castJsonColumns: castJsonColumns, noColumnSource: noColumnSource, propertyMap: propertyMap);
        }
        private string BuildPathBackFilter(IEntitySchema parentSchema, Reference linkDef, string parentId)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
