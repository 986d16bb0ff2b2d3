/*
 * Holds a SharePoint unified log record, adding the site GUID, item type, event source, and the
 * client's agent and machine details.
 */
using System;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class SharePointEvent : UnifiedLogEvent
    {
        public Guid Site { get; set; }

        public ItemType ItemType { get; set; }

        public EventSource EventSource { get; set; }

        public string SourceName { get; set; }

        public string UserAgent { get; set; }

        public string MachineDomainInfo { get; set; }

        public string MachineId { get; set; }
    }
}
