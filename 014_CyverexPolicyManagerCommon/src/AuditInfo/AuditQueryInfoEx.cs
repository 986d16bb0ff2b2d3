using System;

namespace Cyverex.PolicyManager.Common.AuditInfo {
    /// <summary>
    /// Additional extended fields for Query
    /// </summary>
    public class AuditQueryInfoEx {
        /// <summary>
        /// General query options
        /// </summary>
        public long Limit { get; set; }
        public string Search { get; set; }
        /// <summary>
        /// From and To are nullable, so either end of the date range can be left open.
        /// </summary>
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string Who { get; set; }
        public string What { get; set; }
        public string ClientIp { get; set; }
        public string Where { get; set; }
        public string ObjectName { get; set; }
        public string ObjectPath { get; set; }
        public string Why { get; set; }
        public string WhyTicket { get; set; }
        /// <summary>
        /// Property specific level fields
        /// </summary>
        public string PropertyName { get; set; }
        public string PropertyNewValue { get; set; }
        public string PropertyOldValue { get; set; }
        /// <summary>
        /// Operation specific fields
        /// </summary>
        public string OperationData { get; set; }
        /// <summary>
        /// Report specific info
        /// </summary>
        public string ReportFormat { get; set; }
        /// <summary>
        /// SQLCmdTimeout is carried as a string, so a caller must parse it before using it as a
        /// number of seconds or any other numeric value.
        /// </summary>
        public string SQLCmdTimeout { get; set; }
    }
}
