/*
 * Collects one tenant's crawl results against an OData EDM model, grouping property-access results
 * by entity set and then by category. GetPropertyAccessResults creates an entity set's entry on
 * first request. The concurrent dictionary lets tasks record results in parallel.
 * GetOdataAnnotations and GetRawResults read whatever has been gathered so far.
 */
using Cyverex.ServiceManager.Office365.Crawler.Contracts;
using EnsureThat;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Office365.Crawler;

internal sealed class CrawlerContext
{
    /// <summary>
    /// Keyed by entity set name, so two sets with the same name share one result.
    /// </summary>
    private readonly ConcurrentDictionary<string, EntitySetResult> entityResults = new();

    public CrawlerContext(
        string tenantId,
        IEdmModel model,
        IEnumerable<CrawlerTask> tasks)
    {
        EnsureArg.IsFalse(string.IsNullOrWhiteSpace(tenantId), nameof(tenantId));
        EnsureArg.IsNotNull(model, nameof(model));
        EnsureArg.IsNotNull(tasks, nameof(tasks));

        TenantId = tenantId;
        Model = model;
        Tasks = tasks;
    }

    public string TenantId { get; }

    public IEdmModel Model { get; }

    public IEnumerable<CrawlerTask> Tasks { get; }

    public IEnumerable<IEdmVocabularyAnnotation> GetOdataAnnotations()
    {
        return ODataAnnotationConverter.Convert(entityResults.Values);
    }

    public PropertyResultGroup GetPropertyAccessResults(
        IEdmEntitySet entitySet,
        Category category)
    {
        // Under concurrent first calls the factory may run more than once, but only one
        // EntitySetResult is stored and returned to every caller.
        return entityResults.GetOrAdd(
                entitySet.Name,
                es =>
                {
                    var entityType = (entitySet.Type.AsElementType() as IEdmEntityType)!;
                    return new EntitySetResult(es, entityType.Name, entityType.Namespace);
                })
            .GetPropertyGroup(category);
    }

    public IEnumerable<EntitySetResult> GetRawResults()
    {
        return entityResults.Values;
    }
}
