/*
 * Change to a reference-valued attribute, held as string arrays of added and removed members plus
 * extra dynamic properties.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.Api.Graph.Model
{
    public class CyverexReferenceAttributeValue
    {
        public String[] AddedMembers { get; set; }
        public String[] RemovedMembers { get; set; }
      
        public IDictionary<String, Object> DynamicProperties { get; set; }
    }
}
