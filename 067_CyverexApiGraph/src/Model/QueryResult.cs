/*
 * Entity with two contained WebAction collections, WebAction and WebActions; Id and
 * DynamicProperties come from Entity.
 */
using Microsoft.AspNet.OData.Builder;
using System.Collections.Generic;

namespace Cyverex.Api.Graph.Model
{
    public class QueryResult : Entity
    {
        [ContainedAttribute]
        public ICollection<WebAction> WebAction { get; set; }

        [ContainedAttribute]
        public ICollection<WebAction> WebActions { get; set; }
    }
}
