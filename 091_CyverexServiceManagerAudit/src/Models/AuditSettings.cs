/*
 * Audit timing and correlation settings. Defaults are a 2-day retention period, a 24-hour skip
 * period, and 10- and 30-minute reuse and cache timeouts; Correlation holds one MatcherSettings
 * entry per matcher.
 */
using System;

namespace Cyverex.ServiceManager.Audit.Models
{
    public sealed class AuditSettings
    {
        public TimeSpan AuditRetentionPeriod { get; set; } = TimeSpan.FromDays(2);
        public TimeSpan AuditSkipPeriod { get; set; } = TimeSpan.FromHours(24);
        public TimeSpan DefaultReuseTimeout { get; set; } = TimeSpan.FromMinutes(10);
        public TimeSpan DefaultCacheTimeout { get; set; } = TimeSpan.FromMinutes(30);
        public int DefaultReconciliationPeriod { get; set; } = 1;
        public int DefaultReconciliationWindow { get; set; } = 3;
        public MatcherSettings[] Correlation { get; set; }
    }
}
