/*
 * Finds the entities held in contained properties beneath one or more parent request paths, and
 * deletes such entities in batches. For each contained property declared by the parent's entity
 * schema, a contained path is built and searched in the repository. Each result becomes a string
 * path filed under the schema that governs it, and results from several parents are merged per
 * schema. Lookup errors are logged and yield partial or empty results. Delete errors are logged
 * per schema group, so one failing batch does not stop the remaining groups.
 */
namespace Cyverex.ServiceManager.Storage;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

using log4net;

using Microsoft.OData.Edm;

/// <summary>
/// Implements <see cref="IContainedLinks"/>.
/// </summary>
/// <seealso cref="IContainedLinks" />
public class ContainedLinks : IContainedLinks
{
    // the logger
    private readonly ILog logger;

    // the schema
    private readonly ISchema edmSchema;

    // the quey factory
    private readonly IQueryFactory queryFactory;

    // the registry
    private readonly IEntitySchemaRegistry registry;

    // the request factory
    private readonly IRequestFactory requestFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ContainedLinks" /> class.
    /// </summary>
    /// <param name="registry">The registry.</param>
    /// <param name="queryFactory">The query factory.</param>
    /// <param name="requestFactory">The request factory.</param>
    /// <param name="edmSchema">The edm schema.</param>
    /// <param name="logger">The logger.</param>
    public ContainedLinks(
        IEntitySchemaRegistry registry,
        IQueryFactory queryFactory,
        IRequestFactory requestFactory,
        ISchema edmSchema,
        ILog logger)
    {
        this.logger          = logger;
        this.registry        = registry;
        this.edmSchema       = edmSchema;
        this.queryFactory    = queryFactory;
        this.requestFactory  = requestFactory;
    }

    /// <summary>
    /// Gets the contained items asynchronous.
    /// </summary>
    /// <param name="parents">The parent paths.</param>
    /// <param name="repository">The repository.</param>
    /// <returns></returns>
    public async Task<IEnumerable<ContainedItems>> GetContainedItemsAsync(
        IEnumerable<IRequestPath> parents,
        IUntypedRepository repository)
        => (await Task.WhenAll(parents.GroupBy(r => registry.GetSchema(r)).Select(a => GetContainedItemsAsync(a.Key, a, repository))))
            .Where(a => a != null).SelectMany(a => a)
            .ToArray();

    /// <summary>
    /// Gets the contained items asynchronous.
    /// </summary>
    /// <param name="parentPath">The parent path.</param>
    /// <param name="repository">The repository.</param>
    /// <returns></returns>
    public async Task<IEnumerable<ContainedItems>> GetContainedItemsAsync(IRequestPath parentPath, IUntypedRepository repository)
    {
        // The schema is resolved from the path itself, so the caller need not know the parent's
        // type.
        var si = this.registry.GetSchema(parentPath);

        // A path with no registered schema, or a schema with no contained properties, yields an
        // empty result instead of an error.
        if ((si == null) || (si?.ContainedProperties.Any() == false))
        {
            return Enumerable.Empty<ContainedItems>();
        }

        // Uses every contained property declared by the parent's schema.
        return await GetContainedItemsAsync(parentPath, si.ContainedProperties, repository);
    }

    /// <summary>
    /// Gets the contained items asynchronous.
    /// </summary>
    /// <param name="parentSchema">The top-level entity's schema.</param>
    /// <param name="parents">The parent paths.</param>
    /// <param name="repository">The repository.</param>
    /// <returns></returns>
    public async Task<IEnumerable<ContainedItems>> GetContainedItemsAsync(
        IEntitySchema parentSchema,
        IEnumerable<IRequestPath> parents,
        IUntypedRepository repository)
    {
        // Covers both a null schema and an empty property list; in either case the parents are
        // never enumerated.
        if (parentSchema?.ContainedProperties.Any() != true)
        {
            return Enumerable.Empty<ContainedItems>();
        }

        var collectedItems = new List<ContainedItems>();

        // Parents are processed one after another, not concurrently, so repository calls for
        // different parents do not overlap.
        foreach (var parentPath in parents)
        {
            collectedItems.AddRange(await GetContainedItemsAsync(parentPath, parentSchema.ContainedProperties, repository));
        }

        // Merges entries that share a schema across parents. For example, two parents that yield
        // schema S with paths [a, b] and [b, c] become one S entry with [a, b, c], because string
        // paths are de-duplicated.
        return collectedItems
            .GroupBy(a => a.Schema)
            .Select(a => new ContainedItems
            {
                Schema = a.Key,
                Paths  = a.SelectMany(c => c.Paths).Distinct().ToArray(),
            })
            .ToArray();
    }

