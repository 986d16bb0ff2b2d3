/*
 * A replication subscriber: its id, name, IP address and the time of its sync.
 */
using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class replicationPartner
    {
        public string SubscriberId { get; set; }
        public string SubscriberName { get; set; }
        public string SubscriberIp { get; set; }
        public DateTimeOffset SyncAt { get; set; }
    }
}
