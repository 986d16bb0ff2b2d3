/*
 * Plain property bag for one extended audit record: who acted, what was done, from which IP and
 * where, on which object by name and path, why with its ticket, and for property changes the
 * property's name, new value and old value.
 */
using System;

namespace Cyverex.PolicyManager.Common.AuditInfo {
    /// <summary>
    /// Additional audit non-standard audit info
    /// </summary>
    public class AuditInfoEx {
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so a record can carry no timestamp.
        /// </summary>
        public DateTime? When { get; set; }
        public string Who { get; set; }
        public string What { get; set; }
        public string Ip { get; set; }
        public string Where { get; set; }
        public string ObjName { get; set; }
        public string ObjPath { get; set; }
        public string WhyReason { get; set; }
        public string WhyTicket { get; set; }
        public string PropertyName { get; set; }
        public string PropertyNewValue { get; set; }
        public string PropertyOldValue { get; set; }
    }
}
