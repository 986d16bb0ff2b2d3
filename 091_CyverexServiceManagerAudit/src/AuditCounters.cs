/*
 * Keeps audit job counters and reports them to the job action context as stats. The counters are a
 * total of updated records, a running sum of processed records and an event count per record type.
 * Each Report method changes one counter and then calls UpdateAsync, which sends stats only when
 * the combined total has grown by more than 10, or has changed and over a second has passed since
 * the last send. Failures while sending are logged as warnings and are not thrown.
 */
using log4net;

using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Audit
{
    public class AuditCounters: IAuditCounters
    {
        private int updatedRecords = 0;
        private int processedRecords = 0;
        private readonly ILog logger;
        private readonly IJobActionContext actionContext;
        /// <summary>
        /// Keys are record types; seeding them with zero makes them show up in stats and count
        /// toward IsIdleRun.
        /// </summary>
        private readonly Dictionary<AuditLogRecordType, int> eventCounters;
        /// <summary>
        /// Starting at -1 makes the first update send even at a total of 0: the total differs and
        /// more than a second has passed since DateTime.MinValue.
        /// </summary>
        private int lastUpdateCount = -1;
        private DateTime lastUpdate = DateTime.MinValue;
        private readonly object locker = new object();

        public AuditCounters(IJobActionContext actionContext, ILog logger)
        {
            this.logger = logger;
            this.actionContext = actionContext;
            this.eventCounters = new Dictionary<AuditLogRecordType, int>();
        }

        /// <summary>
        /// Types that are already present keep their counts, and duplicates in the arguments are
        /// ignored.
        /// </summary>
        public void SetRecordTypes(params AuditLogRecordType[] recordTypes)
        {
            lock (locker)
            {
                foreach(var type in recordTypes)
                    if (!eventCounters.ContainsKey(type))
                        eventCounters.TryAdd(type, 0);
            }
        }

        public Task ReportEventsAsync(int eventType, int count)
        {
            lock (locker)
            {
                // Any integer becomes a key, and GetStats names a value with no enum member by its
                // number.
                var recordType = (AuditLogRecordType)eventType;
                if (!eventCounters.ContainsKey(recordType))
                    eventCounters.TryAdd(recordType, count);
                else
                    eventCounters[recordType] += count;
            }

            return UpdateAsync();
        }

        public Task ReportUpdatedRecordsAsync(int totalCount)
        {
            // This replaces the stored value, so callers pass the running total, not a delta.
            updatedRecords = totalCount;
            return UpdateAsync();
        }

        public Task ReportProcessedRecordsAsync(int count)
        {
            // The count is added atomically, so callers pass only the delta since their last
            // report.
            Interlocked.Add(ref processedRecords, count);
            return UpdateAsync();
        }

        /// <summary>
        /// Processed records are not counted, so a run that only processed records is still idle.
        /// </summary>
        public bool IsIdleRun 
        { 
            get
            {
                lock(locker)
                    return updatedRecords == 0 && eventCounters.Values.All(v => v == 0);
            }
        }

        public statsCounter[] GetStats()
        {
            var result = new List<statsCounter>();
            lock (locker)
            {
                result.Add(new integerStatsCounter()
                {
                    name = CounterName.UpdatedRecords,
                    value = updatedRecords
                });

                if (processedRecords != -1)
                    result.Add(new integerStatsCounter()
                    {
                        name = CounterName.ProcessedRecords,
                        value = processedRecords
                    });

                // Both Azure AD logon types map to the same label, which gives two counters named
                // "Azure AD Events"; unmapped types use their enum name.
                foreach (var ec in eventCounters)
                {
                    var name = ec.Key.ToString();
                    switch(ec.Key)
                    {
                        case AuditLogRecordType.ActiveDirectory:
                            name = "AD";
                            break;
                        case AuditLogRecordType.AzureActiveDirectoryAccountLogon:
                        case AuditLogRecordType.AzureActiveDirectoryStsLogon:
                            name = "Azure AD";
                            break;
                        case AuditLogRecordType.ExchangeAdmin:
                            name = "Exchange";
                            break;
                        case AuditLogRecordType.MicrosoftTeams:
                            name = "Teams";
                            break;
                    }

                    result.Add(new integerStatsCounter()
                    {
                        name = name + " Events",
                        value = ec.Value
                    });
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// The exception message is logged instead of rethrown, so progress reporting never fails
        /// the job.
        /// </summary>
        private async Task ReportAsync()
        {
            try
            {
                await this.actionContext.ReportStatsAsync(this.GetStats());
            }
            catch (Exception e)
            {
                this.logger.Warn("Failed to upate audit counters: " + e.Message);
            }
        }

        private Task UpdateAsync()
        {
            var currentCount = 0;
            lock (locker)
                currentCount = updatedRecords + processedRecords + eventCounters.Values.Sum();

            // Example: after a send at 20, reaching 31 sends at once (11 > 10), reaching 25 sends
            // only once a second has passed, and an unchanged total never sends again.
            if (currentCount - lastUpdateCount > 10 ||
                (currentCount != lastUpdateCount && DateTime.UtcNow - lastUpdate > TimeSpan.FromSeconds(1)))
            {
                lastUpdateCount = currentCount;
                lastUpdate = DateTime.UtcNow;
                return this.ReportAsync();
            }

            return Task.CompletedTask;
        }

    }
}
