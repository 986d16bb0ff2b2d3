/*
 * Holds, for one OData entity type, its history partition together with a set of link names.
 */
using System.Collections.Generic;

using Microsoft.OData.Edm;

using Cyverex.ServiceManager.Schema.Contracts.Models.History;


namespace Cyverex.ServiceManager.Backup.Models;

public class EntityHistoryInfo
{
    public partition Partition { get; set; }
    
    public IEnumerable<string> Links { get; set; }
    
    public IEdmEntityType EntityType { get; set; }
}
