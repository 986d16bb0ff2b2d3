/*
 * One membership change: string arrays of added, removed and temporal members, plus an open
 * property bag.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class membershipChange
    {
        public string[] AddedMembers { get; set; }
        public string[] RemovedMembers { get; set; }
        public string[] TemporalMembers { get; set; }
        public IDictionary<string, object> DynamicProperties { get; set; }
    }
}
