/*
 * Entity with a Name whose WebQueries are contained, so they are addressed only beneath an admin
 * unit's path.
 */
using Microsoft.AspNet.OData.Builder;
using System.Collections.Generic;

namespace Cyverex.Api.Graph.Model
{
    public sealed class AdminUnit : Entity
    {
        public string Name { get; set; }

        [ContainedAttribute]
        public ICollection<WebQuery> WebQueries { get; set; }
    }
}
