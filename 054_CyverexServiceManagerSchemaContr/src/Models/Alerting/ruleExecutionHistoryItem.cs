using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
    /// <summary>
    /// Run record of an alert rule, read-only to clients like other history items.
    /// </summary>
    [DisableCreation(Value = true)]
    [DisabledUpdate(Value = true)]
    public class ruleExecutionHistoryItem : executionHistoryItem
    {
        public ruleExecutionHistoryItem() : base()
        {
        }
        /// <summary>
        /// Rule instance
        /// This hydration is needed since there is no place to hold template
        /// </summary>
        [System]
        public alertRule rule
        {
            get
            {
                // Rules have no template record, so the full rule is stored with each run.
                return GetMember<alertRule>("rule");
            }
            set
            {
                SetMember(value, "rule");
            }
        }
    }
}