    /// <summary>
    /// Deletes the contained items asynchronous.
    /// </summary>
    /// <param name="containedItems">The contained items.</param>
    /// <param name="repository">The repository.</param>
    /// <returns></returns>
    public async Task DeleteContainedItemsAsync(IEnumerable<ContainedItems> containedItems, IUntypedRepository repository)
    {
        // A null or empty input is a no-op, so callers can pass a lookup result straight through.
        if (containedItems?.Any() != true)
        {
            return;
        }

        // One batch is sent per schema. A failure is caught inside the loop, so the remaining
        // schema groups are still attempted.
        foreach (var contained in containedItems.GroupBy(a => a.Schema))
        {
            try
            {
                // The paths are copied to an array first, but Select is lazy: each deletion
                // request is created only when reqs is enumerated.
                var reqs  = contained.SelectMany(a => a.Paths).ToArray().Select(a => this.requestFactory.CreateDeletionRequest(a, ExecutionFlow.Free));
                var batch = this.requestFactory.CreateBatchRequest(reqs, false, ExecutionFlow.Free);
                await repository.BatchAsync(batch);
            }
            catch (Exception e)
            {
                this.logger.Error($"Failed to delete contained items '{contained.Key.EntityTypeName}'", e);
            }
        }
    }

    /// <summary>
    /// Gets the contained paths asynchronous. In case of a problem it is logged and the items collected so far are returned.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="containedProps">The contained props.</param>
    /// <param name="repository">The repository.</param>
    /// <returns></returns>
    private async Task<IEnumerable<ContainedItems>> GetContainedItemsAsync(
        IRequestPath path,
        IEnumerable<ContainedProperty> containedProps,
        IUntypedRepository repository)
    {
        // With no contained properties there is nothing to search, and the try block is skipped.
        if (containedProps.Any() == false)
        {
            return Enumerable.Empty<ContainedItems>();
        }

        var containedItems = new List<ContainedItems>();

        // The try block surrounds the whole loop, so an exception on one property abandons the
        // remaining properties. The entries already collected are still returned.
        try
        {
            foreach (var containedProp in containedProps)
            {
                // A null path means the property's parent type is missing, the types are
                // unrelated, or path creation failed. The property is then skipped.
                var containedPath = GetContainedPath(path, containedProp);

                if (containedPath == null)
                {
                    continue;
                }

                var containedPathStr = containedPath.ToString(true);
                // Can throw ServiceManagerQueryException when both search attempts fail; it is
                // caught by the outer handler below.
                var items            = await SearchItemsAsync(containedPathStr, containedProp, repository);

                if (items.Any())
                {
                    // The default schema for items whose runtime type matches the expected type.
                    var containedSchema = this.registry.GetSchema(containedPath);
                    // Collects item paths per governing schema for this one property only.
                    var pathsForRoots   = new Dictionary<IEntitySchema, List<string>>();

                    foreach (var item in items)
                    {
                        // Starts as the type expected at the contained path; single-valued items
                        // may replace it below.
                        var type = containedPath.EntityType;
                        var itemType = this.edmSchema.GetEntityType(item.GetObjectType());
                        string pathForRoot = null;

                        // A single-valued item is addressed through the item type's own entity
                        // path, not beneath the parent. An item with no known path or no matched
                        // type is skipped.
                        if (containedProp.SingleValued)
                        {
                            var entityPath = this.edmSchema.GetEntityPaths(itemType);
                            var add = (entityPath == null) || entityPath.Paths?.Any() != true;

                            if (add || (entityPath.MatchedType == null))
                            {
                                continue;
                            }

                            type = entityPath.MatchedType;
                            // Joins the item type's first entity path with the item's id.
                            pathForRoot = GraphPath.Build(entityPath.FirstPath, item.GetId());
                        }
                        else
                        {
                            // A collection item is addressed as the contained path joined with the
                            // item's id.
                            pathForRoot = pathForRoot = GraphPath.Build(containedPathStr, item.GetId());
                        }

                        IEntitySchema schemaForRoot = null;

                        // When the item's runtime type differs from the expected type, the schema
                        // is looked up for the actual type under the parent path's first literal.
                        // The full type name is then appended as a cast segment, so the path names
                        // the concrete type.
                        if ((itemType != null) && (type != itemType))
                        {
                            schemaForRoot = this.registry.GetSchema(itemType, path.FirstLiteral);
                            pathForRoot = GraphPath.Build(pathForRoot, itemType.FullTypeName());
                        }
                        else
                        {
                            schemaForRoot = containedSchema;
                        }

                        // Get-or-add, so items sharing a schema accumulate in one list.
                        if (pathsForRoots.TryGetValue(schemaForRoot, out var list) == false)
                        {
                            list = new List<string>();
                            pathsForRoots[schemaForRoot] = list;
                        }

                        list.Add(pathForRoot);
                    }

                    // Emits one entry per schema for this property. The same schema reached
                    // through different properties stays in separate entries here and is merged
                    // only by the multi-parent overload.
                    foreach (var kvp in pathsForRoots)
                    {
                        containedItems.Add(new ContainedItems
                        {
                            Schema = kvp.Key,
                            Paths  = kvp.Value,
                        });
                    }
                }
            }
        }
        catch (Exception e)
        {
            this.logger.Warn($"Failed to retrieve contained items. Path: {path}", e);
        }

        return containedItems;
    }

