/*
 * Setting value holding a system id, a log type and the last reconcile time. Each property reads
 * and writes a member named after itself. The constructor tags the object with its graph type
 * name.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class reconsileSettingValue : serviceSettingValue
    {
        public reconsileSettingValue()
        {
            Set("objectType", "cyverex.graph.reconsileSettingValue", false);
        }
        public DateTime lastReconcileDateTime { get { return GetMember<DateTime>(nameof(lastReconcileDateTime)); } set { SetMember(value, nameof(lastReconcileDateTime)); } }
        public string systemId { get { return GetMember<string>(nameof(systemId)); } set { SetMember(value, nameof(systemId)); } }
        public auditLogType logType { get { return GetMember<auditLogType>(nameof(logType)); } set { SetMember(value, nameof(logType)); } }
    }
}
