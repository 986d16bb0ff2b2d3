/*
 * Chooses the event-log id for a BPA result, letting configured overrides replace the severity
 * that a rule reports. The constructor reads ForestHealthCheckSettings once and fills a
 * case-insensitive lookup keyed by model plus rule id or link id. GetSeverity reduces a result to
 * the same key forms, picks either the override or the reported severity, and translates that
 * severity through a shared static table.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// maps BPA results to an event entry severity (eventlog)
    /// this is needed as many BPA rules are ambiguous
    /// </summary>
    public class BpaSeverityMapper : IBpaSeverityMapper
    {
        private readonly ForestHealthCheckSettings settings;
        private readonly ILog logger;
        private Dictionary<string, bpaSeverity> severityMap = new Dictionary<string, bpaSeverity>(StringComparer.OrdinalIgnoreCase);

        public BpaSeverityMapper(ILog logger, IOptions<ForestHealthCheckSettings> options)
        {
            this.logger = logger;
            settings = options.Value;
            InitializeMap();
        }

        private void InitializeMap()
        {
            // build table which maps rule IDs to severity IF IT IS CONFIGURED
            if (settings.Bpa?.SeverityMap?.Any() == true)
            {
                foreach (var map in settings.Bpa?.SeverityMap)
                {
                    if (!string.IsNullOrEmpty(map.RuleId))
                    {
                        // Dictionary.Add throws on a repeated key, so two entries with the same
                        // model and id, or one entry whose RuleId equals its LinkId, make
                        // construction fail.
                        severityMap.Add($"{map.ModelId}/{map.RuleId}", map.Severity);
                    }
                    if (!string.IsNullOrEmpty(map.LinkId))
                    {
                        severityMap.Add($"{map.ModelId}/{map.LinkId}", map.Severity);
                    }
                }
            }
        }

        public EventLogId GetSeverity(bpaResult bpaResult)
        {
            // Only the last path segment is kept, so a ModelId of "a/b/Dns" is looked up as "Dns".
            var modelName = bpaResult.ModelId.Split("/").Last();
            // Takes the text after the last '=', so "page?id=abc" gives "abc"; with no '=', the
            // index is -1 + 1 = 0 and the whole Help string is used.
            var linkId = !string.IsNullOrEmpty(bpaResult.Help) ? bpaResult.Help.Substring(bpaResult.Help.LastIndexOf("=") + 1) : "";

            // Information results are never remapped; otherwise the rule-id key is tried before
            // the link-id key.
            bpaSeverity severity = bpaResult.Severity != bpaSeverity.Information && (
                severityMap.TryGetValue($"{modelName}/{bpaResult.RuleId}", out var mappedSeverity) ||
                severityMap.TryGetValue($"{modelName}/{linkId}", out mappedSeverity))
                ? mappedSeverity : bpaResult.Severity;

            // A severity missing from the table leaves eventId at its default value.
            EventIdMap.Value.TryGetValue(severity, out var eventId);
            return eventId;
        }

        /// <summary>
        /// Built on first access and shared by every instance.
        /// </summary>
        private static Lazy<Dictionary<bpaSeverity, EventLogId>> EventIdMap = new Lazy<Dictionary<bpaSeverity, EventLogId>>(() =>
        {
            // event ids for event viewer entries
            var eventIdMap = new Dictionary<bpaSeverity, EventLogId>
            {
                [bpaSeverity.Information] = EventLogId.HealthCheckBpaRuleInfo,
                [bpaSeverity.Warning] = EventLogId.HealthCheckBpaRuleWarn,
                [bpaSeverity.Error] = EventLogId.HealthCheckBpaRuleError,
            };
            return eventIdMap;
        });
    }
}