    /// <summary>
    /// Searches the items asynchronous.
    /// </summary>
    /// <param name="path">The parent path.</param>
    /// <param name="containedProp">The contained property.</param>
    /// <param name="repository">The repository.</param>
    /// <returns></returns>
    /// <exception cref="ServiceManagerQueryException"></exception>
    private async Task<IEnumerable<GraphObject>> SearchItemsAsync(string path, ContainedProperty containedProp, IUntypedRepository repository)
    {
        // First attempt: search the given path with the property name appended. On failure a
        // warning is logged and the method falls through to the second attempt.
        try
        {
            var containedReq = this.requestFactory.CreateSearchRequest($"{path}/{containedProp.Name}", flow: ExecutionFlow.Free);
            await repository.SearchAsync(containedReq);
            var results         = await ReadAllAsync(containedReq);

            return results;
        }
        catch (Exception e)
        {
            this.logger.Warn($"Failed to fetch contained items for '{path}'.", e);
        }

        // Fallback: search the given path itself. If this also fails, the error is wrapped in
        // ServiceManagerQueryException and rethrown.
        try
        {
            var containedSearchReq = this.requestFactory.CreateSearchRequest(path, flow: ExecutionFlow.Free);
            await repository.SearchAsync(containedSearchReq);
            var results         = await ReadAllAsync(containedSearchReq);

            return results;
        }
        catch (Exception e)
        {
            throw new ServiceManagerQueryException($"Failed to search contained items for '{path}'.", e);
        }
    }

    /// <summary>
    /// Reads the response of a search that has already run, draining its asynchronous item
    /// enumerator into a list. A missing response or item sequence gives an empty list.
    /// </summary>
    private static async Task<IEnumerable<GraphObject>> ReadAllAsync(SearchRequest request)
    {
        var results = new List<GraphObject>();
        var items = request.GetResponse()?.Items;
        while (items != null && await items.MoveNextAsync())
        {
            results.Add(items.Current);
        }

        return results;
    }

    /// <summary>
    /// Gets the contained path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="containedProp">The contained property.</param>
    /// <returns></returns>
    private IRequestPath GetContainedPath(IRequestPath path, ContainedProperty containedProp)
    {
        // Builds the contained path string and parses it into a request path. A null string
        // returns null; a parsing failure is logged and also returns null.
        try
        {
            string containedPathStr = BuildContainedPath(path, containedProp);

            if (containedPathStr == null)
            {
                return null;
            }

            return this.queryFactory.CreatePath(containedPathStr);
        }
        catch (Exception e)
        {
            this.logger.Warn($"Failed to create contained path {path} + {containedProp.Name}", e);
        }

        return null;
    }

    // builds the contained path
    private string BuildContainedPath(IRequestPath path, ContainedProperty containedProp)
    {
        // Without a declared parent type, the property cannot be placed on any path.
        if (string.IsNullOrEmpty(containedProp.ParentType))
        {
            return null;
        }

        // The schema is asked twice, with the argument order swapped. In the first case the
        // property name is appended directly to the parent path.
        if (this.edmSchema.IsDerivedOrSameType(containedProp.ParentType, path.EntityType.FullTypeName()))
        {
            return GraphPath.Build(path.ToString(true), containedProp.Name);
        }
        else if (this.edmSchema.IsDerivedOrSameType(path.EntityType.FullTypeName(), containedProp.ParentType))
        {
            // Any existing cast is removed so the path carries only the cast to the property's
            // parent type.
            if (path.IsCasted)
            {
                path = path.RemoveCast();
            }

            // Inserts the parent type as a cast segment before the property name. For example, a
            // path X with property P and parent type D gives the segments X, D, P.
            return GraphPath.Build(path.ToString(true), containedProp.ParentType, containedProp.Name);
        }

        // Unrelated types: the property does not apply to this path, so the caller skips it.
        return null;
    }
}
