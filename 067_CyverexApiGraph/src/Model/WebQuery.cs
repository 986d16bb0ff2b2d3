/*
 * Extends Rule with three contained collections for an OData model, and each collection is
 * excluded from filtering, sorting and counting in queries.
 */
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Query;
using System.Collections.Generic;

namespace Cyverex.Api.Graph.Model
{
    public sealed class WebQuery : Rule
    {
        [NotFilterableAttribute]
        [NotSortableAttribute]
        [NotCountableAttribute]
        [ContainedAttribute]
        public ICollection<WebAction> WebAction { get; set; }

        [NotFilterableAttribute]
        [NotSortableAttribute]
        [NotCountableAttribute]
        [ContainedAttribute]
        public ICollection<WebAction> WebActions { get; set; }
        
        [NotFilterableAttribute]
        [NotSortableAttribute]
        [NotCountableAttribute]
        [ContainedAttribute]
        public ICollection<QueryResult> ResultSet { get; } = new List<QueryResult>();
    }
}
