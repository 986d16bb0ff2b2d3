/*
 * Entity with a Name; base type of WebAction and WebQuery, exposed through the rules set.
 */
using Microsoft.AspNet.OData.Builder;
using System;

namespace Cyverex.Api.Graph.Model
{
    public class Rule : Entity
    {
        public String Name { get; set; }
    }
}
