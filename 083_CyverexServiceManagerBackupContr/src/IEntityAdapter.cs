/*
 * Contract for reshaping graph objects before storage. It adapts single items or batches, can
 * strip expanded links, and builds link records and short entities.
 */
using System.Net.Http;
using System.Collections.Generic;

using Microsoft.OData.Edm;

using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IEntityAdapter
{
    /// <summary>
    /// removeLinks defaults to false, so links are kept unless asked otherwise.
    /// </summary>
    List<GraphObject> AdaptEntities(IEnumerable<GraphObject> items, bool removeLinks = false);

    GraphObject AdaptEntity(GraphObject item, bool removeLinks = false);

    GraphObject CreateLinkRecord(GraphObject sourceItem);

    void RemoveExpandedLinks(GraphObject entity);

    /// <summary>
    /// Builds a reduced entity from an id, type, system id and path; IsShortEntity tests for this
    /// form.
    /// </summary>
    GraphObject CreateShortEntity(string id, string objectType, string systemId, string path);

    bool IsShortEntity(GraphObject entity);
}
