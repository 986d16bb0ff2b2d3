/*
 * A named count for one managed system. CollectedDateTime is a DateTime with no offset, unlike the
 * DateTimeOffset stamps in other types.
 */
using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class managedSystemCounter
    {
        public string Id { get; set; }
        public string ManagedSystemName { get; set; }
        public string Name { get; set; }
        public long Count { get; set; }
        public DateTime CollectedDateTime { get; set; }
    }
}
