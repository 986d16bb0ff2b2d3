/*
 * Pairs an entity id with the property values for a batch update.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class BatchUpdateItem
    {
        public string Id { get; set; }
        public GraphObject Values { get; set; }
    }
}
