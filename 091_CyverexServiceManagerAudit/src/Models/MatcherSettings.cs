/*
 * Per-matcher correlation settings. Defaults are 20-second change offsets on each side, a
 * 10-minute system event delay, 3 older-event retries and an external frame multiplier of 1.
 * TimeFrame reads its offsets and multipliers from here.
 */
using System;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class MatcherSettings
    {
        public string Name { get; set; }
        public string[] IgnoredEvents { get; set; }
        public TimeSpan LowChangeOffset { get; set; } = TimeSpan.FromSeconds(20);
        public TimeSpan UpperChangeOffset { get; set; } = TimeSpan.FromSeconds(20);
        public TimeSpan AuditStartOffset { get; set; }
        public TimeSpan AuditStopOffset { get; set; }
        public TimeSpan SystemEventDelay { get; set; } = TimeSpan.FromMinutes(10);
        public int OlderEventRetryCount { get; set; } = 3;
        public int MaxCandidateRecords { get; set; }
        public int MaxFrameMultiplier { get; set; }
        public int MaxExternalFrameMultiplier { get; set; } = 1;
        public string[] ExcludedDnsAttributes { get; set; }
    }
}
