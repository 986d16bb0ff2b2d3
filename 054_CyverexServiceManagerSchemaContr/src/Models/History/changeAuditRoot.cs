/*
 * Singleton root that groups change-audit rules, alerts, collection jobs and change history
 * reports. Unlike the other models, its arrays are auto-properties held in backing fields, not in
 * the GetMember and SetMember store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.History
{
    public class changeAuditRoot : singletonEntity
    {
        public changeAlertRule[] rules { get; set; }

        public changeAlert[] alerts { get; set; }

        public collectionJob[] jobs { get; set; }
        public changeHistoryReport[] reports { get; set; }
    }
}
