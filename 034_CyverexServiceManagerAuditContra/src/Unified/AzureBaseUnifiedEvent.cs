/*
 * Extends the unified log event with the fields that Azure directory records share: event type,
 * extended name-value properties and modified properties.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class AzureBaseUnifiedEvent : UnifiedLogEvent
    {
        public AzureActiveDirectoryEventType AzureActiveDirectoryEventType { get; set; }

        public NameValuePair[] ExtendedProperties { get; set; }

        public UnifiedModifiedProperty[] ModifiedProperties { get; set; }
    }
}
