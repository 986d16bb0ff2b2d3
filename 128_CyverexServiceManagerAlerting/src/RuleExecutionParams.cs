/*
 * Data carriers for running an alert rule: the effective rule with its target items and test flag,
 * each target's id, entity and filter-match state, and the suppression keys and already-raised
 * state of an alert.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting
{
    public class RuleExecutionParams
    {
        /// <summary>
        /// Without a rule, Synchronous is false and RuleId is null.
        /// </summary>
        internal bool Synchronous => Rule?.Synchronous ?? false;
        internal RuleTargetItem[] Targets { get; set; }
        internal string RuleId => Rule?.Id;
        internal EffectiveAlertRule Rule { get; set; }
        internal bool TestMode { get; set; }

        public override string ToString()
        {
            // A null Targets array prints an empty count.
            return $"{Rule} Targets: {Targets?.Length}";
        }
    }
    public class RuleTargetItem
    {
        internal string Id { get; set; }
        internal GraphObject Entity { get; set; }
        internal bool FilterFullyMatched { get; set; }
    }

    public class SuppressionCheckResult : ISuppressionKeysContainer
    {
        public string suppressionKey { get; set; }
        public string suppressionResolvedKey { get; set; }
        public bool AlreadyRaised { get; set; }
    }
}
