/*
 * One install record: an id, the version and when it happened, with an offset.
 */
using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class installHistory
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
}
